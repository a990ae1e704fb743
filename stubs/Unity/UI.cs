// Stand-in for UnityEngine.UI (Graphic, Image, Text, Selectable, Button, ScrollRect, Scrollbar, masks, layout): plain fields, Button clicks and scroll positions work.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
}

namespace UnityEngine.UI
{
    public struct UIVertex
    {
        public Vector3 position, normal;
        public Vector4 tangent;
        public Color32 color;
        public Vector4 uv0;
        public static UIVertex simpleVert => new UIVertex { normal = Vector3.back, tangent = new Vector4(1f, 0f, 0f, -1f), color = new Color32(255, 255, 255, 255) };
    }

    public class VertexHelper : IDisposable
    {
        private readonly List<UIVertex> m_verts = new List<UIVertex>();
        private readonly List<int> m_indices = new List<int>();
        public VertexHelper() { }
        public int currentVertCount => m_verts.Count;
        public void Clear() { m_verts.Clear(); m_indices.Clear(); }
        public void AddVert(Vector3 position, Color32 color, Vector4 uv0) { UIVertex v = UIVertex.simpleVert; v.position = position; v.color = color; v.uv0 = uv0; m_verts.Add(v); }
        public void AddTriangle(int idx0, int idx1, int idx2) { m_indices.Add(idx0); m_indices.Add(idx1); m_indices.Add(idx2); }
        public void Dispose() => Clear();
    }

    public enum CanvasUpdate { Prelayout, PreRender }

    // Dirty graphics rebuild their mesh (OnPopulateMesh) on Canvas.ForceUpdateCanvases and at the end of each frame.
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        internal static readonly List<Graphic> s_dirty = new List<Graphic>();
        protected Color m_Color = Color.white;
        protected Material m_Material;
        private bool m_RaycastTarget = true;
        public static Material defaultGraphicMaterial { get; } = new Material(Shader.Find("UI/Default")) { name = "Default UI Material" };

        public virtual Color color { get => m_Color; set { m_Color = value; SetVerticesDirty(); } }
        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
        public virtual Material material { get => m_Material != null ? m_Material : defaultMaterial; set { m_Material = value; SetMaterialDirty(); } }
        public virtual Material defaultMaterial => defaultGraphicMaterial;
        public RectTransform rectTransform => transform as RectTransform;

