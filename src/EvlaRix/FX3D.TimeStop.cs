/*
 * Builds and animates two screen effects for FX3D as coroutines. CutInDecoCo puts one decoration
 * layer just below a cut-in card and one just above it, then moves everything on them each frame
 * around the card's current position until the root or the card is destroyed; once inT seconds
 * pass it fires a one-time pop with a shock ring, a star burst, an optional scale punch and a
 * highlight sweep that repeats. TimeStop runs a sequence of about 2.28 s on unscaled time that
 * drives the camera's TimeStopScreen and a clock overlay of gears, a ticking watch hand and a ring
 * of knives. At 1.68 s it pauses every playing particle system, and it resumes them before a 0.45
 * s fade-out that throws the knives inward and destroys the overlay.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace EvlaRix
{
    public partial class FX3D : MonoBehaviour
    {
        IEnumerator CutInDecoCo(RectTransform root,
RawImage card,
Color col,
float inT,
bool strong,
bool punch)
        {
            // Every back-layer decoration is tinted with lite, halfway from col to white, and
            // starts at alpha 0, so nothing shows before the first frame of the loop.
            Color lite = Color.Lerp(col,
Color.white,
0.50f);
            var cardRt = card.rectTransform;
            Vector2 px = cardRt.sizeDelta;
            // An empty centre-anchored layer beside the card (same parent) at sibling index idx.
            RectTransform Bal(string name, int idx)
            {
                var t = U.Rect(name, cardRt.parent);
                t.anchorMin = t.anchorMax = new Vector2(0.5f, 0.5f);
                t.sizeDelta = Vector2.zero;
                t.SetSiblingIndex(idx);
                return t;
            }
            // tBack takes the card's index, which pushes the card up by one, so tFront's index + 1
            // lands above the card: a card at 3 gives decoBack 3, card 4, decoFront 5.
            RectTransform tBack = Bal("decoBack",
card.transform.GetSiblingIndex());
            RectTransform tFront = Bal("decoFront",
card.transform.GetSiblingIndex() + 1);
            RawImage radial = RawUI(tBack, RadialLinesTex, new Vector2(4600f, 4600f), new Color(lite.r, lite.g, lite.b, 0f));

            // Moving rRoot under tBack lets one rotation of rRoot turn all six rays together.
            var rRoot = Bal("rays", 0);
            rRoot.SetParent(tBack, false);
            rRoot.anchoredPosition = Vector2.zero;
            var rays = new List<RawImage>();
            for (int i = 0; i < 6; i++)
            {
                // Each ray is 2.3 to 3.1 card heights long and 22 to 58 wide, and the rays sit at
                // 30° steps from 0 to 150°, each jittered by up to ±8°.
                RawImage rayI = RawUI(rRoot, MD.Streak, new Vector2(px.y * UnityEngine.Random.Range(2.3f, 3.1f), UnityEngine.Random.Range(22f, 58f)), new Color(lite.r, lite.g, lite.b, 0f));
                rayI.rectTransform.localRotation = Quaternion.Euler(0f, 0f, i * 30 + UnityEngine.Random.Range(-8f, 8f));
                rays.Add(rayI);
            }

            // Each dot keeps a fixed horizontal offset within ±1.3 card widths, a rise speed of 50
            // to 150 per second, and a phase in [0, 1) that staggers its start.
            var dots = new List<(RawImage img, float x, float speed, float ph)>();
            for (int i = 0; i < 14; i++)
            {
                float sz = UnityEngine.Random.Range(8f, 22f);
                // i % 3 == 0 picks indices 0, 3, 6, 9 and 12, so 5 of the 14 dots use the star
                // texture.
                var dI = RawUI(tBack, (i % 3 == 0) ? Assets3D.Star : Assets3D.Soft, new Vector2(sz, sz), new Color(lite.r, lite.g, lite.b, 0f));
                dots.Add((dI, UnityEngine.Random.Range(-px.x * 1.3f, px.x * 1.3f), UnityEngine.Random.Range(50f, 150f), UnityEngine.Random.value));
            }

            var ghosts = new List<RawImage>();
            var gsPos = new List<Vector2>();
            for (int i = 0; i < 3; i++)
            {
                // The ghosts copy the card's texture and size and start at the card's position, so
                // they have zero alpha until the card moves away from them.
                RawImage ghI = RawUI(tBack, card.texture, px, new Color(lite.r, lite.g, lite.b, 0f));
                ghosts.Add(ghI);
                gsPos.Add(cardRt.anchoredPosition);
            }

            RawImage shock = RawUI(tFront, Assets3D.Shock, new Vector2(px.y, px.y), new Color(1f, 1f, 1f, 0f));
            var spArms = new List<(RawImage img, Vector2 dir, float dist)>();
            // strong raises the arm count from 12 to 18 and stretches the 180–420 travel range to
            // 225–525.
            int nArms = (strong ? 18 : 12);
            for (int i = 0; i < nArms; i++)
            {
                RawImage spI = RawUI(tFront, Assets3D.Star, new Vector2(34f, 34f), new Color(1f, 1f, 1f, 0f));
                float aI = UnityEngine.Random.value * MathF.PI * 2f;
                spArms.Add((spI, new Vector2(Mathf.Cos(aI), Mathf.Sin(aI)), UnityEngine.Random.Range(180f, 420f) * (strong ? 1.25f : 1f)));
            }

            RectTransform cl = U.Rect("sweepClip", cardRt);
            U.Stretch(cl,
4f,
4f,
4f,
4f);
            // RectMask2D clips the tilted sweep streak to sweepClip, a child of the card, so the
            // highlight shows only over the card.
            cl.gameObject.AddComponent<RectMask2D>();
            RawImage sweep = RawUI(cl, MD.Streak, new Vector2(px.x * 0.55f, px.y * 1.9f), new Color(1f, 1f, 1f, 0f));
            sweep.rectTransform.localRotation = Quaternion.Euler(0f, 0f, -22f);

            // Time.time is scaled time, so this animation freezes while Time.timeScale is 0.
            float jst = Time.time;
            // A popStart of -1 means the pop has not begun; settled records that the punch has put
            // the card's scale back to 1.
            float popStart = -1f;
            bool settled = false;
            float radA = (strong ? 0.78f : 0.52f);
            float rayA = (strong ? 0.62f : 0.44f);
            // There is no other exit: the loop ends only when root or card is destroyed.
            while (root != null && card != null)
            {
                float el = Time.time - jst;
                float dt = Time.deltaTime;
                // fdIn rises from 0 to 1 over 80% of inT, never faster than 0.05 s; with inT = 0.5
                // it is full at 0.4 s.
                float fdIn = Mathf.Clamp01(el / Mathf.Max(0.05f, inT * 0.8f));
                Vector2 c = cardRt.anchoredPosition;
                // With both layers held at the centre, their children can use the card's
                // anchoredPosition c as their own position.
                tBack.anchoredPosition = (tFront.anchoredPosition = Vector2.zero);
                radial.rectTransform.anchoredPosition = c;
                radial.rectTransform.localRotation = Quaternion.Euler(0f, 0f, el * 12f);
                radial.rectTransform.localScale = Vector3.one * (1f + 0.05f * Mathf.Sin(el * 5f));
                radial.color = new Color(lite.r, lite.g, lite.b, radA * fdIn * (0.8f + 0.2f * Mathf.Sin(el * 9f)));
                rRoot.anchoredPosition = c;
                rRoot.localRotation = Quaternion.Euler(0f, 0f, el * 18f);
                for (int i = 0; i < rays.Count; i++)
                {
                    rays[i].color = new Color(lite.r, lite.g, lite.b, rayA * fdIn * (0.55f + 0.45f * Mathf.Sin(el * 3f + (float)i * 1.7f)));
                }

                foreach (var d in dots)
                {
                    // cy wraps through a band 1.6 card heights tall, from -0.8h to +0.8h. For h =
                    // 400, ph = 0.5, speed 100 and el = 1: Repeat(320 + 100, 640) - 320 = 100.
                    float cy = Mathf.Repeat(d.ph * px.y * 1.6f + d.speed * el,
px.y * 1.6f) - px.y * 0.8f;
                    d.img.rectTransform.anchoredPosition = c + new Vector2(d.x + Mathf.Sin(el * 2f + d.ph * 9f) * 14f,
cy);
                    // The alpha is sin(π × height in the band), which is 0 at the bottom and top,
                    // so the wrap from top back to bottom is never visible.
                    d.img.color = new Color(lite.r,
lite.g,
lite.b,
0.75f * fdIn * Mathf.Sin(Mathf.Clamp01((cy + px.y * 0.8f) / (px.y * 1.6f)) * MathF.PI));
                }

                for (int i2 = 0; i2 < ghosts.Count; i2++)
                {
                    // The exponential blend is independent of frame rate, with rates 20, 14.5 and
                    // 9 per second so later ghosts trail further; at 60 fps ghost 0 closes about
                    // 28% of the gap each frame.
                    gsPos[i2] = Vector2.Lerp(gsPos[i2],
c,
1f - Mathf.Exp((0f - dt) * (20f - (float)i2 * 5.5f)));
                    RectTransform grt = ghosts[i2].rectTransform;
                    grt.anchoredPosition = gsPos[i2];
                    grt.localRotation = cardRt.localRotation;
                    grt.localScale = cardRt.localScale;
                    // A ghost's alpha grows with its lag and reaches full at 40 units, and each
                    // later ghost is dimmer, with peaks of 0.3, 0.234 and 0.168.
                    float gw = Mathf.Clamp01((gsPos[i2] - c).magnitude / 40f);
                    ghosts[i2].color = new Color(lite.r,
lite.g,
lite.b,
0.3f * gw * (1f - (float)i2 * 0.22f));
                }

                // popStart is latched once, on the first frame with el ≥ inT, and pk counts from
                // that frame.
                if (popStart < 0f && el >= inT)
                {
                    popStart = el;
                }
                if (popStart >= 0f)
                {
                    float pk = el - popStart;
                    // The shock grows and fades over 0.42 s, and the stars over 0.55 s, starting
                    // from 0.32 card heights out from the centre.
                    float t0 = Mathf.Clamp01(pk / 0.42f);
                    shock.rectTransform.anchoredPosition = c;
                    shock.rectTransform.localScale = Vector3.one * Mathf.Lerp(0.5f,
strong ? 3f : 2.4f,
EaseOut(t0));
                    shock.color = new Color(1f,
1f,
1f,
0.85f * (1f - t0));
                    float tr = Mathf.Clamp01(pk / 0.55f);
                    foreach (var sp in spArms)
                    {
                        sp.img.rectTransform.anchoredPosition = c + sp.dir * (px.y * 0.32f + sp.dist * EaseOut(tr));
                        sp.img.color = new Color(1f,
1f,
1f,
1f - tr);
                        sp.img.rectTransform.localScale = Vector3.one * (1.2f - 0.60f * tr);
                    }

                    // The card jumps to scale 1.1 and eases back over 0.2 s. It is then set to
                    // exactly 1 once, and settled stops this loop from writing its scale again.
                    if (punch && !settled)
                    {
                        if (pk < 0.20f)
                        {
                            cardRt.localScale = Vector3.one * (1f + 0.1f * (1f - EaseOut(pk / 0.2f)));
                        }
                        else
                        {
                            cardRt.localScale = Vector3.one;
                            settled = true;
                        }
                    }

                    // Starting 0.08 s after the pop and every 1.7 s after that, a 0.55 s pass runs
                    // from -0.9 to +0.9 card widths. At pk = 0.35, cyc ≈ 0.49, which is near the
                    // centre with alpha close to 0.6.
                    float cyc = Mathf.Repeat(pk - 0.08f,
1.7f) / 0.55f;
                    if (pk >= 0.08f && cyc <= 1f)
                    {
                        sweep.rectTransform.anchoredPosition = new Vector2(Mathf.Lerp(-px.x * 0.9f,
px.x * 0.9f,
cyc),
0f);
                        sweep.color = new Color(1f,
1f,
1f,
0.6f * Mathf.Sin(cyc * MathF.PI));
                    }
                    else
                    {
                        sweep.color = new Color(1f,
1f,
1f,
0f);
                    }
                }
                yield return null;
            }
        }

        IEnumerator TimeStop()
        {
            // This is a 1.5 s cooldown on unscaled time: a call inside that window ends at once
            // without stamping lastTimeStop.
            if (UnityEngine.Time.unscaledTime - lastTimeStop < 1.5f) yield break;
            lastTimeStop = UnityEngine.Time.unscaledTime;
            // The screen effect on the board camera is reused if it exists, and added the first
            // time otherwise.
            var ts = board.Cam.GetComponent<TimeStopScreen>();
            if (ts == null) ts = board.Cam.gameObject.AddComponent<TimeStopScreen>();
            ts.Center = new Vector2(0.5f, 0.5f);
            SFX.Play("timestop", 1f, 1f);
            Color gold = new Color(0.86f, 0.91f, 1f);
            var clock = NewNode("sakuyaClock");
            clock.sizeDelta = new Vector2(10f, 10f);
            clock.localPosition = ViewCenter();
            // The overlay starts hidden, and cg.alpha fades the whole clock node in and out as one
            // unit.
            var cg = clock.GetComponent<CanvasGroup>();
            cg.alpha = 0f;
            RawUI(clock, VignetteTex, new Vector2(2600f, 1600f), new Color(0.08f, 0.18f, 0.5f, 0.60f));
            var gears = new RawImage[] {
                RawUI(clock, GearTex, new Vector2(1080f, 1080f), new Color(gold.r, gold.g,  gold.b,  0.20f)),
                RawUI(clock, GearTex, new Vector2(640f,  640f),  new Color(gold.r,  gold.g,  gold.b,  0.24f)),
                RawUI(clock, GearTex, new Vector2(480f,  480f),  new Color(gold.r, gold.g, gold.b, 0.24f)),
            };
            // Gear 0 stays centred and the smaller gears sit off to opposite corners. gDir gives
            // each gear's degrees per unit of spin, and the signs alternate its direction.
            gears[1].rectTransform.anchoredPosition = new Vector2(-540f, -250f);
            gears[2].rectTransform.anchoredPosition = new Vector2(560f, 260f);
            var gDir = new float[] { 22f, -38f, 52f };
            RawUI(clock, MD.Radial, new Vector2(860f, 860f), new Color(1f, 1f, 1f, 0.6f));
            RawImage ring = RawUI(clock, Assets3D.Shock, new Vector2(620f, 620f), new Color(1f, 1f, 1f, 0f));
            RectTransform face, hourPiv, minPiv;
            var watch = MakeWatch(clock, out face, out hourPiv, out minPiv);
            var knives = new List<RawImage>();
            // The 16 knives sit 22.5° apart.
            for (int k = 0; k < 16; k++)
            {
                knives.Add(RawUI(clock, KnifeTex, new Vector2(46, 184), new Color(1f, 1f, 1f, 0f)));
            }
            // The knives ring the watch, points inward. They close in from 1300 to 430 over the
            // first 0.5 s and creep on until the stop at 1.68 s, where they hang. Once thrown,
            // speed (1 and up) carries them on toward the centre. a scales their alpha.
            void Knives(float t, float speed, bool thrown, float a)
            {
                // Capping t at 1.68 freezes the knives at the stop. For example t = 0.5 gives r =
                // 430 - 20 = 410, and t = 1.68 gives 362.8.
                float tt = Mathf.Min(t, 1.68f);
                float r = Mathf.Lerp(1300f, 430f, EaseOut(Mathf.Clamp01(tt / 0.5f))) - 40f * tt;
                if (thrown) r = Mathf.Max(0f, r - (speed - 1f) * 110f);
                for (int i = 0; i < knives.Count; i++)
                {
                    float ang = i * (360f / knives.Count) + 11f;
                    float rad = ang * Mathf.Deg2Rad;
                    var kr = knives[i].rectTransform;
                    kr.anchoredPosition = new Vector2(Mathf.Cos(rad), Mathf.Sin(rad)) * r;
                    // The blade points up in the texture, so turning it by ang + 90 aims it at the
                    // centre.
                    kr.localRotation = Quaternion.Euler(0f, 0f, ang + 90f);
                    // Knife alpha fades in over the first 0.3 s of t.
                    knives[i].color = new Color(1f, 1f, 1f, Mathf.Clamp01(t / 0.3f) * a);
                }
            }
            // The minute hand makes four ticks of 30, 18, 9 and 3 degrees, each eased over tDur
            // from its tickAt time, for 60° in total from -150 to -210.
            float[] tickAt = new float[] { 0f, 0.5f, 1.06f, 1.68f };
            var tPow = new float[] { 30f, 18f, 9f, 3f };
            var tDur = new float[] { 0.3f, 0.4f, 0.5f, 0.3f };
            float st0 = UnityEngine.Time.unscaledTime;
            float spin = 0f;
            bool stopped = false;
            var paused = new List<ParticleSystem>();
            float rt;
            // The timing uses unscaled time, so the sequence still plays while Time.timeScale is
            // 0.
            while ((rt = UnityEngine.Time.unscaledTime - st0) <= 2.28f)
            {
                // Invert drops from 1 to 0.6 over the first 0.1 s and reaches 0 by 0.2 s, since
                // 0.6 - 6 × 0.1 = 0; it is held at 0 once stopped.
                ts.Invert = (stopped ? 0f : ((rt < 0.1f) ? (1f - rt / 0.1f * 0.4f) : Mathf.Clamp01(0.6f - (rt - 0.1f) * 6f)));
                ts.Amount = 1f;
                ts.Radius = Mathf.Lerp(0f, 2.4f, 1f - Mathf.Pow(1f - Mathf.Clamp01(rt / 0.55f), 2.0f));
                float fdIn = Mathf.Clamp01(rt / 0.25f);
                cg.alpha = fdIn;
                watch.localScale = Vector3.one * Mathf.Lerp(1.6f, 1f, 1f - Mathf.Pow(1f - fdIn, 3.0f));
                // The gear speed factor falls from 1 to 0 quadratically by 1.68 s. spin
                // accumulates it, so the gears slow smoothly rather than snapping.
                float gd = (stopped ? 0f : (1f - Mathf.Pow(Mathf.Clamp01(rt / 1.68f), 2f)));
                spin += UnityEngine.Time.unscaledDeltaTime * gd;
                for (int g = 0; g < gears.Length; g++)
                {
                    gears[g].rectTransform.localRotation = Quaternion.Euler(0f, 0f, spin * gDir[g]);
                }
                float ang = -150f;
                for (int i5 = 0; i5 < tickAt.Length; i5++)
                {
                    float t2 = Mathf.Clamp01((rt - tickAt[i5]) / tDur[i5]);
                    ang -= tPow[i5] * (1f - (1f - t2) * (1f - t2) * (1f - t2));
                }
                // After the last tick ends at 1.98 s, the hand overshoots by up to 0.8° for 0.18 s
                // and then settles back at -210.
                if (rt >= 1.68f + tDur[3])
                {
                    ang += Mathf.Sin(Mathf.Clamp01(((rt - 1.68f) - tDur[3]) / 0.18f) * MathF.PI) * 0.8f;
                }
                minPiv.localRotation = Quaternion.Euler(0f, 0f, ang);
                // This branch runs once, at the stop; every playing particle system is paused and
                // remembered in paused.
                if (!stopped && rt >= 1.68f)
                {
                    stopped = true;
                    board.Shake(0.08f, 0.12f);
                    Flash(new Color(0.8f, 0.9f, 1f, 0.3f), 0.2f);
                    ParticleSystem[] ps = UnityEngine.Object.FindObjectsOfType<ParticleSystem>();
                    foreach (var v in ps)
                    {
                        if (v.isPlaying)
                        {
                            v.Pause();
                            paused.Add(v);
                        }
                    }
                }
                if (stopped)
                {
                    // After the stop, the ring grows from 0.7 to 3.2 and fades out over 0.45 s.
                    float kt = Mathf.Clamp01((rt - 1.68f) / 0.45f);
                    ring.rectTransform.localScale = Vector3.one * Mathf.Lerp(0.7f, 3.2f, EaseOut(kt));
                    ring.color = new Color(1f, 1f, 1f, 0.9f * (1f - kt));
                }
                Knives(rt, 1f, false, 1f);
                yield return null;
            }
            // Only the systems paused here are restarted, and the null check skips any destroyed
            // in the meantime.
            foreach (var p2 in paused)
            {
                if (p2 != null) p2.Play();
            }
            // dt is above 2.28, so Knives keeps its capped radius, and the throw comes only from
            // speed.
            float dt = UnityEngine.Time.unscaledTime - st0;
            st0 = UnityEngine.Time.unscaledTime;
            float ot;
            while ((ot = (UnityEngine.Time.unscaledTime - st0) / 0.45f) < 1f)
            {
                ts.Amount = 1f - ot;
                // At ot = 1, speed is 4.2, so r = max(0, 362.8 - 3.2 × 110) ≈ 10.8 and the knives
                // nearly meet at the centre.
                Knives(dt, 1f + 3.2f * ot * ot, true, 1f - ot * 0.6f);
                watch.localScale = Vector3.one * (1f + 0.15f * ot);
                cg.alpha = 1f - ot * ot;
                yield return null;
            }
            // Resetting Amount and Invert to zero sends TimeStopScreen back to a plain copy. The
            // component stays on the camera for the next call.
            ts.Amount = 0f;
            ts.Invert = 0f;
            UnityEngine.Object.Destroy(clock.gameObject);
        }
    }
}
