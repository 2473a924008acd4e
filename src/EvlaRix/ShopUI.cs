/*
 * Builds the shop's booster-pack visuals: rarity colours, corner badges, and the tall pack artwork
 * on the booster selection screen. PackArt tries three routes in turn. First, a ready-made
 * pack{n}.png/.jpg from the streaming "pack" folder, drawn with a diagonal-shine material and a
 * soft floor shadow. Failing that, a pack composed from part images placed by layout.txt, with
 * text, the price block and the feature card's cropped illustration. Failing that too, the
 * procedural PackArtSimple. Textures, materials and the parsed layout live in static caches that
 * persist between calls, and LoadParts must run before Place because it sets LW, LH and the layout
 * table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Melranex;
using UnityEngine;
using UnityEngine.UI;

namespace EvlaRix
{
    /// <summary>
    /// 商品ページまわりのUI作り — パック描画・ブースター選択画面（パック見出し・パッケージ描画）
    /// </summary>
    internal static class ShopUI
    {
        public const float PackAspect = 0.48043185f;

        public static readonly Color Ink = new Color(0.12f, 0.20f, 0.30f);
        public static readonly Color Edge = new Color(0.35f, 0.6f, 0.85f);

        /// <summary>商品ページ パッケージの配色</summary>
        public static readonly Color[] PackColors =
        {
            new Color(0.20f, 0.55f, 0.95f),
            new Color(0.85f, 0.20f, 0.30f),
            new Color(0.95f, 0.60f, 0.75f),
            new Color(0.45f, 0.30f, 0.75f),
        };

        // ---------------------------------------------- 商品パッケージ（png 合成）

        static readonly Dictionary<int, Texture2D> illustCache = new Dictionary<int, Texture2D>();
        /// <summary>
        /// Place and the text scale factor k in PackArt both divide by these, so every layout
        /// rectangle is read against this size.
        /// </summary>
        static float LW = 712, LH = 1482; // パック画像の基準寸法（layout.txt の size で上書き）

        /// <summary>
        /// Wraps any index, negative included, into the palette: with 4 colours, i = 5 gives 1 and
        /// i = -1 gives (-1 + 4) % 4 = 3.
        /// </summary>
        public static Color PackColor(int i) => PackColors[(i % PackColors.Length + PackColors.Length) % PackColors.Length];

        /// <summary>
        /// Any rarity string not listed, null included, falls to the default grey.
        /// </summary>
        public static Color RarityColor(string r)
        {
            switch (r)
            {
                case "PR": return new Color(0.20f, 0.75f, 0.70f);
                case "BR": return new Color(1.00f, 0.35f, 0.75f);
                case "SSR": return new Color(1.00f, 0.75f, 0.15f);
                case "SR": return new Color(0.75f, 0.45f, 1.00f);
                case "R": return new Color(0.35f, 0.75f, 1.00f);
                default: return new Color(0.70f, 0.72f, 0.75f);
            }
        }

        /// <summary>カード隅のレアリティバッジ</summary>
        public static void Badge(Transform card, string text, Color col, Vector2 corner, float w = 46, float h = 28, int size = 17, float stack = 0)
        {
            // The corner serves as both anchor and pivot, so the badge hugs that corner of the
            // card. The position then moves it 3 px inward and pushes it a further stack px away
            // from the corner's horizontal edge. Example: corner (1,1) with stack 30 gives (-3,
            // -33), so several badges can be stacked.
            var b = U.Panel(card, col, "badge");
            b.raycastTarget = false;
            var rt = b.rectTransform;
            rt.anchorMin = rt.anchorMax = corner;
            rt.pivot = corner;
            rt.sizeDelta = new Vector2(w, h);
            rt.anchoredPosition = new Vector2(corner.x > 0.5f ? -3 : 3, corner.y > 0.5f ? -3 - stack : 3 + stack);
            U.Outline(b.gameObject, Color.white, 1.5f);
            U.FillLabel(b.transform, text, size, Color.white, TextAnchor.MiddleCenter, 1, false).font = DeckEditor.FontDB;
        }

        static Dictionary<string, Texture2D> parts;
        static Dictionary<string, Rect> layout;

        /// <summary>
        /// Loads the five part textures and layout.txt at most once. A non-null parts means loading
        /// was already tried, and the result is read from its count.
        /// </summary>
        static bool LoadParts()
        {
            // After a failed attempt parts is empty but not null, so later calls return false at
            // once without touching the disk again.
            if (parts != null) return parts.Count > 0;
            parts = new Dictionary<string, Texture2D>();
            layout = new Dictionary<string, Rect>();
            string dir = Path.Combine(Plat.StreamingDir, "pack");
            try
            {
                // All five images are required; if one is missing, the whole set is discarded.
                foreach (string n in new[] { "base", "ring", "shadow", "crimp", "hole" })
                {
                    var path = Path.Combine(dir, n + ".png");
                    if (!File.Exists(path)) { parts.Clear(); return false; }
                    var t = new Texture2D(2, 2, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear };
                    t.LoadImage(File.ReadAllBytes(path));
                    parts[n] = t;
                }
                // A missing layout.txt or an unparsable number throws. The catch below then clears
                // the parts, so the simple pack is used.
                foreach (var ln in File.ReadAllLines(Path.Combine(dir, "layout.txt")))
                {
                    var f = ln.Split(' ');
                    // A line is "size W H" or "key xMin yMin xMax yMax"; lines with any other
                    // field count are ignored.
                    if (f.Length == 3 && f[0] == "size") { LW = float.Parse(f[1]); LH = float.Parse(f[2]); }
                    else if (f.Length == 5)
                        layout[f[0]] = Rect.MinMaxRect(float.Parse(f[1]), float.Parse(f[2]), float.Parse(f[3]), float.Parse(f[4]));
                }
            }
            catch (Exception e) { Debug.LogWarning("pack parts: " + e); parts.Clear(); }
            return parts.Count > 0;
        }

        /// <summary>layout.txt の上端基準ピクセル座標をアンカー矩形へ（親はLH高さに固定）</summary>
        static RectTransform Place(RectTransform rt, string key)
        {
            // Layout rectangles are pixels measured from the top edge, while anchors count from
            // the bottom, so y is flipped. With LH = 1482 and a rect from y 0 to 92, the anchors
            // run from 1 - 92/1482 ≈ 0.938 up to 1. An unknown key covers the whole pack, and the
            // zero offsets make the element fill its anchor box exactly.
            var r = layout.TryGetValue(key, out var v) ? v : new Rect(0, 0, LW, LH);
            rt.anchorMin = new Vector2(r.xMin / LW, 1 - r.yMax / LH);
            rt.anchorMax = new Vector2(r.xMax / LW, 1 - r.yMin / LH);
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            return rt;
        }

        /// <summary>パックの看板カード — BR・SSRでイラストのあるカードを優先</summary>
        public static CardDef PackStar(PackDef p)
            => p.Defs.Where(d => (d.Rarity == "BR" || d.Rarity == "SSR") && CardArt.IllustPath(d.Id) != null)
                     .OrderBy(d => d.Rarity == "BR" ? 0 : 1).ThenBy(d => d.Id).FirstOrDefault()
               ?? p.Defs.Where(d => d.Rarity == "BR" || d.Rarity == "SSR").OrderBy(d => d.Rarity == "BR" ? 0 : 1).ThenBy(d => d.Id).FirstOrDefault();

        /// <summary>看板カードのイラストを ring の内接円へ切り抜き（円の中は濃く、縁をふわっと
        /// 透明へ）</summary>
        static Texture2D PackIllust(int id, float boxAspect)
        {
            // The cache is keyed by card id alone, so later calls get the crop made for the first
            // boxAspect requested.
            if (illustCache.TryGetValue(id, out var cached) && cached != null) return cached;
            var src = CardArt.LoadIllust(id);
            if (src == null) return null;
            int W = src.width, H = src.height;
            // Takes the largest box of width/height ratio boxAspect that fits the source. A
            // 630×880 image with aspect 1 gives pw = min(630, 880) = 630 and ph = min(880, 630) =
            // 630.
            int pw = Mathf.Min(W, Mathf.RoundToInt(H * boxAspect)), ph = Mathf.Min(H, Mathf.RoundToInt(W / boxAspect));
            // The box is centred horizontally. Unity pixel rows start at the bottom, so oy = H -
            // ph keeps the top rows of the image.
            int ox = (W - pw) / 2, oy = H - ph;
            var s = src.GetPixels32();
            var d = new Color32[pw * ph];
            for (int y = 0; y < ph; y++)
            {
                // 円の中心は上から47%
                float ny = (1f - (float)y / ph - 0.47f) / 0.53f;
                for (int x = 0; x < pw; x++)
                {
                    float nx = ((float)x / pw - 0.5f) / 0.5f;
                    // Distance r from the centre sets alpha: fully opaque up to r = 0.72,
                    // transparent from r = 1, and a curved fade between. For example, r = 0.86
                    // gives 0.5^1.5 ≈ 0.35, about alpha 90.
                    float a = Mathf.Pow(Mathf.Clamp01((1 - Mathf.Sqrt(nx * nx + ny * ny)) / 0.28f), 1.5f);
                    var c = s[(oy + y) * W + ox + x];
                    c.a = (byte)(a * 255);
                    d[y * pw + x] = c;
                }
            }
            // Only the cropped copy is kept; the full source texture is freed once its pixels are
            // copied.
            UnityEngine.Object.Destroy(src);
            var tex = new Texture2D(pw, ph, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear };
            tex.SetPixels32(d);
            tex.Apply();
            return illustCache[id] = tex;
        }

        /// <summary>パック名の「」内だけをパック見出しに</summary>
        static string PackTitle(PackDef p)
        {
            string n = p.Name ?? "";
            int i = n.IndexOf('「');
            // Keeps the text from the first 「 onward and trims brackets from both ends, so
            // "第1弾「星」" becomes "星". A name without 「 is returned whole, and a null name becomes
            // empty.
            return i < 0 ? n : n.Substring(i).Trim('「', '」');
        }

        /// <summary>
        /// Both caches are keyed by pack index, not by pack id.
        /// </summary>
        static readonly Dictionary<int, Texture2D> packImages = new Dictionary<int, Texture2D>();
        static readonly Dictionary<int, Material> packShineMats = new Dictionary<int, Material>();

        /// <summary>
        /// Looks for pack{index+1}.png, then .jpg, so index 0 reads pack1.png first.
        /// </summary>
        static Texture2D PackImage(int index)
        {
            if (packImages.TryGetValue(index, out var cached)) return cached;
            Texture2D tex = null;
            foreach (var ext in new[] { ".png", ".jpg" })
            {
                string path = Path.Combine(Plat.StreamingDir, "pack", $"pack{index + 1}{ext}");
                if (File.Exists(path))
                {
                    tex = new Texture2D(2, 2, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear, anisoLevel = 4 };
                    tex.LoadImage(File.ReadAllBytes(path));
                    break;
                }
            }
            return packImages[index] = tex; // null も記録（無い画像で毎回検索しない）
        }

        /// <summary>
        /// Built once on first use and reused by every image pack.
        /// </summary>
        static Texture2D packShadowTex;

        /// <summary>画像パックの足元に敷く楕円の薄い影</summary>
        static Texture2D PackShadowTex
        {
            get
            {
                if (packShadowTex != null) return packShadowTex;
                // The texture is white, and the caller's tint sets its colour.
                const int W = 64, H = 128;
                var t = new Texture2D(W, H, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
                var px = new Color[W * H];
                for (int y = 0; y < H; y++)
                    for (int x = 0; x < W; x++)
                    {
                        // u and v are the distances to the nearest side and to the nearest top or
                        // bottom edge, scaled by 12.8 px and 10.88 px. Alpha is therefore 1 in the
                        // interior and eases to 0 over those bands at the borders.
                        float u = Mathf.Min(x + 0.5f, W - x - 0.5f) / (W * 0.2f);
                        float v = Mathf.Min(y + 0.5f, H - y - 0.5f) / (W * 0.17f);
                        float a = Mathf.SmoothStep(0, 1, Mathf.Clamp01(u)) * Mathf.SmoothStep(0, 1, Mathf.Clamp01(v));
                        px[y * W + x] = new Color(1, 1, 1, a);
                    }
                t.SetPixels(px);
                t.Apply();
                return packShadowTex = t;
            }
        }

        /// <summary>パックの斜めシャインのシェーダー</summary>
        static Material PackShineMat(int index, Texture2D tex)
        {
            // When the shader is missing, null is returned without being cached, so the shader
            // lookup is repeated on every call.
            if (packShineMats.TryGetValue(index, out var m) && m != null) return m;
            var shader = Resources.Load<Shader>("Shaders/PackShineUI");
            if (shader == null) { Debug.LogWarning("shader missing PackShineUI"); return null; }
            m = new Material(shader);
            // Staggers packs by index: index 3 gives 1.11 % 1 = 0.11, so neighbouring packs do not
            // shine in step.
            m.SetFloat("_Phase", index * 0.37f % 1f);
            // Height over width of the pack image, with 2.08 used when no usable texture is given.
            m.SetFloat("_Aspect", tex != null && tex.width > 0 ? (float)tex.height / tex.width : 2.08f);
            return packShineMats[index] = m;
        }

        // 縦長の商品イラスト — ブースター選択画面
        public static RectTransform PackArt(Transform parent, PackDef p, int index, Vector2 size, ThumbLoader loader)
        {
            // Route one: a complete pack image, when one exists for this index.
            var png = PackImage(index);
            if (png != null)
            {
                var art = U.Rect("pack", parent);
                art.sizeDelta = size;
                // 入れ物の立体影: 足元に敷く薄い楕円
                var mat = PackShineMat(index, png);
                // The shadow is added only with the shine material and before the art, so it draws
                // behind the pack.
                if (mat != null)
                {
                    var shadow = MD.Raw(art, PackShadowTex, new Color(0, 0, 0, 0.5f), "shadow");
                    shadow.raycastTarget = false;
                    U.Stretch(shadow.rectTransform, -size.x * 0.10f, -size.y * 0.035f, -size.x * 0.16f, -size.y * 0.06f);
                    // Shifts the shadow right and down by a small fraction of the pack size.
                    shadow.rectTransform.anchoredPosition += new Vector2(size.x * 0.035f, -size.y * 0.012f);
                }
                var img = MD.Raw(art, png, Color.white, "art");
                img.raycastTarget = false;
                U.Stretch(img.rectTransform, 0, 0, 0, 0); // 親と同じ大きさ（シェーダーのUVと揃える）
                if (mat != null)
                    img.material = mat; // 斜めシャイン
                else
                {
                    // Without the shader, an animated streak is driven by PackShine instead, and
                    // RectMask2D clips it to the pack.
                    var streak = MD.Raw(art, MD.Streak, new Color(1, 1, 1, 0.30f), "shine");
                    streak.raycastTarget = false;
                    streak.rectTransform.sizeDelta = new Vector2(size.x * 0.5f, size.y * 1.4f);
                    streak.rectTransform.localRotation = Quaternion.Euler(0, 0, -20);
                    var shiner = art.gameObject.AddComponent<PackShine>();
                    shiner.Shine = streak.rectTransform;
                    shiner.Width = size.x;
                    art.gameObject.AddComponent<RectMask2D>(); // キラが枠を越えない
                }
                return art;
            }
            // Route two, composing from parts, needs LoadParts to succeed; otherwise the simple
            // pack is built.
            if (!LoadParts()) return PackArtSimple(parent, p, index, size, loader);

            // 部品画像を重ねて合成するパック
            var c = PackColor(index);
            // Converts layout pixels to display pixels. With size.y = 300 and LH = 1482, k ≈
            // 0.202, so 84 px title text becomes about 17.
            float k = size.y / LH; // 合成画像中の文字高さ(px) → 表示高さ(px)
            var root = U.Rect("pack", parent);

            // Layers draw in the order they are created, so each call stacks on top of the ones
            // before.
            RawImage Layer(Texture tex, string key, Color t, string name)
            {
                var ri = MD.Raw(root, tex, t, name);
                ri.raycastTarget = false;
                Place(ri.rectTransform, key);
                return ri;
            }

            // Font size is scaled by k with a floor of 6, and the outline width ow is scaled to at
            // least 1 px.
            Text Txt(string key, string x, float fontPx, Color ai, Font ap, Color outline, float ow)
            {
                var t = U.Label(root, x, Mathf.Max(6, Mathf.RoundToInt(fontPx * k)), ai, TextAnchor.MiddleCenter, true,
                                Mathf.Max(4, Mathf.RoundToInt(fontPx * k * 0.4f)));
                t.font = ap;
                t.raycastTarget = false;
                Place(t.rectTransform, key);
                t.horizontalOverflow = HorizontalWrapMode.Wrap; // 箱の中で折り返す
                t.verticalOverflow = VerticalWrapMode.Truncate;
                if (ow > 0) U.Outline(t.gameObject, outline, Mathf.Max(1, ow * k * 2));
                return t;
            }

            root.sizeDelta = size;
            // The base layer carries the pack colour; the shadow, crimp and hole layers stay
            // untinted.
            Layer(parts["base"], "all", c, "base");
            // ringは色味が薄いので不透明度高めに合成
            var ringTint = new Color(c.r * 0.5f + 0.63f, c.g * 0.5f + 0.63f, c.b * 0.5f + 0.63f, 0.75f);
            Layer(parts["ring"], "ring", ringTint, "ring");
            var star = PackStar(p);
            if (star != null) // 円の中に看板カードのイラストを重ねる
            {
                // The crop matches the illust rectangle's shape; a missing entry falls back to a
                // 1×1 rect, that is, a square crop.
                var il = layout.TryGetValue("illust", out var ilRect) ? ilRect : new Rect(0, 0, 1, 1);
                var ilTex = PackIllust(star.Id, il.width / il.height);
                if (ilTex != null) Layer(ilTex, "illust", Color.white, "illust");
            }
            Layer(parts["shadow"], "all", Color.white, "shadow");
            Layer(parts["crimp"], "crimp", Color.white, "crimpTop");
            var cb = Layer(parts["crimp"], "crimp", Color.white, "crimpBottom"); // 同じ画像を上下反転
            // A negative uv height flips the crimp image vertically.
            cb.uvRect = new Rect(0, 1, 1, -1);
            var cr = layout.TryGetValue("crimp", out var crRect) ? crRect : new Rect(0, 0, LW, 92);
            cb.rectTransform.anchorMin = new Vector2(0, 0);
            // The flipped crimp is re-anchored to a band at the bottom, as tall as the top crimp;
            // the default band is 92 layout px.
            cb.rectTransform.anchorMax = new Vector2(1, cr.height / LH); // ギザギザと同じ帯だけ反転（下端の余白を作らない）
            Layer(parts["hole"], "hole", Color.white, "hole");

            // カード窓の左上バッジ「幻想郷 TCG」
            var badge = U.Panel(root, new Color(1, 1, 1, 0.95f), "badge");
            badge.raycastTarget = false;
            // The badge panel and its label share the "badge" rectangle, so the text centres in
            // the white box.
            Place(badge.rectTransform, "badge");
            U.Outline(badge.gameObject, new Color(0.7f, 0.12f, 0.15f), Mathf.Max(1, 3 * k * 2));
            Txt("badge", "幻想郷 TCG", 30, new Color(0.75f, 0.10f, 0.14f), DeckEditor.FontDB, Color.clear, 0);

            // 価格ブロック
            var price = U.Panel(root, new Color(1, 1, 1, 0.96f), "price");
            price.raycastTarget = false;
            Place(price.rectTransform, "price");
            // The panel is inset 26 layout px at top and bottom. The three price texts use the
            // full rect, so the two captions sit in the bands above and below it.
            price.rectTransform.offsetMin = new Vector2(0, 26 * k);
            price.rectTransform.offsetMax = new Vector2(0, -26 * k);
            // "#,0" adds thousands separators, so a price of 1500 shows as "1,500円".
            Txt("price", $"{p.Price:#,0}円", 40, new Color(0.12f, 0.10f, 0.16f), DeckEditor.FontDB, Color.clear, 0);
            Txt("price", "希望小売価格", 18, Color.white, DeckEditor.FontDB, new Color(0.15f, 0.10f, 0.20f), 2).alignment = TextAnchor.UpperCenter;
            Txt("price", $"1パック{p.PerPack}枚入り", 18, Color.white, DeckEditor.FontDB, new Color(0.15f, 0.10f, 0.20f), 2).alignment = TextAnchor.LowerCenter;

            // ロゴ
            var logoTex = App.LogoTex;
            // A missing logo texture skips the logo box entirely.
            if (logoTex)
            {
                var box = Place(U.Rect("logoBox", root), "logo");
                var ri = MD.Raw(box, logoTex, Color.white, "logo");
                ri.raycastTarget = false;
                // FitInParent keeps the logo's own proportions inside the layout box.
                var fit = ri.gameObject.AddComponent<AspectRatioFitter>();
                fit.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
                fit.aspectRatio = (float)logoTex.width / logoTex.height;
            }

            // タイトルと商品名
            var edge = new Color(c.r * 0.35f, c.g * 0.35f, c.b * 0.35f);
            var title = Txt("title", PackTitle(p), 84, new Color(1f, 0.965f, 0.86f), CardArt.Mincho, edge, 3.5f);
            title.fontStyle = FontStyle.Bold;
            Txt("sub", $"第{index + 1}弾\u3000ブースターパック", 28, Color.white, DeckEditor.FontDB, new Color(0.12f, 0.08f, 0.16f), 2f);
            Txt("note", "東方Project 二次創作のファンメイド作品です", 20, new Color(1, 1, 1, 0.9f), DeckEditor.FontM, new Color(0.12f, 0.08f, 0.16f), 1.2f);

            // 斜めに横切るキラ
            var shine = MD.Raw(root, MD.Streak, new Color(1, 1, 1, 0.35f), "shine");
            shine.raycastTarget = false;
            shine.rectTransform.sizeDelta = new Vector2(size.x * 0.5f, size.y * 1.4f);
            shine.rectTransform.localRotation = Quaternion.Euler(0, 0, -20);
            root.gameObject.AddComponent<RectMask2D>(); // キラがパックを越えない
            var ps = root.gameObject.AddComponent<PackShine>();
            ps.Shine = shine.rectTransform;
            ps.Width = size.x;
            return root;
        }

        /// <summary>packアセットが無い時の簡易パック</summary>
        public static RectTransform PackArtSimple(Transform parent, PackDef p, int index, Vector2 size, ThumbLoader loader)
        {
            // Route three needs no files: flat panels, gradients and text built from the pack
            // colour.
            var c = PackColor(index);
            var art = U.Panel(parent, Color.Lerp(c, Color.black, 0.25f), "pack");
            var rt = art.rectTransform;
            rt.sizeDelta = size;
            art.raycastTarget = false;
            // 縦グラデーション
            U.Stretch(MD.Raw(rt, MD.VGrad, Color.Lerp(c, Color.white, 0.35f), "grad").rectTransform, 0, 0, 0, 0);
            U.Stretch(MD.Raw(rt, MD.Radial, new Color(1, 1, 1, 0.35f), "glow").rectTransform, -size.x * 0.2f, size.y * 0.1f, -size.x * 0.2f, size.y * 0.3f);
            // Picks the highest rarity in the order BR, SSR, SR, R, then everything else, with
            // ties broken by lowest id. Unlike PackStar, it can pick any card, so only an empty
            // card list gives no illustration.
            var star = p.Defs.OrderByDescending(d => d.Rarity == "BR" ? 4 : d.Rarity == "SSR" ? 3 : d.Rarity == "SR" ? 2 : d.Rarity == "R" ? 1 : 0).ThenBy(d => d.Id).FirstOrDefault();
            if (star != null)
            {
                // The illustration is 62% of the pack width, with its height scaled by 880/630. A
                // 200 px wide pack gives 124 × about 173 px.
                var illu = loader.Make(rt, star, size.x * 0.62f, size.x * 0.62f * 880f / 630f);
                illu.raycastTarget = false;
                illu.rectTransform.anchorMin = illu.rectTransform.anchorMax = new Vector2(0.5f, 0.47f);
                illu.rectTransform.localRotation = Quaternion.Euler(0, 0, -6);
                U.Outline(illu.gameObject, new Color(1, 1, 1, 0.9f), 3);
            }
            // Top and bottom crimp bands each take 4.5% of the pack height; the anchors and pivot
            // pin each one to its edge.
            foreach (bool top in new[] { true, false })
            {
                var cr = U.Panel(rt, new Color(0.92f, 0.94f, 0.98f), top ? "crimpTop" : "crimpBottom");
                cr.raycastTarget = false;
                cr.rectTransform.anchorMin = new Vector2(0, top ? 1 : 0);
                cr.rectTransform.anchorMax = new Vector2(1, top ? 1 : 0);
                cr.rectTransform.pivot = new Vector2(0.5f, top ? 1 : 0);
                cr.rectTransform.sizeDelta = new Vector2(0, size.y * 0.045f);
                cr.rectTransform.anchoredPosition = Vector2.zero;
                // ギザギザの陰影
                U.Stretch(MD.Raw(cr.transform, MD.HGrad, new Color(0.6f, 0.65f, 0.75f, 0.6f), "shade").rectTransform, 0, 0, 0, 0);
            }
            var t1 = U.Label(rt, $"第{index + 1}弾", Mathf.RoundToInt(size.x * 0.16f), Color.white);
            t1.font = DeckEditor.FontDB;
            t1.rectTransform.anchorMin = new Vector2(0, 0.84f); t1.rectTransform.anchorMax = new Vector2(1, 0.95f);
            t1.rectTransform.offsetMin = t1.rectTransform.offsetMax = Vector2.zero;
            U.Outline(t1.gameObject, Color.Lerp(c, Color.black, 0.6f), 3);
            // The same bracket extraction as PackTitle, done inline.
            var name = p.Name;
            int bi = name.IndexOf('「');
            if (bi >= 0) name = name.Substring(bi).Trim('「', '」');
            var t2 = U.Label(rt, name, Mathf.RoundToInt(size.x * 0.085f), Color.white, TextAnchor.MiddleCenter, true, 10);
            t2.font = DeckEditor.FontDB;
            t2.rectTransform.anchorMin = new Vector2(0.04f, 0.06f); t2.rectTransform.anchorMax = new Vector2(0.96f, 0.17f);
            t2.rectTransform.offsetMin = t2.rectTransform.offsetMax = Vector2.zero;
            U.Outline(t2.gameObject, Color.Lerp(c, Color.black, 0.6f), 2.5f);
            var logo = U.Label(rt, "SPELL CARD BREAKERS", Mathf.RoundToInt(size.x * 0.05f), new Color(1, 1, 1, 0.85f));
            logo.rectTransform.anchorMin = new Vector2(0, 0.79f); logo.rectTransform.anchorMax = new Vector2(1, 0.84f);
            logo.rectTransform.offsetMin = logo.rectTransform.offsetMax = Vector2.zero;
            // キラ: パック全体を横切る
            var shine = MD.Raw(rt, MD.Streak, new Color(1, 1, 1, 0.5f), "shine");
            shine.rectTransform.sizeDelta = new Vector2(size.x * 0.5f, size.y * 1.4f);
            shine.rectTransform.localRotation = Quaternion.Euler(0, 0, -20);
            art.gameObject.AddComponent<RectMask2D>(); // キラがパックを越えて見えないように
            var ps = art.gameObject.AddComponent<PackShine>();
            ps.Shine = shine.rectTransform;
            ps.Width = size.x;
            return rt;
        }

    }
}
