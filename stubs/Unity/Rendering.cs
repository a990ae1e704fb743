// Stand-in for UnityEngine's assets and render components (Sprite, Texture, Material, Shader, renderers, Mesh, Light, ParticleSystem, Camera) and Physics: plain fields, no rendering; rays hit nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine
{
    public enum LightType { Spot, Point }
    public enum LightShadows { None }
    public enum LightRenderMode { Auto }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum GradientMode { Blend, Fixed }

    public class Texture : Object
    {
    }

    public sealed class Sprite : Object
    {
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();
        // Properties of the few shaders the code knows by name; Material.HasProperty answers from these.
        private static readonly Dictionary<string, string[]> s_known = new Dictionary<string, string[]>
        {
            ["TextMeshPro/Distance Field"] = new[] { "_FaceColor", "_FaceDilate", "_OutlineColor", "_OutlineWidth", "_OutlineSoftness", "_UnderlayColor", "_GlowColor", "_GlowOffset", "_GlowInner", "_GlowOuter", "_GlowPower", "_MainTex", "_ZTestMode", "_CullMode", "_StencilComp", "_Stencil", "_ColorMask" },
            ["TextMeshPro/Mobile/Distance Field"] = new[] { "_FaceColor", "_FaceDilate", "_OutlineColor", "_OutlineWidth", "_UnderlayColor", "_MainTex", "_ZTestMode", "_CullMode" },
            ["UI/Default"] = new[] { "_Color", "_MainTex", "_StencilComp", "_Stencil", "_ColorMask" },
            ["Standard"] = new[] { "_Color", "_MainTex", "_EmissionColor", "_Glossiness", "_Metallic", "_BumpMap", "_Cutoff" },
            ["Sprites/Default"] = new[] { "_Color", "_MainTex" },
            ["Unlit/Color"] = new[] { "_Color" },
            ["Unlit/Texture"] = new[] { "_MainTex" },
        };
        internal readonly HashSet<string> m_properties = new HashSet<string>();

        // Any shader name resolves, so code that looks one up by name finds it.
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Every non-empty name yields a shader here, created on first lookup and then cached,
            // while Unity's Shader.Find returns null for a name it has no shader for.
            if (!s_shaders.TryGetValue(name, out Shader s) || !s)
            {
                s_shaders[name] = s = new Shader { name = name };
                if (s_known.TryGetValue(name, out string[] props)) s.m_properties.UnionWith(props);
            }
            return s;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> m_props = new Dictionary<string, object>();
        private readonly HashSet<string> m_keywords = new HashSet<string>();
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = -1;

        public Material(Shader shader) { this.shader = shader; name = ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; renderQueue = source.renderQueue;
            m_props = new Dictionary<string, object>(source.m_props);
            m_keywords = new HashSet<string>(source.m_keywords);
        }

        // A property exists when the shader declares it or once it has been set.
        public bool HasProperty(string name) => m_props.ContainsKey(name) || (shader != null && shader.m_properties.Contains(name));
        private T Get<T>(string name, T fallback) => m_props.TryGetValue(name, out object v) && v is T t ? t : fallback;

        public void SetColor(string name, Color value) => m_props[name] = value;
        public Color GetColor(string name) => Get(name, Color.white);
        public void SetFloat(string name, float value) => m_props[name] = value;
        public Texture GetTexture(string name) => Get<Texture>(name, null);
        public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
    }

    public sealed class Mesh : Object
    {
        /// <summary>
        /// The getter hands back the stored array itself, so writing into it changes the mesh;
        /// Unity's vertices getter returns a fresh copy on each call.
        /// </summary>
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public int[] triangles { get; set; } = new int[0];
        /// <summary>
        /// This can be set here, but in Unity Mesh.isReadable can only be read.
        /// </summary>
        public bool isReadable { get; set; } = true;
        /// <summary>
        /// Bounds change here only when assigned, while in Unity assigning triangles recalculates
        /// the bounds from the vertices.
        /// </summary>
        public Bounds bounds { get; set; }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        private bool m_enabled = true;
        public bool enabled { get => m_enabled; set => m_enabled = value; }
        /// <summary>
        /// The stored array itself is returned, so writing into it changes the renderer; Unity's
        /// sharedMaterials getter returns a copy.
        /// </summary>
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
    }
    public class MeshRenderer : Renderer { }
    public sealed class SpriteRenderer : Renderer
    {
        public Color color { get; set; } = Color.white;
    }
    public sealed class TrailRenderer : Renderer
    {
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
    }
    public sealed class LineRenderer : Renderer
    {
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public LightRenderMode renderMode { get; set; } = LightRenderMode.Auto;
    }

    [Serializable]
    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color col, float time) { color = col; this.time = time; } }
    [Serializable]
    public struct GradientAlphaKey { public float alpha; public float time; public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; } }

    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys { get; set; } = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public GradientMode mode { get; set; }
        public Color Evaluate(float time)
        {
            Color c = Color.white; float a = 1f;
            if (colorKeys.Length > 0) c = Sample(colorKeys.Length, i => colorKeys[i].time, i => (Vector4)colorKeys[i].color, time);
            if (alphaKeys.Length > 0) a = Sample(alphaKeys.Length, i => alphaKeys[i].time, i => new Vector4(alphaKeys[i].alpha, 0f, 0f, 0f), time).x;
            return new Color(c.r, c.g, c.b, a);
        }
        private Vector4 Sample(int n, Func<int, float> timeAt, Func<int, Vector4> valueAt, float t)
        {
            if (t <= timeAt(0)) return valueAt(0);
            for (int i = 1; i < n; i++)
                if (t <= timeAt(i))
                {
                    if (mode == GradientMode.Fixed) return valueAt(i);
                    float span = timeAt(i) - timeAt(i - 1);
                    return Vector4.Lerp(valueAt(i - 1), valueAt(i), span > 0f ? (t - timeAt(i - 1)) / span : 1f);
                }
            return valueAt(n - 1);
        }
    }

    public sealed class ParticleSystem : Component
    {
        [Serializable]
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; }
            public Color color { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradient { get; set; }
            public Gradient gradientMin { get; set; }
            public Gradient gradientMax { get; set; }
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; this.color = color; colorMax = color; }
        }

        // Modules are views onto the owning system's settings, as in Unity.
        internal sealed class Settings
        {
            public Settings Copy() => (Settings)MemberwiseClone();
            public MinMaxGradient startColor = new MinMaxGradient(Color.white);
            public bool colorOverLifetimeEnabled, colorBySpeedEnabled;
            public MinMaxGradient colorOverLifetime = new MinMaxGradient(Color.white), colorBySpeed = new MinMaxGradient(Color.white);
        }
        private Settings m_settings = new Settings();

        public struct MainModule
        {
            internal Settings s;
            public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value; }
        }
        public struct ColorOverLifetimeModule
        {
            internal Settings s;
            public bool enabled { get => s.colorOverLifetimeEnabled; set => s.colorOverLifetimeEnabled = value; }
            public MinMaxGradient color { get => s.colorOverLifetime; set => s.colorOverLifetime = value; }
        }
        public struct ColorBySpeedModule
        {
            internal Settings s;
            public bool enabled { get => s.colorBySpeedEnabled; set => s.colorBySpeedEnabled = value; }
            public MinMaxGradient color { get => s.colorBySpeed; set => s.colorBySpeed = value; }
        }

        internal override void OnCloned() { m_settings = S.Copy(); }
        private Settings S { get { if (m_settings == null) m_settings = new Settings(); return m_settings; } }
        public MainModule main => new MainModule { s = S };
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule { s = S };
        public ColorBySpeedModule colorBySpeed => new ColorBySpeedModule { s = S };
    }

    public class Collider : Component
    {
    }

    public sealed class Camera : Behaviour
    {
        // The first active enabled camera tagged "MainCamera".
        public static Camera main
        {
            get
            {
                foreach (Object o in Runtime.AllObjects(typeof(Camera), false))
                    if (o is Camera c && c.enabled && c.CompareTag("MainCamera")) return c;
                return null;
            }
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public static void ForceUpdateCanvases() { willRenderCanvases?.Invoke(); UI.Graphic.RebuildDirty(); }
        public delegate void WillRenderCanvases();
        public static event WillRenderCanvases willRenderCanvases;
        internal static void RenderCanvases() => ForceUpdateCanvases();
    }

    public static class Resources
    {
        /// <summary>
        /// Only GameObjects and their components, inactive ones included, are searched here, so
        /// materials, textures, shaders and ScriptableObjects are never returned; Unity's
        /// FindObjectsOfTypeAll also returns loaded assets.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsOfType<T>(true);
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore }

    public struct RaycastHit
    {
        public Collider collider { get; set; }
    }

    // No physics world: rays and overlaps hit nothing.
    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        /// <summary>
        /// This always gives false with a default hit and ignores every argument, while Unity tests
        /// the ray against the colliders in the physics scene.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) { hitInfo = default; return false; }
        /// <summary>
        /// This always returns 0 and leaves results untouched.
        /// </summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => 0;
    }
}
