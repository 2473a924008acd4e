/*
 * Loads card frame textures from a "frames" folder under BaseDir, then under Plat.StreamingDir,
 * and lays out card body text. Single-civ frames, action frames and action-frame existence are
 * cached per civ, misses included. A pale, semi-transparent text box near the bottom of most
 * frames is thickened. A two-civ card uses a pair image if one exists, and otherwise a blend of
 * its two single-civ frames. The text helpers classify lines for labels, split Japanese text into
 * breakable words, wrap flavor text, and report bad line breaks across custom cards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using Melranex;
namespace EvlaRix {
/// <summary>カードの枠の絵と本文の字組みを扱う</summary>
public static partial class CardArt
{
    /// <summary>
    /// get returns the single-civ frame. If the card isn't multi or the first frame is missing,
    /// that result is returned unchanged. If only the second frame is missing, the first is used
    /// alone. The key includes kind and civ order, so (A,B) and (B,A) are cached as separate
    /// entries even though they can load the same pair file.
    /// </summary>
    private static Texture2D FrameFor(Melranex.CardDef def,
        System.Func<Melranex.Civ, Texture2D> get, string kind)
    {
        var a = get(def.Civ);
        if (!def.IsMulti || a == null) return a;
        var b = get(def.Civ2.Value);
        if (b == null) return a;
        var key = $"{kind}_{def.Civ}_{def.Civ2.Value}";
        if (multiFrames.TryGetValue(key, out var cache) && cache != null) return cache;
        // 専用の絵（frame_ex_{陣営1}_{陣営2}.png のように陣営の字2つで置く。順はどちらでも）が
        // あるなら、それを使う
        if (kind == "char" || kind == "ex" || kind == "action")
        {
            var pre = kind == "ex" ? "frame_ex_" : kind == "action" ? "frame_action_" : "frame_";
            var mine = LoadFrame($"{pre}{def.Civ}_{def.Civ2.Value}.png")
                ?? LoadFrame($"{pre}{def.Civ2.Value}_{def.Civ}.png");
            // Only a found pair image is cached here; otherwise the blended frame is generated and
            // cached below.
            if (mine != null) return multiFrames[key] = mine;
        }
        return multiFrames[key] = MultiFrame(a, b);
    }
    /// <summary>色相から、彩度 0.55・明度 1 の色を作る</summary>
    static Color Hue(float h) => Color.HSVToRGB(Mathf.Repeat(h, 1f), 0.55f, 1f);

    /// <summary>複合カードの枠。斜めの境目で陣営1の枠から陣営2の枠へ移し、境目と
    /// 下の切手の縁に虹色の光を置く</summary>
    static Texture2D MultiFrame(Texture2D fa, Texture2D fb)
    {
        // Blending needs both frames at the same size and readable. Otherwise fa is returned and
        // FrameFor caches it as the pair result.
        int w = fa.width, h = fa.height;
        if (fb.width != w || fb.height != h) return fa;
        Color[] pa, pb;
        try { pa = fa.GetPixels(); pb = fb.GetPixels(); } catch { return fa; }
        // Positions are authored on a 960×1340 frame and scaled to the real size; radii scale with
        // the horizontal factor only.
        float s = w / 960f, sy = h / 1340f;
        var hole = new Vector2(113 * s, 103 * sy);    // 右上の穴に重ねる
        float hr = 80 * s;                            // 切手の穴の半径
        var stampA = new Vector2(100 * s, 1265 * sy); // 左下の穴
        var stampB = new Vector2(192 * s, 1265 * sy); // 右下の穴
        float sr = 58 * s;                            // 円半径
        var pix = new Color[w * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int i = y * w + x;
                // GetPixels rows start at the bottom, so yy flips to top-down design coordinates:
                // row y=0 becomes yy=h-1.
                float yy = h - 1 - y;
                var ca = pa[i];
                var cb = pb[i];
                var p = new Vector2(x, yy);
                // 斜めの境目。右ほど陣営2の枠になる
                float seam = 480 * s + (yy - 670 * sy) * 0.32f;
                // k blends from frame 1 to frame 2 over 10·s px centred on the seam: 0 at seam-5s,
                // 0.5 on the seam, 1 at seam+5s.
                float k = Mathf.SmoothStep(0, 1, Mathf.Clamp01((x - seam) / (10 * s) + 0.5f));
                // Gaussian glow around the seam, falling to about 0.37 at 34·s px away.
                float glow = Mathf.Exp(-Mathf.Pow((x - seam) / (34 * s), 2));
                if (Vector2.Distance(p, hole) < hr)
                {
                    // 穴の中では45度の境目にする
                    float d = (x - hole.x + (yy - hole.y)) * 0.7071f;
                    k = Mathf.SmoothStep(0, 1, Mathf.Clamp01(d / (3 * s) + 0.5f));
                    glow = Mathf.Exp(-Mathf.Pow(d / (6 * s), 2));
                }
                // 左下の切手は陣営1のまま
                if (Vector2.Distance(p, stampA) < sr + 8 * s) { k = 0; glow = 0; }
                // Both the glow and the tint below are weighted by diff, so pixels where the two
                // frames match stay unchanged.
                var c = Color.Lerp(ca, cb, k);
                // Summed RGB difference times 3: a total channel difference of about 0.33 already
                // gives full strength.
                float diff = Mathf.Clamp01((Mathf.Abs(ca.r - cb.r) + Mathf.Abs(ca.g - cb.g) + Mathf.Abs(ca.b - cb.b)) * 3f);
                // The hue runs 1.4 cycles top to bottom plus 0.4 across; Hue wraps values outside
                // 0–1.
                var hue = Hue(yy / h * 1.4f + (float)x / w * 0.4f);
                c = Color.Lerp(c, Color.Lerp(hue, Color.white, 0.15f), Mathf.Clamp01(glow * 0.9f) * diff);
                c = Color.Lerp(c, c * 0.8f + hue * 0.35f, 0.3f * diff);
                // Taking the larger alpha keeps any area that is opaque in either frame.
                c.a = Mathf.Max(ca.a, cb.a);
                // 右下の切手には陣営2の枠の左下の切手を写す
                float db = Vector2.Distance(p, stampB);
                // The copy fills radius sr with a 2·s fade at its edge. The band out to sr+7s is
                // left for the ring drawn below.
                if (db < sr + 7 * s)
                {
                    // Reads the same spot relative to the left stamp in frame 2. The stamps share
                    // a row, so only x shifts: by 92 px at s=1.
                    int sx = Mathf.RoundToInt(x - (stampB.x - stampA.x));
                    if (sx >= 0 && sx < w && db < sr)
                    {
                        var src = pb[y * w + sx];
                        float t = Mathf.Clamp01((sr - db) / (2 * s));
                        // The source is treated as opaque colour weighted by its alpha, so
                        // transparent stamp pixels leave the blend untouched.
                        c = Color.Lerp(c, new Color(src.r, src.g, src.b, 1f), src.a * t);
                        c.a = Mathf.Max(c.a, src.a * t);
                    }
                }
                // 切手の縁に虹色の輪
                foreach (var st in new[] { stampA, stampB })
                {
                    float dr = Vector2.Distance(p, st);
                    // The ring peaks at radius sr+3s and is 3.2·s wide on each side. At s=1 it is
                    // nonzero between radii 57.8 and 64.2.
                    float ring = Mathf.Clamp01(1f - Mathf.Abs(dr - (sr + 3 * s)) / (3.2f * s));
                    if (ring > 0)
                    {
                        // The angle is in turns (-0.5 to 0.5), so the hue makes one full cycle
                        // around each stamp.
                        float ang = Mathf.Atan2(yy - st.y, x - st.x) / (2 * Mathf.PI);
                        c = Color.Lerp(c, Hue(ang + 0.1f), ring);
                        c.a = Mathf.Max(c.a, ring);
                    }
                }
                pix[i] = c;
            }
        // Mipmapped, with the same sampling settings LoadFrame uses; Apply(true) builds the mips.
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, true);
        tex.wrapMode = TextureWrapMode.Clamp; tex.filterMode = FilterMode.Trilinear; tex.anisoLevel = 4;
        tex.SetPixels(pix); tex.Apply(true);
        return tex;
    }
    /// <summary>
    /// True only for multi cards on the action layout whose pair image exists in either folder and
    /// either civ order. The disk is checked on every call.
    /// </summary>
    public static bool HasMultiActionFrame(Melranex.CardDef d)
    {
        if (d == null || !d.IsMulti || !ReferenceEquals(LayoutOf(d), ActionLayout)) return false;
        foreach (var dir in new[] { Path.Combine(BaseDir, "frames"), Path.Combine(Plat.StreamingDir, "frames") })
        {
            if (File.Exists(Path.Combine(dir, $"frame_action_{d.Civ}_{d.Civ2.Value}.png"))
                || File.Exists(Path.Combine(dir, $"frame_action_{d.Civ2.Value}_{d.Civ}.png")))
                return true;
        }
        return false;
    }
    static FrameLayout ActionLayoutOf(Melranex.CardDef d) => HasMultiActionFrame(d) ? MultiActionLayout : ActionLayout;
    public static bool HasMultiFrame(Melranex.CardDef d)
    {
        // The counterpart for non-action layouts; evolution cards look for the ex prefix.
        if (d == null || !d.IsMulti || ReferenceEquals(LayoutOf(d), ActionLayout)) return false;
        var pre = d.Type == CardType.Evolution ? "frame_ex_" : "frame_";
        foreach (var dir in new[] { Path.Combine(BaseDir, "frames"), Path.Combine(Plat.StreamingDir, "frames") })
        {
            if (File.Exists(Path.Combine(dir, $"{pre}{d.Civ}_{d.Civ2.Value}.png"))
                || File.Exists(Path.Combine(dir, $"{pre}{d.Civ2.Value}_{d.Civ}.png")))
                return true;
        }
        return false;
    }
    /// <summary>
    /// The first folder holding the file wins, so BaseDir overrides streaming assets. LoadImage
    /// replaces the 2×2 placeholder size. Null means the file is in neither folder, and nothing is
    /// cached here.
    /// </summary>
    static Texture2D LoadFrame(string file)
    {
        foreach (var dir in new[] { Path.Combine(BaseDir, "frames"), Path.Combine(Plat.StreamingDir, "frames") })
        {
            var path = Path.Combine(dir, file);
            if (!File.Exists(path)) continue;
            var t = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            t.LoadImage(File.ReadAllBytes(path));
            t.wrapMode = TextureWrapMode.Clamp; t.filterMode = FilterMode.Trilinear; t.anisoLevel = 4;
            // Plain and action pair frames get the thicker text box; ex frames keep theirs as
            // drawn.
            if (file.StartsWith("frame_") && !file.StartsWith("frame_ex_")) DenserTextBox(t);
            return t;
        }
        return null;
    }
    /// <summary>下から36%の、半透明で白っぽい本文の箱を濃くする（TextBoxDenser の分）</summary>
    static void DenserTextBox(Texture2D t)
    {
        // Pixel rows start at the bottom, so the first 36% of rows are the lower part of the card.
        if (t == null) return;
        Color32[] px;
        // GetPixels32 throws on textures that can't be read; those are left as they are.
        try { px = t.GetPixels32(); } catch { return; }
        int w = t.width, rows = Mathf.RoundToInt(t.height * 0.36f);
        bool changed = false;
        for (int y = 0; y < rows; y++)
            for (int x = 0; x < w; x++)
            {
                int i = y * w + x;
                var c = px[i];
                // Only semi-transparent (alpha 100–215) pixels with every channel at 180 or more
                // are changed.
                if (c.a < 100 || c.a > 215) continue;
                int min = Mathf.Min(c.r, Mathf.Min(c.g, c.b));
                if (min < 180) continue;
                // Strength rises from 0 at a minimum channel of 180 to 1 at 250. Example: min 215
                // gives k=0.5, so alpha gains half of (255-alpha)·TextBoxDenser.
                float k = Mathf.Clamp01((min - 180) / 70f);
                c.a = (byte)Mathf.Min(255, c.a + Mathf.RoundToInt((255 - c.a) * TextBoxDenser * k));
                px[i] = c;
                changed = true;
            }
        // Skips the texture upload when no pixel qualified.
        if (!changed) return;
        t.SetPixels32(px);
        t.Apply(true);
    }
    public static Texture2D FrameTex(Melranex.Civ c)
    {
        // Misses are cached as null, so a missing file isn't searched for again.
        if (frames.TryGetValue(c, out var tex)) return tex;
        tex = null;
        foreach (var dir in new[] { Path.Combine(BaseDir, "frames"), Path.Combine(Plat.StreamingDir, "frames") })
        {
            var path = Path.Combine(dir, $"frame_{c}.png");
            if (!File.Exists(path)) continue;
            tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            tex.LoadImage(File.ReadAllBytes(path));
            tex.wrapMode = TextureWrapMode.Clamp; tex.filterMode = FilterMode.Trilinear; tex.anisoLevel = 4;
            DenserTextBox(tex);
            break;
        }
        frames[c] = tex;
        return tex;
    }
    /// <summary>指定名の UDフォントを Resources から借りる。無い場合は従来どおり</summary>
    public static Font UdB => udB != null ? udB : udB = Resources.Load<Font>("Fonts/UDKakugoSmall-B") ?? U.Font;
    public static Font UdM => udM != null ? udM : udM = Resources.Load<Font>("Fonts/UDKakugoSmall-M") ?? U.Font;
    public static Font UdDB => udDB != null ? udDB : udDB = Resources.Load<Font>("Fonts/UDKakugoSmall-DB") ?? U.Font;
    public static Font UmB => umB != null ? umB : umB = Resources.Load<Font>("Fonts/UDMarugoSmall-B") ?? UdB;
    /// <summary>
    /// Maps source-image pixel coordinates to the 630×880 card space; a value equal to psdW maps to
    /// 630.
    /// </summary>
    static float FX(float px) => px * 630f / psdW;
    static float FY(float py) => py * 880f / psdH;
    /// <summary>
    /// Unlike the plain and action frames, ex frames don't get the text box thickened.
    /// </summary>
    public static Texture2D ExFrameTex(Melranex.Civ c)
    {
        if (exFrames.TryGetValue(c, out var tex)) return tex;
        tex = null;
        foreach (var dir in new[] { Path.Combine(BaseDir, "frames"), Path.Combine(Plat.StreamingDir, "frames") })
        {
            var path = Path.Combine(dir, $"frame_ex_{c}.png");
            if (!File.Exists(path)) continue;
            tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            tex.LoadImage(File.ReadAllBytes(path));
            tex.wrapMode = TextureWrapMode.Clamp; tex.filterMode = FilterMode.Trilinear; tex.anisoLevel = 4;
            break;
        }
        exFrames[c] = tex;
        return tex;
    }
    public static bool IsAction(Melranex.CardDef def) => def.Type==CardType.Spell;
    /// <summary>
    /// A spell uses the action layout only when its first civ has a single-civ action frame on
    /// disk.
    /// </summary>
    public static FrameLayout LayoutOf(Melranex.CardDef d) => IsAction(d) && ActionFrameExists(d.Civ) ? ActionLayout : CharLayout;
    public static bool ActionFrameExists(Melranex.Civ c)
    {
        // A loaded action texture answers first. Otherwise a separate existence cache is used, so
        // asking about layout never loads the image.
        if (actionFrames.TryGetValue(c, out var tex)) return tex != null;
        if (actionFrameExists.TryGetValue(c, out var found)) return found;
        found = false;
        foreach (var dir in new[] { Path.Combine(BaseDir, "frames"), Path.Combine(Plat.StreamingDir, "frames") })
        {
            if (File.Exists(Path.Combine(dir, $"frame_action_{c}.png"))) { found = true; break; }
        }
        return actionFrameExists[c] = found;
    }
    public static Texture2D ActionFrameTex(Melranex.Civ c)
    {
        if (actionFrames.TryGetValue(c, out var tex)) return tex;
        tex = null;
        foreach (var dir in new[] { Path.Combine(BaseDir, "frames"), Path.Combine(Plat.StreamingDir, "frames") })
        {
            var path = Path.Combine(dir, $"frame_action_{c}.png");
            if (!File.Exists(path)) continue;
            tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            tex.LoadImage(File.ReadAllBytes(path));
            tex.wrapMode = TextureWrapMode.Clamp; tex.filterMode = FilterMode.Trilinear; tex.anisoLevel = 4;
            DenserTextBox(tex);
            break;
        }
        actionFrames[c] = tex;
        return tex;
    }
    /// <summary>本文の1行の種類（見出しの札の出し分けに使う）</summary>
    public static LineKind KindOf(Melranex.CardDef def, string l)
    {
        if (l.StartsWith("<i>")) return LineKind.Flavor;
        if (l.StartsWith("ラストワード")) return LineKind.None;
        if (l == "霊力ゾーンに置かれたターンに霊力を生み出さない。") return LineKind.None;
        if (l == "このカードは発動後、場に残り続ける。") return LineKind.None;
        if (l.StartsWith("このカードは、") && l.EndsWith("でもプレイできる。")) return LineKind.None;
        if (def.Keywords.Any(k => l.StartsWith(k.Split('+')[0]))) return LineKind.Keyword;
        if (def.Type == CardType.Spell && !CustomCards.IsDurable(def)) return LineKind.None;
        if (l.Contains("時、") || l.Contains("時に、") || l.Contains("はじめに、") || l.Contains("終わりに、")) return LineKind.Auto;
        return LineKind.Static;
    }
    /// <summary>
    /// The label is 66% of body size, minimum 7. LabelIndent counts body-size characters: size 15
    /// gives label 10 and indent ceil((45+4.5)/15)=4.
    /// </summary>
    static int LabelFont(int size) => Mathf.Max(7, Mathf.RoundToInt(size * 0.66f));
    static int LabelIndent(int size) => Mathf.CeilToInt((LabelFont(size) * 4.5f + size * 0.3f) / size);
    /// <summary>Resources に入れたキーワードの絵</summary>
    public static Texture2D KeywordIcon(string line)
    {
        // Each icon is loaded once and kept. Null means the line starts with none of the four
        // keywords.
        if (line.StartsWith("防御結界")) return iconBarrier != null ? iconBarrier : iconBarrier = Resources.Load<Texture2D>("Icons/kw_barrier");
        if (line.StartsWith("食らいボム")) return iconBomb != null ? iconBomb : iconBomb = Resources.Load<Texture2D>("Icons/kw_bomb");
        if (line.StartsWith("２Hitブレイク")) return iconDouble != null ? iconDouble : iconDouble = Resources.Load<Texture2D>("Icons/kw_double");
        if (line.StartsWith("３Hitブレイク")) return iconTriple != null ? iconTriple : iconTriple = Resources.Load<Texture2D>("Icons/kw_triple");
        return null;
    }
    static List<string> FlavorLines(Melranex.CardDef def) =>
        def.Text.Where(l => l.StartsWith("<i>")).Select(l => l.Replace("<i>", "").Replace("</i>", "")).ToList();
    /// <summary>フレーバーの1文を14字までの行に割る。読点や空白の後、かなから漢字への変わり目を好む</summary>
    static string FlavorWrap(string l)
    {
        // Katakana counts as Kanji here, so a kana-to-katakana change also earns the break bonus.
        bool Hira(char ch) => ch >= '\u3041' && ch <= '\u3096';
        bool Kanji(char ch) => ch >= '\u4E00' && ch <= '\u9FAF' || ch == '々' || ch >= '\u30A1' && ch <= '\u30FA';
        if (l.Length <= 14) return l;
        // lines is the ceiling of length/14, and ideal is the even share per line.
        int lines = (l.Length + 14 - 1) / 14;
        float ideal = (float)l.Length / lines;
        int best = -1;
        float bestScore = float.MaxValue;
        for (int i = 2; i <= Math.Min(14, l.Length - 2); i++)
        {
            // The break goes before l[i], so closing marks and small kana are never allowed to
            // start a line.
            if ("、。，．！？!?」』）)ーゃゅょっぁぃぅぇぉャュョッァィゥェォ…".IndexOf(l[i]) >= 0) continue;
            float score = Math.Abs(i - ideal);
            char prev = l[i - 1], next = l[i];
            // Example: for 20 characters, ideal is 10. A break after '、' at 8 scores 2-3=-1, which
            // beats 10 between two kanji (0+2=2).
            if (prev == '、' || prev == '，' || prev == ' ' || prev == '\u3000') score -= 3f;
            else if (Hira(prev) && Kanji(next)) score -= 2f;
            else if (Kanji(prev) && Kanji(next) || Hira(prev) && Hira(next)) score += 2f;
            if (score < bestScore) { bestScore = score; best = i; }
        }
        if (best < 0) best = Math.Min(14, (l.Length + 1) / 2);
        // The remainder is wrapped recursively until it fits in 14 characters.
        return l.Substring(0, best).TrimEnd() + "\n" + FlavorWrap(l.Substring(best).TrimStart());
    }
    static void FlavorText(Transform root, Melranex.CardDef def, float x, float y, float w, float h)
    {
        var lines = FlavorLines(def);
        if (lines.Count == 0) return;
        // Inserts a newline after each sentence-ending mark unless a newline or closing bracket
        // already follows it.
        var text = System.Text.RegularExpressions.Regex.Replace(string.Join("\n", lines), "([。！？!?])(?=[^\n」』）])", "$1\n");
        text = string.Join("\n", text.Split('\n').Select(FlavorWrap));
        var t = T(root, text, 14, Color.white, x, y, w, h, TextAnchor.MiddleLeft, UdB, true, 9);
        t.lineSpacing = 0.85f;
        t.horizontalOverflow = HorizontalWrapMode.Wrap;
        Stroke(t, 0.35f, 0.55f, null);
    }
    static CharKind KindOfChar(char c)
    {
        if (c >= '\u4E00' && c <= '\u9FFF' || c == '々' || c == '〆' || c == 'ヶ') return CharKind.Kanji;
        if (c >= '\u3041' && c <= '\u309F') return CharKind.Hira;
        if (c >= '\u30A1' && c <= '\u30FA' || c == 'ー' || c == 'ヽ' || c == 'ヾ') return CharKind.Kata;
        if (char.IsLetterOrDigit(c) || "+-:/.%×＋－：％０１２３４５６７８９".IndexOf(c) >= 0) return CharKind.Alnum;
        if ("、。，．・」』）】〕〉》！？!?…ゃゅょっぁぃぅぇぉャュョッァィゥェォ".IndexOf(c) >= 0) return CharKind.Close;
        if ("「『（【〔〈《".IndexOf(c) >= 0) return CharKind.Open;
        if (c == '\u3000' || c == '\u00A0' || c == ' ') return CharKind.Space;
        return CharKind.Other;
    }
    /// <summary>改行してよい切れ目ごとに語へ分ける。開きタグは次の字に、閉じタグは前の語に付ける</summary>
    static List<string> WordsOf(string s)
    {
        var words = new List<string>();
        var cur = new System.Text.StringBuilder();
        string pending = "";
        var prev = CharKind.Other;
        bool hasBody = false;
        void Flush()
        {
            if (cur.Length > 0) { words.Add(cur.ToString()); cur.Clear(); }
            hasBody = false;
        }
        for (int i = 0; i < s.Length; i++)
        {
            char ch = s[i];
            if (ch == '<')
            {
                int end = s.IndexOf('>', i);
                // A '<' with no later '>' is kept as an ordinary character.
                if (end > i)
                {
                    var tag = s.Substring(i, end - i + 1);
                    // Opening tags wait in pending until the next visible character, so a tag
                    // can't end up alone at a line end.
                    if (tag.StartsWith("</")) cur.Append(tag); else pending += tag;
                    i = end;
                    continue;
                }
            }
            var kind = KindOfChar(ch);
            bool join;
            // The first character always joins. Closers stay with the previous word, and the
            // character after an opener or space joins it. A space therefore starts a new word and
            // leads the following text. Hiragana after a closer starts a new word.
            if (!hasBody) join = true;
            else if (kind == CharKind.Close) join = true;
            else if (prev == CharKind.Open || prev == CharKind.Space) join = true;
            else if (kind == CharKind.Hira) join = prev != CharKind.Close;
            else if (kind == prev && (kind == CharKind.Kanji || kind == CharKind.Kata || kind == CharKind.Alnum)) join = true;
            else join = kind == CharKind.Kata && prev == CharKind.Kanji || kind == CharKind.Kanji && prev == CharKind.Kata;
            if (!join) Flush();
            if (pending.Length > 0) { cur.Append(pending); pending = ""; }
            cur.Append(ch);
            hasBody = true;
            prev = kind;
        }
        // Opening tags with no following character are attached to the last word.
        if (pending.Length > 0) cur.Append(pending);
        Flush();
        return words;
    }
    /// <summary>自作カードの本文を折り返し、数字で終わる行や次の字が入るのに空いた行を数える</summary>
    public static string TestWrapReport(out int bad)
    {
        bad = 0;
        var sb = new System.Text.StringBuilder();
        var go = new GameObject("wrapTest");
        var c = go.AddComponent<Text>();
        c.horizontalOverflow = HorizontalWrapMode.Overflow;
        c.supportRichText = true;
        float box = 525.52826f;
        int total = 0;
        foreach (var def in CardDB.All.Values.Where(x => x.Custom != null).OrderBy(x => x.Id)) foreach (var raw in def.Text)
        {
            var flavor = raw.StartsWith("<i>");
            var s = flavor ? raw.Replace("<i>", "").Replace("</i>", "") : StripNotes(raw);
            if (s.Trim().Length==0) continue;
            foreach (var size in new[] { 18, 15 })
            {
                c.font = flavor ? Mincho : UdDB; c.fontStyle = flavor ? FontStyle.Italic : FontStyle.Normal;
                // Flavor lines are measured in italic at 82% size: 18→15, 15→12.
                c.fontSize = flavor ? Mathf.RoundToInt(size * 0.82f) : size;
                var gen = c.cachedTextGeneratorForLayout; var st = c.GetGenerationSettings(Vector2.zero);
                st.horizontalOverflow = HorizontalWrapMode.Overflow; st.generateOutOfBounds = true;
                // Guards against a zero pixels-per-unit before dividing widths.
                var ppu = Mathf.Max(0.0001f, c.pixelsPerUnit);
                float Wd(string str) => gen.GetPreferredWidth(str, st) / ppu;
                var wrapped = WrapWords(c, NB(s), box);
                var lines = wrapped.Split('\n');
                for (int i = 0; i < lines.Length; i++)
                {
                    total++;
                    var vis = System.Text.RegularExpressions.Regex.Replace(lines[i], "<[^>]+>", "");
                    // The last line and tag-only lines are counted in total but not checked.
                    if (i == lines.Length - 1 || vis.Length == 0) continue;
                    var next = System.Text.RegularExpressions.Regex.Replace(lines[i + 1], "<[^>]+>", "");
                    bool digitEnd = IsDigitChar(vis[vis.Length - 1]);
                    float slack = box - Wd(lines[i]);
                    bool canFit = slack >= Wd("あ") * 5 && next.Length>0 && Wd(lines[i] + next[0]) <= box;
                    if (digitEnd || canFit)
                    {
                        bad++;
                        if (bad <= 30) sb.AppendFormat("NG {0} 大きさ{1} {2}：「{3}」／「{4}」\n", def.Id, size, digitEnd ? "数字で終わる" : "空き" + (slack / Wd("あ")).ToString("0.0") + "字", vis, next);
                    }
                }
            }
        }
        // Destroy is deferred by Unity, but the temporary Text isn't used after this point.
        UnityEngine.Object.Destroy(go);
        // The summary is prepended after counting so it appears first.
        sb.Insert(0, $"改行の確認：{total}行、決まりを破った行 {bad}\n");
        return sb.ToString();
    }
    /// <summary>
    /// Removes full-width parenthesised notes, nested ones included: "攻撃する（説明）" becomes "攻撃する". An
    /// unmatched '）' is kept, an unclosed '（' drops the rest of the line, and trailing whitespace
    /// is trimmed.
    /// </summary>
    public static string StripNotes(string s)
    {
    if (string.IsNullOrEmpty(s) || s.IndexOf('（') < 0) return s;
    var r = new System.Text.StringBuilder(); int d = 0;
    foreach (var c in s) {
        if (c == '（') d++; else if (c == '）' && d > 0) d--;
        else if (d == 0) r.Append(c);
    }
    return r.ToString().TrimEnd();
    }
    /// <summary>
    /// Accepts both ASCII and full-width digits.
    /// </summary>
    static bool IsDigitChar(char c) => c >= '0' && c <= '9' || c >= '０' && c <= '９';
}
}
