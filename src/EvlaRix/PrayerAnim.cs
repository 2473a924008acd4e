/*
 * Drives a full-screen prayer effect by recomputing every element's transform and colour each
 * frame from one animation clock. Setup code fills the public lists and Glow/Shine and registers
 * rotating images through Spin. Update runs Tick and then LoadingGc.Tick. The clock advances by
 * real time, capped at 0.1 s per frame, so it ignores Time.timeScale and does not jump after a
 * stall. A static count of enabled instances resets LoadingGc when the last one is disabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace EvlaRix {
    /// <summary>祈る（全画面の演出）</summary>
    public class PrayerAnim : MonoBehaviour {
        public readonly List<(RawImage img, float freq, float phase)> Stars = new List<(RawImage, float, float)>();
        public readonly List<(RectTransform rt, RawImage b, RawImage g)> Cards = new List<(RectTransform, RawImage, RawImage)>();
        public readonly List<Petal> Petals = new List<Petal>();
        public readonly List<RectTransform> Orbs = new List<RectTransform>();
        public RawImage Glow, Shine;
        /// <summary>
        /// Filled only through Spin. Each entry's rotation is set absolutely from the clock, not
        /// accumulated.
        /// </summary>
        readonly List<(RectTransform rt, float dps)> spins = new List<(RectTransform, float)>();
        float t0 = -1f;
        /// <summary>
        /// lastReal of -1 means no frame has been seen yet. tAnim is the capped, accumulated clock
        /// that every animation reads.
        /// </summary>
        float lastReal = -1f, tAnim;
        /// <summary>
        /// Holds the last draw-order key, so sibling indices are only rewritten when the order
        /// actually changes.
        /// </summary>
        string lastOrder = "";
        /// <summary>
        /// Shared by all instances; it counts how many are enabled.
        /// </summary>
        static int alive;

        public void Spin(RectTransform rt, float degPerSec) { spins.Add((rt, degPerSec)); }

        void Update() { Tick(); LoadingGc.Tick(); }

        void OnEnable() { alive++; }
        void OnDisable() {
            alive--;
            // Clamping to 0 keeps extra disables from driving the count negative.
            if (alive <= 0) { alive = 0; LoadingGc.Reset(); }
        }

        public class Petal { public RectTransform R; public float X, Phase, Speed, Sway, Rot, Flip; }

        public void Tick() {
            float real = Time.realtimeSinceStartup;
            if (lastReal < 0) lastReal = real;
            // After a 2 s hitch the clock moves only 0.1 s, so the animation resumes without a
            // jump.
            tAnim += Mathf.Min(real - lastReal, 0.1f);
            lastReal = real;
            float t = tAnim;
            Rect r = ((RectTransform)transform).rect;
            // Before layout the rect can be near zero; a width or height of 10 or less falls back
            // to 1920×1080.
            float W = r.width > 10 ? r.width : 1920f, H = r.height > 10 ? r.height : 1080f;
            // 全画像の回転・発光
            foreach (var (rt, dps) in spins)
                if (rt != null) rt.localRotation = Quaternion.Euler(0, 0, t * dps);
            if (Glow != null) {
                // pulse runs from 0 to 1 with a period of about 2.6 s, giving alpha 0.4–0.7 and
                // scale 1.0–1.08.
                float pulse = 0.5f + 0.5f * Mathf.Sin(t * 2.4f);
                Glow.color = new Color(1f, 0.55f, 0.6f, 0.4f + 0.3f * pulse);
                Glow.rectTransform.localScale = Vector3.one * (1f + 0.08f * pulse);
            }
            foreach (var (img, freq, phase) in Stars) {
                if (img == null) continue;
                float a = Mathf.Max(0f, Mathf.Sin(t * freq + phase));
                // Cubing the clamped sine keeps a star dark most of its cycle with short bright
                // flashes; 0.5 becomes 0.125.
                a = a * a * a;
                img.color = new Color(1f, 0.88f, 0.55f, a * 0.9f);
                img.rectTransform.localScale = Vector3.one * (0.5f + 0.7f * a);
            }
            // 宙の輪（楕円軌道、奥行きで大きさと明るさを変える）
            int n = Cards.Count;
            var depth = new float[n];
            for (int i = 0; i < n; i++) {
                var (rt, bg, glow) = Cards[i];
                if (rt == null) continue;
                // Cards are evenly spaced around the ellipse and complete a lap about every 11.4
                // s. When n is 0 the loop never runs, so the division is never evaluated.
                float ang = t * 0.55f + i * Mathf.PI * 2f / n;
                float cz = Mathf.Cos(ang); // 前 +1 / 後 -1
                depth[i] = cz;
                // The ellipse has a horizontal radius of 590 and a vertical radius of 108 around
                // y=-75, so the front card (cz=1) sits at y=-183 and the back card at y=33.
                rt.anchoredPosition = new Vector2(Mathf.Sin(ang) * 590f, -75f + cz * (-108f));
                // Scale is 1.06 at the front and 0.54 at the back. Brightness below runs from 0.42
                // to 1, and glow shows only on the front half.
                rt.localScale = Vector3.one * (0.8f + 0.26f * cz);
                rt.localRotation = Quaternion.Euler(0, 0, -Mathf.Sin(ang) * 9f);
                float k = Mathf.Lerp(0.42f, 1f, (cz + 1f) / 2f);
                bg.color = new Color(k, k, k * 1.02f, 1f);
                glow.color = new Color(1f, 0.8f, 0.4f, 0.38f * Mathf.Clamp01(cz));
            }
            // 奥から手前の順（描画順）
            var order = Enumerable.Range(0, n).OrderBy(i => depth[i]).ToArray();
            string key = string.Join(",", order);
            if (key != lastOrder) {
                lastOrder = key;
                for (int k = 0; k < n; k++) if (Cards[order[k]].rt != null) Cards[order[k]].rt.SetSiblingIndex(k);
            }
            // 桜（右上から左下へ流れ、1枚ごとに裏返る）
            foreach (var p in Petals) {
                if (p.R == null) continue;
                // f is the petal's progress through one fall. It moves y from 0.56H down to -0.56H
                // and drifts left by 0.28W, then wraps back to the top.
                float f = (t * p.Speed + p.Phase) % 1f;
                float px = (p.X * 1.35f - 0.5f) * W - f * W * 0.28f + Mathf.Sin(t * p.Sway + p.Phase * 9f) * 34f;
                float py = (0.56f - f * 1.12f) * H;
                p.R.anchoredPosition = new Vector2(px, py);
                p.R.localRotation = Quaternion.Euler(0, 0, t * p.Rot + p.Phase * 360f);
                // The x scale follows a cosine through zero and negative values, so the petal
                // thins and mirrors as if flipping.
                p.R.localScale = new Vector3(Mathf.Cos(t * p.Flip + p.Phase * 6f), 1f, 1f);
            }
            // 灯（順に跳ねながら回る）
            for (int i = 0; i < Orbs.Count; i++) {
                var rt = Orbs[i]; if (rt == null) continue;
                // Each orb lags the previous one by 0.75 rad, so the hop travels along the row,
                // lifting y from 6 to 18. x is kept from layout.
                float a = Mathf.Max(0f, Mathf.Sin(t * 4.2f - i * 0.75f));
                a = a * a;
                rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, 6f + 12f * a);
                rt.localRotation = Quaternion.Euler(0, 0, t * 200f);
            }
            // 静かに走る明かり
            if (Shine != null) {
                var rtsh = Shine.rectTransform;
                // x goes from -300 to W+300 as f runs 0→1. The remaining 0.3 of each roughly 2.9 s
                // cycle carries it further right before it wraps back to -300.
                float f = (t * 0.45f) % 1.3f;
                rtsh.anchoredPosition = new Vector2(-300f + f * (W + 600f), -1f);
            }
        }

    }
}
