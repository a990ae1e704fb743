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
        TopLeft = 257, Top = 258,
        Center = 514
    }

    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1 }
    public enum TextOverflowModes { Overflow, Truncate }
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace }

    public class TMP_FontAsset : ScriptableObject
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
        protected string m_text = "";
        private TMP_FontAsset m_fontAsset = TMP_Settings.defaultFontAsset;
        private Material m_sharedMaterial;
        private TextWrappingModes m_wrapping = TextWrappingModes.Normal;

        public virtual string text { get => m_text; set { m_text = value ?? ""; SetVerticesDirty(); } }
        public TMP_FontAsset font { get => m_fontAsset; set { m_fontAsset = value; m_sharedMaterial = null; } }
        public virtual Material fontSharedMaterial { get => m_sharedMaterial ?? m_fontAsset?.material; set => m_sharedMaterial = value; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public Vector4 margin { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public TextWrappingModes textWrappingMode { get => m_wrapping; set => m_wrapping = value; }
        public bool enableWordWrapping { get => m_wrapping == TextWrappingModes.Normal || m_wrapping == TextWrappingModes.PreserveWhitespace; set => m_wrapping = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap; }
        public bool richText { get; set; } = true;
        public bool isOrthographic { get; set; }
        public bool autoSizeTextContainer { get; set; }

        /// <summary>
        /// This stub only estimates the size. Each character counts as half the font size wide and
        /// each line as 1.2 times the font size tall, and anything in angle brackets is stripped
        /// when richText is on. For example, "Hello" at size 36 with no wrapping and no margin
        /// gives 5 × 18 = 90 by 43.2. TextMeshPro instead lays out the font's actual glyphs.
        /// </summary>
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
        private string StripTags(string s) => richText ? System.Text.RegularExpressions.Regex.Replace(s, "<[^>]*>", "") : s;
    }

    public class TextMeshProUGUI : TMP_Text { }

    [RequireComponent(typeof(MeshRenderer))]
    public class TextMeshPro : TMP_Text
    {
        public Renderer renderer => GetComponent<Renderer>();
    }

    public class TMP_InputField : Selectable
    {
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }

        protected string m_Text = "";
        public TMP_Text textComponent { get; set; }
        public int characterLimit { get; set; }
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();

        public string text { get => m_Text; set => SetText(value, true); }
        private void SetText(string value, bool sendCallback)
        {
            string v = value ?? "";
            if (characterLimit > 0 && v.Length > characterLimit) v = v.Substring(0, characterLimit);
            if (v == m_Text) return;
            m_Text = v;
            if (textComponent != null) textComponent.text = v;
            if (sendCallback) onValueChanged.Invoke(v);
        }
    }
}
