/*
 * Builds a full-screen "prayer" loading overlay and a reusable falling-petal effect. Two textures,
 * a night-sky background and a notched petal, are drawn pixel by pixel on first access and cached
 * in static fields. Build lays out the background, spinning circles, stars, cards, orb, bottom
 * band, random tip, title and optional progress bar under one root. Every moving piece is
 * registered with a PrayerAnim component on that root, and Build returns only the bar fill and
 * percent label for the caller to update. PetalDrift reuses the petal texture and moves its own
 * petals every frame by unscaled time.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Melranex;

namespace EvlaRix
{
    public static class PrayerLoading
    {
        /// <summary>
        /// Japanese gameplay hints; Build shows one, chosen at random, in the bottom band.
        /// </summary>
        public static readonly string[] Tips =
        {
            "ブレイカーは、出したターンには攻撃できません（少女祈祷中）。",
            "「速攻」を持つブレイカーは、出したターンから攻撃できます。",
            "「防御結界」を持つブレイカーは、相手の攻撃を代わりに受け止められます。",
            "手札のカードは、１ターンに１枚だけ霊力ゾーンにチャージできます。",
            "２色のカードを霊力ゾーンに置いたターンは、使える霊力が増えません。",
            "ブレイクされたシールドは、持ち主の手札に加わります。",
            "シールドが無い相手にダイレクトアタックを決めると勝利です。",
            "フリーズしたブレイカーは、解除されるまで休息状態のままです。",
            "時間停止したブレイカーは、アタックもブロックもできません。"
        };

        /// <summary>
        /// Lazily built caches; once set, each getter returns the same texture.
        /// </summary>
        static Texture2D bgTex;
        static Texture2D petalTex;

        // 夜景 × 桜（少女祈祷の世界観）
        static Texture2D BgTex
        {
            get
            {
                // The field is assigned before the pixel loop, so only the first call pays for the
                // 96×96 fill.
                if (bgTex != null) return bgTex;
                const int n = 96;
                var t = new Texture2D(n, n, TextureFormat.RGBA32, false);
                t.wrapMode = TextureWrapMode.Clamp;
                bgTex = t;
                Color night = new Color(0.03f, 0.04f, 0.17f);
                Color dusk = new Color(0.13f, 0.04f, 0.2f);
                Color plum = new Color(0.30f, 0.04f, 0.13f);
                for (int y = 0; y < n; y++)
                    for (int x = 0; x < n; x++)
                    {
                        float u = x / (float)(n - 1), v = y / (float)(n - 1);
                        // Vertical gradient: the bottom half blends plum into dusk, the top half
                        // dusk into night. For example, v = 0.75 gives a colour halfway between
                        // dusk and night.
                        Color c = v > 0.5f
                            ? Color.Lerp(dusk, night, (v - 0.5f) * 2f)
                            : Color.Lerp(plum, dusk, v * 2f);
                        // 桜の月光（やや上・中央）
                        float glow = Vector2.Distance(new Vector2(u, v), new Vector2(0.5f, 0.52f)) * 1.6f;
                        // Glow is distance from a point just above centre, scaled by 1.6. It is 0
                        // at that point, which adds the whole pink tint, and reaches 1 at distance
                        // 0.625, where no tint is added.
                        c += new Color(0.20f, 0.07f, 0.10f) * Mathf.Pow(Mathf.Clamp01(1f - glow), 2f);
                        // 外周をやや落として視線を中央へ
                        c *= 1f - 0.45f * Mathf.Pow(Mathf.Clamp01(glow * 0.85f), 2.2f);
                        // The earlier addition and multiplication also change alpha, so alpha is
                        // reset to keep the background opaque. At a corner the darkening factor is
                        // about 0.57.
                        c.a = 1f;
                        bgTex.SetPixel(x, y, c);
                    }
                bgTex.Apply();
                return bgTex;
            }
        }

        // ライトピンク（白に近い）の花びら
        public static Texture2D PetalTex
        {
            get
            {
                // The petal texture is created with mipmaps, unlike the background.
                if (petalTex != null) return petalTex;
                const int n = 48;
                var t = new Texture2D(n, n, TextureFormat.RGBA32, true);
                t.wrapMode = TextureWrapMode.Clamp;
                petalTex = t;
                for (int y = 0; y < n; y++)
                    for (int x = 0; x < n; x++)
                    {
                        // Pixel centres are mapped to [-1, 1]. Rows start at the bottom, so v = -1
                        // is the narrow base and v = 1 is the tip.
                        float u = (x + 0.5f) / n * 2f - 1f;
                        float v = (y + 0.5f) / n * 2f - 1f;
                        // 上に丸くふくらみ付け根に向かってすぼむ花弁
                        float w = 0.62f * Mathf.Sqrt(Mathf.Clamp01((v + 1f) / 2f))
                                        * (1f - 0.35f * Mathf.Clamp01(v));
                        // w is the petal's half-width at height v: 0 at the base, about 0.44 at v
                        // = 0 and about 0.40 at the tip. The factor 9 turns each edge into a soft
                        // ramp about 2.7 pixels wide.
                        float m = Mathf.Clamp01((w - Mathf.Abs(u)) * 9f)
                                * Mathf.Clamp01((1f - Mathf.Abs(v)) * 9f);
                        // 先端中央の割れ目
                        if (v > 0.55f)
                            m *= Mathf.Clamp01((Mathf.Abs(u) - (v - 0.55f) * 0.55f) * 14f);
                        // Green and blue rise from 0.82 at the base to 1.0 at the tip, so colour
                        // fades from pink toward white. Alpha comes only from the mask m.
                        float shade = 0.82f + 0.18f * (v + 1f) / 2f;
                        petalTex.SetPixel(x, y, new Color(1f, shade, shade, m));
                    }
                petalTex.Apply();
                return petalTex;
            }
        }

        /// <summary>
        /// Places a RawImage with its centre at a single anchor point, using a fixed pixel size and
        /// offset. Build and PetalDrift use it for every free-floating element.
        /// </summary>
        static RawImage Put(Transform parent, Texture tex, Color c, Vector2 anchor, Vector2 size,
                            Vector2 pos, string name)
        {
            var r = MD.Raw(parent, tex, c, name);
            RectTransform rt = r.rectTransform;
            rt.anchorMin = rt.anchorMax = anchor;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = size;
            rt.anchoredPosition = pos;
            return r;
        }

        // 祈祷演出をビルドして返す（進捗バーは呼び出し側が動かすため参照を返す）
        public static (RectTransform bar, Text pct) Build(RectTransform parent, bool withBar)
        {
            // The root fills the parent. The PrayerAnim added here receives every animated element
            // created below.
            RectTransform root = U.Rect("prayer", parent);
            U.Stretch(root, 0, 0, 0, 0);
            DeckEditor.OwnCanvas(root.gameObject);
            var anim = root.gameObject.AddComponent<PrayerAnim>();
            // The generator is unseeded, so star layout, tip choice and timing offsets differ on
            // each Build.
            var rnd = new System.Random();
            Vector2 center = new Vector2(0.5f, 0.56f);
            Color gold = new Color(1.00f, 0.84f, 0.45f);

            // 背景
            var bg = MD.Raw(root, BgTex, Color.white, "bg");
            U.Stretch(bg.rectTransform, 0, 0, 0, 0);
            // With raycast target on, pointer events that hit the overlay stop at the background
            // instead of reaching UI behind it.
            bg.raycastTarget = true;

            // 遠景に魔方陣（チラ見えにする）
            anim.Spin(Put(root, Assets3D.MagicCircle, new Color(1f, 0.82f, 0.5f, 0.22f), center,
                          new Vector2(1060, 1060), Vector2.zero, "circleBig").rectTransform, 7f);
            // The three layers get Spin values 7, -11 and -24, so each turns at a different rate
            // and the signs differ.
            anim.Spin(Put(root, MD.RingTex, new Color(1f, 0.9f, 0.7f, 0.30f), center,
                          new Vector2(1240, 1240), Vector2.zero, "ring").rectTransform, -11f);
            anim.Spin(Put(root, Assets3D.MagicCircle, new Color(1f, 0.35f, 0.45f, 0.30f), center,
                          new Vector2(560, 560), new Vector2(0, 60), "circleSmall").rectTransform, -24f);

            // 瞬き星
            for (int i = 0; i < 18; i++)
            {
                // There are 18 stars, each 14–40 px square, at random horizontal positions and at
                // heights between 14% and 96% of the screen. Each tuple stores a value in [0.8,
                // 2.4) and a phase in [0, 6.28), roughly one full turn in radians.
                float s = 14f + (float)rnd.NextDouble() * 26f;
                var st = Put(root, Assets3D.Star, gold,
                             new Vector2((float)rnd.NextDouble(), 0.14f + (float)rnd.NextDouble() * 0.82f),
                             new Vector2(s, s), Vector2.zero, "star");
                anim.Stars.Add((st, 0.8f + (float)rnd.NextDouble() * 1.6f, (float)rnd.NextDouble() * 6.28f));
            }

            // めくられるカード
            var cards = U.Rect("cards", root);
            // A zero-size container at the shared centre point, so every card's position is an
            // offset from that centre.
            cards.anchorMin = cards.anchorMax = center;
            cards.sizeDelta = Vector2.zero;
            cards.anchoredPosition = Vector2.zero;
            for (int i = 0; i < 7; i++)
            {
                RectTransform card = U.Rect("card", cards);
                card.anchorMin = card.anchorMax = card.pivot = new Vector2(0.5f, 0.5f);
                // Each of the 7 cards is 196×274. Its glow reaches 60 px past every edge, making
                // it 316×394.
                card.sizeDelta = new Vector2(196, 274);
                var glow = MD.Raw(card, MD.Radial, new Color(1f, 0.80f, 0.4f, 0.35f), "glow");
                U.Stretch(glow.rectTransform, 0, 0, 0, 0);
                glow.rectTransform.offsetMin = new Vector2(-60, -60);
                glow.rectTransform.offsetMax = new Vector2(60, 60);
                var img = MD.Raw(card, Assets3D.Back, Color.white, "back");
                U.Stretch(img.rectTransform, 0, 0, 0, 0);
                anim.Cards.Add((card, img, glow));
            }

            // 中央のオーブ
            anim.Glow = Put(root, MD.Radial, new Color(1f, 0.55f, 0.6f, 0.55f), center,
                            new Vector2(520, 520), new Vector2(0, 60), "orbGlow");
            // The orb and its 520 px glow are raised 60 px, the same offset as the small magic
            // circle, so the three stack on one point.
            anim.Spin(Put(root, MD.YinYang(new Color(0.85f, 0.2f, 0.28f)), Color.white, center,
                          new Vector2(196, 196), new Vector2(0, 60), "orb").rectTransform, 150f);

            // 下帯
            Image band = U.Panel(root, new Color(0.02f, 0.01f, 0.05f, 0.55f), "band");
            band.raycastTarget = false;
            RectTransform brt = band.rectTransform;
            brt.anchorMin = new Vector2(0, 0);
            brt.anchorMax = new Vector2(1, 0);
            brt.pivot = new Vector2(0.5f, 0f);
            // A full-width band 190 px tall. Its pivot at the bottom edge lets a zero position sit
            // flush with the screen bottom.
            brt.sizeDelta = new Vector2(0, 190);
            brt.anchoredPosition = Vector2.zero;
            Image line = U.Panel(band.transform, new Color(1f, 0.84f, 0.45f, 0.85f), "line");
            line.raycastTarget = false;
            RectTransform lrt = line.rectTransform;
            lrt.anchorMin = new Vector2(0, 1); lrt.anchorMax = new Vector2(1, 1);
            lrt.pivot = new Vector2(0.5f, 1); lrt.sizeDelta = new Vector2(0, 3); lrt.anchoredPosition = Vector2.zero;
            Image line2 = U.Panel(band.transform, new Color(1f, 0.84f, 0.45f, 0.4f), "line2");
            line2.raycastTarget = false;
            RectTransform l2 = line2.rectTransform;
            l2.anchorMin = new Vector2(0, 1); l2.anchorMax = new Vector2(1, 1);
            l2.pivot = new Vector2(0.5f, 1); l2.sizeDelta = new Vector2(0, 1);
            l2.anchoredPosition = new Vector2(0, -8);

            // 帯の上を流れる光
            anim.Shine = MD.Raw(band.transform, MD.Streak, new Color(1, 0.95f, 0.8f, 0.9f), "shine");
            RectTransform sh = anim.Shine.rectTransform;
            sh.anchorMin = sh.anchorMax = new Vector2(0.0f, 1.0f);
            sh.pivot = new Vector2(0.5f, 0.5f);
            // The shine's anchor is the band's top-left corner; only its 520×16 size is fixed
            // here.
            sh.sizeDelta = new Vector2(520, 16);

            // ロゴ（左上）
            Texture2D logo = App.LogoTex;
            if (logo != null)
            {
                float lw = 430f;
                // Keeps the logo's aspect ratio at a width of 430. Max(1, …) avoids dividing by
                // zero for a zero-width texture. For example, a 1024×512 logo becomes 430×215.
                float lh = lw * logo.height / Mathf.Max(1, logo.width);
                RectTransform lg = MD.Raw(root, logo, new Color(1, 1, 1, 0.95f), "logo").rectTransform;
                lg.pivot = new Vector2(0, 1); lg.anchorMin = lg.anchorMax = new Vector2(0, 1);
                lg.sizeDelta = new Vector2(lw, lh);
                lg.anchoredPosition = new Vector2(44, -34);
            }

            // 左＝TIPSの札（縦積み）
            Text tipHead = U.Label(band.transform, "TIPS", 22, gold, TextAnchor.MiddleLeft);
            tipHead.font = DeckEditor.FontDB;
            tipHead.raycastTarget = false;
            RectTransform thr = tipHead.rectTransform;
            thr.pivot = new Vector2(0, 0.5f); thr.anchorMin = thr.anchorMax = new Vector2(0, 0.5f);
            thr.sizeDelta = new Vector2(120, 30);
            thr.anchoredPosition = new Vector2(60, 34);
            // The tip spans the left 56% of the band. Its box runs from 62 px below the band's
            // middle to 14 px above it, and text wraps inside.
            Text tip = U.Label(band.transform, Tips[rnd.Next(Tips.Length)], 27, Color.white, TextAnchor.MiddleLeft);
            tip.font = DeckEditor.FontDB;
            tip.raycastTarget = false;
            tip.horizontalOverflow = HorizontalWrapMode.Wrap;
            RectTransform tr = tip.rectTransform;
            tr.anchorMin = new Vector2(0f, 0.5f); tr.anchorMax = new Vector2(0.56f, 0.5f);
            tr.pivot = new Vector2(0, 0.5f);
            tr.offsetMin = new Vector2(60, -62); tr.offsetMax = new Vector2(0, 14);
            U.Outline(tip.gameObject, new Color(0.1f, 0f, 0.06f, 0.9f), 2f);

            // 右＝少女祈祷中＋バー
            RectTransform box = U.Rect("box", band.transform);
            box.anchorMin = box.anchorMax = box.pivot = new Vector2(1f, 0.5f);
            // A 700×170 box pinned 56 px from the band's right edge holds the title, subtitle,
            // orbs and bar.
            box.sizeDelta = new Vector2(700, 170);
            box.anchoredPosition = new Vector2(-56, 0);
            Text text = U.Label(box, "少女祈祷中", 62, Color.white, TextAnchor.MiddleLeft);
            text.font = CardArt.Mincho;
            text.fontStyle = FontStyle.Bold;
            text.raycastTarget = false;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            RectTransform trt = text.rectTransform;
            trt.anchorMin = new Vector2(0, 0.5f);
            trt.anchorMax = new Vector2(1, 0.5f);
            trt.pivot = new Vector2(0, 0.5f);
            // On stretched anchors, -230 makes the title 470 px wide, starting 250 px from the
            // box's left edge. Overflow lets longer text, such as the version with dots, run past
            // that width.
            trt.sizeDelta = new Vector2(-230, 90);
            trt.anchoredPosition = new Vector2(250, 26);
            U.Outline(text.gameObject, new Color(0.45f, 0.03f, 0.14f, 0.95f), 3f);
            text.gameObject.AddComponent<LoadingDots>().Base = "少女祈祷中";
            Text sub = U.Label(box, "Now Loading...", 24, gold, TextAnchor.MiddleLeft);
            sub.font = CardArt.Mincho;
            sub.fontStyle = FontStyle.Italic;
            sub.raycastTarget = false;
            RectTransform srt = sub.rectTransform;
            srt.pivot = new Vector2(0, 0.5f); srt.anchorMin = srt.anchorMax = new Vector2(0, 0.5f);
            srt.sizeDelta = new Vector2(260, 32);
            srt.anchoredPosition = new Vector2(254, -30);

            // 陰陽オーブ
            Civ[] civs = { Civ.Light, Civ.Water, Civ.Darkness, Civ.Fire, Civ.Nature };
            for (int i = 0; i < civs.Length; i++)
            {
                RectTransform o = MD.Raw(box, MD.YinYang(CardArt.CivColor(civs[i])),
                                         Color.white, "civ").rectTransform;
                o.pivot = new Vector2(0, 0.5f); o.anchorMin = o.anchorMax = new Vector2(0, 0.5f);
                o.sizeDelta = new Vector2(40, 40);
                o.anchoredPosition = new Vector2(i * 46, 6);
                // The pivot changes after positioning, so the stored position now marks the orb's
                // centre. The +20 (half of 40) puts the left edge back at i*46. Centres end up at
                // 20, 66, 112, 158 and 204, left of the title at 250, and any rotation or scale
                // acts about each orb's middle.
                o.pivot = new Vector2(0.5f, 0.5f);
                o.anchoredPosition += new Vector2(20, 0);
                anim.Orbs.Add(o);
            }

            RectTransform barTrack = null;
            Text pctText = null;
            // Without a bar, both returned values stay null and callers must handle that.
            if (withBar)
            {
                Image track = U.Panel(box, new Color(1, 1, 1, 0.28f), "track");
                track.raycastTarget = false;
                track.sprite = DeckEditor.RoundSprite; track.type = Image.Type.Sliced;
                RectTransform trackRt = track.rectTransform;
                trackRt.anchorMin = new Vector2(0, 0.5f); trackRt.anchorMax = new Vector2(1, 0.5f);
                trackRt.pivot = new Vector2(0, 0.5f);
                // The track stretches across the box minus 90 px on the right, leaving room for
                // the 84 px percent label at the same height.
                trackRt.sizeDelta = new Vector2(-90, 12);
                trackRt.anchoredPosition = new Vector2(0, -62);
                Image fill = U.Panel(track.transform, gold, "fill");
                fill.raycastTarget = false;
                fill.sprite = DeckEditor.RoundSprite; fill.type = Image.Type.Sliced;
                barTrack = fill.rectTransform;
                barTrack.anchorMin = Vector2.zero;
                barTrack.anchorMax = new Vector2(0, 1);
                // Both fill anchors start at x = 0 with zero offsets, so the fill has zero width.
                // Setting anchorMax.x to p makes it cover fraction p of the track.
                barTrack.offsetMin = barTrack.offsetMax = Vector2.zero;
                pctText = U.Label(box, "0%", 24, Color.white, TextAnchor.MiddleRight);
                pctText.font = DeckEditor.FontDB;
                pctText.raycastTarget = false;
                RectTransform prt = pctText.rectTransform;
                prt.pivot = new Vector2(1, 0.5f); prt.anchorMin = prt.anchorMax = new Vector2(1, 0.5f);
                prt.sizeDelta = new Vector2(84, 30);
                prt.anchoredPosition = new Vector2(0, -62);
                U.Outline(pctText.gameObject, new Color(0.3f, 0.02f, 0.1f, 0.9f), 2f);
            }

            // Tick runs once after every element is registered, so it sees the complete lists.
            anim.Tick();
            return (barTrack, pctText);
        }
    }

    // 別シーンでも流れる花びら
    public class PetalDrift : MonoBehaviour
    {
        /// <summary>
        /// Creates a stretched child with a PetalDrift on it. ignoreLayout keeps parent layout
        /// groups from moving or sizing it. Count and Alpha are set right after AddComponent,
        /// before Start reads them to spawn petals.
        /// </summary>
        public static PetalDrift Add(Transform parent, int count = 14, float alpha = 0.8f)
        {
            RectTransform root = U.Rect("petals", parent);
            U.Stretch(root, 0, 0, 0, 0);
            root.gameObject.AddComponent<UnityEngine.UI.LayoutElement>().ignoreLayout = true;
            root.gameObject.AddComponent<Canvas>();
            var d = root.gameObject.AddComponent<PetalDrift>();
            d.Count = count; d.Alpha = alpha;
            return d;
        }

        public int Count = 14;
        public float Alpha = 0.8f;
        readonly List<PrayerAnim.Petal> petals = new List<PrayerAnim.Petal>();

        void Start()
        {
            var rnd = new System.Random();
            for (int i = 0; i < Count; i++)
            {
                // Petals are 15–35 px with slightly varied pink. Their alpha is Alpha scaled by
                // 0.6–1.0.
                float s = 15f + (float)rnd.NextDouble() * 20f;
                RectTransform r = MD.Raw(transform, PrayerLoading.PetalTex,
                    new Color(1f, 0.72f + (float)rnd.NextDouble() * 0.16f, 0.82f,
                              Alpha * (0.6f + (float)rnd.NextDouble() * 0.4f)), "petal").rectTransform;
                r.anchorMin = r.anchorMax = r.pivot = new Vector2(0.5f, 0.5f);
                r.sizeDelta = new Vector2(s, s);
                petals.Add(new PrayerAnim.Petal
                {
                    R = r,
                    X = (float)rnd.NextDouble(),
                    Phase = (float)rnd.NextDouble(),
                    Speed = 0.045f + (float)rnd.NextDouble() * 0.05f,
                    Sway = 0.7f + (float)rnd.NextDouble() * 1.2f,
                    Rot = 50f + (float)rnd.NextDouble() * 130f,
                    Flip = 1.2f + (float)rnd.NextDouble() * 2.2f
                });
            }
        }

        void Update()
        {
            // Unscaled time keeps petals moving even when Time.timeScale is 0.
            float t = Time.unscaledTime;
            Rect panel = ((RectTransform)transform).rect;
            // Before layout, a rect of 10 px or less falls back to 1920×1080 so positions are not
            // squashed to nothing.
            float width = panel.width > 10 ? panel.width : 1920;
            float height = panel.height > 10 ? panel.height : 1080;
            foreach (PrayerAnim.Petal p in petals)
            {
                // A petal whose RectTransform has been destroyed is skipped instead of throwing.
                if (p.R == null) continue;
                // fall loops from 0 to 1 once every 1/Speed seconds, about 10.5–22 s. For example,
                // Speed 0.05, Phase 0.25 and t = 0 give fall = 0.25.
                float fall = (t * p.Speed + p.Phase) % 1f;
                // Positions are relative to the centred anchor. Horizontal start ranges from -0.5
                // to 0.85 of the width, drifts left by up to 0.28 of the width while falling, and
                // sways ±34 px. Vertically, y goes from 0.56 to -0.56 of the height, just beyond
                // the top and bottom edges. With fall = 0.25, y = 0.28 of the height.
                p.R.anchoredPosition = new Vector2(
                    (p.X * 1.35f - 0.5f) * width - fall * width * 0.28f + Mathf.Sin(t * p.Sway + p.Phase * 9f) * 34f,
                    (0.56f - fall * 1.12f) * height);
                p.R.localRotation = Quaternion.Euler(0, 0, t * p.Rot + p.Phase * 360f);
                // Cosine on the x scale narrows the petal, mirrors it through zero, and widens it
                // again, which reads as flipping.
                p.R.localScale = new Vector3(Mathf.Cos(t * p.Flip + p.Phase * 6f), 1f, 1f);
            }
        }
    }
}
