/*
 * Lays out a card image on Unity UI from a card definition. It draws the name, with optional ruby
 * readings over its spans, and the body text, which is shrunk until it fits its box and gets
 * ability labels and keyword icons. ComposeFramedSteps is an iterator that places the art, frame,
 * cost, kind, name, body, power and credits in that order, yielding between stages; ComposeFramed
 * runs it to the end in one call. Layout rectangles are in PSD pixels and are scaled into the
 * 630x880 card using the shared psdW/psdH fields, which ComposeFramedSteps sets from the layout
 * and sets back to 960x1340 after its last stage. RubyName stores the ruby rectangles it draws in
 * RubyRects, keyed by card id and in 960x1340 space.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Melranex;
using UnityEngine;
using UnityEngine.UI;

namespace EvlaRix
{
    public static partial class CardArt
    {
        // 名前ルビ: Subがあるカードは「Sub「Main」」の形で表示する
        static void RubyName(RectTransform root, CardDef def, float x, float y, float w, float h, Color nameColor)
        {
            // Each span is a pair of visible base text and its ruby reading; a null reading means
            // the span gets no ruby.
            var spans = new List<(string, string)>();
            var cs = def.Custom;
            // Sub is tested after Ruby.Strip, so a Sub that strips down to whitespace counts as
            // absent and only Main is shown.
            bool hasSub = !string.IsNullOrWhiteSpace(Ruby.Strip(cs.Sub));
            if (hasSub)
            {
                spans.AddRange(Ruby.Parse(cs.Sub));
                spans.Add(("「", null));
                spans.AddRange(Ruby.Parse(cs.Main));
                spans.Add(("」", null));
            }
            else spans.AddRange(Ruby.Parse(cs.Main));
            // The name line contains only the base texts, so readings never appear inline.
            string text = NB(string.Concat(spans.Select(sg => sg.Item1)));
            Font nameFont = UdB;
            // Clearing the old entry first means the early return in ruby mode 1 leaves no stale
            // rectangles for this card.
            RubyRects.Remove(def.Id);
            var t = T(root, text, 29, nameColor, x, y, w, h, TextAnchor.MiddleCenter, nameFont, true, 11);
            bool darkName = nameColor.grayscale < 0.5f;
            // Mode 2 makes the name itself fully transparent, but its ruby is still laid out and
            // its rectangles are still recorded.
            if (RubyMode == 2) t.color = new Color(0, 0, 0, 0f);
            else if (!darkName) Stroke(t, 1f, 1f);
            // ルビモード1はルビを描かない
            if (RubyMode == 1) return;

            // Best Fitで実際に使われた文字サイズ
            var gen0 = new TextGenerator();
            // Populating with the Text's own settings makes fontSizeUsedForBestFit report the size
            // best fit chose; if it reports 0, the requested 29 is used.
            gen0.Populate(text, t.GetGenerationSettings(new Vector2(w, h)));
            int used = gen0.fontSizeUsedForBestFit > 0 ? gen0.fontSizeUsedForBestFit : 29;
            // The whole name is centred in the box, so a name 300 wide in a box 400 wide starts at
            // x + 50, and each span is placed from there.
            float block = Measure(nameFont, text, used);
            // Ruby is 42% of the used size but at least 9: size 29 gives round(12.18) = 12, and
            // size 20 gives 8, which is raised to 9.
            int rs = Mathf.Max(9, Mathf.RoundToInt(used * 0.42f));
            // ルビ矩形: PSD座標（960x1340）で記録する
            var rects = new List<Vector4>();
            // A dark name gets dark ruby with a white edge, and a light name gets white ruby with
            // a dark edge.
            Color strokeC = darkName ? new Color(0.05f, 0.05f, 0.06f) : Color.white;
            Color pillC = darkName ? Color.white : new Color(0.05f, 0.05f, 0.06f);
            // top assumes one line of height used, centred vertically in h; acc is the advance of
            // all earlier spans.
            float top = y + (h - used) / 2f, bx = x + (w - block) / 2f, acc = 0f;
            foreach (var (gt, gr) in spans)
            {
                // Every span's advance is added to acc, including the bracket spans and spans
                // without ruby, so later readings stay over their own base.
                float adv = Measure(nameFont, NB(gt), used);
                if (!string.IsNullOrEmpty(gr))
                {
                    // The ruby box is at least as wide as its base, so a short reading is centred
                    // over the base and a long one overhangs both sides equally.
                    float rw = Mathf.Max(adv, Measure(nameFont, gr, rs));
                    // The box is drawn 8 wider with 4 of padding on each side. Example: bx 100,
                    // acc 50, adv 60, rw 60 gives rx 146 and a box from 146 to 214, centred at 180
                    // like the base.
                    float rx = bx + acc + adv / 2f - rw / 2f - 4f;    // 中心揃え
                    // The reading sits directly above the line; its box ends 2 units below top.
                    float ry = top - rs - 2f;
                    var rt = T(root, gr, rs, strokeC, rx, ry, rw + 8f, rs + 4, TextAnchor.MiddleCenter, UdM, false, 10);
                    // Overflow keeps a reading on one line even if its measured width is slightly
                    // short.
                    rt.horizontalOverflow = HorizontalWrapMode.Overflow;
                    // ふち取り: 文字色の反対色を二方向にずらして重ねる
                    foreach (var d in new Vector2[] { new Vector2(1, -1), new Vector2(-1, 1) })
                    {
                        // Two outlines offset 0.6 on opposite diagonals give the reading an edge
                        // in the contrasting colour.
                        var o = rt.gameObject.AddComponent<Outline>();
                        o.effectColor = pillC; o.effectDistance = d * 0.6f;
                    }
                    // The recorded rectangle uses the drawn font's real width, centred in the
                    // padded box with a 2 unit margin on each side.
                    float rwid = Measure(UdM, gr, rs);
                    // Card units are scaled back to 960x1340 PSD space; for example, x 315 becomes
                    // 480 and y 440 becomes 670.
                    rects.Add(new Vector4((rx + 4f + (rw - rwid) / 2f - 2f) * 960f / 630f,
                                          ry * 1340f / 880f,
                                          (rx + 4f + (rw + rwid) / 2f + 2f) * 960f / 630f,
                                          (ry + rs + 5f) * 1340f / 880f));
                }
                acc += adv;
            }
            // Only the first eight rectangles are recorded; any further readings are still drawn.
            RubyRects[def.Id] = rects.Take(8).ToArray();
        }

        /// <summary>
        /// Adds one Outline at (d, -d) and four Shadows at 1.25·d along each axis, all in one
        /// colour, to make an edge around the text.
        /// </summary>
        static void Stroke(Text t, float d, float alpha = 1f, Color? color = null)
        {
            // The colour's own alpha is replaced by the alpha argument; the default colour is near
            // black.
            Color c = color ?? new Color(0.05f, 0.05f, 0.06f), neg = new Color(c.r, c.g, c.b, alpha);
            var o = t.gameObject.AddComponent<Outline>(); o.effectColor = neg; o.effectDistance = new Vector2(d, -d);
            foreach (var pos in new Vector2[] {
                new Vector2(d * 1.25f,0), new Vector2(-d * 1.25f,0), new Vector2(0,d * 1.25f), new Vector2(0,-d * 1.25f)})
            { var s = t.gameObject.AddComponent<Shadow>(); s.effectColor = neg; s.effectDistance = pos; }
        }

        // 文字列の描画幅（advanceの合計。字形がなければ半角幅）
        static float Measure(Font f, string s, int size)
        {
            if (string.IsNullOrEmpty(s)) return 0f;
            // Requesting the characters first makes a dynamic font rasterise them, so
            // GetCharacterInfo can find their metrics.
            f.RequestCharactersInTexture(s, size, FontStyle.Normal);
            float total = 0f;
            foreach (char ch in s)
            {
                // A character with no glyph counts as half the font size: at size 12 it adds 6.
                if (f.GetCharacterInfo(ch, out CharacterInfo ci, size, FontStyle.Normal)) total += ci.advance;
                else total += size * 0.5f;
            }
            return total;
        }

        // 文字列をピクセル幅で折り返して改行を挿入する
        static string WrapWords(Text t, string text, float width)
        {
            // unit = (表示文字列, 最終文字, 語の先頭か)。タグは次のユニットに前置、閉じタグは前のユニットに付ける
            if (string.IsNullOrEmpty(text)) return text;
            // Measuring with Overflow gives the unwrapped width, and dividing by pixelsPerUnit
            // puts it in the same units as width.
            var gen = t.cachedTextGeneratorForLayout;
            var set = t.GetGenerationSettings(Vector2.zero);
            set.horizontalOverflow = HorizontalWrapMode.Overflow;
            set.generateOutOfBounds = true;
            float ppu = Mathf.Max(1e-4f, t.pixelsPerUnit); // 0除算防止
            float Aw(string s) => gen.GetPreferredWidth(s, set) / ppu;
            // A break at a word start is only preferred when it leaves less than five "あ" widths
            // of empty space at the end of the line.
            float gap = Aw("あ") * 5f;
            // Existing newlines are kept: each source line is wrapped on its own, and an empty
            // source line stays empty.
            var src = text.Replace("\r", "").Split('\n');
            var outLines = new List<string>();
            foreach (var raw in src)
            {
                var toks = WordsOf(raw);
                // Each visible character becomes one unit; breakable marks the first character of
                // a token.
                var units = new List<(string txt, char last, bool breakable)>();
                foreach (var tok in toks)
                {
                    string buf = ""; bool start = true;
                    for (int ci = 0; ci < tok.Length; ci++)
                    {
                        char ch = tok[ci];
                        // If there is no later '>', IndexOf returns -1 and the '<' is treated as
                        // an ordinary character. Tags never form units of their own, so they add
                        // no break points.
                        if (ch == '<' && tok.IndexOf('>', ci) is int gtv && gtv > ci)
                        {
                            string tag = tok.Substring(ci, gtv - ci + 1);
                            // A closing tag directly after a character joins that unit, so it
                            // stays on the same line as the text it closes; if an opening tag is
                            // still pending, the closing tag is added to the pending tags instead.
                            if (tag.StartsWith("</") && units.Count > 0 && buf.Length == 0)
                            { var lu = units[units.Count - 1]; units[units.Count - 1] = (lu.txt + tag, lu.last, lu.breakable); }
                            else buf += tag;
                            ci = gtv; continue;
                        }
                        // Pending opening tags are placed in front of the next character.
                        units.Add((buf + ch, ch, start));
                        buf = ""; start = false;
                    }
                    if (buf.Length > 0)
                    {
                        // Tags left over at the end of a token join the last unit; if there is no
                        // unit yet, they become a unit of their own with '\0' as its last
                        // character.
                        if (units.Count > 0) { var lu = units[units.Count - 1]; units[units.Count - 1] = (lu.txt + buf, lu.last, lu.breakable); }
                        else units.Add((buf, '\0', true));
                    }
                }
                // Each line is filled greedily from unit s.
                int s = 0, n = units.Count;
                if (n == 0) { outLines.Add(""); continue; }
                while (s < n)
                {
                    // hi starts at s + 1, so a line always takes at least one unit even if that
                    // unit is wider than width; this keeps the loop moving.
                    int hi = s + 1;
                    while (hi < n && Aw(Seg(s, hi + 1, units)) <= width) hi++;
                    // If everything that is left fits, it becomes the last line.
                    if (hi >= n) { outLines.Add(Seg(s, n, units)); break; }
                    // 語の先頭で折れて行末の余りが小さければそこで折る。なければ折れる所まで戻る
                    int f = -1;
                    for (int q = hi; q > s; q--)
                        if (units[q].breakable && CanBreakBefore(units, q) && width - Aw(Seg(s, q, units)) < gap) { f = q; break; }
                    if (f < 0)
                        for (int q = hi; q > s; q--) if (CanBreakBefore(units, q)) { f = q; break; }
                    if (f < 0) f = hi;
                    // f is always greater than s, so every pass makes progress; unit f starts the
                    // next line.
                    outLines.Add(Seg(s, f, units)); s = f;
                }
            }
            var wrapped = string.Join("\n", outLines);
            // Joins units a up to b (b not included), together with their attached tags.
            static string Seg(int a, int b, List<(string txt, char last, bool breakable)> u)
            { var sb = new StringBuilder(); for (int i = a; i < b; i++) sb.Append(u[i].txt); return sb.ToString(); }
            return wrapped;
        }

        static void BodyText(Transform root, CardDef def, float x, float y, float w, float h, int maxSize = 19, bool withFlavor = true)
        {
            // BR-rarity and Evolution cards get white body text with a dark edge; all other cards
            // get dark text with a white edge.
            bool dark = Melranex.CustomCards.LookRarity(def) == "BR";
            bool aue = def.Type != Melranex.CardType.Evolution && !dark;
            Color blk = aue ? new Color(0.06f, 0.06f, 0.08f) : Color.white;
            var entries = new List<(Text t, LineKind k)>();
            // Lines starting with "<i>" are dropped, the rest pass through StripNotes, and lines
            // left blank are removed.
            var body = def.Text.Where(l => !l.StartsWith("<i>")).Select(StripNotes).Where(l => l.Trim().Length > 0).ToList();
            var fl = withFlavor ? FlavorLines(def) : new List<string>();
            Text flText = null; string flStr = "";
            if (fl.Count > 0)
            {
                flStr = NB(string.Join("\n", fl));
                var fc = U.Label(root, flStr, 16, !aue ? Color.white : new Color(0.06f, 0.06f, 0.08f),
                    TextAnchor.LowerLeft, false, 8);
                fc.font = Mincho; fc.fontStyle = FontStyle.Italic;
                var fsh = fc.gameObject.AddComponent<Shadow>();
                fsh.effectColor = new Color(fc.color.r, fc.color.g, fc.color.b, 1f);
                fsh.effectDistance = new Vector2(0.6f, -0.3f);
                if (!aue) { Stroke(fc, 0.6f, TextBoxDenser); }
                else Stroke(fc, 0.6f, TextBoxDenser, Color.white);
                fc.lineSpacing = 0.85f; fc.horizontalOverflow = HorizontalWrapMode.Wrap; fc.verticalOverflow = VerticalWrapMode.Overflow;
                // The flavor text has a bottom-left pivot, so its position sets its bottom edge;
                // it is later placed 18 above the bottom of the box.
                var fr = fc.rectTransform; fr.anchorMax = fr.anchorMin = new Vector2(0, 1); fr.pivot = new Vector2(0, 0);
                fr.sizeDelta = new Vector2(w, 10);
                flText = fc;
            }
            foreach (var l in body)
            {
                var k = KindOf(def, l); bool aura = k == LineKind.Auto || k == LineKind.Static;
                // A keyword line is one that starts with the part of any keyword before '+'.
                bool kw = def.Keywords.Any(q => l.StartsWith(q.Split('+')[0]));
                var t = NB(l);
                // キーワード行は「（」の前までを色付けする
                int pp = kw ? t.IndexOf('（') : -1;
                string has = aue ? "#b8420c" : "#ffb48a";
                if (kw) t = pp > 0 ? "<color=" + has + ">" + t.Substring(0, pp) + "</color>" + t.Substring(pp)
                    : "<color=" + has + ">" + t + "</color>";
                var e = U.Label(root, t, 18, blk, TextAnchor.UpperLeft, false, 8);
                if (aue) Stroke(e, 0.7f, TextBoxDenser, Color.white);
                else Stroke(e, 0.7f, 1f);
                // A keyword line coloured in full uses UdB; every other line uses UdDB.
                e.font = kw && pp < 0 ? UdB : UdDB; e.lineSpacing = 0.72f;
                e.horizontalOverflow = HorizontalWrapMode.Wrap; e.verticalOverflow = VerticalWrapMode.Overflow;
                // A top-left pivot lets the position (x, -cy) set the top edge of each line.
                var r = e.rectTransform; r.anchorMax = r.anchorMin = new Vector2(0, 1); r.pivot = new Vector2(0, 1);
                r.sizeDelta = new Vector2(w, 10);
                entries.Add((e, k));
            }
            // 最大サイズから1ずつ下げて、枠の高さに収まるサイズを探す
            int size = maxSize;
            float[] hs = new float[entries.Count];
            var lines = entries.Select(r => r.t.text).ToArray();
            var kwIcon = body.Select(l => def.Keywords.Any(q => l.StartsWith(q.Split('+')[0])) ? KeywordIcon(l) : null).ToArray();
            // Sizes are tried from maxSize downward, and the loop stops at the first size whose
            // total height is at most h.
            for (; size >= 9; size--)
            {
                float tot = 0;
                // Auto and Static lines get LabelIndent(size) ideographic spaces to leave room for
                // their label; keyword-icon lines get one ideographic space and two no-break
                // spaces for the icon.
                string indent = new string('\u3000', LabelIndent(size));
                for (int i = 0; i < entries.Count; i++)
                {
                    // Each size re-wraps from the original unwrapped lines kept in lines, not from
                    // the text wrapped at the previous size.
                    string ut = entries[i].Item2 == LineKind.Auto || entries[i].Item2 == LineKind.Static
                        ? indent + lines[i] : kwIcon[i] != null ? "\u3000\u00A0\u00A0" + lines[i] : lines[i];
                    entries[i].Item1.fontSize = size;
                    // Overflow leaves the wrapping to WrapWords' newlines; the 98.5% width leaves
                    // a small margin at the right.
                    entries[i].Item1.horizontalOverflow = HorizontalWrapMode.Overflow;
                    entries[i].Item1.text = WrapWords(entries[i].Item1, ut, w * 0.985f);
                    hs[i] = LayoutUtility.GetPreferredHeight(entries[i].Item1.rectTransform);
                    // Each line is followed by a gap of 0.28 of the size: at size 18, that is
                    // 5.04.
                    tot += hs[i] + size * 0.28f;
                }
                if (flText != null)
                {
                    flText.fontSize = Mathf.Max(9, Mathf.RoundToInt(size * 0.82f));
                    flText.horizontalOverflow = HorizontalWrapMode.Overflow;
                    flText.text = WrapWords(flText, flStr, w * 0.985f);
                    // The flavor text is 0.82 of the size (at least 9), and it reserves its height
                    // plus 0.3 of the size plus 18.
                    tot += LayoutUtility.GetPreferredHeight(flText.rectTransform) + size * 0.3f + 18f;
                }
                if (tot <= h) break;
            }
            float cy = y;
            for (int i = 0; i < entries.Count; i++)
            {
                var (txt, k) = entries[i];
                txt.rectTransform.anchoredPosition = new Vector2(x, -cy);
                // Each line is placed with the height measured at the chosen size, plus 2.
                txt.rectTransform.sizeDelta = new Vector2(w, hs[i] + 2f);
                if (kwIcon[i] != null)
                {
                    float isz = size * 1.25f;
                    var ich = U.Rect("kwicon", root);
                    ich.anchorMax = ich.anchorMin = new Vector2(0, 1); ich.pivot = new Vector2(0, 1);
                    ich.sizeDelta = new Vector2(isz, isz);
                    // The icon is a square 1.25 times the size, moved slightly left and up from
                    // the start of the line.
                    ich.anchoredPosition = new Vector2(x - size * 0.06f, -(cy - size * 0.1f));
                    var icr = ich.gameObject.AddComponent<RawImage>();
                    icr.texture = kwIcon[i]; icr.raycastTarget = false;
                }
                if (k == LineKind.Auto || k == LineKind.Static)
                {
                    // The label box is 4.5 times the label font wide and about one size tall, and
                    // is drawn over the indent.
                    int ls = LabelFont(size); float lw = ls * 4.5f, lh = size * 1.02f, lx = x, ly = cy + size * 0.06f;
                    var icon = P(root, k == LineKind.Auto ? AutoIcon : StaticIcon, lx, ly, lw, lh, "icon");
                    U.OutlineClassic(icon.gameObject, new Color(0f, 0f, 0f, TextBoxDenser), 1f);
                    T(icon.transform, k == LineKind.Auto ? "自動能力" : "永続能力", ls, Color.white,
                      0, 0, lw, lh, TextAnchor.MiddleCenter, UdB, false, 10);
                }
                // Lines advance by the same step as in the fit loop, so the placed text matches
                // the height that was measured.
                cy += hs[i] + size * 0.28f;
            }
            if (flText != null)
            {
                float fh = LayoutUtility.GetPreferredHeight(flText.rectTransform);
                flText.rectTransform.sizeDelta = new Vector2(w, fh + 2f);
                // The flavor text's bottom edge is 18 above the bottom of the box.
                flText.rectTransform.anchoredPosition = new Vector2(x, -(y + h - 18f));
            }
        }

        // 直接合成用（画面と同じレイアウト）: 各段階を一度に進めて組み上がったカードを返す
        static RectTransform ComposeFramed(Transform parent, CardDef def, ArtSettings s, Texture2D illust, Texture2D placeholder, Texture2D frame, FrameLayout L)
        {
            // result is set by the done callback, which the iterator calls after its last stage.
            RectTransform result = null;
            IEnumerator steps = ComposeFramedSteps(parent, def, s, illust, placeholder, frame, L, x => result = x);
            while (steps.MoveNext()) { }
            return result;
        }

        // 枠・絵・コスト・種類・名前・本文・パワー・クレジットを順に組み立てる（座標はPSD px）
        static IEnumerator ComposeFramedSteps(Transform parent, CardDef def, ArtSettings s, Texture2D illust, Texture2D placeholder, Texture2D frame, FrameLayout L, Action<RectTransform> done)
        {
            // A rect holds left, top, right and bottom in PSD pixels; for example, with psdW 960,
            // an x of 480 maps to 315.
            float ToX(Vector4 v) => v.x * 630f / psdW;
            float ToY(Vector4 v) => v.y * 880f / psdH;
            float ToW(Vector4 v) => (v.z - v.x) * 630f / psdW;
            float ToH(Vector4 v) => (v.w - v.y) * 880f / psdH;

            // The local converters read psdW/psdH when they are called, so these fields must be
            // set before any of them is used.
            psdW = L.PW; psdH = L.PH;
            var root = U.Rect("cardart", parent);
            root.sizeDelta = new Vector2(630f, 880f);
            Color civ = CivColor(def.Civ);
            bool spell = def.Type == CardType.Spell;
            SplitName(def, out string sub, out string main);
            bool br = Melranex.CustomCards.LookRarity(def) == "BR";
            // lastFrame keeps the frame that was passed in, before any BR frame replaces it.
            lastFrame = frame;
            if (br) frame = BRFrameFor(def) ?? frame;
            Color nameColor = br ? Color.white : L.NameColor;

            float ax = ToX(L.Art), ay = ToY(L.Art), aw = ToW(L.Art), ah = ToH(L.Art);
            // On BR cards the art window covers the whole card.
            if (br) { ax = 0f; ay = 0f; aw = 630f; ah = 880f; }
            var win = P(root, Color.Lerp(civ, Color.black, 0.55f), ax, ay, aw, ah, "artwin");
            // RectMask2D clips the art to the window.
            win.gameObject.AddComponent<RectMask2D>();
            Texture2D tex = illust != null ? illust : placeholder;
            if (tex != null)
            {
                var art = U.Rect("art", win.transform);
                U.Stretch(art, 0f, 0f, 0f, 0f);
                var ari = art.gameObject.AddComponent<RawImage>();
                ari.texture = tex; ari.raycastTarget = false;
                // Zoom and offsets are applied only to a real illustration; the placeholder uses
                // zoom 1 and no offset.
                ari.uvRect = CoverUV(tex, aw / ah, illust != null ? s.Zoom : 1f, illust != null ? s.Ox : 0f, illust != null ? s.Oy : 0f);
            }
            // A portrait is used only when there is no illustration and the card has one.
            var portrait = illust == null && def.Portrait != null ? Assets3D.Unit(def.Portrait) : null;
            // upperH is the height from the top of the art to the upper-area bottom, in card
            // units.
            float upperH = FY(L.UpperBottom) - ay;
            if (portrait != null)
            {
                var area = U.Rect("portraitArea", win.transform);
                area.anchorMin = new Vector2(0f, 1f); area.anchorMax = new Vector2(1f, 1f); area.pivot = new Vector2(0.5f, 1f);
                area.sizeDelta = new Vector2(0f, upperH);
                area.anchoredPosition = Vector2.zero;
                var pr = U.Rect("portrait", area);
                var pri = pr.gameObject.AddComponent<RawImage>();
                pri.texture = portrait.Tex; pri.uvRect = portrait.UV; pri.raycastTarget = false;
                LayoutPortrait(pr, s, portrait, aw, upperH * 0.97f);
            }
            else if (illust == null)
            {
                // With no illustration and no portrait, the first character of the main name is
                // drawn large and faint, or "?" if the main name is empty.
                T(win.transform, main.Length > 0 ? main.Substring(0, 1) : "?", 300, new Color(1f, 1f, 1f, 0.3f),
                  0f, 30f, aw, upperH - 40f, TextAnchor.MiddleCenter, UdB, false, 10);
            }
            // Each yield ends a stage, so a coroutine caller can spread the stages over several
            // frames.
            yield return null;

            if (br)
            {
                var shade = U.Rect("brShade", root).gameObject.AddComponent<RawImage>();
                shade.raycastTarget = false;
                shade.texture = MD.VGrad;
                // A negative UV height flips the gradient vertically; the shade is anchored at the
                // bottom and reaches 60 above the upper-area bottom.
                shade.uvRect = new Rect(0f, 1f, 1f, -1f);
                shade.color = new Color(0f, 0f, 0f, 0.62f);
                var sr = shade.rectTransform;
                sr.anchorMin = new Vector2(0f, 0f); sr.anchorMax = new Vector2(1f, 0f); sr.pivot = new Vector2(0.5f, 0f);
                sr.sizeDelta = new Vector2(0f, 880f - FY(L.UpperBottom) + 60f);
                sr.anchoredPosition = Vector2.zero;
            }
            var fr = U.Rect("frame", root);
            U.Stretch(fr, 0f, 0f, 0f, 0f);
            var fri = fr.gameObject.AddComponent<RawImage>();
            fri.texture = frame; fri.raycastTarget = false;
            // The erase material is set only when a mask exists for this card id.
            var mask = EraseMask(def.Id, false);
            if (mask != null) fri.material = EraseMaterial(mask);
            yield return null;

            Stroke(T(root, def.Cost.ToString(), 65, Color.white, ToX(L.Cost), ToY(L.Cost), ToW(L.Cost), ToH(L.Cost),
                TextAnchor.MiddleCenter, UdB, false, 10), 1.2f);
            string kind = spell ? "アクション" : def.Type == CardType.Evolution ? "EXブレイカー" : "ブレイカー";
            bool hasRace = !string.IsNullOrWhiteSpace(def.Race);
            // KindWithRace puts kind and race in one label joined by "／"; otherwise they are drawn
            // in separate boxes.
            if (L.KindWithRace)
            {
                var kt = T(root, NB(kind + (hasRace ? "／" + def.Race : "")), 18, br ? Color.white : L.KindColor,
                    ToX(L.Kind), ToY(L.Kind), ToW(L.Kind), ToH(L.Kind), TextAnchor.MiddleCenter, UdM, true, 9);
                // This label gets an edge only on BR cards or when the kind colour is light.
                if (br || L.KindColor.grayscale > 0.5f) Stroke(kt, 0.7f, br ? 1f : 0.55f);
            }
            else
            {
                Stroke(T(root, kind, 16, Color.white, ToX(L.Kind), ToY(L.Kind), ToW(L.Kind), ToH(L.Kind),
                    TextAnchor.MiddleLeft, UdM, true, 9), 0.7f, 0.55f);
                if (hasRace)
                    Stroke(T(root, NB(def.Race), 16, Color.white, ToX(L.Race), ToY(L.Race), ToW(L.Race), ToH(L.Race),
                        TextAnchor.MiddleCenter, UdM, true, 8), 0.5f);
            }
            yield return null;

            // The ruby path runs only when custom data exists and Sub or Main contains ruby
            // markup.
            if (def.Custom != null && (Ruby.Has(def.Custom.Sub) || Ruby.Has(def.Custom.Main)))
            {
                RubyName(root, def, ToX(L.Name), ToY(L.Name), ToW(L.Name), ToH(L.Name), nameColor);
            }
            else
            {
                var nt = T(root, NB(def.Name), 29, nameColor, ToX(L.Name), ToY(L.Name), ToW(L.Name), ToH(L.Name),
                    TextAnchor.MiddleCenter, UdB, true, 11);
                // As in RubyName, only light names get an edge.
                if (nameColor.grayscale > 0.5f) Stroke(nt, 1f);
            }
            yield return null;

            Vector4 bodyRect = L.Body;
            string rarity = Melranex.CustomCards.LookRarity(def);
            // SSR and BR cards narrow the body box: the left side moves 18 PSD px in, the right
            // side 22 and the bottom 12.
            if (rarity == "SSR" || rarity == "BR")
            {
                bodyRect.x += 18f;
                bodyRect.z -= 22f;
                bodyRect.w -= 12f;
            }
            BodyText(root, def, ToX(bodyRect), ToY(bodyRect), ToW(bodyRect), ToH(bodyRect), 23, true);
            yield return null;

            Vector4 powerRect = L.Power;
            // Multi-cards shift the power 100 PSD px to the right; power is drawn only for
            // non-spells whose layout gives a power rect.
            if (def.IsMulti) powerRect.x += 100f;
            if (!spell && L.Power != Vector4.zero)
                Stroke(T(root, def.PowerString, 36, Melranex.CustomCards.LookRarity(def) == "SSR" ? PowerKey : Color.white,
                    ToX(powerRect), ToY(powerRect), ToW(powerRect), ToH(powerRect), TextAnchor.MiddleLeft, UmB, true, 14), 1.2f);
            var creditColor = new Color(1f, 1f, 1f, 0.85f);
            // With no illustrator the credit is an empty string, but its Text is still created.
            string credit = string.IsNullOrEmpty(s.Illustrator) ? "" : "illus. " + s.Illustrator;
            T(root, credit, 11, creditColor, ToX(L.Credit), ToY(L.Credit), ToW(L.Credit), ToH(L.Credit),
              TextAnchor.MiddleLeft, UdM, true, 7);
            T(root, CardNo(def) + "  " + RarityStars(def.Rarity), 16, Color.white, ToX(L.Foot), ToY(L.Foot), ToW(L.Foot), ToH(L.Foot),
              TextAnchor.MiddleRight, Serif, true, 8);
            // The defaults are set back to 960x1340, the same space RubyName uses, before the
            // finished card is handed to done.
            psdW = 960f; psdH = 1340f;
            done(root);
        }
    }
}
