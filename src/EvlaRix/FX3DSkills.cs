/*
 * Builds a full-screen duel banner over gs, animates it frame by frame, and destroys it once its
 * time runs out. Two backdrop halves slide in from opposite sides behind the fighters' art and
 * meet at a tilted seam where bolts crackle. A word then appears one letter at a time, with an
 * optional subtitle and a white flash layer on top. The result value picks the mode: 0 is the
 * charge cut-in lasting CutInSec, with frame trails and the sides dropping off vertically; 1 and 2
 * last 3.7 s, push the seam 260 units one way and grey the loser. The cutIn field keeps one banner
 * alive at a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace EvlaRix
{
    public partial class FX3D : MonoBehaviour
    {
        /// <summary>
        /// Runs as a coroutine that yields one frame per loop pass; all timing reads
        /// Time.unscaledTime, so the banner keeps playing while timeScale is zero.
        /// </summary>
        IEnumerator DuelCutIn(string myAv, string cpuAv,
            string word = "DUEL", int result = 0, string sub = null)
        {
            // 0 = cut-in, 1 = win (me), 2 = lose (me)
            if (cutIn != null) Destroy(cutIn);
            // Any earlier banner was destroyed just above, so two never overlap; the new one is
            // stretched over gs and moved last so it draws on top.
            var ci = U.Rect("duelCutIn", gs.transform); U.Stretch(ci, 0, 0, 0, 0);
            ci.SetAsLastSibling();
            cutIn = ci.gameObject;
            // The group blocks no raycasts, so input passes through the banner, and its alpha
            // drives the final fade.
            var cig = ci.gameObject.AddComponent<CanvasGroup>();
            cig.blocksRaycasts = false; cig.interactable = false;
            // A centred 1920 by 1080 stage, so every offset below is in those units.
            var stage = U.Rect("stage", ci); stage.anchorMin = stage.anchorMax = new Vector2(0.5f, 0.5f);
            stage.sizeDelta = new Vector2(1920, 1080);

            var blue = new Color(0.10f, 0.32f, 0.85f);
            var crimson = new Color(0.78f, 0.10f, 0.22f);
            RawImage bImg, cImg;
            var bRT = BlitzChar(true, blue, out bImg, stage);
            var cRT = BlitzChar(false, crimson, out cImg, stage);
            var myImg = ArtFighter(myAv, true, stage);
            var cpuImg = ArtFighter(cpuAv, false, stage);
            // In the cut-in each fighter carries a frame stack behind them.
            var myTrail = result == 0 ? TrailStack(myImg, stage) : new RawImage[0];
            var cpuTrail = result == 0 ? TrailStack(cpuImg, stage) : new RawImage[0];
            // 0 cut-in charge  1 me wins (cpu knocked back)  2 me loses (me pushed back)
            int push = result == 1 ? 260 : (result == 2 ? -260 : 0);
            // The side that loses is tinted grey, so result 1 dims the cpu art and result 2 dims
            // mine.
            if (result == 1 && cpuImg != null) cpuImg.color = new Color(0.55f, 0.55f, 0.65f);
            if (result == 2 && myImg != null) myImg.color = new Color(0.55f, 0.55f, 0.65f);
            // The word's glow: gold for victory, violet for defeat, pale for
            // result 3, and cold blue for the charge itself.
            Color glowCol = result == 1 ? new Color(1f, 0.72f, 0.18f)
                : (result == 2 ? new Color(0.5f, 0.42f, 1f)
                    : (result == 3 ? new Color(0.85f, 0.9f, 1f)
                        : new Color(0.18f, 0.62f, 1f)));
            // Result 3 has its own glow but falls through to the same cyan sparkle as the cut-in.
            Color sparkleCol = result == 1 ? new Color(1f, 0.85f, 0.35f)
                : (result == 2 ? new Color(0.6f, 0.5f, 1f) : new Color(0.3f, 0.85f, 1f));
            // The seam is their collision: a bar at the tilted join.
            var seam = U.Panel(stage, Color.white, "seam"); seam.raycastTarget = false;
            seam.rectTransform.anchorMin = seam.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            seam.rectTransform.sizeDelta = new Vector2(16, 2600);
            seam.rectTransform.localRotation = Quaternion.Euler(0, 0, 8);
            // Starts fully transparent; its alpha is set each frame from seamAmt.
            var seamGlow = RawUI(stage, MD.Radial, new Vector2(240, 2600), new Color(0.6f, 0.95f, 1f, 0));
            seamGlow.rectTransform.localRotation = Quaternion.Euler(0, 0, 8);
            var boltRig = U.Rect("bolts", stage); var bolts = boltRig.gameObject.AddComponent<BoltGraphic>();
            bolts.rectTransform.anchorMin = bolts.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            bolts.rectTransform.sizeDelta = new Vector2(1920, 1080);
            // The generator is unseeded, so bolt layout differs every run; tanT matches the seam's
            // 8 degree tilt.
            var rnd = new System.Random(); var tanT = Mathf.Tan(8f * Mathf.Deg2Rad);
            // Jumps when a bolt lands and decays at 7 per second, brightening the seam glow,
            // letters and flash together.
            float strikeFlash = 0f;
            // Time of the next bolt spawn, moved forward each time one fires.
            float nextArc = 0.15f;
            Color boltBlue = new Color(0.3f, 0.65f, 1f), boltViolet = new Color(0.62f, 0.4f, 1f);
            var burst = RawUI(stage, MD.Radial, new Vector2(1500, 520),
                new Color(sparkleCol.r, sparkleCol.g, sparkleCol.b, 0));
            // If the shader fails to load, letters get no material and only fade through their
            // colour.
            var sabShader = Resources.Load<Shader>("Shaders/SaberText");
            var ltrs = new List<(RectTransform rt, RawImage img, Material mat, Vector2 home)>();
            // Centres the word: for DUEL lOff is 1.5, so the letters sit at -322.5, -107.5, 107.5
            // and 322.5, plus half the push.
            float lOff = (word.Length - 1) / 2f;
            for (int i = 0; i < word.Length; i++)
            {
                var lt = RawUI(stage, SaberLetter(word[i]),
                               new Vector2(360, 400), new Color(1, 1, 1, 0));
                Material lm = null;
                if (sabShader != null)
                {
                    lm = new Material(sabShader);
                    lm.SetColor("_Glow", glowCol);
                    // A different seed per letter.
                    lm.SetFloat("_Seed", i * 3.7f);
                    lm.SetFloat("_Reveal", 0f);
                    lt.material = lm;
                }
                Vector2 home = new Vector2((i - lOff) * 215f + push * 0.5f, 10f);
                lt.rectTransform.anchoredPosition = home;
                ltrs.Add((lt.rectTransform, lt, lm, home));
            }
            Text sText = null;
            RawImage sPlate = null;
            // The subtitle is built only for a non-empty sub; otherwise sText and sPlate stay null
            // and the loop skips them.
            if (!string.IsNullOrEmpty(sub))
            {
                sPlate = RawUI(stage, MD.HGrad, new Vector2(1400, 74), new Color(0, 0, 0, 0));
                sPlate.rectTransform.anchoredPosition = new Vector2(0, -250);
                sText = U.Label(stage, sub, 38, Color.white, TextAnchor.MiddleCenter, false, 8);
                sText.raycastTarget = false; sText.font = CardArt.Mincho;
                sText.fontStyle = FontStyle.Bold; sText.horizontalOverflow = HorizontalWrapMode.Overflow;
                sText.rectTransform.sizeDelta = new Vector2(1500, 80);
                sText.rectTransform.anchoredPosition = new Vector2(0, -250);
                U.Outline(sText.gameObject, new Color(0, 0, 0, 0.9f), 3f);
                sText.color = new Color(1, 1, 1, 0);
            }
            // Parented to ci rather than stage, so the flash covers the whole screen and is not
            // scaled with the stage.
            var flash = U.Panel(ci, new Color(1, 1, 1, 0), "flash");
            U.Stretch(flash.rectTransform, 0, 0, 0, 0); flash.raycastTarget = false;

            // Time by which the last letter has settled: 0.28 start, 0.06 stagger, 0.16 settle;
            // for DUEL that is 0.62, and the sound's third argument becomes 0.34.
            float lastLetter = 0.28f + (word.Length - 1) * 0.06f + 0.16f;
            float total = result == 0 ? CutInSec : 3.7f;
            if (result == 0)
                SFX.PlayHandle("cutin", 1f, Mathf.Max(0f, 0.96f - lastLetter));
            // last holds the previous frame's time, so dt is this frame's step.
            float t0 = Time.unscaledTime, last = 0f;
            bool shake = false;
            float outStart = result == 0 ? 1.92f : 3.10f; // when the thrown sides start leaving
            // A blow where the two sides meet: a bolt across the seam between the fighters,
            // width and branches as given, living life seconds, with a full flash.
            void ArtBlow(float width, int branches, float life)
            {
                // The bolt spans from 320 to 500 units left of the seam to 320 to 500 right, at a
                // random height within 220, with the far end jittered by up to 160.
                float sx = seam.rectTransform.anchoredPosition.x;
                float y = (float)(rnd.NextDouble() * 2 - 1) * 220f;
                var a = new Vector2(sx - 320f - (float)rnd.NextDouble() * 180f, y);
                var b = new Vector2(sx + 320f + (float)rnd.NextDouble() * 180f, y + (float)(rnd.NextDouble() * 2 - 1) * 160f);
                bolts.Strikes.Add(BoltGraphic.Make(a, b, width, rnd.NextDouble() < 0.5 ? boltBlue : boltViolet, rnd, life, branches));
                strikeFlash = 1f;
            }
            // A thin bolt running the length of the seam (tilted 8°, so x = seam x - y·tan 8°).
            void SeamBolt()
            {
                // Endpoints lie at y 560 and -560, past the stage edges, and this bolt only raises
                // strikeFlash to 0.5 instead of 1.
                float sx = seam.rectTransform.anchoredPosition.x;
                var a = new Vector2(sx - 560f * tanT, 560f);
                var b = new Vector2(sx + 560f * tanT, -560f);
                bolts.Strikes.Add(BoltGraphic.Make(a, b, 2.5f, rnd.NextDouble() < 0.5 ? boltBlue : boltViolet, rnd, 0.2f + (float)rnd.NextDouble() * 0.15f, 3));
                strikeFlash = Mathf.Max(strikeFlash, 0.5f);
            }
            while (true)
            {
                float t = Time.unscaledTime - t0,
                      dt = t - last; last = t;
                // The loop ends on elapsed time, not on a frame count.
                if (t >= total) break;

                // charge reaches 1 after 0.24 s, carrying the halves from 2200 units out to the
                // centre.
                float charge = EaseOut(Mathf.Clamp01(t / 0.24f));
                // Stays 0 until outStart, then eases to 1 at total; for a result that is 3.10 to
                // 3.7 s.
                float throwOut = t < outStart ? 0f
                    : EaseIn(Mathf.Clamp01((t - outStart) / (total - outStart)));

                // The push starts at 0.30 s and is complete at 0.80 s.
                float pushNow = push * EaseOut(Mathf.Clamp01((t - 0.30f) / 0.5f));
                Vector2 bp, rp;
                bool cut = result == 0;
                if (cut)
                {
                    // The cut-in exit drops the blue side down and lifts the red side up,
                    // quadratically: at throwOut 0.5 each has moved 475 units.
                    float yDrop = throwOut * throwOut * 1900f;
                    bp = new Vector2(Mathf.Lerp(-2200, 0, charge), -yDrop);
                    rp = new Vector2(Mathf.Lerp(2200, 0, charge), yDrop);
                }
                else
                {
                    // Both sides slide with the push, then part sideways on the way out.
                    bp = new Vector2(Mathf.Lerp(-2200, 0, charge) + pushNow - throwOut * 1500f, 0);
                    // For results, each side leaves 1500 units sideways at full throwOut.
                    rp = new Vector2(Mathf.Lerp(2200, 0, charge) + pushNow + throwOut * 1500f, 0);
                }
                bRT.anchoredPosition = bp;
                cRT.anchoredPosition = rp;
                // The collision line follows the push.
                seam.rectTransform.anchoredPosition = new Vector2(pushNow, 0);
                seamGlow.rectTransform.anchoredPosition = new Vector2(pushNow, 0);
                // Fighter art follows ArtOffset, with side index 0 for me and 1 for the cpu.
                if (myImg != null) myImg.rectTransform.anchoredPosition =
                    ArtOffset(t, result, 0, pushNow);
                if (cpuImg != null) cpuImg.rectTransform.anchoredPosition =
                    ArtOffset(t, result, 1, pushNow);
                // Frame stacks: the image a fraction of a second earlier, with
                // the same motion law, dimmer each rung back.
                bool inFlight = t < 0.29f || t >= outStart;
                // Rung k shows the pose (k + 1) times 0.018 s earlier, clamped at the start; its
                // alpha falls linearly from 0.38, and rungs show only before 0.29 s or after
                // outStart.
                for (int k = 0; k < myTrail.Length; k++)
                {
                    float lag = (k + 1) * 0.018f;
                    float a = inFlight ? 0.38f * (1f - (float)k / myTrail.Length) : 0f;
                    myTrail[k].rectTransform.anchoredPosition = ArtOffset(Mathf.Max(0f, t - lag), result, 0, pushNow);
                    myTrail[k].color = new Color(0.75f, 0.85f, 1f, a);
                }
                for (int k = 0; k < cpuTrail.Length; k++)
                {
                    float lag = (k + 1) * 0.018f;
                    float a = inFlight ? 0.38f * (1f - (float)k / cpuTrail.Length) : 0f;
                    cpuTrail[k].rectTransform.anchoredPosition = ArtOffset(Mathf.Max(0f, t - lag), result, 1, pushNow);
                    cpuTrail[k].color = new Color(1f, 0.8f, 0.82f, a);
                }
                // UV scroll on the blitz backdrops
                bImg.uvRect = new Rect(t * 2.2f, 0, bImg.uvRect.width, bImg.uvRect.height);
                // The red half scrolls the other way and with a 0.37 vertical offset.
                cImg.uvRect = new Rect(-t * 2.2f, 0.37f, cImg.uvRect.width, cImg.uvRect.height);
                // The stage swells to 112% during the exit.
                stage.localScale = Vector3.one * (1f + throwOut * 0.12f);

                // Bolts spawn only before outStart.
                if (t >= nextArc && t < outStart)
                {
                    // Before 0.9 s, bolts are thicker, a second seam bolt fires half the time, and
                    // gaps are 0.06 to 0.15 s; later, gaps are 0.22 to 0.57 s.
                    bool ev = t < 0.9f;
                    if (t < 0.2f)
                    {
                        // One authored crack where they meet, before the word.
                        ArtBlow(6f, 7, 0.32f);
                    }
                    else if (rnd.NextDouble() < 0.45)
                    {
                        ArtBlow(ev ? 4.5f : 3.5f, ev ? 5 : 3, 0.18f + (float)rnd.NextDouble() * 0.12f);
                    }
                    else
                    {
                        SeamBolt();
                    }
                    if (ev && rnd.NextDouble() < 0.5)
                    {
                        SeamBolt();
                    }
                    nextArc = t + (ev ? 0.06f + (float)rnd.NextDouble() * 0.09f
                                      : 0.22f + (float)rnd.NextDouble() * 0.35f);
                }
                // Drop spent strikes and fade the bolts out with the exit.
                float now = Time.unscaledTime;
                // Strikes expire by comparing their Born and Life with unscaled time.
                bolts.Strikes.RemoveAll(st => now - st.Born > st.Life);
                // Bolts fade with the exit.
                bolts.color = new Color(1f, 1f, 1f, 1f - throwOut);
                bolts.Refresh();
                strikeFlash = Mathf.MoveTowards(strikeFlash, 0f, dt * 7f);
                // The seam belongs to their contact, so it only exists while
                // they are: born right as the blows meet, dies as they pull
                // apart.
                float seamAmt = Mathf.Clamp01((t - 0.12f) / 0.1f) * (1f - throwOut);
                // The seam fades in between 0.12 and 0.22 s.
                seam.color = new Color(1, 1, 1, seamAmt);
                // The glow flickers at 30 radians per second and flares with strikeFlash, capped
                // at full alpha.
                seamGlow.color = new Color(0.6f, 0.95f, 1f, seamAmt * Mathf.Min(1f, 0.55f + 0.2f * Mathf.Sin(t * 30f) + 0.45f * strikeFlash));
                // The board shakes once at 0.36 s.
                if (!shake && t >= 0.36f) { shake = true; board.Shake(0.15f, 0.25f); }

                // Each letter snaps in by itself over the steady backdrop,
                // burning in wider and then settling to a cleaner hold.
                float key = 0f;
                for (int i = 0; i < ltrs.Count; i++)
                {
                    var (rt, img, mat, home) = ltrs[i];
                    // Letter i starts at 0.28 plus 0.06 times i; earlier letters are skipped.
                    float lt = t - (0.28f + i * 0.06f);
                    if (lt < 0) continue;
                    // Reveal runs from 0 to 1 over 0.14 s.
                    float k = Mathf.Clamp01(lt / 0.14f);
                    // Random sideways jitter of up to 26 units that shrinks to zero by 0.2 s.
                    float w = lt < 0.2f
                        ? (float)(rnd.NextDouble() * 2 - 1) * 26f * (1f - lt / 0.2f)
                        : 0f;
                    float drift = throwOut * (i - lOff) * 420f;  // letters fan out on the exit
                    rt.anchoredPosition = home + new Vector2(w + drift +
                        Mathf.Lerp(-40f, 0f, EaseOut(Mathf.Clamp01(lt / 0.16f))), 0);
                    // Scale eases from 1.3 down to 1 in 0.16 s, then swells 3% between 0.6 and 1.9
                    // s.
                    rt.localScale = Vector3.one * (lt < 0.16f ? Mathf.Lerp(1.3f, 1.0f, EaseOut(lt / 0.16f))
                        : 1f + 0.03f * Mathf.Clamp01((t - 0.6f) / 1.3f));
                    // Each letter lands slightly after the one before it.
                    float fade = 1f - throwOut;
                    // Glow holds 2.2 while revealing, then jumps to 2.8 and eases down to 1.6 over
                    // 0.45 s.
                    float targetGlow = lt < 0.14f ? 2.2f
                        : Mathf.Lerp(2.8f, 1.6f, EaseOut(Mathf.Clamp01((lt - 0.14f) / 0.45f)));
                    targetGlow *= 0.9f + 0.1f * Mathf.Sin(t * 11f + i * 2) + 0.35f * strikeFlash;
                    if (mat != null)
                    {
                        mat.SetFloat("_Reveal", k);
                        mat.SetFloat("_Intensity", targetGlow);
                    }
                    img.color = new Color(1, 1, 1, fade);
                    // key keeps the most revealed visible letter, which drives the burst behind
                    // the word.
                    key = Mathf.Max(key, k * fade);
                }
                // The backdrop flares where the word is currently forming.
                burst.color = new Color(sparkleCol.r, sparkleCol.g, sparkleCol.b,
                    0.6f * key * (0.8f + 0.2f * Mathf.Sin(t * 7f)));
                if (sText != null)
                {
                    // The subtitle fades in from 0.7 to 1.0 s, rising 20 units into place, and
                    // fades with the exit.
                    float sa = Mathf.Clamp01((t - 0.7f) / 0.3f) * (1f - throwOut);
                    sText.color = new Color(1, 1, 1, sa);
                    sText.rectTransform.anchoredPosition = new Vector2(0,
                        -250 - 20f * (1f - EaseOut(Mathf.Clamp01((t - 0.7f) / 0.3f))));
                    sPlate.color = new Color(0, 0, 0, 0.55f * sa);
                }
                // Seam flash: the field joins where they come together, then a
                // short second flare as the banner resolves the outcome.
                float seamArc = t < 0.36f ? Mathf.Clamp01((t - 0.18f) / 0.06f) * Mathf.Clamp01(1f - (t - 0.24f) / 0.12f) * 0.55f : 0f;
                seamArc = Mathf.Max(seamArc, strikeFlash * 0.12f * (1f - throwOut));
                // On exit, a half-sine flare over 0.3 s peaks at 0.45.
                if (t >= outStart) seamArc = Mathf.Max(seamArc,
                    Mathf.Sin(Mathf.Clamp01((t - outStart) / 0.30f) * Mathf.PI) * 0.45f);
                flash.color = new Color(1, 1, 1, seamArc);
                // Fade the whole cut-in out over its last 0.14 s.
                cig.alpha = t > total - 0.14f ? Mathf.Clamp01((total - t) / 0.14f) : 1f;

                // Under AutoTest, screenshots fire at 0.20, 0.5, 1.20 and 2.05 s; shots is keyed
                // by word and tag, so each fires once per word.
                if (App.I != null && App.I.AutoTest)
                {
                    var want = new (string tag, float at)[] {
                        ("a", 0.20f), ("b", 0.5f), ("c", 1.20f), ("d", 2.05f) };
                    foreach (var (tag, at) in want)
                        if (t >= at && !shots.ContainsKey("cut_" + word + tag))
                        { shots["cut_" + word + tag] = 1; StartCoroutine(ShotAfter(0f, "fx3d_" + (result == 0 ? "cutin_" : "result_") + tag)); }
                }
                yield return null;
            }
            // Clearing cutIn lets the next call skip its destroy step.
            Destroy(ci.gameObject);
            cutIn = null;
        }
    }
}