        public virtual void SetAllDirty() { SetLayoutDirty(); SetVerticesDirty(); SetMaterialDirty(); }
        /// <summary>
        /// Does nothing in this stub; Unity's marks the rect for a layout rebuild.
        /// </summary>
        public virtual void SetLayoutDirty() { }
        public virtual void SetVerticesDirty() { if (!s_dirty.Contains(this)) s_dirty.Add(this); }
        public virtual void SetMaterialDirty() { }
        public Rect GetPixelAdjustedRect() => rectTransform != null ? rectTransform.rect : default;

        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            Rect r = GetPixelAdjustedRect();
            Color32 c = color;
            vh.Clear();
            vh.AddVert(new Vector3(r.xMin, r.yMin), c, new Vector4(0f, 0f));
            vh.AddVert(new Vector3(r.xMin, r.yMax), c, new Vector4(0f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMax), c, new Vector4(1f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMin), c, new Vector4(1f, 0f));
            vh.AddTriangle(0, 1, 2); vh.AddTriangle(2, 3, 0);
        }
        /// <summary>
        /// The built vertices are discarded once the modifiers have run, so nothing is drawn,
        /// whereas Unity hands the mesh to the CanvasRenderer.
        /// </summary>
        protected virtual void UpdateGeometry()
        {
            using (var vh = new VertexHelper())
            {
                OnPopulateMesh(vh);
                foreach (Component c in GetComponents<Component>())
                    if (c is IMeshModifier m && (!(c is Behaviour b) || b.enabled)) m.ModifyMesh(vh);
            }
        }
        public virtual void Rebuild(CanvasUpdate update) { if (update == CanvasUpdate.PreRender) UpdateGeometry(); }
        internal static void RebuildDirty()
        {
            foreach (Graphic g in s_dirty.ToArray())
                if (g && g.isActiveAndEnabled)
                {
                    s_dirty.Remove(g);
                    try { g.Rebuild(CanvasUpdate.PreRender); } catch (Exception e) { Runtime.Report(e, $"{g.GetType().Name}.OnPopulateMesh"); }
                }
            s_dirty.RemoveAll(g => !g);
        }
        protected virtual void OnEnable() => SetAllDirty();
        /// <summary>
        /// Empty here; Unity's also clears the canvas renderer and drops the graphic from pending
        /// rebuilds.
        /// </summary>
        protected virtual void OnDisable() { }
    }

    public interface IMeshModifier { void ModifyMesh(VertexHelper verts); }

    public abstract class MaskableGraphic : Graphic
    {
    }

    /// <summary>
    /// Draws only the base quad: sprite, override sprite and preserveAspect are stored but unused,
    /// and only Simple exists, whereas Unity's Image builds its mesh from the sprite.
    /// </summary>
    public class Image : MaskableGraphic
    {
        public enum Type { Simple }

        private Sprite m_Sprite;
        [NonSerialized] private Sprite m_OverrideSprite;
        public Sprite sprite { get => m_Sprite; set { m_Sprite = value; SetAllDirty(); } }
        public Sprite overrideSprite { get => m_OverrideSprite != null ? m_OverrideSprite : m_Sprite; set { m_OverrideSprite = value; SetAllDirty(); } }
        public Type type { get; set; } = Type.Simple;
        public bool preserveAspect { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    /// <summary>
    /// No font or glyph mesh here; the text is only stored and the base quad is built, unlike
    /// Unity's Text, which lays out a quad per character.
    /// </summary>
    public class Text : MaskableGraphic
    {
        protected string m_Text = "";
        public virtual string text { get => m_Text; set { m_Text = value ?? ""; SetVerticesDirty(); } }
    }

    [Serializable]
    public struct Navigation : IEquatable<Navigation>
    {
        /// <summary>
        /// Only None, Vertical and Automatic exist here; Unity's Mode also has Horizontal and
        /// Explicit.
        /// </summary>
        [Flags]
        public enum Mode { None = 0, Vertical = 2, Automatic = 3 }
        public Mode mode { get; set; }
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }
        public Selectable selectOnLeft { get; set; }
        public Selectable selectOnRight { get; set; }
        public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
        public bool Equals(Navigation other) => mode == other.mode && selectOnUp == other.selectOnUp && selectOnDown == other.selectOnDown && selectOnLeft == other.selectOnLeft && selectOnRight == other.selectOnRight;
    }

    [Serializable]
    public struct ColorBlock : IEquatable<ColorBlock>
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }
        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = Color.white, highlightedColor = new Color(0.96f, 0.96f, 0.96f), pressedColor = new Color(0.78f, 0.78f, 0.78f),
            selectedColor = new Color(0.96f, 0.96f, 0.96f), disabledColor = new Color(0.78f, 0.78f, 0.78f, 0.5f), colorMultiplier = 1f, fadeDuration = 0.1f
        };
        public bool Equals(ColorBlock other) => normalColor == other.normalColor && highlightedColor == other.highlightedColor && pressedColor == other.pressedColor && selectedColor == other.selectedColor && disabledColor == other.disabledColor && colorMultiplier == other.colorMultiplier && fadeDuration == other.fadeDuration;
    }

    [Serializable]
    public struct SpriteState : IEquatable<SpriteState>
    {
        public Sprite highlightedSprite { get; set; }
        public Sprite pressedSprite { get; set; }
        public Sprite selectedSprite { get; set; }
        public Sprite disabledSprite { get; set; }
        public bool Equals(SpriteState other) => highlightedSprite == other.highlightedSprite && pressedSprite == other.pressedSprite && selectedSprite == other.selectedSprite && disabledSprite == other.disabledSprite;
    }

    public class Selectable : UIBehaviour
    {
        public enum Transition { None, ColorTint }
        private static readonly List<Selectable> s_all = new List<Selectable>();

        private bool m_Interactable = true;
        public Navigation navigation { get; set; } = Navigation.defaultNavigation;
        /// <summary>
        /// Stored only: this stub never tints targetGraphic on state changes and lacks Unity's
        /// SpriteSwap and Animation transitions.
        /// </summary>
        public Transition transition { get; set; } = Transition.ColorTint;
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public SpriteState spriteState { get; set; }
        public Graphic targetGraphic { get; set; }
        public bool interactable { get => m_Interactable; set => m_Interactable = value; }

        // Like Unity: not interactable when a parent CanvasGroup says so.
        public virtual bool IsInteractable()
        {
            if (!m_Interactable) return false;
            for (Transform t = transform; t != null; t = t.parent)
            {
                CanvasGroup g = t.GetComponent<CanvasGroup>();
                if (g != null && g.enabled)
                {
                    if (!g.interactable) return false;
                    if (g.ignoreParentGroups) break;
                }
            }
            return true;
        }
        protected virtual void Awake() { if (targetGraphic == null) targetGraphic = GetComponent<Graphic>(); }
        protected virtual void OnEnable() { if (!s_all.Contains(this)) s_all.Add(this); }
        protected virtual void OnDisable() { s_all.Remove(this); }
    }

    public class Button : Selectable
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }
        private ButtonClickedEvent m_OnClick = new ButtonClickedEvent();
        public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }

        // As in Unity: clicks count only on an active, interactable button and the left mouse button.
        private void Press() { if (IsActive() && IsInteractable()) m_OnClick.Invoke(); }
        /// <summary>
        /// A null eventData counts as a left click here, where Unity's Button reads
        /// eventData.button and so throws.
        /// </summary>
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData == null || eventData.button == PointerEventData.InputButton.Left) Press(); }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, BottomToTop }
        [Serializable] public class ScrollEvent : UnityEvent<float> { }
        private float m_Value;
        /// <summary>
        /// Never moved in this stub; Unity positions the handle from value and size.
        /// </summary>
        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
        public int numberOfSteps { get; set; }
        public ScrollEvent onValueChanged { get; set; } = new ScrollEvent();
        public float value { get => Stepped(m_Value); set => Set(value, true); }
        public void SetValueWithoutNotify(float input) => Set(input, false);
        /// <summary>
        /// includeRectLayouts is ignored; in Unity, passing true also flips the bar's rect layout
        /// to match the new direction.
        /// </summary>
        public void SetDirection(Direction direction, bool includeRectLayouts) => this.direction = direction;
        private float Stepped(float v) => numberOfSteps > 1 ? Mathf.Round(v * (numberOfSteps - 1)) / (numberOfSteps - 1) : v;
        private void Set(float input, bool sendCallback)
        {
            float before = value;
            m_Value = Mathf.Clamp01(input);
            if (sendCallback && before != value) onValueChanged.Invoke(value);
        }
    }

    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent }
        [Serializable] public class ScrollRectEvent : UnityEvent<Vector2> { }

        private Scrollbar m_HorizontalScrollbar, m_VerticalScrollbar;
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public bool inertia { get; set; } = true;
        public float scrollSensitivity { get; set; } = 1f;
        public ScrollbarVisibility horizontalScrollbarVisibility { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public float verticalScrollbarSpacing { get; set; }
        public Vector2 velocity { get; set; }
        public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();
        public RectTransform viewRect => viewport != null ? viewport : (RectTransform)transform;

        public Scrollbar horizontalScrollbar
        {
            get => m_HorizontalScrollbar;
            set { Unbind(); m_HorizontalScrollbar = value; Bind(); }
        }
        public Scrollbar verticalScrollbar
        {
            get => m_VerticalScrollbar;
            set { Unbind(); m_VerticalScrollbar = value; Bind(); }
        }
        // As in Unity, the bars drive the scroll position through onValueChanged listeners (re-added on enable).
        private void Bind()
        {
            Unbind();
            m_HorizontalScrollbar?.onValueChanged.AddListener(SetHorizontalNormalizedPosition);
            m_VerticalScrollbar?.onValueChanged.AddListener(SetVerticalNormalizedPosition);
        }
        private void Unbind()
        {
            m_HorizontalScrollbar?.onValueChanged.RemoveListener(SetHorizontalNormalizedPosition);
            m_VerticalScrollbar?.onValueChanged.RemoveListener(SetVerticalNormalizedPosition);
        }
        protected virtual void OnEnable() => Bind();
        protected virtual void OnDisable() => Unbind();
        // Each frame: keep Clamped content inside the view and the bars in step with the content.
        protected virtual void LateUpdate()
        {
            if (content == null) return;
            if (movementType == MovementType.Clamped) ClampContent();
            SyncScrollbars();
        }

        // Content bounds in the view's local space.
        private bool Bounds(out Rect contentRect, out Rect view)
        {
            view = viewRect.rect; contentRect = default;
            if (content == null) return false;
            var corners = new Vector3[4];
            content.GetWorldCorners(corners);
            Vector2 min = new Vector2(float.MaxValue, float.MaxValue), max = new Vector2(float.MinValue, float.MinValue);
            foreach (Vector3 w in corners) { Vector3 l = viewRect.InverseTransformPoint(w); min = Vector2.Min(min, l); max = Vector2.Max(max, l); }
            // Like Unity, content smaller than the view counts as view-sized, grown around its pivot.
            Vector2 excess = view.size - (max - min);
            for (int axis = 0; axis < 2; axis++)
                if (excess[axis] > 0f) { min[axis] -= excess[axis] * content.pivot[axis]; max[axis] += excess[axis] * (1f - content.pivot[axis]); }
            contentRect = Rect.MinMaxRect(min.x, min.y, max.x, max.y);
            return true;
        }
        private float GetNormalized(int axis)
        {
            if (!Bounds(out Rect c, out Rect v)) return 0f;
            float hidden = c.size[axis] - v.size[axis];
            if (hidden <= 0f) return v.min[axis] > c.min[axis] ? 1f : 0f;
            return (v.min[axis] - c.min[axis]) / hidden;
        }
        private void SetNormalized(float value, int axis)
        {
            if (!Bounds(out Rect c, out Rect v)) return;
            float hidden = c.size[axis] - v.size[axis];
            float newMin = v.min[axis] - value * hidden;
            float offset = newMin - c.min[axis];
            if (Mathf.Abs(offset) > 0.01f)
            {
                Vector2 p = content.anchoredPosition; p[axis] += offset; content.anchoredPosition = p;
                velocity = Vector2.zero;
            }
            SyncScrollbars();
            onValueChanged.Invoke(normalizedPosition);
        }
        // Moves the content back so it covers the view.
        private void ClampContent()
        {
            if (!Bounds(out Rect c, out Rect v)) return;
            Vector2 p = content.anchoredPosition;
            for (int axis = 0; axis < 2; axis++)
            {
                float fix;
                if (c.min[axis] > v.min[axis]) fix = v.min[axis] - c.min[axis];
                else if (c.max[axis] < v.max[axis]) fix = v.max[axis] - c.max[axis];
                else fix = 0f;
                if (Mathf.Abs(fix) > 0.001f) p[axis] += fix;
            }
            content.anchoredPosition = p;
        }
        private void SyncScrollbars()
        {
            if (!Bounds(out Rect c, out Rect v)) return;
            if (m_HorizontalScrollbar != null) m_HorizontalScrollbar.SetValueWithoutNotify(GetNormalized(0));
            if (m_VerticalScrollbar != null) m_VerticalScrollbar.SetValueWithoutNotify(GetNormalized(1));
        }
        public float horizontalNormalizedPosition { get => GetNormalized(0); set => SetNormalized(value, 0); }
        public float verticalNormalizedPosition { get => GetNormalized(1); set => SetNormalized(value, 1); }
        public Vector2 normalizedPosition { get => new Vector2(horizontalNormalizedPosition, verticalNormalizedPosition); set { SetNormalized(value.x, 0); SetNormalized(value.y, 1); } }
        private void SetHorizontalNormalizedPosition(float value) => SetNormalized(value, 0);
        private void SetVerticalNormalizedPosition(float value) => SetNormalized(value, 1);
        public void StopMovement() => velocity = Vector2.zero;
    }

    /// <summary>
    /// Empty here, so nothing is clipped, unlike Unity's RectMask2D.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : UIBehaviour
    {
    }

    /// <summary>
    /// The values are stored, but no layout code reads them in this stub.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class LayoutElement : UIBehaviour
    {
        public virtual bool ignoreLayout { get; set; }
        public virtual float minWidth { get; set; } = -1f;
        public virtual float minHeight { get; set; } = -1f;
        public virtual float preferredWidth { get; set; } = -1f;
        public virtual float preferredHeight { get; set; } = -1f;
        public virtual float flexibleWidth { get; set; } = -1f;
        public virtual float flexibleHeight { get; set; } = -1f;
        public virtual int layoutPriority { get; set; } = 1;
    }

    /// <summary>
    /// Empty here: children are never arranged.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour
    {
    }

    /// <summary>
    /// Empty here: the rect is never resized to fit its content.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class ContentSizeFitter : UIBehaviour
    {
    }
}
