/*
 * Builds procedural clock and night visuals on a partial MonoBehaviour. It caches a bamboo texture
 * generated per pixel from a fixed seed. It also assembles a pocket-watch UI and hands its three
 * hands back to the caller, and runs two coroutines. TimeResume spins those hands with a gear and
 * scattering knives while a camera screen effect closes in. NightTime shows a band whose moon
 * position, dawn tint and star brightness follow a clock string parsed by NightProgress, and both
 * coroutines destroy their root node when they finish.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;
using Melranex;
using System.Text.RegularExpressions;

namespace EvlaRix {
    public partial class FX3D : MonoBehaviour {
        static Texture2D BambooTex {
            get {
                // The first build is cached in bambooTex, so later reads return the same texture.
                if (bambooTex != null) return bambooTex;
                // A fixed seed of 5 gives the same leaf layout every time the texture is
                // generated.
                var rnd = new System.Random(5);
                // Hal returns a uniform float between lo and hi.
                float Hal(float lo, float hi) => lo + (float)rnd.NextDouble() * (hi - lo);
                (float x, float w)[] stalks = { (0.12f, 0.05f), (0.3f, 0.034f), (0.52f, 0.06f), (0.7f, 0.03f), (0.88f, 0.046f) };
                var leaves = new List<(Vector2 a, Vector2 b, float w)>();
                // Each of the 46 leaves starts on a randomly chosen stalk at height 0.15–0.98 and
                // points left or right. Its tip drops by up to 0.07 or rises by up to 0.02.
                for (int i = 0; i < 46; i++) {
                    float x = stalks[rnd.Next(stalks.Length)].x;
                    Vector2 a = new Vector2(x, Hal(0.15f, 0.98f));
                    float side = rnd.NextDouble() < 0.5 ? -1 : 1;
                    leaves.Add((a, a + new Vector2(side * Hal(0.06f, 0.14f), Hal(-0.07f, 0.02f)), Hal(0.008f, 0.016f)));
                }
                // Stalks and leaves are laid out in 0–1 coordinates, so u and v are compared as
                // fractions of the texture.
                bambooTex = MakeColorTex(256, 512, (u, v) => {
                    foreach (var s in stalks)
                        if (v >= s.w && Mathf.Abs(u - s.x) < s.w * 0.07f) return new Color(0.32f, 0.55f, 0.28f);
                    foreach (var L in leaves) {
                        Vector2 d = L.b - L.a, p = new Vector2(u, v) - L.a;
                        // h is the pixel's projection onto the leaf segment, clamped so the
                        // nearest point stays between base and tip.
                        float h = Mathf.Clamp01(Vector2.Dot(p, d) / d.sqrMagnitude);
                        // The allowed distance tapers from w at the base to 0.28·w at the tip,
                        // giving a pointed leaf. With w=0.01, the tip half-width is 0.0028.
                        if ((p - d * h).magnitude < L.w * (1 - h * 0.72f)) return new Color(0.28f, 0.52f, 0.26f, 0.8f);
                    }
                    // Pixels outside every stalk and leaf stay fully transparent.
                    return new Color(0, 0, 0, 0);
                });
                return bambooTex;
            }
        }
        // 懐中時計：文字盤・ローマ数字・時針／分針／秒針を組み、針を out で返す
        RectTransform MakeWatch(RectTransform root, out RectTransform hourH, out RectTransform minH,
            out RectTransform secH) {
            // This colour is shared by the numerals and the hour and minute hands.
            Color trace = new Color(0.08f, 0.14f, 0.32f);
            var watch = U.Rect("watch", root);
            watch.anchorMin = watch.anchorMax = new Vector2(0.5f, 0.5f);
            watch.sizeDelta = new Vector2(10, 10);
            watch.anchoredPosition = Vector2.zero;            // 中心を動かさない（針は pivot で回る）
            // The pivot sits 8% up the hand, so it turns about a point near its base. A 120-long
            // hand therefore pokes 9.6 units behind the centre.
            RectTransform Hand(float len, float w, Color c) {
                var h = U.Panel(watch, c, "hand"); h.raycastTarget = false;
                var r = h.rectTransform;
                r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
                r.pivot = new Vector2(0.5f, 0.08f);
                r.sizeDelta = new Vector2(w, len);
                r.anchoredPosition = Vector2.zero;
                return r;
            }
            // 上端の吊り輪
            var bow = U.Panel(watch, new Color(0.8f, 0.85f, 0.95f), "bow");
            bow.raycastTarget = false;
            bow.sprite = DeckEditor.RingSprite; bow.type = Image.Type.Sliced;
            bow.rectTransform.sizeDelta = new Vector2(70, 70);
            // The face is 540 across, a radius of 270. The crown at 272 sits on the rim and the
            // bow at 318 rises above it.
            bow.rectTransform.anchoredPosition = new Vector2(0, 318);
            // リューズ
            var crown = U.Panel(watch, new Color(0.75f, 0.8f, 0.92f), "crown");
            crown.raycastTarget = false;
            crown.sprite = DeckEditor.RoundSprite; crown.type = Image.Type.Sliced;
            crown.rectTransform.sizeDelta = new Vector2(54, 40);
            crown.rectTransform.anchoredPosition = new Vector2(0, 272);
            // The face is added after the bow and crown, so it is drawn over their lower parts.
            RawUI(watch, WatchTex, new Vector2(540, 540), Color.white);
            // 数字
            string[] romans = { "XII", "I", "II", "III", "IV", "V", "VI", "VII", "VIII", "IX", "X", "XI" };
            for (int i = 0; i < 12; i++) {
                // i=0 starts at 90° (top) and each step goes 30° clockwise, so i=3 lands at 0° on
                // the right.
                float a = (90 - i * 30) * Mathf.Deg2Rad;
                var t = U.Label(watch, romans[i], 34, trace, TextAnchor.MiddleCenter);
                t.font = CardArt.Mincho; t.fontStyle = FontStyle.Bold; t.raycastTarget = false;
                t.horizontalOverflow = HorizontalWrapMode.Overflow;
                t.verticalOverflow = VerticalWrapMode.Overflow;
                t.rectTransform.anchorMin = t.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
                t.rectTransform.sizeDelta = new Vector2(90, 44);
                t.rectTransform.anchoredPosition = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * 172f;
                // Rotating by -i·30 turns each numeral's top outward, so they read radially around
                // the 172-unit ring.
                t.rectTransform.localRotation = Quaternion.Euler(0, 0, -i * 30);
            }
            // The hands are created after the numerals so they draw above them, and the cap is
            // added last to cover the pivots.
            hourH = Hand(120, 13, trace); minH = Hand(180, 8, trace);
            secH = Hand(205, 4, new Color(0.85f, 0.12f, 0.2f));
            // -305° equals 55° counter-clockwise and the minute hand sits 60° clockwise. That is a
            // resting pose near ten past ten, with the second hand left at twelve.
            hourH.localRotation = Quaternion.Euler(0, 0, -305);
            minH.localRotation = Quaternion.Euler(0, 0, -60);
            var cap = U.Panel(watch, new Color(0.85f, 0.88f, 0.96f), "cap");   // 軸
            cap.raycastTarget = false;
            cap.sprite = DeckEditor.RoundSprite; cap.type = Image.Type.Sliced;
            cap.pixelsPerUnitMultiplier = 2.5f;
            cap.rectTransform.sizeDelta = new Vector2(26, 26);
            return watch;
        }
        // 時の再開：ギアと時計が回り、ナイフが八方へ散って全体が消える
        IEnumerator TimeResume() {
            // The existing TimeStopScreen on the camera is reused, and one is added only if it is
            // missing.
            var ts = board.Cam.GetComponent<TimeStopScreen>();
            if (ts == null) ts = board.Cam.gameObject.AddComponent<TimeStopScreen>();
            ts.Center = new Vector2(0.5f, 0.5f);
            SFX.Play("chime", 0.9f, 0.8f);
            Color trace = new Color(0.86f, 0.91f, 1f);
            var root = NewNode("sakuyaResume");
            root.sizeDelta = new Vector2(10, 10);
            root.localPosition = ViewCenter();
            var gear = RawUI(root, GearTex, new Vector2(900, 900), new Color(trace.r, trace.g, trace.b, 0.22f));
            RawUI(root, MD.Radial, new Vector2(760, 760), new Color(1, 1, 1, 0.5f));
            RectTransform hourH, minH, secH;
            var watch = MakeWatch(root, out hourH, out minH, out secH);
            watch.localScale = Vector3.one * 0.9f;
            // ナイフ 8 本を 45° ずつ
            var knives = new List<UnityEngine.UI.RawImage>();
            for (int k = 0; k < 8; k++) knives.Add(RawUI(root, KnifeTex, new Vector2(40, 160), new Color(0.86f, 0.93f, 1f, 1f)));
            var cg = root.GetComponent<CanvasGroup>();
            // Unscaled time keeps the animation running even when the game's time scale is zero.
            float t0 = Time.unscaledTime, dur = 0.8f;
            while (true) {
                // k runs from 0 toward 1, and the loop exits before drawing k≥1. Most motions use
                // k·k, so they start slowly and speed up.
                float k = (Time.unscaledTime - t0) / dur;
                if (k >= 1) break;
                ts.Amount = 1;
                // The effect stays at full amount while its radius shrinks from 2.4 to 0.
                ts.Radius = Mathf.Lerp(2.4f, 0, k * k);        // 世界を仕舞い込む
                // Over the run the second hand makes three clockwise turns (1080°), the minute
                // hand a half turn, and the gear 160° the other way.
                secH.localRotation = Quaternion.Euler(0, 0, -k * k * 1080f);
                minH.localRotation = Quaternion.Euler(0, 0, -60 - k * k * 180f);
                gear.rectTransform.localRotation = Quaternion.Euler(0, 0, k * k * 160f);
                for (int i = 0; i < knives.Count; i++) {
                    // The knives start 45° apart and orbit 200° counter-clockwise while their
                    // distance grows from 380 to 900.
                    float ang = i * 45f + k * 200f;
                    float magA = Mathf.Lerp(380f, 900f, k * k);
                    var knife = knives[i].rectTransform;
                    knife.anchoredPosition = new Vector2(Mathf.Cos(ang * Mathf.Deg2Rad), Mathf.Sin(ang * Mathf.Deg2Rad)) * magA;
                    // 刃先（長軸の上端）を外＝ang の方向へ、スピンして散る
                    knife.localRotation = Quaternion.Euler(0, 0, ang - 90f + k * 540f);
                    // Knife alpha fades linearly while the group alpha fades quadratically, and
                    // the two multiply. At k=0.5 a knife shows at 0.5×0.75=0.375.
                    knives[i].color = new Color(0.86f, 0.93f, 1f, 1 - k);
                }
                cg.alpha = 1 - k * k;
                // The watch grows from 0.9 to 1.1 while fading.
                watch.localScale = Vector3.one * (0.9f + 0.2f * k);
                yield return null;
            }
            // The screen effect is switched off before the root, with the watch and knives inside
            // it, is destroyed.
            ts.Amount = 0;
            Destroy(root.gameObject);
        }
        // 時刻文字列 "11:30 PM" → 0..1
        static float NightProgress(string clock) {
            if (string.IsNullOrEmpty(clock)) return 0;
            // The pattern accepts an ASCII or full-width colon; without a match the progress is 0.
            var mt = Regex.Match(clock, @"(\d+)[:：](\d+)");
            if (!mt.Success) return 0;
            float h = int.Parse(mt.Groups[1].Value) + int.Parse(mt.Groups[2].Value) / 60f;
            // PM times become negative, so 10 PM maps to -2 and 5 AM to 5.
            if (clock.Contains("PM")) h -= 12;
            // This spans 10 PM (0) to 5 AM (1). For example, "11:30 PM" gives -0.5, so
            // (1.5)/7≈0.214, and "3:00 AM" gives 5/7≈0.714.
            return Mathf.Clamp01((h + 2) / 7f);
        }

        IEnumerator NightTime(GameEvent e, float dur) {
            // The first three characters of the event text are dropped, and the rest is used as
            // the clock string.
            string clock = e.Text.Substring(3);
            float prog = NightProgress(clock);
            var root = NewNode("nightTime");
            // 帯はキャラクタースプライトの背後へ
            StartCoroutine(UnderAvatars(root));
            // The band width is the camera's pixel width in canvas units plus 40, so the band
            // overhangs both screen edges.
            float wide = board.Cam.pixelRect.width / ui.lossyScale.x + 40f;
            root.sizeDelta = new Vector2(wide, 132);
            root.localPosition = ViewCenter();
            var band = U.Panel(root, new Color(0.04f, 0.05f, 0.2f, 0.9f), "band");
            band.raycastTarget = false;
            U.Stretch(band.rectTransform, 0, 0, 0, 0);
            // Dawn alpha grows with the square of progress. At prog 0.5 it is 0.75×0.25=0.1875.
            var dawn = MD.Raw(band.transform, MD.HGrad, new Color(1f, 0.55f, 0.3f, 0.75f * prog * prog), "dawn");
            U.Stretch(dawn.rectTransform, 0, 0, 0, 0);
            // A negative uv width mirrors the gradient horizontally.
            dawn.uvRect = new Rect(1, 0, -1, 1);
            foreach (float yy in new float[] { 0f, 1f }) {        // 帯の境界の光
                var ln = U.Panel(band.transform, new Color(0.95f, 0.85f, 0.5f, 0.9f), "line");
                ln.raycastTarget = false;
                var lr = ln.rectTransform;
                // One line is anchored to the bottom edge and one to the top, each 3 units tall.
                lr.anchorMin = new Vector2(0, yy); lr.anchorMax = new Vector2(1, yy);
                lr.sizeDelta = new Vector2(0, 3);
                lr.anchoredPosition = Vector2.zero;
            }
            // 帯の中で明滅する星
            var stars = new List<(RawImage img, float phase)>();
            for (int i = 0; i < 26; i++) {
                var s = MD.Raw(band.transform, Assets3D.Star, new Color(1, 1, 1, 0), "star");
                // Stars get random size, position and twinkle phase, kept between 12% and 88% of
                // the band's height.
                float sz = Random.Range(10f, 26f);
                s.rectTransform.anchorMin = s.rectTransform.anchorMax = new Vector2(Random.value, Random.Range(0.12f, 0.88f));
                s.rectTransform.sizeDelta = new Vector2(sz, sz);
                s.rectTransform.anchoredPosition = Vector2.zero;
                stars.Add((s, Random.value));
            }
            var moonGlow = MD.Raw(band.transform, MD.Radial, new Color(1f, 0.97f, 0.75f, 0.5f), "moonGlow");
            moonGlow.rectTransform.sizeDelta = new Vector2(260, 260);
            var moon = MD.Raw(band.transform, MoonTex, Color.white, "moon");
            moon.rectTransform.sizeDelta = new Vector2(96, 96);
            // 時刻を大きく据える
            var ct = U.Label(root, e.P.Name + "の時刻　<size=64>" + clock + "</size>", 40, Color.white, TextAnchor.MiddleCenter);
            ct.font = CardArt.Mincho; ct.fontStyle = FontStyle.Bold; ct.raycastTarget = false;
            ct.supportRichText = true;
            U.Stretch(ct.rectTransform, 0, 0, 0, 0);
            U.Outline(ct.gameObject, new Color(0.02f, 0.02f, 0.12f, 0.95f), 3);
            var cg = root.GetComponent<CanvasGroup>();
            yield return Tween(dur, k => {
                // 最初の 2 割で帯が開き、最後の 2 割で消える
                cg.alpha = k < 0.2f ? k / 0.2f : k > 0.8f ? (1 - k) / 0.2f : 1f;
                band.rectTransform.localScale = new Vector3(1, k < 0.2f ? EaseOut(k / 0.2f) : 1f, 1);
                // Over the first 60% of the tween the moon slides from prog-0.08 to prog, then
                // holds.
                float mx = Mathf.Lerp(Mathf.Max(0f, prog - 0.08f), prog, EaseOut(Mathf.Clamp01(k / 0.6f)));
                // x goes from 0.14 to 0.86 and y follows an arc peaking at 0.72. For prog 0.214
                // the moon ends near (0.294, 0.637).
                moonGlow.rectTransform.anchorMin = moonGlow.rectTransform.anchorMax = moon.rectTransform.anchorMin = moon.rectTransform.anchorMax = new Vector2(Mathf.Lerp(0.14f, 0.86f, mx), 0.5f + 0.22f * Mathf.Sin(mx * Mathf.PI));
                moonGlow.rectTransform.anchoredPosition = moon.rectTransform.anchoredPosition = Vector2.zero;
                foreach (var st in stars)
                    st.img.color = new Color(1, 1, 1, (1 - 0.7f * prog) * Mathf.Pow(Mathf.Clamp01(Mathf.Sin((k * 1.5f + st.phase) * Mathf.PI * 2)), 2f));
            });
            // The band, moon and label all go with the root once the tween returns.
            Destroy(root.gameObject);
        }
    }
}
