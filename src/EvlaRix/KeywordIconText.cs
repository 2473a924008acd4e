/*
 * Overlays a keyword icon on each line of a UI Text whose tag-free content starts with an
 * ideographic space; the rest of that line is the keyword. LateUpdate compares the text, rect size
 * and pixels-per-unit with their last values and calls Rebuild only when one changes. Rebuild
 * destroys the old icons and finds the slots. It then runs a TextGenerator with the Text's own
 * settings and places one RawImage per slot from the generated character and line positions.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace EvlaRix
{
    /// <summary>テキストの行頭に置かれたキーワード用の空白に、
    /// そのキーワードのアイコンを重ねて表示する。
    /// 位置は同じ設定の TextGenerator で文字と行の配置を求めて決め、
    /// テキストや大きさが変わったときだけ LateUpdate で作り直す。</summary>
    [RequireComponent(typeof(Text))]
    public class KeywordIconText : MonoBehaviour
    {
        public const string Slot = "\u3000";
        /// <summary>
        /// Strips rich-text tags such as &lt;b&gt;, so a line's visible start can be tested.
        /// </summary>
        private static readonly Regex Tag = new Regex(@"<[^>]*>");

        private Text t;
        private readonly List<RawImage> icons = new List<RawImage>();
        private readonly TextGenerator gen = new TextGenerator();
        private string lastText;
        private Vector2 lastSize;
        private float lastPpu;

        public static void Attach(Text t)
        {
            // The component is added only once per Text.
            if (t != null && t.GetComponent<KeywordIconText>() == null)
                t.gameObject.AddComponent<KeywordIconText>();
        }

        private void Awake() { t = GetComponent<Text>(); }

        private void LateUpdate()
        {
            var size = t.rectTransform.rect.size;
            if (t.text == lastText && size == lastSize && t.pixelsPerUnit == lastPpu) return;
            lastText = t.text;
            lastSize = size;
            lastPpu = t.pixelsPerUnit;
            Rebuild();
        }

        private void Rebuild()
        {
            foreach (var r in icons) if (r != null) Destroy(r.gameObject);
            icons.Clear();

            var s = t.text ?? "";
            if (!s.Contains(Slot) || t.rectTransform.rect.width <= 0f) return;

            // 各行のスロット位置を、タグを除いた文字位置とタグ込みの文字位置の両方で記録する。
            var slots = new List<(int gIdx, int plainIdx, Texture2D tex)>();
            int gOff = 0, pOff = 0;
            foreach (var line in s.Split('\n'))
            {
                var plain = Tag.Replace(line, "");
                if (plain.StartsWith(Slot))
                {
                    var tex = CardArt.KeywordIcon(plain.Substring(Slot.Length));
                    // A keyword with no icon texture gets no slot.
                    if (tex != null) slots.Add((gOff, pOff + line.IndexOf(Slot), tex));
                }
                // Both offsets also count the removed '\n'. gIdx counts tag-free characters and
                // plainIdx counts raw ones: for a line of "<b>", the slot, then "Guard</b>", the
                // slot is at tag-free 0 and raw 3.
                gOff += plain.Length + 1;
                pOff += line.Length + 1;
            }
            if (slots.Count == 0) return;

            gen.Populate(s, t.GetGenerationSettings(t.rectTransform.rect.size));
            var chars = gen.characters;
            var lines = gen.lines;
            if (chars.Count == 0 || lines.Count == 0) return;
            // ジェネレータの座標はピクセル単位なので pixelsPerUnit で割る
            var ppu = Mathf.Max(0.0001f, t.pixelsPerUnit);
            var rt = t.rectTransform;
            // If the generator returned an entry for every raw character, it counted the tags, so
            // the raw index is used; otherwise the tag-free index is used.
            var fromGen = chars.Count >= s.Length; // 文字情報がタグ込みの文字数ぶんあるか

            foreach (var sl in slots)
            {
                int idx = fromGen ? sl.plainIdx : sl.gIdx;
                if (idx >= chars.Count) continue;
                var line = lines[0];
                // Lines come in order, so the last one starting at or before idx is the line that
                // holds the character.
                foreach (var l in lines) if (l.startCharIdx <= idx) line = l; // その文字を含む行
                var env = line.height / ppu;
                var ico = env * 1.05f;
                var ch = chars[idx];

                var go = new GameObject("kwicon", typeof(RectTransform));
                var gt = (RectTransform)go.transform;
                gt.SetParent(rt, false);
                gt.anchorMin = gt.anchorMax = rt.pivot; // ジェネレータの座標はピボット基準

                gt.pivot = new Vector2(0f, 1f);
                gt.sizeDelta = new Vector2(ico, ico);
                // Pivot (0,1) puts the icon's top-left corner here. The icon is 5% taller than the
                // line, so it is raised by half the excess: a line height of 40 px at ppu 2 gives
                // env 20, ico 21, and y = topY/2 + 0.5.
                gt.anchoredPosition = new Vector2(ch.cursorPos.x / ppu, line.topY / ppu - (env - ico) * 0.5f);
                var ri = go.AddComponent<RawImage>();
                ri.texture = sl.tex;
                // The icon is decorative, so it does not block clicks on the UI beneath it.
                ri.raycastTarget = false;
                icons.Add(ri);
            }
        }
    }
}
