// Stand-in for TextMesh Pro (TMPro): a UI text with its style settings, and its text bounds
// measured from the text itself: every visible character advances half the font size (plus the
// character spacing), every line is one font size high (plus the line spacing), lines wrap at the
// rect's width when word wrapping is on, and the block sits in the rect (less the margins)
// as the alignment says. Rich-text tags take no space.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace TMPro
{
    /// <summary>Horizontal flags Left 1, Center 2, Right 4; vertical Top 256, Middle 512, Bottom 1024.</summary>
    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Top = 258,
        TopRight = 260,
        Left = 513,
        Center = 514,
        Right = 516,
        BottomLeft = 1025,
        Bottom = 1026,
        BottomRight = 1028,
    }

    [Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        Underline = 4,
        LowerCase = 8,
        UpperCase = 16,
        SmallCaps = 32,
        Strikethrough = 64,
    }

    public class TMP_FontAsset : ScriptableObject
    {
    }

    public abstract class TMP_Text : MonoBehaviour
    {
        private static readonly Regex s_Tags = new("<[^<>]*>", RegexOptions.Compiled);

        private string m_Text = string.Empty;

        public string text
        {
            get => m_Text;
            set => m_Text = value ?? string.Empty;
        }

        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public Color color { get; set; } = Color.white;
        public float outlineWidth { get; set; }
        public Color outlineColor { get; set; } = Color.black;
        public float characterSpacing { get; set; }
        public float wordSpacing { get; set; }
        public float lineSpacing { get; set; }
        public float paragraphSpacing { get; set; }
        /// <summary>Left, top, right, bottom.</summary>
        public Vector4 margin { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool raycastTarget { get; set; } = true;
        public bool enableWordWrapping { get; set; } = true;
        public bool enableAutoSizing { get; set; }
        public bool richText { get; set; } = true;

        public RectTransform rectTransform => transform as RectTransform;

        /// <summary>The laid-out text's box in the text's local space; empty for no visible text.</summary>
        public Bounds textBounds
        {
            get
            {
                Rect area = rectTransform != null ? rectTransform.rect : default;
                float left = area.xMin + margin.x, right = area.xMax - margin.z;
                float top = area.yMax - margin.y, bottom = area.yMin + margin.w;
                float advance = fontSize * (0.5f + characterSpacing / 100f);
                float lineHeight = fontSize * (1f + lineSpacing / 100f);
                if (advance <= 0f || lineHeight <= 0f) return default;

                int perLine = enableWordWrapping && right > left ? Math.Max(1, (int)((right - left) / advance)) : int.MaxValue;
                var lines = new List<int>();
                foreach (string line in (richText ? s_Tags.Replace(m_Text, "") : m_Text).Split('\n'))
                    for (int length = line.Length; ; length -= perLine)
                    {
                        lines.Add(Math.Min(length, perLine));
                        if (length <= perLine) break;
                    }
                int widest = 0;
                foreach (int length in lines) widest = Math.Max(widest, length);
                if (widest == 0) return default;

                float width = widest * advance, height = lines.Count * lineHeight;
                int flags = (int)alignment;
                float x = (flags & 4) != 0 ? right - width : (flags & 2) != 0 ? (left + right - width) / 2f : left;
                float y = (flags & 1024) != 0 ? bottom + height : (flags & 512) != 0 ? (top + bottom + height) / 2f : top;
                return new Bounds(new Vector3(x + width / 2f, y - height / 2f, 0f), new Vector3(width, height, 0f));
            }
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
