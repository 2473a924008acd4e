/*
 * Keeps lazily built, per-process caches of rendering resources. Card faces, thumbnails and ruby
 * layers are cached by card id, and are looked up first in memory, then in CardArt's saved images
 * and the disk FaceCache, and only rendered as a last resort. Foil materials are assembled from
 * the BR foil, the erase mask and the ruby textures, and the staged coroutines prepare those parts
 * over several frames so that FoilUI and FoilUILite can build them cheaply afterwards. Invalidate
 * drops every cached entry for one id. The remaining members create procedural effect textures,
 * shared materials, quad meshes, and per-renderer values set through a single reused
 * MaterialPropertyBlock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Melranex;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace EvlaRix
{
    /// <summary>
    /// 描くものの置き場。カードの表（CardArt で作り FaceCache に残す）・サムネ・裏、箔のマテリアル、
    /// 立ち絵、盤や演出で共有するテクスチャとマテリアルを一度だけ作って使い回す。
    /// </summary>
    public static class Assets3D
    {
        // ---------------- カードの表とサムネ ----------------

        /// <summary>サムネの幅（表 630×880 を縮めたもの）</summary>
        public const int ThumbW = 210;

        /// <summary>
        /// Every cache is keyed by CardDef.Id. faces and thumbs hold full and thumbnail faces,
        /// rubies and rubyThumbs hold ruby layers at each size, and foilUI and foilLite hold the
        /// matching foil materials.
        /// </summary>
        static readonly Dictionary<int, Texture2D> faces = new Dictionary<int, Texture2D>();
        static readonly Dictionary<int, Texture2D> thumbs = new Dictionary<int, Texture2D>();
        static readonly Dictionary<int, Texture2D> rubies = new Dictionary<int, Texture2D>();
        static readonly Dictionary<int, Texture2D> rubyThumbs = new Dictionary<int, Texture2D>();
        static readonly Dictionary<int, Material> foilUI = new Dictionary<int, Material>();
        static readonly Dictionary<int, Material> foilLite = new Dictionary<int, Material>();

        /// <summary>FoilUI / FoilUILite の内訳の時間（ms の累計。DeckEditor が差分を記録する）</summary>
        public static double DiagBRMs, DiagEraseMs, DiagRubyMs, DiagNewMatMs;

        public static Texture2D CardFace(Card c) => CardFace(c.Def);

        /// <summary>
        /// カードの表。保存したカード画像（cards/）があればそれ、無ければ FaceCache の面、
        /// それも無ければ CardArt で描いて FaceCache に残す。一度作った面は覚えておく。
        /// </summary>
        public static Texture2D CardFace(CardDef d)
        {
            // The `t != null` check uses Unity's null test, so an entry whose texture was
            // destroyed elsewhere gets rebuilt instead of returned.
            if (faces.TryGetValue(d.Id, out var t) && t != null) return t;
            // A saved card image from CardArt wins. Otherwise the disk cache is tried, and only
            // when both miss is the face rendered.
            t = CardArt.GetCardTex(d.Id) ?? FaceCache.LoadFace(d);
            if (t == null)
            {
                var illust = CardArt.LoadIllust(d.Id);
                t = CardArt.RenderTexture2D(d, CardArt.Settings(d.Id), illust, RubyApart(d));
                // The illustration is needed only during rendering, so it is destroyed right
                // afterwards.
                if (illust != null) Object.Destroy(illust);
                FaceCache.SaveFace(d, t);
            }
            return faces[d.Id] = t;
        }

        /// <summary>CardFace の段階版（描くときは CardArt.RenderTexture2DStaged で数フレームに分ける）</summary>
        static IEnumerator CardFaceStaged(CardDef d)
        {
            // Returns at once if a face is already cached, so repeated prefetches cost nothing.
            if (FaceCached(d.Id)) yield break;
            Texture2D t = CardArt.GetCardTex(d.Id) ?? FaceCache.LoadFace(d);
            if (t == null)
            {
                var illust = CardArt.LoadIllust(d.Id);
                yield return CardArt.RenderTexture2DStaged(d, CardArt.Settings(d.Id), illust, RubyApart(d), x => t = x);
                if (illust != null) Object.Destroy(illust);
                // 描けなかったときは覚えない（次の CardFace が描き直す）
                if (t == null) yield break;
                FaceCache.SaveFace(d, t);
            }
            // 待つ間に同期の CardFace が先に埋めていたら、そちらを残す
            if (FaceCached(d.Id)) { if (t != faces[d.Id] && !CardArt.CardTexCached(d.Id)) Object.Destroy(t); yield break; }
            faces[d.Id] = t;
        }

        /// <summary>表が手元にあるか（すぐ出せるか）</summary>
        public static bool FaceCached(int id) => faces.TryGetValue(id, out var t) && t != null;

        /// <summary>サムネが手元にあるか</summary>
        public static bool ThumbReady(int id) => thumbs.TryGetValue(id, out var t) && t != null;

        /// <summary>小さい絵。FaceCache の thumbnail にあればそれ、無ければ表を縮めて残す</summary>
        public static Texture2D CardThumb(CardDef d)
        {
            if (thumbs.TryGetValue(d.Id, out var t) && t != null) return t;
            t = FaceCache.LoadThumb(d);
            if (t == null)
            {
                // CardFace may render the full face here as a side effect. ThumbW is 210, one
                // third of the 630-pixel face width.
                t = CardArt.Downscale(CardFace(d), ThumbW);
                FaceCache.SaveThumb(d, t);
            }
            return thumbs[d.Id] = t;
        }

        /// <summary>CardThumb の段階版。先読み（FaceCache.PrefetchThumbs）が済むまで待ってから読む</summary>
        public static IEnumerator CardThumbStaged(CardDef d)
        {
            if (ThumbReady(d.Id)) yield break;
            while (!FaceCache.PrefetchDone(d.Id)) yield return null;
            var t = FaceCache.LoadThumb(d);
            if (t == null)
            {
                // Prepares the face over several frames first. Afterwards CardFace returns the
                // cached face, or renders it synchronously if the staged render failed.
                yield return CardFaceStaged(d);
                yield return null;
                t = CardArt.Downscale(CardFace(d), ThumbW);
                FaceCache.SaveThumb(d, t);
            }
            // Same race as in CardFaceStaged: a thumbnail cached meanwhile is kept and this one is
            // destroyed.
            if (ThumbReady(d.Id)) { if (t != thumbs[d.Id]) Object.Destroy(t); yield break; }
            thumbs[d.Id] = t;
        }

        /// <summary>
        /// 表（lite ならサムネ）と箔の部品を、重いものは数フレームに分けて用意する。
        /// 終われば FaceCached / ThumbReady と FoilReady が立つ。
        /// </summary>
        public static IEnumerator PrepareStaged(CardDef d, bool lite)
        {
            if (lite) yield return CardThumbStaged(d);
            else yield return CardFaceStaged(d);
            // Cards without foil, or whose parts are already present, need only the face or
            // thumbnail.
            if (FoilMode(d) == 0 || FoilReady(d, lite)) yield break;
            if (IsBR(d) && !CardArt.BRReady(d))
            {
                // The frames between steps spread the BR foil, BR mask and erase mask work so that
                // no single frame does all of it.
                if (!CardArt.BRFoilCachedOrLoad(d)) yield return CardArt.WarmFrames(d);
                yield return null;
                CardArt.BRMaskFor(d);
                yield return null;
            }
            yield return CardArt.EraseMaskStaged(d.Id);
            if (HasRuby(d) && !(lite ? rubyThumbs : rubies).ContainsKey(d.Id))
            {
                var t = lite ? FaceCache.LoadRubyThumb(d) : FaceCache.LoadRuby(d);
                if (t == null)
                {
                    Texture2D layer = null;
                    yield return CardArt.RubyLayerStaged(d, x => layer = x);
                    // If the ruby layer could not be drawn, nothing is cached, so FoilReady stays
                    // false for this card.
                    if (layer == null) yield break;
                    if (lite) { t = CardArt.Downscale(layer, ThumbW); Object.Destroy(layer); FaceCache.SaveRubyThumb(d, t); }
                    else { t = layer; FaceCache.SaveRuby(d, t); }
                }
                (lite ? rubyThumbs : rubies)[d.Id] = t;
            }
        }

        /// <summary>
        /// その番号の覚えた表・サムネ・箔を捨て、CardArt の絵と FaceCache の鍵も捨てる。
        /// 次の要求で読み直す（定義が変わっていれば描き直す）。
        /// </summary>
        public static void Invalidate(int id)
        {
            // 保存したカード画像は CardArt の持ち物なので、ここでは壊さない（CardArt.Invalidate が壊す）
            if (faces.TryGetValue(id, out var f) && f != null && !CardArt.CardTexCached(id)) Object.Destroy(f);
            faces.Remove(id);
            // Thumbnails and ruby layers belong only to this class, so they are always destroyed.
            // Full faces are checked first in case CardArt owns them.
            foreach (var dict in new[] { thumbs, rubies, rubyThumbs })
            {
                if (dict.TryGetValue(id, out var t) && t != null) Object.Destroy(t);
                dict.Remove(id);
            }
            foreach (var dict in new[] { foilUI, foilLite })
            {
                if (dict.TryGetValue(id, out var m) && m != null) Object.Destroy(m);
                dict.Remove(id);
            }
            CardArt.ForgetBRMask(id);
            CardArt.Invalidate(id);
        }

        /// <summary>カード作成・画像作成のプレビュー。覚えない（呼んだ側が捨てる）</summary>
        public static Texture2D RenderPreview(CardDef d, ArtSettings s, Texture2D illust) =>
            CardArt.RenderTexture2D(d, s, illust, RubyApart(d));

        static Texture2D back;
        /// <summary>カードの裏</summary>
        public static Texture2D Back => back != null ? back : back = CardArt.RenderBack();

        // ---------------- 箔 ----------------

        static bool IsBR(CardDef d) => CustomCards.LookRarity(d) == "BR";
        /// <summary>
        /// A card counts as having ruby when its custom data has ruby text in Sub or Main. Cards
        /// without custom data never do.
        /// </summary>
        static bool HasRuby(CardDef d) => d.Custom != null && (Ruby.Has(d.Custom.Sub) || Ruby.Has(d.Custom.Main));
        /// <summary>箔のあるルビ付きカードは、ルビを表に描かず箔のマテリアルに別に重ねる</summary>
        static bool RubyApart(CardDef d) => FoilMode(d) > 0 && HasRuby(d);

        /// <summary>箔の種類：0=なし、1=R、2=SR、3=SSR（消した所に箔）、4=BR（専用の箔と切抜き）</summary>
        public static int FoilMode(CardDef d)
        {
            // Example: rarity "SR" gives mode 2, and any rarity not listed, such as an empty one,
            // gives 0.
            switch (CustomCards.LookRarity(d))
            {
                case "R": return 1;
                case "SR": return 2;
                case "SSR": return 3;
                case "BR": return 4;
                default: return 0;
            }
        }

        /// <summary>箔のマテリアルを今すぐ軽く作れるか（部品がそろっているか）。箔の無いカードは常に真</summary>
        public static bool FoilReady(CardDef d, bool lite)
        {
            // A material that is already cached counts as ready. Otherwise BR cards also need
            // CardArt.BRReady, every foiled card needs its erase mask, and ruby cards need the
            // ruby layer for the requested size.
            if (FoilMode(d) == 0 || (lite ? foilLite : foilUI).ContainsKey(d.Id)) return true;
            return (!IsBR(d) || CardArt.BRReady(d)) && CardArt.EraseReady(d.Id)
                && (!HasRuby(d) || (lite ? rubyThumbs : rubies).ContainsKey(d.Id));
        }

        /// <summary>表（RawImage）に付ける箔のマテリアル。箔の無いカードは null</summary>
        public static Material FoilUI(CardDef d) => Foil(d, false);

        /// <summary>サムネ用の箔のマテリアル（ルビはサムネの大きさのもの）</summary>
        public static Material FoilUILite(CardDef d) => Foil(d, true);

        static Shader foilShader;
        static Material Foil(CardDef d, bool lite)
        {
            int mode = FoilMode(d);
            if (mode == 0) return null;
            var cache = lite ? foilLite : foilUI;
            if (cache.TryGetValue(d.Id, out var m) && m != null) return m;
            // Each step's elapsed milliseconds are added to the matching Diag counter, so callers
            // can read the difference before and after a call.
            var sw = Stopwatch.StartNew();
            if (foilShader == null) foilShader = Shader.Find("Custom/CardFoilUI");
            m = new Material(foilShader);
            // The mode is passed straight to the shader as a float, 1 through 4.
            m.SetFloat("_FoilMode", mode);
            DiagNewMatMs += sw.Elapsed.TotalMilliseconds;
            if (mode == 4)
            {
                sw.Restart();
                var foil = CardArt.BRFoilFor(d);
                var mask = CardArt.BRMaskFor(d);
                if (foil != null) m.SetTexture("_FoilTex", foil);
                if (mask != null) m.SetTexture("_MaskTex", mask);
                DiagBRMs += sw.Elapsed.TotalMilliseconds;
            }
            sw.Restart();
            var erase = CardArt.EraseMask(d.Id, false);
            if (erase != null) m.SetTexture("_EraseTex", erase);
            DiagEraseMs += sw.Elapsed.TotalMilliseconds;
            if (HasRuby(d))
            {
                sw.Restart();
                var ruby = RubyTex(d, lite);
                if (ruby != null) m.SetTexture("_RubyTex", ruby);
                // ルビの矩形（PSD座標）。箔をそこへかけない
                if (CardArt.RubyRects.TryGetValue(d.Id, out var rs))
                    for (int i = 0; i < rs.Length; i++) m.SetVector("_RubyRect" + i, rs[i]);
                DiagRubyMs += sw.Elapsed.TotalMilliseconds;
            }
            // The material is cached per card and per size and reused until Invalidate destroys
            // it.
            return cache[d.Id] = m;
        }

        static Texture2D RubyTex(CardDef d, bool lite)
        {
            var cache = lite ? rubyThumbs : rubies;
            // Only non-null textures are ever stored, so a hit here always returns a texture.
            if (cache.TryGetValue(d.Id, out var t)) return t;
            t = lite ? FaceCache.LoadRubyThumb(d) : FaceCache.LoadRuby(d);
            if (t == null)
            {
                var layer = CardArt.RubyLayer(d);
                if (layer == null) return null;
                // For the thumbnail size, the full layer is shrunk to ThumbW and then destroyed,
                // and only the small copy is kept and saved.
                if (lite) { t = CardArt.Downscale(layer, ThumbW); Object.Destroy(layer); FaceCache.SaveRubyThumb(d, t); }
                else { t = layer; FaceCache.SaveRuby(d, t); }
            }
            return cache[d.Id] = t;
        }

        static Material cardFoilMat;
        /// <summary>盤のカードの表と裏（テクスチャと箔はカードごとに SetTex / SetFoil で渡す）</summary>
        public static Material CardFoilMat => cardFoilMat != null ? cardFoilMat : cardFoilMat = new Material(Shader.Find("Custom/CardFoil"));

        /// <summary>盤のカードに箔の種類を渡す（null なら箔なし）</summary>
        public static void SetFoil(MeshRenderer r, CardDef d)
        {
            // The shared block is filled from the renderer first. Because one block is reused for
            // every renderer, this keeps values set earlier on this renderer, such as its texture
            // and status effects.
            r.GetPropertyBlock(Mpb);
            int mode = d == null ? 0 : FoilMode(d);
            Mpb.SetFloat("_FoilMode", mode);
            // Only BR cards (mode 4) get a foil texture here. The other modes pass just the
            // number.
            var foil = mode == 4 ? CardArt.BRFoilFor(d) : null;
            if (foil != null) Mpb.SetTexture("_FoilTex", foil);
            r.SetPropertyBlock(Mpb);
        }

        /// <summary>時間停止（灰）と凍結（氷）のかかり具合 0～1</summary>
        public static void SetStatusFx(MeshRenderer r, float gray, float ice)
        {
            r.GetPropertyBlock(Mpb);
            Mpb.SetFloat("_Gray", gray);
            Mpb.SetFloat("_Ice", ice);
            r.SetPropertyBlock(Mpb);
        }

        // ---------------- 立ち絵 ----------------

        /// <summary>立ち絵の絵と、その中で絵のある所（UV）と縦横比</summary>
        public class UnitArt
        {
            /// <summary>
            /// Tex is the whole image. UV is the part containing the figure, in 0..1 texture
            /// coordinates, and Aspect is that part's width divided by its height.
            /// </summary>
            public Texture Tex;
            public Rect UV;
            public float Aspect;
        }

        /// <summary>遊ぶ人が置く立ち絵（同じ番号なら同梱のものより先に使う）</summary>
        public static string UnitsOverrideDir => Path.Combine(Plat.GameDir, "portraits");

        /// <summary>
        /// Results are cached by id, misses included, so a missing portrait keeps resolving to the
        /// blank until the process restarts.
        /// </summary>
        static readonly Dictionary<string, UnitArt> units = new Dictionary<string, UnitArt>();
        static UnitArt blankUnit;

        /// <summary>
        /// 番号の立ち絵。UnitsOverrideDir、次に StreamingAssets/portraits から読み、透明な余白を除いた所を UV にする。
        /// ファイルが無ければ空の絵。番号が空なら立ち絵なし（null）。
        /// </summary>
        public static UnitArt Unit(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            if (units.TryGetValue(id, out var u)) return u;
            string path = null;
            foreach (var dir in new[] { UnitsOverrideDir, Path.Combine(Plat.StreamingDir, "portraits") })
                if (path == null && Directory.Exists(dir)) path = SecureImage.Find(dir, id);
            if (path == null)
            {
                if (blankUnit == null)
                    blankUnit = new UnitArt { Tex = new Texture2D(64, 128, TextureFormat.RGBA32, false) { name = "blankUnit" }, UV = new Rect(0, 0, 1, 1), Aspect = 0.5f };
                return units[id] = blankUnit;
            }
            var t = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            // A failed load is only logged, and the texture is still measured and cached below.
            try { ImageConversion.LoadImage(t, SecureImage.Read(path)); }
            catch (Exception e) { Debug.LogWarning("portrait " + id + ": " + e.Message); }
            t.wrapMode = TextureWrapMode.Clamp; t.filterMode = FilterMode.Trilinear;
            // 絵のある範囲（アルファが少しでもある画素の外接矩形）
            var px = t.GetPixels32();
            // x0 and y0 start at the far edge and x1 and y1 at -1, so the first visible pixel sets
            // all four bounds.
            int w = t.width, h = t.height, x0 = w, y0 = h, x1 = -1, y1 = -1;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    if (px[y * w + x].a > 8) { x0 = Math.Min(x0, x); x1 = Math.Max(x1, x); y0 = Math.Min(y0, y); y1 = Math.Max(y1, y); }
            // When no pixel is visible, the whole image is used.
            if (x1 < 0) { x0 = 0; y0 = 0; x1 = w - 1; y1 = h - 1; }
            // Example: in a 100×200 image with visible pixels in x 20..79 and y 10..189, UV is
            // (0.2, 0.05, 0.6, 0.9) and Aspect is 60/180 ≈ 0.33.
            var uv = new Rect((float)x0 / w, (float)y0 / h, (float)(x1 - x0 + 1) / w, (float)(y1 - y0 + 1) / h);
            return units[id] = new UnitArt { Tex = t, UV = uv, Aspect = (float)(x1 - x0 + 1) / (y1 - y0 + 1) };
        }

        // ---------------- 共有のテクスチャ ----------------

        static Texture2D Make(int w, int h, Func<float, float, Color> f, TextureWrapMode wrap = TextureWrapMode.Clamp)
        {
            var t = new Texture2D(w, h, TextureFormat.RGBA32, true) { wrapMode = wrap, filterMode = FilterMode.Trilinear };
            var px = new Color[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    px[y * w + x] = f((x + 0.5f) / w, (y + 0.5f) / h);
            t.SetPixels(px);
            // Apply(true) uploads the pixels and builds mipmaps, which the trilinear filter uses.
            t.Apply(true);
            return t;
        }

        /// <summary>
        /// Distance from the centre scaled so that the middle of each edge is 1 and the corners are
        /// about 1.41.
        /// </summary>
        static float Dist(float x, float y) => Mathf.Sqrt((x - 0.5f) * (x - 0.5f) + (y - 0.5f) * (y - 0.5f)) * 2f;

        static Texture2D soft, star, pillar, magicCircle, disc, shock, yinYang;

        /// <summary>中心が白く縁へ向けて消える丸</summary>
        public static Texture2D Soft => soft != null ? soft : soft = Make(64, 64, (x, y) =>
            new Color(1, 1, 1, Mathf.Pow(Mathf.Clamp01(1 - Dist(x, y)), 2f)));

        /// <summary>四方に光の筋が伸びる星</summary>
        public static Texture2D Star => star != null ? star : star = Make(64, 64, (x, y) =>
        {
            float dx = Mathf.Abs(x - 0.5f) * 2, dy = Mathf.Abs(y - 0.5f) * 2;
            // Two thin bars cross at the centre, each 1/8 of the half-size wide and fading along
            // its length.
            float rays = Mathf.Clamp01(1 - dx * 8) * Mathf.Clamp01(1 - dy) + Mathf.Clamp01(1 - dy * 8) * Mathf.Clamp01(1 - dx);
            float core = Mathf.Pow(Mathf.Clamp01(1 - Dist(x, y) * 2.5f), 2f);
            return new Color(1, 1, 1, Mathf.Clamp01(rays + core));
        });

        /// <summary>下から上へ伸びて消える光の柱（下端が根元）</summary>
        public static Texture2D Pillar => pillar != null ? pillar : pillar = Make(32, 128, (x, y) =>
            new Color(1, 1, 1, Mathf.Pow(Mathf.Clamp01(1 - Mathf.Abs(x - 0.5f) * 2), 1.5f) * (1 - y)));

        /// <summary>魔法陣：二重の輪と、そのあいだの目盛りと、内側の六芒星</summary>
        public static Texture2D MagicCircle => magicCircle != null ? magicCircle : magicCircle = Make(256, 256, (x, y) =>
        {
            float d = Dist(x, y), ang = Mathf.Atan2(y - 0.5f, x - 0.5f);
            float a = Line(d, 0.96f, 0.012f) + Line(d, 0.86f, 0.008f) + Line(d, 0.62f, 0.008f);
            // 目盛り（外の二重の輪のあいだ）
            if (d > 0.86f && d < 0.96f) a += Mathf.Clamp01(1 - Mathf.Abs(Mathf.Repeat(ang * 36 / (2 * Mathf.PI), 1f) - 0.5f) * 12);
            // 六芒星：半径 0.62 の円に内接する二つの三角形の辺
            for (int k = 0; k < 6; k++)
            {
                float th = k * Mathf.PI / 3 + Mathf.PI / 6;
                var n = new Vector2(Mathf.Cos(th), Mathf.Sin(th));
                a += Line(Vector2.Dot(new Vector2(x - 0.5f, y - 0.5f) * 2, n), 0.31f, 0.008f) * (d < 0.62f ? 1 : 0);
            }
            return new Color(1, 1, 1, Mathf.Clamp01(a));
        });

        /// <summary>
        /// A ridge that is 1 at `at` and falls linearly to 0 at a distance of `half` on either
        /// side.
        /// </summary>
        static float Line(float v, float at, float half) => Mathf.Clamp01(1 - Mathf.Abs(v - at) / half);

        /// <summary>縁の少しぼけた円板（コストの丸）</summary>
        public static Texture2D Disc => disc != null ? disc : disc = Make(64, 64, (x, y) =>
            new Color(1, 1, 1, Mathf.Clamp01((1 - Dist(x, y)) * 20)));

        /// <summary>衝撃波の輪</summary>
        public static Texture2D Shock => shock != null ? shock : shock = Make(128, 128, (x, y) =>
        {
            float d = Dist(x, y);
            // The ring peaks at d = 0.8 and fades to zero at 0.6 and at 1.0. Pixels beyond d = 1
            // in the corners are cut off.
            return new Color(1, 1, 1, Mathf.Pow(Mathf.Clamp01(1 - Mathf.Abs(d - 0.8f) / 0.2f), 2f) * (d < 1 ? 1 : 0));
        });

        /// <summary>白黒の陰陽玉</summary>
        public static Texture2D YinYang => yinYang != null ? yinYang : yinYang = YinYangTex(Color.white, new Color(0.08f, 0.08f, 0.1f));

        static readonly Dictionary<(Civ, Civ?), Texture2D> yinYangs = new Dictionary<(Civ, Civ?), Texture2D>();

        /// <summary>文明の色の陰陽玉。二色のカードは二色で、一色なら同じ色の明暗で</summary>
        public static Texture2D YinYangOf(Civ c, Civ? c2 = null)
        {
            if (yinYangs.TryGetValue((c, c2), out var t) && t != null) return t;
            // With a single civilization, the second colour is the first blended 55% toward black.
            Color a = ColorOf(c), b = c2.HasValue ? ColorOf(c2.Value) : Color.Lerp(a, Color.black, 0.55f);
            return yinYangs[(c, c2)] = YinYangTex(a, b);
        }

        static Texture2D YinYangTex(Color c1, Color c2) => Make(128, 128, (x, y) =>
        {
            float d = Dist(x, y);
            // Coordinates are passed in texel units from -64 to 64, with radius 64 and the centre
            // at zero.
            var c = CardArt.YinYangCol((x - 0.5f) * 128, (y - 0.5f) * 128, 64, c1, c2);
            // The factor 64 makes the edge fade across roughly one texel, so the disc stays crisp
            // but not aliased.
            c.a = Mathf.Clamp01((1 - d) * 64);
            return c;
        });

        /// <summary>文明の色</summary>
        public static Color ColorOf(Civ c) => CardArt.CivColor(c);

        static readonly Dictionary<int, Texture2D> numbers = new Dictionary<int, Texture2D>();

        /// <summary>数字の札（白い字に黒い縁、透明の地。256×128）</summary>
        public static Texture2D Number(int n)
        {
            if (numbers.TryGetValue(n, out var t) && t != null) return t;
            // Each number is rendered once into a 256×128 texture and cached per value.
            t = CardArt.RenderUI(parent =>
            {
                var rt = U.Rect("num", parent);
                rt.sizeDelta = new Vector2(256, 128);
                var label = U.FillLabel(rt, n.ToString(), 104, Color.white, TextAnchor.MiddleCenter, 0, false);
                label.fontStyle = FontStyle.Bold;
                U.Outline(label.gameObject, Color.black, 4);
                return rt;
            }, 256, 128);
            return numbers[n] = t;
        }

        /// <summary>加算の板の下地（テクスチャはあとで SetTex で差し替える）</summary>
        public static Texture2D Additive => Texture2D.whiteTexture;

        // 卓の布地。起動時に別スレッドで画素を作っておき、初めて使うときにテクスチャにする
        const int TableSize = 256;
        static Task<Color[]> tableJob;
        static Texture2D table;

        /// <summary>卓の画素作りを別スレッドで始める（App.Start から1回）</summary>
        public static void StartTableJob()
        {
            if (tableJob != null) return;
            // Only the pixel array is built on the worker thread, because Texture2D must be
            // created and filled on Unity's main thread.
            tableJob = Task.Run(() =>
            {
                var px = new Color[TableSize * TableSize];
                // The fixed seed gives the same cloth pattern every run.
                var rng = new System.Random(5);
                for (int y = 0; y < TableSize; y++)
                    for (int x = 0; x < TableSize; x++)
                    {
                        // 紺の布地に細かい織り目のむら
                        float n = (float)rng.NextDouble() * 0.05f + ((x + y) % 2) * 0.015f;
                        px[y * TableSize + x] = new Color(0.08f + n, 0.12f + n, 0.24f + n, 1);
                    }
                return px;
            });
        }

        /// <summary>卓のテクスチャ（繰り返して貼る）</summary>
        public static Texture2D Table
        {
            get
            {
                if (table != null) return table;
                // Starts the job here if Start never did. Result then blocks until the pixels are
                // ready.
                StartTableJob();
                table = new Texture2D(TableSize, TableSize, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Trilinear };
                table.SetPixels(tableJob.Result);
                table.Apply(true);
                return table;
            }
        }

        // ---------------- 共有のマテリアル ----------------

        static readonly Dictionary<Texture, Material> alphaMats = new Dictionary<Texture, Material>();
        static readonly Dictionary<Texture, Material> addMats = new Dictionary<Texture, Material>();
        static readonly Dictionary<Texture, Material> addTopMats = new Dictionary<Texture, Material>();

        static Material Of(Dictionary<Texture, Material> cache, Texture tex, string shader, int queue)
        {
            // One material per texture per cache. A destroyed material fails the Unity null check
            // and is rebuilt.
            if (cache.TryGetValue(tex, out var m) && m != null) return m;
            m = new Material(Shader.Find(shader)) { mainTexture = tex };
            // A queue of 0 keeps the shader's own queue. 4000 is Unity's Overlay queue, so
            // AddOnTop draws after other geometry.
            if (queue > 0) m.renderQueue = queue;
            return cache[tex] = m;
        }

        /// <summary>半透明のマテリアル（テクスチャごとに1つ。色は SetTex の "_TintColor"）</summary>
        public static Material Alpha(Texture tex) => Of(alphaMats, tex, "Legacy Shaders/Particles/Alpha Blended", 0);

        /// <summary>加算のマテリアル（テクスチャごとに1つ）</summary>
        public static Material Add(Texture tex) => Of(addMats, tex, "Legacy Shaders/Particles/Additive", 0);

        /// <summary>加算で、ほかの物より後に（上に）描くマテリアル</summary>
        public static Material AddOnTop(Texture tex) => Of(addTopMats, tex, "Legacy Shaders/Particles/Additive", 4000);

        static Material cardMat, tableMat, darkMat, unitMat, unlitMat;

        /// <summary>山札の厚み（色は "_Color"）</summary>
        public static Material CardMat => cardMat != null ? cardMat : cardMat = new Material(Shader.Find("Standard"));

        /// <summary>卓（テクスチャは Table）</summary>
        public static Material TableMat => tableMat != null ? tableMat : tableMat = new Material(Shader.Find("Standard"));

        /// <summary>暗くかぶせる半透明</summary>
        public static Material DarkMat
        {
            get
            {
                if (darkMat != null) return darkMat;
                darkMat = new Material(Shader.Find("Legacy Shaders/Particles/Alpha Blended"));
                // The tint's alpha of 0.5 gives an even half-dark overlay.
                darkMat.SetColor("_TintColor", new Color(0, 0, 0, 0.5f));
                return darkMat;
            }
        }

        /// <summary>立ち絵（色は "_Color"）</summary>
        public static Material UnitMat => unitMat != null ? unitMat : unitMat = new Material(Shader.Find("Sprites/Default"));

        /// <summary>光を受けない素のテクスチャ</summary>
        public static Material UnlitMat => unlitMat != null ? unlitMat : unlitMat = new Material(Shader.Find("Unlit/Texture"));

        // ---------------- 板と、板ごとの値 ----------------

        static Mesh quad;
        static readonly Dictionary<Rect, Mesh> quads = new Dictionary<Rect, Mesh>();

        /// <summary>1×1 の板（-Z 向き）。uv を渡せばテクスチャのその部分を貼る</summary>
        static Mesh QuadMesh(Rect? uv)
        {
            if (uv == null && quad != null) return quad;
            // Meshes for a given UV rectangle are shared through the cache keyed by that
            // rectangle, and the plain full-UV plate is kept separately.
            if (uv.HasValue && quads.TryGetValue(uv.Value, out var cached) && cached != null) return cached;
            var r = uv ?? new Rect(0, 0, 1, 1);
            var m = new Mesh { name = "quad" };
            m.SetVertices(new List<Vector3> { new Vector3(-.5f, -.5f, 0), new Vector3(.5f, -.5f, 0), new Vector3(-.5f, .5f, 0), new Vector3(.5f, .5f, 0) });
            // UV corners follow the vertex order (bottom-left, bottom-right, top-left, top-right),
            // so the given rectangle maps onto the plate.
            m.SetUVs(0, new List<Vector2> { new Vector2(r.xMin, r.yMin), new Vector2(r.xMax, r.yMin), new Vector2(r.xMin, r.yMax), new Vector2(r.xMax, r.yMax) });
            m.SetNormals(new List<Vector3> { new Vector3(0, 0, -1), new Vector3(0, 0, -1), new Vector3(0, 0, -1), new Vector3(0, 0, -1) });
            // Two triangles share vertices 1 and 2 and cover the square. All normals point to -Z.
            m.SetTriangles(new List<int> { 0, 2, 1, 2, 3, 1 }, 0);
            m.RecalculateBounds();
            if (uv.HasValue) quads[uv.Value] = m; else quad = m;
            return m;
        }

        /// <summary>板の GameObject を parent の下に作る</summary>
        public static GameObject QuadObj(string name, Transform parent, Material mat, Rect? uv = null)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            // sharedMesh and sharedMaterial reuse the cached mesh and material instead of making
            // copies per object.
            go.AddComponent<MeshFilter>().sharedMesh = QuadMesh(uv);
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return go;
        }

        static MaterialPropertyBlock mpb;
        /// <summary>
        /// A single block is shared by SetFoil, SetStatusFx and SetTex. Each of them reloads it
        /// from the target renderer before changing it.
        /// </summary>
        static MaterialPropertyBlock Mpb => mpb ?? (mpb = new MaterialPropertyBlock());

        /// <summary>
        /// 描き物ごとのテクスチャと色を、共有のマテリアルを変えずに渡す。tex が null ならテクスチャはそのまま、
        /// color が null なら色はそのまま。
        /// </summary>
        public static void SetTex(Renderer r, Texture tex, Color? color = null, string prop = "_Color")
        {
            r.GetPropertyBlock(Mpb);
            if (tex != null) Mpb.SetTexture("_MainTex", tex);
            if (color.HasValue) Mpb.SetColor(prop, color.Value);
            // Writing the block back gives this renderer its own values while the shared material
            // stays unchanged for every other object.
            r.SetPropertyBlock(Mpb);
        }
    }
}
