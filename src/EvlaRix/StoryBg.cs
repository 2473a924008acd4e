/*
 * Supplies story background textures by key and fits them into a RawImage. Get turns a key into a
 * Texture2D: a few keys are painted in code, and the rest go through the image loader, with a
 * procedural Placeholder when no file is found. Every result is stored in a static cache under its
 * key, so a scene is built once and rebuilt only after its texture has been destroyed. The
 * painters fill a Color array pixel by pixel with the shared hash, value-noise and coverage
 * helpers, then upload it with SetPixels and Apply. Cover crops any texture to the screen aspect.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace EvlaRix
{
    /// <summary>
    /// 物語背景の共通基盤。
    /// 背景画像があればそれを使い、無い場面は生成した背景を使う。
    /// </summary>
    public static class StoryBg
    {
        /// <summary>テクスチャが破棄されていたらキー単位で作り直す</summary>
        static readonly Dictionary<string, Texture2D> cache = new Dictionary<string, Texture2D>();

        /// <summary>縦横比が画面と違う画像を、歪ませず枠いっぱいに敷く（はみ出し分はuvRectで切る＝トリミング）</summary>
        public static void Cover(RawImage img, Texture tex, float screenAspect = 16f / 9f)
        {
            // The texture is assigned before the checks, so a null texture still clears the image;
            // a missing or zero-height texture shows the whole UV range.
            img.texture = tex;
            if (tex == null || tex.height == 0) { img.uvRect = new Rect(0, 0, 1, 1); return; }
            // ta is the texture's width-to-height ratio and k the visible fraction on the cropped
            // axis. Taller textures keep full width and crop vertically, with only 5% of the
            // excess taken from the bottom: a 4:3 texture gives k = 0.75 and y = 0.0125, so most
            // of the trim comes off the top, since UV y = 0 is the bottom edge.
            float ta = (float)tex.width / tex.height;
            // Wider textures are trimmed equally on both sides: 21:9 (ta about 2.33) against 16:9
            // gives k about 0.76, so x runs from about 0.12 to 0.88.
            if (ta > screenAspect) { float k = screenAspect / ta; img.uvRect = new Rect((1 - k) / 2, 0, k, 1); }
            else { float k = ta / screenAspect; img.uvRect = new Rect(0, (1 - k) * 0.05f, 1, k); }
        }

        /// <summary>名前から背景を得る。画像が無いキーは生成した背景を使う。</summary>
        public static Texture2D Get(string key)
        {
            // A null or empty key falls back to the shrine scene, and that becomes the cache key
            // too.
            if (string.IsNullOrEmpty(key)) key = "shrine";
            // The null test uses Unity's overloaded equality, so an entry whose texture was
            // destroyed counts as missing and is regenerated and overwritten below.
            if (cache.TryGetValue(key, out var tex) && tex != null) return tex;
            switch (key)
            {
                case "shrine": tex = Shrine(); break;
                case "night": tex = Night(); break;
                case "sky": tex = CardArt.LoadBgImage("deck_bg.jpg", true); break;
                default:
                    // Tries key.png, then key.jpg, then the bare key; only when all three loads
                    // return null is a Placeholder painted.
                    tex = CardArt.LoadBgImage(key + ".png", true) ?? CardArt.LoadBgImage(key + ".jpg", true) ?? CardArt.LoadBgImage(key, true) ?? Placeholder(key);
                    break;
            }
            // Only the sky case can leave tex null here; the shrine is painted instead and cached
            // under the requested key, so later calls return it without retrying the load.
            if (tex == null) tex = Shrine();
            return cache[key] = tex;
        }

        /// <summary>
        /// 生成した場面背景（古道具屋の店内）。
        /// </summary>
        static Texture2D ShopInterior()
        {
            // 棚に瓶・壺・行燈などが並び、窓から光が差す店内。
            int w = 1280, h = 720;
            // Units are image heights: u runs from 0 to aspect (about 1.78) and v from 0 at the
            // bottom row to 1 at the top, so px is one pixel and shapes are not stretched by the
            // wide frame.
            float px = 1f / h, aspect = (float)w / h;
            var col = new Color[w * h];
            // A fixed seed gives the same shelf layout every time the scene is regenerated.
            var rng = new System.Random(11);
            // One entry per shelf item: y is the shelf top it stands on, x its center, w its
            // half-width, h its height, ty its shape and c its color.
            var canFull = new System.Collections.Generic.List<(float y, float x, float w, float h, int ty, Color c)>();
            // 棚に並ぶ品
            foreach (var a in new[] { 0.72f, 0.47f })
            {
                float x = 0.03f;
                while (x < aspect - 0.03f)
                {
                    // ww is a half-width from 0.02 to 0.065 and hh a height from 0.03 to 0.14; the
                    // center is stored as x + ww, so the item's left edge sits at x.
                    float ww = 0.02f + (float)rng.NextDouble() * 0.045f;
                    float hh = 0.03f + (float)rng.NextDouble() * 0.11f;
                    int ty = rng.Next(4);  // 0…角柱 1…山形の瓶 2…丸い壺 3…四角の行燈
                    var c = Color.Lerp(new Color(0.25f, 0.18f, 0.12f), new[] { new Color(0.5f, 0.32f, 0.2f), new Color(0.3f, 0.4f, 0.35f), new Color(0.55f, 0.48f, 0.35f), new Color(0.45f, 0.25f, 0.25f) }[rng.Next(4)], 0.7f);
                    canFull.Add((a, x + ww, ww, hh, ty, c));
                    // Skips the full item width plus a gap of 0.008 to 0.038; new items start only
                    // while x is below aspect - 0.03.
                    x += ww * 2 + 0.008f + (float)rng.NextDouble() * 0.03f;
                }
            }
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    float u = (float)x / w * aspect, v = (float)y / h;
                    // 壁は縦板を並べ、板の継ぎ目を暗くする
                    float slot = Mathf.Repeat(u / 0.16f, 1f);
                    int sc = Mathf.FloorToInt(u / 0.16f);
                    Color wood = Color.Lerp(new Color(0.36f, 0.24f, 0.14f), new Color(0.46f, 0.31f, 0.18f), Hash(sc * 7 + 3));
                    Color bg = Color.Lerp(wood, wood * 0.82f, Fbm(u * 3 + sc, v * 40) * 0.7f);
                    // rail is 1 at a board edge and drops to 0 within 2% of the board width,
                    // darkening the seams.
                    float rail = Mathf.Clamp01(1 - Mathf.Min(slot, 1 - slot) / 0.02f);
                    Color c = Color.Lerp(bg, new Color(0.15f, 0.09f, 0.05f), rail * 0.8f);
                    // The bottom 16% of the image is floor and replaces the wall color entirely.
                    if (v < 0.16f) c = Color.Lerp(new Color(0.22f, 0.14f, 0.08f), new Color(0.3f, 0.2f, 0.12f), Fbm(u * 8, v * 30));
                    // 棚板（物の影が差す）
                    foreach (var s in new[] { 0.72f, 0.47f })
                    {
                        // Each shelf board spans v from s - 0.024 to s across the full width, and
                        // the items stand on s.
                        float b = Box(u, v, aspect / 2, s - 0.012f, aspect / 2, 0.012f, px);
                        c = Color.Lerp(c, new Color(0.55f, 0.38f, 0.22f), b);
                        // The shadow below the board is full strength directly under it and fades
                        // out 0.03 lower; the step factor keeps it off the board and everything
                        // above it.
                        float sh = Mathf.Clamp01(1 - (s - 0.024f - v) / 0.03f) * (v < s - 0.024f ? 1 : 0);
                        c = Color.Lerp(c, c * 0.6f, sh * 0.6f);
                    }
                    // 棚の品
                    foreach (var tp in canFull)
                    {
                        // A cheap bounding test before the shape math; the upper bound allows 1.3
                        // times the height plus a margin.
                        if (Mathf.Abs(u - tp.x) > tp.w + 0.01f || v < tp.y - 0.01f || v > tp.y + tp.h * 1.3f + 0.01f) continue;
                        float cvr;
                        if (tp.ty == 1)
                        {
                            // 山形の瓶
                            float t = (v - tp.y) / tp.h;
                            // Jar: the sine swells the allowed half-width from 0.65w at base and
                            // top to 1.1w at mid-height, and the vertical term clips the shape
                            // between y and y + h.
                            cvr = Cover(Mathf.Min(tp.w * (0.65f + 0.45f * Mathf.Sin(Mathf.Clamp01(t) * Mathf.PI)) - Mathf.Abs(u - tp.x), Mathf.Min(v - tp.y, tp.y + tp.h - v)), px);
                        }
                        else if (tp.ty == 2)
                        {
                            // 丸い壺
                            float r = Mathf.Min(tp.w, tp.h * 0.5f);
                            // Pot: a circle of radius r resting on the shelf with its center r
                            // above it, so it never exceeds the item's height or half-width.
                            cvr = Cover(r - Mathf.Sqrt((u - tp.x) * (u - tp.x) + (v - tp.y - r) * (v - tp.y - r)), px);
                        }
                        else
                        {
                            // Types 0 and 3 are rectangles, with type 3 at half the width.
                            cvr = Box(u, v, tp.x, tp.y + tp.h / 2, tp.w * (tp.ty == 3 ? 0.5f : 1f), tp.h / 2, px);
                        }
                        if (cvr <= 0) continue;
                        // Lights the left side: at u = x - w the color moves 40% toward 1.3 times
                        // itself, 20% at the center and not at all at the right edge.
                        var cc = Color.Lerp(tp.c, tp.c * 1.3f, Mathf.Clamp01((u - tp.x) / tp.w * -0.5f + 0.5f) * 0.4f);
                        c = Color.Lerp(c, cc, cvr);
                    }
                    // 窓からの光
                    {
                        // Radial light around (0.5, 0.85): win is 1 within about 0.22 of that
                        // point and 0 beyond about 1.33, scaling far areas to 55% and near ones to
                        // 115%, plus an 8% warm tint.
                        float win = Mathf.Clamp01(1.2f - Mathf.Sqrt((u - 0.5f) * (u - 0.5f) + (v - 0.85f) * (v - 0.85f)) * 0.9f);
                        c = Color.Lerp(c * 0.55f, c * 1.15f, win);
                        c = Color.Lerp(c, new Color(1f, 0.75f, 0.45f), win * 0.08f);
                        // Color times float scales alpha as well, so alpha is reset to 1 before
                        // the pixel is stored.
                        c.a = 1; col[y * w + x] = c;
                    }
                }
            }
            // Mipmapped with trilinear filtering; Clamp stops edge samples from wrapping to the
            // opposite side.
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, true);
            tex.wrapMode = TextureWrapMode.Clamp; tex.filterMode = FilterMode.Trilinear;
            tex.SetPixels(col); tex.Apply();
            return tex;
        }

        /// <summary>簡易背景（場面ごとの色のグラデーション）。</summary>
        static Texture2D Placeholder(string key)
        {
            // This key gets the painted shop interior instead of a gradient.
            if (key == "kourindou") return ShopInterior();
            Color top, bottom;
            switch (key)
            {
                case "kirisame": top = new Color(0.42f, 0.36f, 0.3f); bottom = new Color(0.2f, 0.16f, 0.13f); break;
                case "forest": top = new Color(0.25f, 0.42f, 0.3f); bottom = new Color(0.08f, 0.16f, 0.12f); break;
                case "alice_house": top = new Color(0.62f, 0.66f, 0.82f); bottom = new Color(0.32f, 0.3f, 0.45f); break;
                case "kourindou": top = new Color(0.55f, 0.42f, 0.28f); bottom = new Color(0.25f, 0.17f, 0.1f); break;
                case "lake": top = new Color(0.78f, 0.86f, 0.92f); bottom = new Color(0.38f, 0.52f, 0.62f); break;
                case "scarlet_gate": top = new Color(0.62f, 0.25f, 0.25f); bottom = new Color(0.25f, 0.08f, 0.1f); break;
                case "library": top = new Color(0.42f, 0.32f, 0.45f); bottom = new Color(0.16f, 0.1f, 0.18f); break;
                default: top = new Color(0.45f, 0.55f, 0.7f); bottom = new Color(0.15f, 0.2f, 0.3f); break;
            }
            // 滲みが強すぎないよう控えめに
            int w = 640, h = 360;
            var pix = new Color[w * h];
            // A per-key noise offset between 0 and 96, so different scenes get different mottling;
            // Abs handles negative hash codes.
            float sk = Mathf.Abs(key.GetHashCode() % 97);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // Both noise axes are divided by h, so the noise is not stretched
                    // horizontally.
                    float fx = (float)x / h, fy = (float)y / h;
                    Color c = Color.Lerp(bottom, top, (float)y / h);
                    // Where the noise is high, the color moves up to 60% of the way toward 1.25
                    // times itself.
                    c = Color.Lerp(c, c * 1.25f, Fbm(fx * 3 + sk, fy * 3) * 0.6f);
                    // The vignette is horizontal only: the factor is 1 at the center column and
                    // about 0.77 at the side edges (0.85^2.5 ≈ 0.67, so vig ≈ 0.33).
                    float vig = Mathf.Clamp01(1 - Mathf.Pow(Mathf.Abs((float)x / w - 0.5f) * 1.7f, 2.5f));
                    c *= 0.65f + 0.35f * vig;
                    c.a = 1;
                    pix[y * w + x] = c;
                }
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp; tex.filterMode = FilterMode.Bilinear;
            tex.SetPixels(pix); tex.Apply();
            return tex;
        }

        // ハッシュとバリューノイズ
        static float Hash(int x) { x = (x << 13) ^ x; return ((x * (x * x * 15731 + 789221) + 1376312589) & 0x7fffffff) / 2147483647.0f; }
        /// <summary>
        /// Mixes two integer coordinates into one seed with large multipliers and XOR (overflow
        /// wraps), then maps it to 0..1 through Hash.
        /// </summary>
        static float Hash2(int x, int y) { return Hash(x * 73856093 ^ y * 19349663); }
        static float Noise2(float x, float y)
        {
            // Value noise: random values at integer lattice points, blended across each cell.
            int ix = Mathf.FloorToInt(x), iy = Mathf.FloorToInt(y);
            float fx = x - ix, fy = y - iy;
            // Smoothstep 3t² - 2t³ has zero slope at cell borders, so no creases show along grid
            // lines.
            fx = fx * fx * (3f - 2f * fx); fy = fy * fy * (3f - 2f * fy);
            return Mathf.Lerp(Mathf.Lerp(Hash2(ix, iy), Hash2(ix + 1, iy), fx), Mathf.Lerp(Hash2(ix, iy + 1), Hash2(ix + 1, iy + 1), fx), fy);
        }
        /// <summary>
        /// Three octaves at frequencies 1, 2.1 and 4.3 whose weights sum to 1, so the result stays
        /// in 0..1.
        /// </summary>
        static float Fbm(float x, float y) { return Noise2(x, y) * .55f + Noise2(x * 2.1f, y * 2.1f) * .3f + Noise2(x * 4.3f, y * 4.3f) * .15f; }
        /// <summary>符号付き距離 → カバレッジ（0から1。約1pxで滑らかに切り替わる）</summary>
        static float Cover(float d, float px) { return Mathf.Clamp01(d / px + 0.5f); }
        /// <summary>
        /// Approximate signed distance to a rectangle centered at (cx, cy) with half-sizes hw and
        /// hh, positive inside; through Cover, a point half a pixel inside is fully covered and one
        /// on the edge is 0.5.
        /// </summary>
        static float Box(float u, float v, float cx, float cy, float hw, float hh, float px) { return Cover(Mathf.Min(hw - Mathf.Abs(u - cx), hh - Mathf.Abs(v - cy)), px); }
        // 神社：空・山・参道・鳥居・杉の幹・桜を式で描く
        static Texture2D Shrine()
        {
            int w = 1280, h = 720;
            float px = 1f / h, aspect = (float)w / h;
            var col = new Color[w * h];
            // 杉の幹：下から伸び、上へ向かって細く曲がる
            void Trunk(float cs, float lean)
            {
                // Walks rows from the bottom up to three quarters of the height; cx holds the
                // row's v and cy the trunk's horizontal center.
                for (int cw = 0; cw < h * 0.75f; cw++)
                {
                    // The center shifts by lean times v squared, so the trunk is straight at the
                    // base and bends more higher up: 0.028 at v = 0.75 for lean 0.05.
                    float cx = (float)cw / h, cy = cs + lean * cx * cx;
                    // The half-width tapers from 0.035 at the base to 0.012 at the top row.
                    float dd = Mathf.Lerp(0.035f, 0.012f, cx / 0.75f);
                    // Visits only columns within the half-width plus a 0.01 margin, clamped to the
                    // image.
                    int x0 = Mathf.FloorToInt((cy - dd - 0.01f) / aspect * w), x1 = Mathf.CeilToInt((cy + dd + 0.01f) / aspect * w);
                    for (int x = Mathf.Max(0, x0); x <= Mathf.Min(w - 1, x1); x++)
                    {
                        float fx = (float)x / w * aspect;
                        float cv = Cover(dd - Mathf.Abs(fx - cy), px);
                        if (cv <= 0) continue;
                        Color z = Color.Lerp(new Color(0.32f, 0.22f, 0.2f), new Color(0.45f, 0.33f, 0.28f), Fbm(fx * 80, cx * 10));
                        // Blends over what the main loop painted, so Trunk has to run after it.
                        col[cw * w + x] = Color.Lerp(col[cw * w + x], z, cv);
                    }
                }
            }
            // 鳥居の朱色・その影・笠木の黒
            Color red = new Color(0.86f, 0.22f, 0.14f), red2 = new Color(0.6f, 0.12f, 0.07f), rope = new Color(0.13f, 0.1f, 0.1f);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float u = (float)x / w * aspect, v = (float)y / h;
                    float sx = u - aspect / 2f;
                    // 空と雲
                    Color c = Color.Lerp(new Color(0.94f, 0.96f, 1f), new Color(0.5f, 0.74f, 0.97f), Mathf.Clamp01((v - 0.3f) / 0.7f));
                    // Clouds appear where the noise passes 0.58 and fade in between v 0.55 and
                    // 0.8, so the lower sky stays clear.
                    float cl = Mathf.Clamp01((Fbm(u * 3, v * 7 + 3) - 0.58f) * 4) * Mathf.Clamp01((v - 0.55f) * 4);
                    c = Color.Lerp(c, Color.white, cl * 0.6f);
                    // 遠くの山と近くの山
                    float yamaY1 = 0.44f + 0.08f * Fbm(u * 1.6f + 1.3f, 0.5f), yamaY2 = 0.37f + 0.06f * Fbm(u * 2.4f + 7, 2.5f);
                    c = Color.Lerp(c, new Color(0.64f, 0.77f, 0.86f), Cover((yamaY1 - v), px) * 0.75f);
                    c = Color.Lerp(c, new Color(0.47f, 0.63f, 0.62f), Cover((yamaY2 - v), px) * 0.85f);
                    // 地面
                    float gy = 0.32f;
                    // The ground fills v below 0.32, and gd is its antialiased coverage.
                    float gd = Cover(gy - v, px);
                    if (gd > 0)
                    {
                        Color g = Color.Lerp(new Color(0.55f, 0.66f, 0.4f), new Color(0.68f, 0.76f, 0.52f), Mathf.Clamp01(v / gy));
                        g = Color.Lerp(g, g * 0.88f, Fbm(u * 30, v * 60) * 0.5f);
                        // 手前ほど広がる石畳の参道（石の継ぎ目の線を引く）
                        float d2 = 1 - Mathf.Clamp01(v / gy);
                        float sw = Mathf.Lerp(0.05f, 0.38f, d2 * d2);
                        float sp = Cover(sw - Mathf.Abs(sx), px);
                        if (sp > 0)
                        {
                            // seg counts stone rows, about 12 in all, with the 1.6 power packing
                            // them toward the horizon; segLoc fits 2.2 stones per half-width, and
                            // odd rows shift by half a stone so the joints are staggered.
                            float seg = Mathf.Pow(d2, 1.6f) * 12, segF = Mathf.Repeat(seg, 1), segLoc = Mathf.Repeat(sx / sw * 2.2f + Mathf.Floor(seg) % 2 * 0.5f, 1);
                            // f is 1 on a joint, meaning within 0.07 of a row start or within 0.03
                            // of a stone's side.
                            float f = Mathf.Max(Mathf.Clamp01(1 - segF / 0.07f), Mathf.Clamp01(1 - Mathf.Min(segLoc, 1 - segLoc) / 0.03f));
                            // Each stone gets a fixed shade from its row and column index.
                            Color stone = Color.Lerp(new Color(0.8f, 0.78f, 0.74f), new Color(0.72f, 0.7f, 0.66f), Hash2(Mathf.FloorToInt(seg), Mathf.FloorToInt(sx / sw * 2.2f + 5)));
                            g = Color.Lerp(g, Color.Lerp(stone, new Color(0.55f, 0.53f, 0.5f), f), sp);
                        }
                        c = Color.Lerp(c, g, gd);
                    }
                    // 鳥居：柱二本・島木・笠木・貫・額束
                    float pillar = Mathf.Max(Box(u, v, aspect / 2f - 0.13f, 0.525f, 0.022f, 0.215f, px), Box(u, v, aspect / 2f + 0.13f, 0.525f, 0.022f, 0.215f, px));
                    // The upper beams are sampled at v - arc, which lifts them by up to 0.022 at
                    // sx = ±0.24, so their ends curve upward.
                    float arc = Mathf.Pow(sx / 0.24f, 2) * 0.022f;
                    float kamoi = Box(u, v - arc, aspect / 2f, 0.762f, 0.235f, 0.018f, px), kasagi = Box(u, v - arc, aspect / 2f, 0.786f, 0.245f, 0.008f, px);
                    // nuki is the straight lower beam at 0.684, and street is a short center post
                    // filling the space between nuki and kamoi.
                    float nuki = Box(u, v, aspect / 2f, 0.684f, 0.19f, 0.011f, px), street = Box(u, v, aspect / 2f, 0.718f, 0.016f, 0.027f, px);
                    float t = Mathf.Clamp01((sx - Mathf.Round(sx / 0.26f) * 0.26f + 0.022f) / 0.044f);
                    c = Color.Lerp(c, Color.Lerp(red, red2, 0.15f + t * 0.35f), pillar);
                    c = Color.Lerp(c, Color.Lerp(red, red2, 0.1f), Mathf.Max(kamoi, Mathf.Max(nuki, street)));
                    // kasagi is drawn last in the dark rope color, so it covers the top of the
                    // beam below it.
                    c = Color.Lerp(c, rope, kasagi);
                    c.a = 1;
                    col[y * w + x] = c;
                }
            // 左右の杉の幹
            Trunk(0.12f, 0.05f); Trunk(aspect - 0.12f, -0.05f);
            // 桜の花（左右交互に固定シードで置く）
            var rng = new System.Random(3);
            // Places 46 clumps, with even indices within 0.36 of the left edge and odd ones within
            // 0.36 of the right; they are drawn after the trunks and torii and cover them.
            for (int i = 0; i < 46; i++)
            {
                float px0 = i % 2 == 0 ? 0.02f + (float)rng.NextDouble() * 0.36f : aspect - 0.02f - (float)rng.NextDouble() * 0.36f;
                float py0 = 0.6f + (float)rng.NextDouble() * 0.42f, radius = 0.06f + (float)rng.NextDouble() * 0.08f;
                // Pixel bounds of the clump's bounding square, clamped so only nearby pixels are
                // visited.
                int x0 = Mathf.FloorToInt((px0 - radius) / aspect * w), x1 = Mathf.CeilToInt((px0 + radius) / aspect * w);
                int y0 = Mathf.FloorToInt((py0 - radius) * h), y1 = Mathf.CeilToInt((py0 + radius) * h);
                // A per-clump offset, so the edge and petal noise differ from clump to clump.
                float seed = i * 17.3f;
                for (int y = Mathf.Max(0, y0); y <= Mathf.Min(h - 1, y1); y++)
                    for (int x = Mathf.Max(0, x0); x <= Mathf.Min(w - 1, x1); x++)
                    {
                        float u = (float)x / w * aspect, v = (float)y / h;
                        float seed2 = Mathf.Sqrt((u - px0) * (u - px0) + (v - py0) * (v - py0));
                        // Noise varies the radius between 0.82 and 1.12 of its nominal size, and
                        // the 1.5-pixel coverage edge softens the outline.
                        float cv = Cover(radius * (0.82f + 0.3f * Fbm(u * 18 + seed, v * 18)) - seed2, px * 1.5f);
                        if (cv <= 0) continue;
                        float f = Fbm(u * 55 + seed, v * 55);
                        Color z = Color.Lerp(new Color(0.96f, 0.66f, 0.78f), new Color(1f, 0.93f, 0.96f), f);
                        // The pink darkens from 55% of the radius outward, mixing at most 35% of
                        // the darker tone.
                        z = Color.Lerp(z, new Color(0.88f, 0.55f, 0.68f), Mathf.Clamp01((seed2 / radius - 0.55f) * 1.2f) * 0.35f);
                        col[y * w + x] = Color.Lerp(col[y * w + x], z, cv * 0.97f);
                    }
            }
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, true);
            tex.wrapMode = TextureWrapMode.Clamp; tex.filterMode = FilterMode.Trilinear;
            tex.SetPixels(col); tex.Apply();
            return tex;
        }

        // 夜空：縦のグラデーションに星を散らす
        static Texture2D Night()
        {
            int w = 960, h = 540;
            var col = new Color[w * h];
            var rng = new System.Random(9);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float v = (float)y / h;
                    // Lightest at the bottom row and darkening upward.
                    var c = Color.Lerp(new Color(0.12f, 0.12f, 0.3f), new Color(0.02f, 0.03f, 0.10f), v);
                    c.a = 1; col[y * w + x] = c;
                }
            // Scatters 400 single-pixel stars with a fixed seed; a repeated position simply
            // overwrites the earlier star.
            for (int i = 0; i < 400; i++)
            {
                int x = rng.Next(w), y = rng.Next(h);
                float b = 0.4f + (float)rng.NextDouble() * 0.6f;
                col[y * w + x] = new Color(b, b, b * 1.05f, 1f);
            }
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.SetPixels(col); tex.Apply();
            return tex;
        }

    }
}
