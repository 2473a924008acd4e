// Stand-in of Unity: fonts and text layout (Font, CharacterInfo, TextGenerator, TextGenerationSettings,
// UICharInfo, UILineInfo, UIVertex and the text enums). No glyphs are rendered: every character has a simple
// advance (full size for wide CJK characters, about half for the rest), and lines wrap on that.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Populate calls Layout to measure and, in best-fit mode, steps the size down from the maximum
    /// until the text fits the extents. A last Layout call fills the character and line lists and
    /// refills lineWidths, which Populate reads through LineOf. Populate then shifts everything by
    /// anchor and pivot and multiplies it by the scale factor.
    /// </summary>
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    public struct CharacterInfo
    {
        public int index;
        public int size;
        public FontStyle style;
        public int advance { get; set; }
    }

    public sealed class Font : Object
    {
        public static event Action<Font> textureRebuilt;

        public Font() { }
        public Font(string name) { this.name = name; }
        public Material material { get; set; } = new Material((Shader)null) { mainTexture = new Texture2D(256, 256) };

        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font(fontname);
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) => new Font(fontnames != null && fontnames.Length > 0 ? fontnames[0] : "Font");

        /// <summary>
        /// This does nothing here. In Unity it adds the requested glyphs to the font texture, which
        /// can raise textureRebuilt.
        /// </summary>
        public void RequestCharactersInTexture(string characters, int size = 0, FontStyle style = FontStyle.Normal) { }

        /// <summary>
        /// This always returns true here, with an advance from Advance. Unity returns false for a
        /// character not yet requested into the font texture.
        /// </summary>
        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size = 0, FontStyle style = FontStyle.Normal)
        {
            info = new CharacterInfo { index = ch, size = size, style = style, advance = Mathf.RoundToInt(Advance(ch, size <= 0 ? 14 : size)) };
            return true;
        }

        /// <summary>The stand-in metric: a wide (CJK, full-width) character is one size across, others about half.</summary>
        internal static float Advance(char ch, float size)
        {
            if (ch == '\n' || ch == '\r') return 0;
            bool wide = (ch >= 0x1100 && ch <= 0x115F) || (ch >= 0x2E80 && ch <= 0xA4CF) || (ch >= 0xAC00 && ch <= 0xD7A3)
                || (ch >= 0xF900 && ch <= 0xFAFF) || (ch >= 0xFE30 && ch <= 0xFE4F) || (ch >= 0xFF00 && ch <= 0xFF60) || (ch >= 0xFFE0 && ch <= 0xFFE6)
                || (ch >= 0x2460 && ch <= 0x27BF) || (ch >= 0x2190 && ch <= 0x21FF) || (ch >= 0x25A0 && ch <= 0x25FF);
            if (wide) return size;
            if (ch == ' ') return size * 0.3f;
            return size * 0.55f;
        }

        internal static void RaiseRebuilt(Font f) => textureRebuilt?.Invoke(f);
    }

    public struct TextGenerationSettings
    {
        public Font font;
        public Color color;
        public int fontSize;
        public float lineSpacing;
        public bool richText;
        public float scaleFactor;
        public FontStyle fontStyle;
        public TextAnchor textAnchor;
        public bool resizeTextForBestFit;
        public int resizeTextMinSize;
        public int resizeTextMaxSize;
        public VerticalWrapMode verticalOverflow;
        public HorizontalWrapMode horizontalOverflow;
        public Vector2 generationExtents;
        public Vector2 pivot;
        public bool generateOutOfBounds;
    }

    public struct UICharInfo
    {
        public Vector2 cursorPos;
        public float charWidth;
    }

    public struct UILineInfo
    {
        public int startCharIdx;
        public int height;
        public float topY;
        public float leading;
    }

    public struct UIVertex
    {
        public Vector3 position;
        public Color32 color;
        public Vector4 uv0;
    }

    public sealed class TextGenerator
    {
        readonly List<UICharInfo> chars = new List<UICharInfo>();
        readonly List<UILineInfo> lineList = new List<UILineInfo>();

        public TextGenerator() { }
        /// <summary>
        /// The capacity is ignored here.
        /// </summary>
        public TextGenerator(int initialCapacity) { }

        public IList<UICharInfo> characters => chars;
        public IList<UILineInfo> lines => lineList;
        public int fontSizeUsedForBestFit { get; private set; }

        /// <summary>Lays the text out in the extents; positions are relative to the pivot, in pixels (scaled).</summary>
        public bool Populate(string str, TextGenerationSettings settings)
        {
            chars.Clear(); lineList.Clear();
            str = str ?? "";
            int size = settings.fontSize;
            float scale = settings.scaleFactor > 0 ? settings.scaleFactor : 1f;
            var ext = settings.generationExtents;
            if (settings.resizeTextForBestFit)
            {
                size = settings.resizeTextMaxSize;
                while (size > settings.resizeTextMinSize)
                {
                    Layout(str, settings, size, out float w, out float h, null, null);
                    if ((ext.x <= 0 || w <= ext.x + 0.01f) && (ext.y <= 0 || h <= ext.y + 0.01f)) break;
                    size--;
                }
            }
            fontSizeUsedForBestFit = size;
            Layout(str, settings, size, out float tw, out float th, chars, lineList);
            // Place the block by the anchor inside the extents, around the pivot, then scale to pixels.
            var a = (int)settings.textAnchor;
            float ax = (a % 3) / 2f, ay = 1f - (a / 3) / 2f;
            float left = -settings.pivot.x * ext.x, bottom = -settings.pivot.y * ext.y;
            float top = bottom + ext.y - (ext.y - th) * (1f - ay);
            for (int i = 0; i < lineList.Count; i++)
            {
                var l = lineList[i];
                l.topY = (top + l.topY) * scale;
                l.height = Mathf.RoundToInt(l.height * scale);
                lineList[i] = l;
            }
            for (int i = 0; i < chars.Count; i++)
            {
                var c = chars[i];
                c.cursorPos = new Vector2((left + (ext.x - lineWidths[LineOf(i)]) * ax + c.cursorPos.x) * scale, (top + c.cursorPos.y) * scale);
                c.charWidth *= scale;
                chars[i] = c;
            }
            return true;
        }

        readonly List<float> lineWidths = new List<float>();
        int LineOf(int ci)
        {
            int li = 0;
            for (int i = 0; i < lineList.Count; i++) if (lineList[i].startCharIdx <= ci) li = i;
            return li;
        }

        /// <summary>Characters and lines in block space (x from the left, y down from the top as negative).</summary>
        void Layout(string s, TextGenerationSettings st, int size, out float width, out float height, List<UICharInfo> outChars, List<UILineInfo> outLines)
        {
            float lineH = size * 1.15f * (st.lineSpacing > 0 ? st.lineSpacing : 1f);
            bool wrap = st.horizontalOverflow == HorizontalWrapMode.Wrap && st.generationExtents.x > 0;
            float maxW = st.generationExtents.x;
            float x = 0; int line = 0; width = 0;
            if (outChars != null) lineWidths.Clear();
            outLines?.Add(new UILineInfo { startCharIdx = 0, height = Mathf.RoundToInt(lineH), topY = 0 });
            bool inTag = false;
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                if (st.richText && ch == '<' && s.IndexOf('>', i) > i) inTag = true;
                float adv = inTag ? 0 : Font.Advance(ch, size);
                if (st.richText && ch == '>') inTag = false;
                if (ch == '\n' || (wrap && adv > 0 && x + adv > maxW + 0.01f && x > 0))
                {
                    if (outChars != null) lineWidths.Add(x);
                    width = Mathf.Max(width, x);
                    x = 0; line++;
                    int start = ch == '\n' ? i + 1 : i;
                    outLines?.Add(new UILineInfo { startCharIdx = start, height = Mathf.RoundToInt(lineH), topY = -line * lineH });
                    if (ch == '\n') { outChars?.Add(new UICharInfo { cursorPos = new Vector2(x, -line * lineH), charWidth = 0 }); continue; }
                }
                outChars?.Add(new UICharInfo { cursorPos = new Vector2(x, -line * lineH), charWidth = adv });
                x += adv;
            }
            if (outChars != null) lineWidths.Add(x);
            width = Mathf.Max(width, x);
            height = (line + 1) * lineH;
        }

        public float GetPreferredWidth(string str, TextGenerationSettings settings)
        {
            settings.horizontalOverflow = HorizontalWrapMode.Overflow;
            Layout(str ?? "", settings, settings.fontSize, out float w, out _, null, null);
            return w * (settings.scaleFactor > 0 ? settings.scaleFactor : 1f);
        }

        public float GetPreferredHeight(string str, TextGenerationSettings settings)
        {
            Layout(str ?? "", settings, settings.fontSize, out _, out float h, null, null);
            return h * (settings.scaleFactor > 0 ? settings.scaleFactor : 1f);
        }
    }
}
