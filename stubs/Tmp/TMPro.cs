// Stand-in for TextMeshPro (TMPro): text components and input field as plain fields; sizes are rough estimates, no glyph layout.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264, TopFlush = 272, TopGeoAligned = 288,
        Left = 513, Center = 514, Right = 516, Justified = 520, Flush = 528, CenterGeoAligned = 544,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, BottomJustified = 1032, BottomFlush = 1040, BottomGeoAligned = 1056,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052, BaselineJustified = 2056,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100, MidlineJustified = 4104,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196, CaplineJustified = 8200,
        Converted = 65535
    }
    public enum HorizontalAlignmentOptions { Left = 1, Center = 2, Right = 4, Justified = 8, Flush = 16, Geometry = 32 }
    public enum VerticalAlignmentOptions { Top = 256, Middle = 512, Bottom = 1024, Baseline = 2048, Geometry = 4096, Capline = 8192 }

    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512 }
    public enum FontWeight { Thin = 100, ExtraLight = 200, Light = 300, Regular = 400, Medium = 500, SemiBold = 600, Bold = 700, Heavy = 800, Black = 900 }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }

    public class TMP_Asset : ScriptableObject { }

    public class TMP_FontAsset : TMP_Asset
    {
        public Material material { get; set; }
        public TMP_FontAsset() { material = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = "TMP Font Material" }; }
    }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; set; } = new TMP_FontAsset { name = "LiberationSans SDF" };
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] protected string m_text = "";
        private TMP_FontAsset m_fontAsset = TMP_Settings.defaultFontAsset;
        private Material m_sharedMaterial;
        private TextWrappingModes m_wrapping = TextWrappingModes.Normal;

        public virtual string text { get => m_text; set { m_text = value ?? ""; SetVerticesDirty(); } }
        public void SetText(string sourceText) => text = sourceText;
        public void SetText(string sourceText, bool syncTextInputBox) => text = sourceText;
        public void SetText(string format, float arg0) => text = format.Replace("{0}", arg0.ToString());
        public TMP_FontAsset font { get => m_fontAsset; set { m_fontAsset = value; m_sharedMaterial = null; } }
        public virtual Material fontSharedMaterial { get => m_sharedMaterial ?? m_fontAsset?.material; set => m_sharedMaterial = value; }
        public virtual Material fontMaterial { get => fontSharedMaterial; set => fontSharedMaterial = value; }
        public Material[] fontSharedMaterials { get => new[] { fontSharedMaterial }; set { if (value != null && value.Length > 0) fontSharedMaterial = value[0]; } }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public FontWeight fontWeight { get; set; } = FontWeight.Regular;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public HorizontalAlignmentOptions horizontalAlignment { get => (HorizontalAlignmentOptions)((int)alignment & 0xFF); set => alignment = (TextAlignmentOptions)(((int)alignment & 0xFF00) | (int)value); }
        public VerticalAlignmentOptions verticalAlignment { get => (VerticalAlignmentOptions)((int)alignment & 0xFF00); set => alignment = (TextAlignmentOptions)(((int)alignment & 0xFF) | (int)value); }
        public Vector4 margin { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public TextWrappingModes textWrappingMode { get => m_wrapping; set => m_wrapping = value; }
        public bool enableWordWrapping { get => m_wrapping == TextWrappingModes.Normal || m_wrapping == TextWrappingModes.PreserveWhitespace; set => m_wrapping = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap; }
        public bool richText { get; set; } = true;
        public bool isOrthographic { get; set; }
        public bool autoSizeTextContainer { get; set; }
        public bool enableKerning { get; set; } = true;
        public bool extraPadding { get; set; }
        public bool parseCtrlCharacters { get; set; } = true;
        public float characterSpacing { get; set; }
        public float wordSpacing { get; set; }
        public float lineSpacing { get; set; }
        public float paragraphSpacing { get; set; }
        public int maxVisibleCharacters { get; set; } = 99999;
        public int maxVisibleLines { get; set; } = 99999;
        public Color32 faceColor { get; set; } = new Color32(255, 255, 255, 255);
        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);
        public float outlineWidth { get; set; }
        public bool enableVertexGradient { get; set; }
        public float alpha { get => color.a; set { Color c = color; c.a = value; color = c; } }
        public bool havePropertiesChanged { get; set; }

        // Rough size estimate: 0.5 em per character, 1.2 em per line, wrapping at the given width when wrapping is on.
        public Vector2 GetPreferredValues() => GetPreferredValues(m_text, 0f, 0f);
        public Vector2 GetPreferredValues(float width, float height) => GetPreferredValues(m_text, width, height);
        public Vector2 GetPreferredValues(string text) => GetPreferredValues(text, 0f, 0f);
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            float em = fontSize, charW = em * 0.5f, lineH = em * 1.2f;
            int perLine = enableWordWrapping && width > 0f ? Math.Max(1, (int)(width / charW)) : int.MaxValue;
            int lines = 0, longest = 0;
            foreach (string raw in StripTags(text ?? "").Split('\n'))
            {
                int n = raw.Length;
                int wrapped = perLine == int.MaxValue ? 1 : Math.Max(1, (n + perLine - 1) / perLine);
                lines += wrapped;
                longest = Math.Max(longest, Math.Min(n, perLine));
            }
            return new Vector2(longest * charW + margin.x + margin.z, lines * lineH + margin.y + margin.w);
        }
        public float preferredWidth => GetPreferredValues().x;
        public float preferredHeight => GetPreferredValues().y;
        public Bounds textBounds { get { Vector2 s = GetPreferredValues(); return new Bounds(Vector3.zero, new Vector3(s.x, s.y, 0f)); } }
        public string GetParsedText() => StripTags(m_text);
        private string StripTags(string s) => richText ? System.Text.RegularExpressions.Regex.Replace(s, "<[^>]*>", "") : s;

        public void ForceMeshUpdate() { }
        public void ForceMeshUpdate(bool ignoreActiveState, bool forceTextReparsing = false) { }
        public void UpdateMeshPadding() { }
        public void UpdateFontAsset() { }
    }

    public class TextMeshProUGUI : TMP_Text { }

    [RequireComponent(typeof(MeshRenderer))]
    public class TextMeshPro : TMP_Text
    {
        public Renderer renderer => GetComponent<Renderer>();
        public MeshFilter meshFilter => GetComponent<MeshFilter>();
        public int sortingOrder { get => renderer.sortingOrder; set => renderer.sortingOrder = value; }
    }

    public class TMP_InputField : Selectable, ISubmitHandler, IPointerClickHandler
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public enum InputType { Standard, AutoCorrect, Password }
        public enum CharacterValidation { None, Digit, Integer, Decimal, Alphanumeric, Name, Regex, EmailAddress, CustomValidator }
        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        [Serializable] public class SelectionEvent : UnityEvent<string> { }

        [SerializeField] protected string m_Text = "";
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public RectTransform textViewport { get; set; }
        public int characterLimit { get; set; }
        public ContentType contentType { get; set; }
        public LineType lineType { get; set; }
        public InputType inputType { get; set; }
        public CharacterValidation characterValidation { get; set; }
        public bool readOnly { get; set; }
        public bool richText { get; set; } = true;
        public int caretPosition { get; set; }
        public int stringPosition { get; set; }
        public int selectionAnchorPosition { get; set; }
        public int selectionFocusPosition { get; set; }
        public float pointSize { get => textComponent != null ? textComponent.fontSize : 0f; set { if (textComponent != null) textComponent.fontSize = value; } }
        public TMP_FontAsset fontAsset { get => textComponent?.font; set { if (textComponent != null) textComponent.font = value; } }
        public bool isFocused { get; private set; }
        public bool multiLine => lineType != LineType.SingleLine;
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public SelectionEvent onSelect { get; set; } = new SelectionEvent();
        public SelectionEvent onDeselect { get; set; } = new SelectionEvent();
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();

        public string text { get => m_Text; set => SetText(value, true); }
        public void SetTextWithoutNotify(string input) => SetText(input, false);
        private void SetText(string value, bool sendCallback)
        {
            string v = value ?? "";
            if (characterLimit > 0 && v.Length > characterLimit) v = v.Substring(0, characterLimit);
            if (v == m_Text) return;
            m_Text = v;
            if (textComponent != null) textComponent.text = v;
            caretPosition = stringPosition = v.Length;
            if (sendCallback) onValueChanged.Invoke(v);
        }
        public void ActivateInputField() { isFocused = true; onSelect.Invoke(m_Text); }
        public void DeactivateInputField() => DeactivateInputField(false);
        public void DeactivateInputField(bool clearSelection) { if (!isFocused) return; isFocused = false; onEndEdit.Invoke(m_Text); onDeselect.Invoke(m_Text); }
        public override void Select() { base.Select(); ActivateInputField(); }
        public void MoveTextEnd(bool shift) => caretPosition = stringPosition = m_Text.Length;
        public void MoveTextStart(bool shift) => caretPosition = stringPosition = 0;
        public virtual void OnSubmit(BaseEventData eventData) { if (IsActive() && IsInteractable()) { onSubmit.Invoke(m_Text); DeactivateInputField(); } }
        public virtual void OnPointerClick(PointerEventData eventData) { if (IsActive() && IsInteractable()) ActivateInputField(); }
    }
}
