/*
 * Loads, caches and lays out card art, and builds one card as a tree of UI objects. Pictures are
 * read through SecureImage, downscaled once and kept per card id; ids that failed are remembered
 * until Invalidate clears them. Composition settings (zoom, offsets, illustrator, flavor flag) are
 * read lazily from one JSON file into a shared dictionary, changed in place through Settings and
 * written back by SaveSettings. Compose uses a frame picture when one exists for the card and
 * otherwise stacks panels, gradients and labels, drawing on the lazily built gradient, circle and
 * holo textures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace EvlaRix
{
    // カード絵の保存・読み込み・構図調整と、カード1枚の合成。
    // 構図はcards/_settings.json
    public static partial class CardArt
    {
        /// <summary>
        /// Card size in UI units. The hand-built layout in ComposeCard places every part with pixel
        /// offsets inside this 630×880 box.
        /// </summary>
        public const int W = 630, H = 880;
        /// <summary>
        /// Stays null until LoadSettings first runs, and then holds every entry that was parsed
        /// plus any that Settings added.
        /// </summary>
        static Dictionary<int, ArtSettings> settings;  // 一度読んだものは使い回す

        public static string BaseDir => Plat.DataDir;
        public static string CardsDir => Path.Combine(BaseDir, "cards");
        public static string IllustDir => Path.Combine(BaseDir, "illust");
        static string SettingsPath => Path.Combine(CardsDir, "_settings.json");

        // OS側のフォントから動的に作る
        static Font serif;
        public static Font Serif
        {
            get
            {
                // CreateDynamicFontFromOSFont takes a list of names and uses the ones installed on
                // the machine, so the same code works on systems without Times New Roman. It is
                // built once and reused.
                if (serif == null) serif = Font.CreateDynamicFontFromOSFont(
                    new[] { "Times New Roman", "Yu Mincho", "游明朝", "MS PMincho", "Noto Serif CJK JP", "Noto Serif JP", "Noto Serif" }, 32);
                return serif;
            }
        }
        // カードの№(例 000002 表記→NoKey=2)
        public static int NoKey(Melranex.CardDef d)
        {
            // Only a six-character number counts, so "000002" gives 2, while "2" or "0000002"
            // falls through to the id rule.
            if (d.Custom != null && (d.Custom.No ?? "").Length == 6 && int.TryParse(d.Custom.No, out int n)) return n;
            // Six digits cap custom numbers at 999999, so for example id 45 becomes 1000045 and
            // always sorts after every numbered card.
            return 1000000 + d.Id;   // 番号なしは末尾へ
        }
        /// <summary>レア度の☆表示</summary>
        public static string RarityStars(string r)
        {
            // The rarity is normalised first, and any value that matches none of the cases shows
            // as a single star.
            switch (Melranex.CustomCards.FixRarity(r))
            {
                case "BR": return "BR★★★★★";
                case "PR": return "PR";
                case "SSR": return "☆★★★★";
                case "SR": return "☆☆★★★";
                case "R": return "☆☆☆★★";
                default: return "☆☆☆☆★";
            }
        }

        static Font mincho;
        public static Font Mincho
        {
            get
            {
                // Same lazy, one-time creation as Serif, but this list has no Latin serif face at
                // its head.
                if (mincho == null) mincho = Font.CreateDynamicFontFromOSFont(
                    new[] { "Yu Mincho", "游明朝", "MS PMincho", "MS Mincho", "Yu Gothic UI", "Noto Serif CJK JP", "Noto Serif JP", "Noto Sans CJK JP" }, 32);
                return mincho;
            }
        }

        public static void EnsureDirs()
        {
            Directory.CreateDirectory(CardsDir);
            Directory.CreateDirectory(IllustDir);
        }

        static string FindImage(string dir, int id)
        {
            // The id in decimal is the file stem looked up in the folder. A null result means no
            // picture, and callers treat it that way.
            string s = SecureImage.Find(dir, id.ToString());
            return s;
        }

        /// <summary>読み込み済みの絵か(ディスクは見ない)</summary>
        public static bool CardTexCached(int id) => cardTex.ContainsKey(id);

        /// <summary>絵を読んで縮小して返す。結果は覚えておき、読めなかった番号も再挑戦しない</summary>
        public static Texture2D GetCardTex(int id)
        {
            // Hits are returned before the disk is touched, so a picture replaced on disk shows up
            // only after Invalidate(id).
            if (cardTex.TryGetValue(id, out var t)) return t;
            // An id that failed before, whether it had no file or could not be decoded, is not
            // looked up again until Invalidate removes it from this set.
            if (missing.Contains(id)) return null;
            string path = FindImage(CardsDir, id);
            if (path == null) { missing.Add(id); return null; }
            try
            {
                var full = new Texture2D(2, 2);
                // The 2×2 size is only a start value, because LoadImage resizes the texture to the
                // decoded picture.
                ImageConversion.LoadImage(full, SecureImage.Read(path));
                var small = Downscale(full, 360);                 // 幅360まで縮小
                // Downscale always returns a new texture, even for small pictures, so the
                // full-size source can be destroyed here without affecting the cached result.
                UnityEngine.Object.Destroy(full);
                cardTex[id] = small;
                return small;
            }
            catch (Exception e) { Debug.LogWarning(e); missing.Add(id); return null; }
        }

        /// <summary>覚えた絵を捨てて、次に読み直させる</summary>
        public static void Invalidate(int id)
        {
            // The cached texture is destroyed and not just dropped, so anything still showing it
            // loses its picture. Callers should reload through GetCardTex afterwards.
            if (cardTex.TryGetValue(id, out var t) && t != null) UnityEngine.Object.Destroy(t);
            cardTex.Remove(id);
            missing.Remove(id);
            // Both caches are cleared, so the next GetCardTex reads the disk again, and FaceCache
            // is told to forget the same id.
            FaceCache.Forget(id);
        }

        /// <summary>
        /// Always looks at the disk and ignores both caches.
        /// </summary>
        public static bool HasCardImage(int id) => FindImage(CardsDir, id) != null;

        /// <summary>幅targetWまで縮める。元から小さければ写しを作って返す</summary>
        internal static Texture2D Downscale(Texture2D src, int targetW)
        {
            if (src.width <= targetW)
            {
                // The small branch copies pixels on the CPU with GetPixels32 instead of using a
                // GPU blit, and the result keeps mipmaps.
                src.Apply(true);
                var copy = new Texture2D(src.width, src.height, TextureFormat.RGBA32, true);
                copy.SetPixels32(src.GetPixels32());
                copy.Apply(true);
                return copy;
            }
            // The height keeps the aspect ratio. For example, 1260×1760 scaled to width 360 gives
            // round(1760·360/1260) = round(502.86) = 503.
            int th = Mathf.RoundToInt(src.height * (float)targetW / src.width);
            var rt = RenderTexture.GetTemporary(targetW, th, 0, RenderTextureFormat.ARGB32);
            // The GPU blit does the scaling, and ReadPixels then copies the temporary render
            // target back into a readable texture.
            Graphics.Blit(src, rt);
            var prev = RenderTexture.active;
            RenderTexture.active = rt;
            var small = new Texture2D(targetW, th, TextureFormat.RGBA32, true);
            small.ReadPixels(new Rect(0, 0, targetW, th), 0, 0);
            small.Apply();
            // The previous active render target is restored and the temporary one released, so
            // this can run in the middle of other rendering without leaking.
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            small.filterMode = FilterMode.Trilinear;
            return small;
        }

        public static string IllustPath(int id) => FindImage(IllustDir, id);

        /// <summary>
        /// Unlike GetCardTex, this returns the full-size picture and keeps no cache. The caller
        /// owns the texture and must destroy it.
        /// </summary>
        public static Texture2D LoadIllust(int id)
        {
            string path = IllustPath(id);
            if (path == null) return null;
            var t = new Texture2D(2, 2);
            ImageConversion.LoadImage(t, SecureImage.Read(path));
            t.filterMode = FilterMode.Trilinear; t.wrapMode = TextureWrapMode.Clamp;
            return t;
        }

        public static void ImportIllust(int id, string srcPath)
        {
            // The source bytes are handed to SecureImage.Write as they are, under the name id plus
            // ".sbi" in the illust folder.
            SecureImage.Write(Path.Combine(IllustDir, id + ".sbi"), File.ReadAllBytes(srcPath));
        }

        public static void RemoveIllust(int id) => SecureImage.Delete(IllustDir, id.ToString());

        public static ArtSettings Settings(int id)
        {
            LoadSettings();
            // A missing id gets a default entry that is stored in the shared dictionary, so
            // changes to the returned object are kept and written by the next SaveSettings.
            if (!settings.TryGetValue(id, out var s)) settings[id] = s = new ArtSettings();
            return s;
        }

        static void LoadSettings()
        {
            // Loading happens only once. Because the empty dictionary is assigned before reading,
            // an unreadable or wrongly shaped file leaves the settings empty for the rest of the
            // session.
            if (settings != null) return;
            settings = new Dictionary<int, ArtSettings>();
            try
            {
                if (!File.Exists(SettingsPath)) return;
                // Numbers come back as double. An entry with a missing key or wrong type is
                // skipped, and the other entries are kept.
                foreach (var kv in (Dictionary<string, object>)Melranex.Json.Parse(File.ReadAllText(SettingsPath)))
                {
                    try
                    {
                        // The casts throw when a value has the wrong type or a key is missing. The
                        // inner catch then skips only that one card.
                        var o = (Dictionary<string, object>)kv.Value;
                        settings[int.Parse(kv.Key)] = new ArtSettings
                        {
                            Zoom = (float)(double)o["zoom"], Ox = (float)(double)o["ox"], Oy = (float)(double)o["oy"],
                            Illustrator = (string)o["illustrator"], Flavor = (bool)o["flavor"]
                        };
                    }
                    catch (Exception ex) { Debug.LogWarning("_settings.json " + kv.Key + ": " + ex.Message); }
                }
            }
            catch (Exception e) { Debug.LogWarning(e); }
        }

        public static void SaveSettings()
        {
            // LoadSettings runs first, so saving before any read does not overwrite the file with
            // an empty set.
            LoadSettings();
            Directory.CreateDirectory(CardsDir);
            var top = new Dictionary<string, object>();
            // Every entry in memory is written, including default ones that Settings created only
            // because they were looked up.
            foreach (var kv in settings)
                top[kv.Key.ToString()] = new Dictionary<string, object>
                {
                    { "zoom", (double)kv.Value.Zoom }, { "ox", (double)kv.Value.Ox }, { "oy", (double)kv.Value.Oy },
                    { "illustrator", kv.Value.Illustrator ?? "" }, { "flavor", kv.Value.Flavor }
                };
            File.WriteAllText(SettingsPath, Melranex.Json.Write(top));
        }

        // ---------- カード合成 ----------

        /// <summary>上が明るく下が暗いグラデ1ピクセル幅(RawImageに伸ばす)</summary>
        static Texture2D grad;
        static Texture2D Grad
        {
            get
            {
                if (grad != null) return grad;
                const int N = 128;
                grad = new Texture2D(1, N, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
                for (int i = 0; i < N; i++)
                {
                    // Brightness rises linearly from 0.62 at row 0 (the bottom) to 1.0 at row 127
                    // (the top). Tinting the RawImage multiplies this ramp, so the accent color
                    // gets darker toward the bottom.
                    float v = 0.62f + 0.38f * (i / (float)(N - 1));
                    grad.SetPixel(0, i, new Color(v, v, v, 1)); // 0=下
                }
                grad.Apply();
                return grad;
            }
        }

        static Sprite circle;                // 円(中心が明るく縁へ向けて暗い)
        static Texture2D circleTex;
        // 一度作った円は使い回す
        public static Sprite Circle
        {
            get
            {
                if (circle != null) return circle;
                const int n = 128;
                circleTex = new Texture2D(n, n, TextureFormat.RGBA32, false);
                for (int y = 0; y < n; y++)
                    for (int x = 0; x < n; x++)
                    {
                        // The +0.5 moves the sample to the pixel centre, so the disc is symmetric
                        // about the middle of the 128×128 grid.
                        float dx = x - n / 2 + 0.5f, dy = y - n / 2 + 0.5f;
                        float d = Mathf.Sqrt(dx * dx + dy * dy);
                        // Alpha is 1 up to distance 63 and falls to 0 across the last pixel before
                        // the radius of 64.
                        float a = Mathf.Clamp01(n / 2f - d);   // 縁は1pxでぼかす
                        // Brightness goes from 1 at the centre to 1 − 0.35 = 0.65 at the rim, so a
                        // gem tinted with this sprite shows a soft shading.
                        float v = 1f - TextBoxDenser * Mathf.Clamp01(d / (n / 2f));
                        circleTex.SetPixel(x, y, new Color(v, v, v, a));
                    }
                circleTex.Apply();
                circle = Sprite.Create(circleTex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f));
                return circle;
            }
        }

        /// <summary>色を暗く寄せる割合</summary>
        public const float TextBoxDenser = 0.35f;

        static Font udB, udM, udDB, umB;
        static Texture2D iconBarrier, iconBomb, iconDouble, iconTriple;

        /// <summary>文明ごとの背景画像。見つからなければnull</summary>
        public static Texture2D Background(Melranex.Civ c)
        {
            // Null results are cached too, so a civilisation without a picture is searched for
            // only once.
            if (backgrounds.TryGetValue(c, out var t)) return t;
            t = null;
            // The data folder is checked before the streaming folder, and the first file found is
            // used.
            foreach (string dir in new[] { Path.Combine(BaseDir, "frames"), Path.Combine(Plat.StreamingDir, "frames") })
            {
                string p = Path.Combine(dir, $"bg_{c}.png");
                // The name "shared_bg" is the tag that ReleasePlaceholder checks, so that one
                // texture shared by many cards is never destroyed.
                if (File.Exists(p)) { t = new Texture2D(2, 2, TextureFormat.RGBA32, true); ImageConversion.LoadImage(t, File.ReadAllBytes(p)); t.wrapMode = TextureWrapMode.Clamp; t.filterMode = FilterMode.Trilinear; t.name = "shared_bg"; break; }
            }
            backgrounds[c] = t;   // 見つからなくても覚える(何百枚も探し直さない)
            return t;
        }

        /// <summary>共有の背景以外なら破棄する。共有かどうかは名前で見る</summary>
        public static void ReleasePlaceholder(Texture2D t)
        {
            // Generated placeholders have no name tag, so they are destroyed here. Shared
            // backgrounds stay alive because they are cached.
            if (t != null && t.name != "shared_bg") UnityEngine.Object.Destroy(t);
        }

        /// <summary>絵の無いカード用の代わりの絵。背景画像が無ければ文明の色で波模様を作る</summary>
        public static Texture2D Placeholder(Melranex.CardDef def)
        {
            Texture2D shared = Background(def.Civ);
            // The shared texture is returned as it is, not copied, so callers must free it only
            // through ReleasePlaceholder.
            if (shared != null) return shared;             // 背景画像があれば共有
            int w = 280, h = 190;
            Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            Color dark = Color.Lerp(CivColor(def.Civ), Color.black, TextBoxDenser);
            Color pale = Color.Lerp(CivColor(def.Civ), Color.white, 0.45f);
            // The seed comes from the card id, so the same card always gets the same centre and
            // ripple frequency (0.08 to 0.14) across runs.
            var rng = new System.Random(def.Id * 7919);
            float cx = (float)rng.NextDouble() * w, cy = (float)rng.NextDouble() * h;
            float waves = 0.08f + (float)rng.NextDouble() * 0.06f;
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
            {
                float d = Mathf.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));
                float w2 = 0.5f + 0.5f * Mathf.Sin(d * waves);
                float v = (float)(x + y) / (w + h);
                // The mix is 55% diagonal ramp, plus ripples that fade with distance from the
                // random centre, plus 0.1, clamped to 0..1. A value of 0 gives the dark color and
                // 1 the pale one.
                t.SetPixel(x, y, Color.Lerp(dark, pale, Mathf.Clamp01(0.55f * v + 0.3f * w2 * (1f - d / (w * 1.2f)) + 0.1f)));
            }
            t.Apply();
            return t;
        }

        /// <summary>
        /// Anchors at the parent's top-left and negates y, so x and y are measured down and right
        /// from the card's top-left corner, like screen pixels. Raycasts are off so the card does
        /// not block clicks.
        /// </summary>
        static Image P(Transform parent, Color c, float x, float y, float w, float h, string name = "p")
        {
            var g = U.Panel(parent, c, name);
            var r = g.rectTransform;
            r.anchorMin = r.anchorMax = new Vector2(0, 1);
            r.pivot = new Vector2(0, 1);
            r.anchoredPosition = new Vector2(x, -y);
            r.sizeDelta = new Vector2(w, h);
            g.raycastTarget = false;
            return g;
        }

        /// <summary>
        /// Same top-left placement as P, but stretches the shared 1-pixel gradient over the
        /// rectangle and tints it with c.
        /// </summary>
        static RawImage GradP(Transform parent, Color c, float x, float y, float w, float h)
        {
            var rt = U.Rect("g", parent);
            rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
            rt.pivot = new Vector2(0, 1);
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
            var ri = rt.gameObject.AddComponent<RawImage>();
            ri.texture = Grad; ri.color = c; ri.raycastTarget = false;
            return ri;
        }

        /// <summary>
        /// Same top-left placement as P. A font of null keeps the one U.Label chose, and fit and
        /// min pass auto-sizing options through to it.
        /// </summary>
        static Text T(Transform parent, string s, int size, Color c, float x, float y, float w, float h,
                      TextAnchor a, Font f = null, bool fit = true, int min = 10)
        {
            var t = U.Label(parent, s, size, c, a, fit, min);
            if (f != null) t.font = f;
            var r = t.rectTransform;
            r.anchorMin = r.anchorMax = new Vector2(0, 1);
            r.pivot = new Vector2(0, 1);
            r.anchoredPosition = new Vector2(x, -y);
            r.sizeDelta = new Vector2(w, h);
            return t;
        }

        public static Color CivColor(Melranex.Civ c)
        {
            switch (c)
            {
                case Melranex.Civ.Light:    return new Color(0.98f, 0.82f, 0.30f);
                case Melranex.Civ.Water:    return new Color(0.20f, 0.50f, 0.95f);
                case Melranex.Civ.Darkness: return new Color(0.32f, 0.26f, 0.38f);
                case Melranex.Civ.Fire:     return new Color(0.88f, 0.20f, 0.12f);
                default:                  return new Color(0.22f, 0.64f, 0.26f);
            }
        }


        /// <summary>
        /// 立ち絵を絵の枠の下端中央に合わせて置く。大きさと位置は構図設定(拡大率・ずらし)から
        /// </summary>
        public static void LayoutPortrait(RectTransform pr, ArtSettings s, Assets3D.UnitArt art, float aw, float ah)
        {
            // The height is the art height times 0.97 times the zoom, with zoom held to at least
            // 0.3. For example, ah 468 and zoom 1 give 453.96, and the width follows from the
            // unit's aspect.
            float fit = ah * 0.97f * Mathf.Max(0.3f, s.Zoom);    // 絵の大きさ(拡大率)
            float wFit = fit * art.Aspect;
            pr.anchorMin = pr.anchorMax = new Vector2(0.5f, 0);
            pr.pivot = new Vector2(0.5f, 0);
            pr.sizeDelta = new Vector2(wFit, fit);
            // The offsets are negated and scaled by half the frame size, so Ox 0.2 in a 578-wide
            // frame moves the figure 57.8 units to the left of the bottom centre.
            pr.anchoredPosition = new Vector2(-s.Ox * aw * 0.5f, -s.Oy * ah * 0.5f);
        }

        public const int WrapMaxSpareChars = 5;
        public static int RubyMode = 0;
        private const int Layer = 31;
        public static double DiagUiBuild, DiagUiRender, DiagUiRead, DiagUiCompose;

        static Texture2D lastFrame;
        public const int EraseW = 480, EraseH = 670;
        static Material eraseMat;
        public static string LastOpenedFolder;

        static Color32[][] bufSet;
        static bool bufBusy;

        public static bool SyncReadback = false;

        // 空白で改行されないようにする
        static string NB(string s) => s.Replace(' ', '\u00A0');

        /// <summary>長い名前は「」の前後で2行に分ける</summary>
        public static string TwoLineName(Melranex.CardDef def, int max = 12)
        {
            // A name of at most max characters, or a null card, returns without being split. A
            // null card gives an empty string.
            if (def == null || def.Name.Length <= max) return def?.Name ?? "";
            SplitName(def, out var sub, out var main);
            // A long name without a title in front of 「 stays on one line, because there is
            // nothing to move to a second line.
            if (sub.Length <= 0) return def.Name;
            return sub + "\n「" + main + "」";
        }

        /// <summary>「」の外を肩書き、中を本名として分ける</summary>
        public static void SplitName(Melranex.CardDef def, out string sub, out string main)
        {
            int open = def.Name.IndexOf('「');
            int close = def.Name.LastIndexOf('」');
            // The first 「 and the last 」 are used. Text after the closing bracket goes into
            // neither part.
            if (open > 0 && close > open)
            {
                sub = def.Name.Substring(0, open);
                main = def.Name.Substring(open + 1, close - open - 1);
                return;
            }
            // A name that begins with 「 has no title. Its main part is what lies between the
            // brackets.
            if (open == 0 && close > open)
            {
                sub = "";
                main = def.Name.Substring(1, close - 1);
                return;
            }
            sub = "";
            main = def.Name;
        }

        /// <summary>
        /// Cards that look like SR use the full-art layout in ComposeCard when no frame picture
        /// applies.
        /// </summary>
        public static bool IsFullFrame(Melranex.CardDef def) => Melranex.CustomCards.LookRarity(def) == "SR";

        // 虹色の帯ときらきらの点(繰り返し貼る)
        static Texture2D holoTex;
        static Texture2D Holo
        {
            get
            {
                if (holoTex != null) return holoTex;
                const int n = 256;
                holoTex = new Texture2D(n, n, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Repeat };
                // The fixed seed gives the same sparkle positions every time, so the holo texture
                // looks the same across sessions.
                var rng = new System.Random(7);
                for (int y = 0; y < n; y++)
                    for (int x = 0; x < n; x++)
                    {
                        // Mixing x and y makes the hue and the bands run diagonally. The band term
                        // is a sine cubed, which narrows the bright stripes, and alpha stays
                        // between 0.08 and 0.30.
                        float t = (x + y * 0.8f) / (n * 1.8f);
                        Color c = Color.HSVToRGB(Mathf.Repeat(t * 2.2f, 1f), 0.55f, 1f);
                        float band = Mathf.Pow(0.5f + 0.5f * Mathf.Sin(t * Mathf.PI * 9f), 3f);
                        c.a = 0.08f + 0.22f * band;
                        holoTex.SetPixel(x, y, c);
                    }
                for (int i = 0; i < 260; i++)
                {
                    int px = rng.Next(n), py = rng.Next(n);
                    float a = 0.5f + 0.5f * (float)rng.NextDouble();
                    holoTex.SetPixel(px, py, new Color(1, 1, 1, a));
                    // About one sparkle in four gets a plus-shaped halo at 60% of its alpha,
                    // clamped at the texture edges instead of wrapping.
                    if (rng.Next(4) == 0)
                        foreach (var (dx, dy) in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
                            holoTex.SetPixel(Mathf.Clamp(px + dx, 0, n - 1), Mathf.Clamp(py + dy, 0, n - 1), new Color(1, 1, 1, a * 0.6f));
                }
                holoTex.Apply(true);
                return holoTex;
            }
        }

        /// <summary>カード1枚を組み立てる</summary>
        public static RectTransform Compose(Transform parent, Melranex.CardDef def, ArtSettings s, Texture2D illust, Texture2D placeholder)
        {
            return ComposeCard(parent, def, s, illust, placeholder);
        }

        static RectTransform ComposeCard(Transform parent, Melranex.CardDef def, ArtSettings s, Texture2D illust, Texture2D placeholder)
        {
            // 枠画像があればそれにはめる
            bool act = IsAction(def);
            // The frames are tried in a fixed order: action, then evolution ("ex"), then
            // character, then full art, and last the built layout. The first frame that exists
            // wins.
            Texture2D frN = act ? FrameFor(def, ActionFrameTex, "action") : null;
            if (frN != null) return ComposeFramed(parent, def, s, illust, placeholder, frN, ActionLayoutOf(def));
            Texture2D fr2 = def.Type == Melranex.CardType.Evolution ? FrameFor(def, ExFrameTex, "ex") : null;
            if (fr2 != null) return ComposeFramed(parent, def, s, illust, placeholder, fr2, ExLayout);
            Texture2D fr = FrameFor(def, FrameTex, "char");
            if (fr != null) return ComposeFramed(parent, def, s, illust, placeholder, fr, CharLayout);
            // The SR full-art layout is used only when none of the frame pictures above was found.
            if (IsFullFrame(def)) return ComposeFull(parent, def, s, illust, placeholder);
            // 枠画像が無いときは部品を並べて組み立てる
            var r = U.Rect("cardart", parent);
            r.sizeDelta = new Vector2(W, H);
            var acc = CivColor(def.Civ);
            Color ink = new Color(0.06f, 0.05f, 0.08f);
            Color rim = new Color(0.86f, 0.88f, 0.92f);
            bool lightCiv = def.Civ == Melranex.Civ.Light;
            bool spell = def.Type == Melranex.CardType.Spell;

            // 外枠
            P(r, ink, 0, 0, W, H, "border");
            // The 12-unit ink border stays visible around an accent gradient that darkens toward
            // the bottom. Two thin white lines near the top and bottom give it an inner rim.
            GradP(r, acc, 12, 12, W - 24, H - 24);
            P(r, new Color(1, 1, 1, 0.55f), 22, 22, W - 44, 2); P(r, new Color(1, 1, 1, 0.55f), 22, H - 24, W - 44, 2);

            // 絵のところ
            float cx = 26, cy = 26, cw = W - 52;
            // Spell cards get a 50-unit shorter art window, which leaves more height for the text
            // box below.
            float artH = spell ? 470 : 520;
            var win = P(r, Color.black, cx, cy, cw, artH, "artwin");
            // The mask clips the zoomed or shifted art and the portrait to the window.
            win.gameObject.AddComponent<RectMask2D>();
            {
                bool hasArt = illust != null;
                var artTex = hasArt ? illust : placeholder;
                if (artTex != null)
                {
                    var ar = U.Rect("art", win.transform);
                    U.Stretch(ar, 0, 0, 0, 0);
                    var ri = ar.gameObject.AddComponent<RawImage>();
                    ri.texture = artTex;
                    ri.raycastTarget = false;
                    // Zoom and offsets apply only to a real illustration. A placeholder is always
                    // shown at zoom 1 with no shift.
                    ri.uvRect = CoverUV(artTex, cw / artH, hasArt ? s.Zoom : 1f, hasArt ? s.Ox : 0, hasArt ? s.Oy : 0);
                }
            }

            // 絵が無ければ立ち絵、それも無ければ名前の頭文字
            SplitName(def, out var sub, out var main);
            // The portrait is used only when there is no illustration, and it is drawn over the
            // placeholder that was already placed in the window.
            var ut = illust == null && def.Portrait != null ? Assets3D.Unit(def.Portrait) : null;
            if (ut != null)
            {
                var pr = U.Rect("portrait", win.transform);
                var ri = pr.gameObject.AddComponent<RawImage>();
                ri.texture = ut.Tex;
                ri.uvRect = ut.UV;
                ri.raycastTarget = false;
                // The frame height given to the portrait is reduced (86% for spells, 90%
                // otherwise), which keeps the figure below the name bar.
                LayoutPortrait(pr, s, ut, cw, artH * (spell ? 0.86f : 0.9f));
            }
            else if (illust == null)           // 絵が無いとき、先頭の文字を大きく置く
            {
                // With no illustration and no portrait unit, the first character of the main name
                // is shown in large faint type, or "?" for an empty name.
                T(win.transform, main.Length > 0 ? main.Substring(0, 1) : "?",
                    300, new Color(1, 1, 1, 0.30f), 0, 40, cw, artH - 40, TextAnchor.MiddleCenter, Mincho, fit: false).fontStyle = FontStyle.Bold;
            }

            // 名前の帯
            P(r, new Color(0, 0, 0, 0.62f), cx, cy, cw, sub.Length > 0 ? 118 : 96, "namebar");
            if (sub.Length > 0)
                T(r, sub, 24, new Color(1f, 0.92f, 0.70f), cx + 132, cy + 10, cw - 150, 34, TextAnchor.MiddleLeft, Mincho, min: 12);
            // Names start at x 158, to the right of the cost gem that reaches to about x 146.
            // No-break spaces stop the name from wrapping at a space.
            var nm = T(r, NB(main), 50, Color.white, cx + 132, cy + (sub.Length > 0 ? 42 : 14), cw - 150, 70, TextAnchor.MiddleLeft, Mincho, min: 18);
            nm.fontStyle = FontStyle.Bold; U.OutlineClassic(nm.gameObject, new Color(0, 0, 0, 0.9f), 2f);

            // コストの丸と文明名
            P(r, rim, 14, 14, 132, 132, "ring").sprite = Circle;
            var gem = P(r, acc, 21, 21, 118, 118, "gem");
            gem.sprite = Circle;
            // Light cards have a bright yellow gem, so the number is dark with a light outline.
            // Every other civilisation gets white with a dark outline.
            var cc = T(gem.transform, def.Cost.ToString(), 76, lightCiv ? ink : Color.white,
                0, 2, 118, 112, TextAnchor.MiddleCenter, Mincho, fit: false);
            cc.fontStyle = FontStyle.Bold;
            U.OutlineClassic(cc.gameObject, lightCiv ? new Color(1, 1, 1, 0.7f) : new Color(0, 0, 0, 0.8f), 3f);
            T(r, Melranex.Names.CivOf(def), 22, lightCiv ? ink : Color.white, 14, 142, 132, 30, TextAnchor.MiddleCenter, U.Font, fit: false).fontStyle = FontStyle.Bold;

            // 種類の帯
            float flY = cy + artH + 6;
            GradP(r, Color.Lerp(acc, Color.white, 0.6f), cx, flY, cw, 46);
            string flag = spell ? "アクション" : Melranex.Names.Type(def.Type) + "：" + def.Race;
            T(r, flag, 24, ink, cx + 14, flY + 3, 430, 40, TextAnchor.MiddleLeft, U.Font, min: 12).fontStyle = FontStyle.Bold;
            T(r, def.Set + " " + def.Rarity, 18, new Color(0.25f, 0.2f, 0.2f),
                cx + 424, flY + 3, 140, 40, TextAnchor.MiddleRight, U.Font);

            // 文章のところ
            float tbY = flY + 52;
            // The bottom reserve is 108 for the power box and 40 for spells. A non-spell gets tbY
            // 604 and a height of 880 − 604 − 108 = 168, and a spell gets tbY 554 and a height of
            // 286.
            float tbH = H - tbY - (spell ? 40 : 108);
            P(r, new Color(0.97f, 0.96f, 0.92f, 0.98f), cx, tbY, cw, tbH, "textbox");
            // キーワードで始まる行は赤の太字
            var lines = new List<string>();
            foreach (var rawT in def.Text)
            {
                // A keyword such as "X+2" is cut at '+' before matching, so any text line that
                // begins with "X" is drawn bold and red with rich-text tags.
                bool bond = def.Keywords.Any(k => rawT.StartsWith(k.Split('+')[0]));
                lines.Add(bond ? "<color=#a01800><b>" + NB(rawT) + "</b></color>" : NB(rawT));
            }
            string body = string.Join("\n", lines);
            var tx = T(r, body, 27, ink, cx + 14, tbY + 8, cw - 28, tbH - 14, TextAnchor.UpperLeft, U.Font, min: 12);
            tx.lineSpacing = 1.05f;

            // パワー(アクションはつけない)
            if (!spell)
            {
                // The box sits at the bottom left, from x 26 to 246, and the illustrator credit
                // starts at x 260 to stay clear of it.
                var pb = P(r, ink, cx, H - 102, 220, 78, "powerbox");
                var pin = P(pb.transform, Color.Lerp(acc, Color.black, 0.25f), 3, 3, 214, 72, "pin");
                var pw = T(pin.transform, def.PowerString, 54, Color.white, 0, 0, 214, 72, TextAnchor.MiddleCenter, Mincho, fit: false);
                pw.fontStyle = FontStyle.Bold; U.OutlineClassic(pw.gameObject, new Color(0, 0, 0, 0.85f), 3f);
            }

            // An empty or null illustrator gives an empty label, but the object is still created.
            string illus = string.IsNullOrEmpty(s.Illustrator) ? "" : "illus. " + s.Illustrator;
            Color onStamp = lightCiv ? ink : new Color(1, 1, 1, 0.92f);
            T(r, illus, 18, onStamp, spell ? 40 : 260, H - (spell ? 38 : 96), 300, 28, TextAnchor.MiddleLeft, U.Font);
            // The id is padded to three digits, so 7 shows as "No.007", and larger ids are shown
            // in full. Spells move both stamps down into the space where the power box would be.
            T(r, string.Format("No.{0:000}", def.Id), 18, onStamp, 460, H - (spell ? 38 : 62), 130, 28, TextAnchor.MiddleRight, U.Font);

            return r;
        }
    }
}
