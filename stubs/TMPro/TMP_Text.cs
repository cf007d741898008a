// Stand-in for TextMeshPro's text components: TMP_Text and TextMeshProUGUI store the text and its
// settings (font, size, alignment, colour, wrapping, overflow, margins) and measure preferred
// sizes with a simple rule: each character is half the font size wide (CJK characters a whole
// size), lines split on '\n' and word-wrap to a given width, each line 1.2 font sizes tall, rich
// text tags ignored when richText is on. TMP_FontAsset is an opaque font; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft,
        Left,
        Center,
        MidlineLeft
    }

    public enum TextOverflowModes
    {
        Overflow,
        Ellipsis,
        Masking,
        Truncate
    }

    public enum TextWrappingModes
    {
        NoWrap,
        Normal,
        PreserveWhitespace,
        PreserveWhitespaceNoWrap
    }

    public class TMP_FontAsset : UnityEngine.Object
    {
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        private static readonly Regex TagPattern = new Regex(@"^(/?[A-Za-z][A-Za-z0-9\-]*(\s*=\s*[^<>]*|\s[^<>]*)?|#[0-9A-Fa-f]{3,8})$");
        private string _text = "";

        public virtual string text
        {
            get => _text;
            set => _text = value ?? "";
        }

        public TMP_FontAsset font { get; set; }

        public float fontSize { get; set; } = 36f;

        public bool enableAutoSizing { get; set; }

        public float fontSizeMin { get; set; } = 18f;

        public float fontSizeMax { get; set; } = 72f;

        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;

        public bool richText { get; set; } = true;

        public TextOverflowModes overflowMode { get; set; }

        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;

        /// <summary>
        /// Left, top, right and bottom insets in x, y, z and w.
        /// </summary>
        public Vector4 margin { get; set; }

        public float lineSpacing { get; set; }

        /// <summary>
        /// The text as shown: without rich text tags when richText is on.
        /// </summary>
        public string GetParsedText() => richText ? StripTags(text) : text;

        public Vector2 GetPreferredValues(string text) => Measure(text, float.PositiveInfinity);

        public Vector2 GetPreferredValues(string text, float width, float height) => Measure(text, width);

        private Vector2 Measure(string value, float width)
        {
            string shown = richText ? StripTags(value ?? "") : value ?? "";
            float unit = fontSize * 0.5f;
            float marginsX = margin.x + margin.z;
            float marginsY = margin.y + margin.w;
            if (shown.Length == 0)
            {
                return new Vector2(marginsX, marginsY);
            }

            bool wrap = textWrappingMode == TextWrappingModes.Normal || textWrappingMode == TextWrappingModes.PreserveWhitespace;
            float limit = wrap && !float.IsInfinity(width) ? Math.Max(1f, (width - marginsX) / unit) : float.PositiveInfinity;
            var lines = new List<float>();
            foreach (string line in shown.Replace("\r", "").Split('\n'))
            {
                WrapLine(line, limit, lines);
            }

            float widest = 0f;
            foreach (float line in lines)
            {
                widest = Math.Max(widest, line);
            }

            float height = lines.Count * fontSize * 1.2f + (lines.Count - 1) * lineSpacing * fontSize * 0.01f;
            return new Vector2(widest * unit + marginsX, height + marginsY);
        }

        /// <summary>
        /// Adds the widths (in half font sizes) of the lines one source line wraps into, breaking
        /// at spaces where it can and inside a word that is wider than the limit.
        /// </summary>
        private static void WrapLine(string line, float limit, List<float> lines)
        {
            float current = 0f;
            foreach (string word in line.Split(' '))
            {
                float wordWidth = Width(word);
                float needed = current > 0f ? current + 1f + wordWidth : wordWidth;
                if (needed <= limit || current == 0f && wordWidth <= limit)
                {
                    current = needed;
                    continue;
                }

                if (current > 0f)
                {
                    lines.Add(current);
                    current = 0f;
                }

                while (wordWidth > limit)
                {
                    lines.Add(Math.Max(1f, (float)Math.Floor(limit)));
                    wordWidth -= Math.Max(1f, (float)Math.Floor(limit));
                }

                current = wordWidth;
            }

            lines.Add(current);
        }

        private static float Width(string word)
        {
            float width = 0f;
            foreach (char c in word)
            {
                width += c >= '\u2E80' ? 2f : 1f;
            }

            return width;
        }

        /// <summary>
        /// Removes rich text tags; text between noparse tags is kept as written.
        /// </summary>
        internal static string StripTags(string value)
        {
            var result = new StringBuilder();
            bool noparse = false;
            for (int i = 0; i < value.Length; i++)
            {
                int end = value[i] == '<' ? value.IndexOf('>', i + 1) : -1;
                if (end > i)
                {
                    string tag = value.Substring(i + 1, end - i - 1);
                    bool isTag = noparse
                        ? tag.Equals("/noparse", StringComparison.OrdinalIgnoreCase)
                        : TagPattern.IsMatch(tag);
                    if (isTag)
                    {
                        if (tag.Equals("noparse", StringComparison.OrdinalIgnoreCase) || tag.Equals("/noparse", StringComparison.OrdinalIgnoreCase))
                        {
                            noparse = !noparse;
                        }

                        i = end;
                        continue;
                    }
                }

                result.Append(value[i]);
            }

            return result.ToString();
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
