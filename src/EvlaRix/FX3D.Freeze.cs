/*
 * Visual-effect coroutines and procedural textures for a 3D card board. They cover a card breaking
 * into flying shards, the end-of-match result banner or subtitle, per-event screenshots during
 * automated test runs, a staged freeze effect, and lazily built textures for a gap effect. Each
 * coroutine moves through timed phases by yielding Tween and WaitForSeconds, and destroys the
 * objects it created under fxRoot when it finishes. The screenshot methods share the shots counter
 * dictionary, and the gap textures are cached in static fields so each is built only once.
 */
using Melranex;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace EvlaRix
{
    public partial class FX3D : MonoBehaviour
    {
        /// <summary>
        /// Cuts the texture into a 4-row by 3-column grid of quads whose UV rects line up, so
        /// together they redraw the card. For example, cell r=0, c=0 gets rect (0, 0, 1/3, 0.25) at
        /// local offset (-w/3, -3h/8). Each shard is then flown with its own velocity and spin for
        /// 2.2 seconds, after which any survivors are destroyed.
        /// </summary>
        IEnumerator ShardsCo(Texture tex, Vector3 pos, Quaternion rot, Vector3 scale, Vector3 center)
        {
            var shards = new List<(Transform t, Vector3 v, Vector3 spin)>();
            // Absolute values keep a mirrored card (negative scale) from producing negative shard
            // sizes.
            float w = Board3D.CardSize.x * Mathf.Abs(scale.x), h = Board3D.CardSize.y * Mathf.Abs(scale.y);
            // Flattened outward direction from center. If the card sits within 0.1 units of center
            // horizontally (sqrMagnitude below 0.01), up is used so a near-zero vector is never
            // normalized.
            Vector3 away = pos - center; away.y = 0f; away = away.sqrMagnitude < 0.01f ? Vector3.up : away.normalized;
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 3; c++)
                {
                    var go = Assets3D.QuadObj("shard", fxRoot, Assets3D.UnlitMat, new Rect(c / 3f, r / 4f, 1f / 3, 0.25f));
                    Assets3D.SetTex(go.GetComponent<MeshRenderer>(), tex);
                    var local = new Vector3(((c + 0.5f) / 3 - 0.5f) * w, ((r + 0.5f) / 4 - 0.5f) * h, 0);
                    go.transform.rotation = rot;
                    go.transform.position = pos + rot * local;
                    go.transform.localScale = new Vector3(w / 3, h / 4, 1);
                    // Launch velocity is 3–7 outward plus 4–9 upward, plus up to 2 of random
                    // jitter.
                    var v = away * Random.Range(3f, 7f) + Vector3.up * Random.Range(4f, 9f) + Random.insideUnitSphere * 2f;
                    // Spin is in degrees per second, up to 720 in total magnitude.
                    shards.Add((go.transform, v, Random.insideUnitSphere * 720f));
                }
            float t0 = Time.time;
            while (Time.time - t0 < 2.2f)
            {
                float dt = Time.deltaTime;
                for (int i = 0; i < shards.Count; i++)
                {
                    var s = shards[i];
                    // Unity's null check skips shards that were already destroyed elsewhere.
                    if (s.t == null) continue;
                    // Gravity is 12 units per second squared. The tuple is a copy, so the updated
                    // velocity must be stored back in the list or it would reset every frame.
                    s.v += Vector3.down * 12f * dt;
                    shards[i] = s;
                    s.t.position += s.v * dt;
                    s.t.Rotate(s.spin * dt);
                    // Shrinks about 25% per second, compounding frame by frame.
                    s.t.localScale *= 1f - 0.25f * dt;
                }
                yield return null;
            }
            foreach (var s in shards) if (s.t != null) Destroy(s.t.gameObject);
        }

        /// <summary>
        /// Passing either avatar string switches to a light mode: only win particles plus an
        /// optional subtitle band, then an early exit. Otherwise the large DRAW/WIN/LOSE banner is
        /// shown.
        /// </summary>
        public IEnumerator Result(bool win, bool draw, string myAv = null, string cpuAv = null, string sub = null)
        {
            // Only win is checked here, so a draw plays the lose sound.
            SFX.Play(win ? "win" : "lose");
            if (myAv != null || cpuAv != null)
            {
                var glow = win ? new Color(1f, 0.85f, 0.3f) : new Color(0.45f, 0.55f, 1f);
                if (win) Fx.Particles(fxRoot, board.PresentPos, glow, Assets3D.Star, 120, 2f, 0.35f, 6f,
                    false, 0f, null, 1f, 0.3f, Color.white, true, 0.5f, false);
                // The band fades in over 0.3 s, holds for 2.2 s, fades out over 0.4 s, and is then
                // destroyed. An empty or null sub shows nothing.
                if (!string.IsNullOrEmpty(sub))
                {
                    var band = NewNode("resultSub");
                    band.sizeDelta = new Vector2(1500, 80);
                    band.localPosition = ViewCenter() + new Vector2(0, 300);
                    RawUI(band, MD.HGrad, new Vector2(1400, 74), new Color(0, 0, 0, 0.55f));
                    var t = U.Label(band, sub, 36, Color.white, TextAnchor.MiddleCenter, false, 8);
                    t.font = CardArt.Mincho; t.fontStyle = FontStyle.Bold; t.raycastTarget = false;
                    // Overflow keeps a long subtitle on one line instead of wrapping it inside the
                    // 1500-wide rect.
                    t.horizontalOverflow = HorizontalWrapMode.Overflow;
                    t.rectTransform.sizeDelta = new Vector2(1500, 80);
                    U.Outline(t.gameObject, new Color(0, 0, 0, 0.9f), 3);
                    var bcg = band.GetComponent<CanvasGroup>();
                    yield return Tween(0.3f, k => bcg.alpha = k);
                    yield return new WaitForSeconds(2.2f);
                    yield return Tween(0.4f, k => bcg.alpha = 1 - k);
                    Destroy(band.gameObject);
                }
                // Ends here so the light mode never reaches the banner below.
                yield break;
            }
            Vector3 center = board.PresentPos;
            Color col = win ? new Color(1f, 0.85f, 0.3f) : new Color(0.45f, 0.55f, 1f);
            Fx.Particles(fxRoot, center, col, Assets3D.Star, 120, 2.0f, 0.35f, 6f,
                false, 0f, null, 1f, 0.3f, Color.white, true, 0.5f, false);
            // Started as its own coroutine so the ground circle plays alongside the banner instead
            // of delaying it.
            StartCoroutine(Circle(new Vector3(0, 0.05f, 0), col, 9f, 2.5f, 90f));
            var rt = NewNode("result");
            rt.sizeDelta = new Vector2(1000, 260);
            rt.localPosition = ViewCenter() + new Vector2(0, 230);
            // draw is checked first, so it wins over the win flag.
            var txt = U.FillLabel(rt, draw ? "DRAW" : win ? "WIN" : "LOSE", 180, col, TextAnchor.MiddleCenter);
            txt.font = CardArt.Mincho; txt.fontStyle = FontStyle.Bold;
            U.Outline(txt.gameObject, new Color(0, 0, 0, 0.9f), 5);
            var cg = rt.GetComponent<CanvasGroup>();
            // Scale shrinks from 2 to 1 as EaseOut(k) rises while alpha fades in. The banner then
            // holds for 1.4 s and fades out over 0.5 s.
            yield return Tween(0.5f, k => { rt.localScale = Vector3.one * (2f - EaseOut(k)); cg.alpha = k; });
            yield return new WaitForSeconds(1.4f);
            yield return Tween(0.5f, k => cg.alpha = 1 - k);
            Destroy(rt.gameObject);
        }

        /// <summary>
        /// Runs only during an auto-test with an output directory set. It picks a capture delay per
        /// event kind and takes at most two screenshots per key. For example, the first two Play
        /// events produce fx3d_Play_0 and fx3d_Play_1, and a third is ignored.
        /// </summary>
        void TestShot(Melranex.GameEvent e)
        {
            if (App.I == null || !App.I.AutoTest || string.IsNullOrEmpty(App.I.AutoTestDir)) return;
            float d;
            switch (e.Kind)
            {
                case Ev.TurnStart: d = 0.45f; break;
                case Ev.Shuffle: d = 0.75f; break;
                case Ev.Return: d = 0.25f; break;
                case Ev.Play: d = 0.55f; break;
                case Ev.Enter: d = 0.85f; break;
                case Ev.Activate: d = 0.30f; break;
                case Ev.Attack: d = 0.25f; break;
                // Tier 2 or higher strikes wait longer and are counted under their own "Big" key,
                // separate from ordinary strikes.
                case Ev.Strike: d = gs.Tier(e.C) >= 2 ? 0.85f : 0.33f; break;
                // A Shield event whose Text is "set" gets no screenshot.
                case Ev.Shield: if (e.Text == "set") return; d = 0.2f; break;
                case Ev.Trigger: d = 0.4f; break;
                case Ev.Block: d = 0.2f; break;
                case Ev.DmgPlayer: d = 0.12f; break;
                case Ev.Destroy: d = 0.32f; break;
                case Ev.Counter: d = 0.30f; break;
                default: return; // Phase/Draw/Energy/DmgCard/Life/Leave はスクショしない
            }
            string key = e.Kind.ToString() + (e.Kind == Ev.Strike && gs.Tier(e.C) >= 2 ? "Big" : "");
            // A missing key leaves n at 0.
            shots.TryGetValue(key, out int n);
            if (n >= 2) return;
            shots[key] = n + 1;
            // The delay is multiplied by Speed.
            StartCoroutine(ShotAfter(d * Speed, $"fx3d_{key}_{n}"));
        }
        /// <summary>
        /// Waiting for end of frame makes the capture happen after the frame has finished
        /// rendering.
        /// </summary>
        IEnumerator ShotAfter(float d, string name)
        {
            yield return new WaitForSeconds(d);
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(App.I.AutoTestDir, name + ".png"));
        }
        /// <summary>
        /// Appends one line to hand_log.txt in the auto-test directory after the delay. The line is
        /// the name followed by gs.HandDebug for the card.
        /// </summary>
        IEnumerator HandLogAfter(float d, string name, Card c)
        {
            yield return new WaitForSeconds(d);
            yield return new WaitForEndOfFrame();
            File.AppendAllText(Path.Combine(App.I.AutoTestDir, "hand_log.txt"),
                name + " " + gs.HandDebug(c) + System.Environment.NewLine);
        }

        /// <summary>
        /// Back-style ease-out with 0 at k=0 and 1 at k=1 that overshoots in between. For example,
        /// k=0.6 gives about 1.099, so spikes briefly grow past full height.
        /// </summary>
        static float EaseOutBack(float k)
        {
            float s = k - 1f;
            return 1f + 2.70158f * s * s * s + 1.70158f * s * s;
        }
        /// <summary>
        /// Writes a grey _TintColor whose alpha is half of a, clamped first, so a=0.9 gives 0.45. A
        /// null object is ignored.
        /// </summary>
        static void TintAlpha(GameObject go, float a)
        {
            if (go != null) Assets3D.SetTex(go.GetComponent<MeshRenderer>(), null, new Color(0.5f, 0.5f, 0.5f, 0.5f * Mathf.Clamp01(a)), "_TintColor");
        }

        /// 凍結演出。地面に広がる霜模様 → 中心へ集まる氷粒子 → 地面から生えて溶けて消える氷筍。
        IEnumerator FreezeFx(GameEvent e, Vector3 pos, float dur)
        {
            // The phases take 30%, 28%, 24% and 18% of dur, adding up to the whole of dur. The
            // vignette lasts 95% of it.
            SFX.Play("freeze", 0.9f);
            Color ice = new Color(0.6f, 0.9f, 1f);
            Vector3 ground = new Vector3(pos.x, 0.02f, pos.z), mid = pos + Vector3.up * 1f;
            Vignette(new Color(0.55f, 0.85f, 1f, 0.5f), dur * 0.95f);
            // 霜：足元から地面に広がる
            var frost = Assets3D.QuadObj("frostFx", fxRoot, Assets3D.Alpha(Board3D.FrostTex));
            frost.transform.position = ground;
            // Tilting 90° on x lays the quad flat on the ground. The random 0–60° yaw varies the
            // frost pattern between casts.
            frost.transform.rotation = Quaternion.Euler(90, Random.Range(0f, 60f), 0);
            frost.transform.localScale = Vector3.zero;
            // 光の粒が全周から集まる
            var gather = Fx.Particles(fxRoot, mid, ice, Assets3D.Soft, 0, 0.4f, 0.5f, -5f, true, 110f,
                null, 2.6f, 0f, Color.white, true, 0.5f, false);
            // Both emitters are stopped after the frost phase.
            var flakes = Fx.Particles(fxRoot, mid, Color.white, Assets3D.Star, 0, 0.45f, 0.2f, -4.5f, true, 50f,
                null, 2.4f, 0f, ice, true, 0.5f, false);
            yield return Tween(dur * 0.3f, k =>
            {
                // Frost grows to 4.6 units. Its alpha reaches the 0.9 cap at k=0.4, because k*2.5
                // reaches 1 there.
                float sc = 4.6f * EaseOut(k);
                frost.transform.localScale = new Vector3(sc, sc, 1);
                TintAlpha(frost, Mathf.Min(1f, k * 2.5f) * 0.9f);
            });
            gather.Stop(); flakes.Stop();
            // Delayed destruction lets particles already emitted live out their time after Stop.
            Destroy(gather.gameObject, 1f); Destroy(flakes.gameObject, 1f);
            // 氷筍：周囲に9本、地面から生やす
            var spikes = new List<(Transform t, MeshRenderer mr, Vector3 at, float h, float r, float rise, bool burst)>();
            // Nine spikes spaced 40° apart, each jittered by ±13°. Distances are 0.8–1.2 along x
            // and 0.9–1.35 along z, so the ring is slightly oval.
            for (int i = 0; i < 9; i++)
            {
                float a = (i * 360f / 9 + Random.Range(-13f, 13f)) * Mathf.Deg2Rad;
                Vector3 dir = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                Vector3 at = ground + new Vector3(dir.x * Random.Range(0.8f, 1.2f), 0, dir.z * Random.Range(0.9f, 1.35f));
                var go = new GameObject("iceSpike");
                go.transform.SetParent(fxRoot, false);
                go.AddComponent<MeshFilter>().sharedMesh = Board3D.IceSpikeMesh;
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = Assets3D.Alpha(Board3D.IceTex);
                mr.shadowCastingMode = ShadowCastingMode.Off; mr.receiveShadows = false;
                go.transform.position = at;
                // A random 0–72° yaw, then a tilt of 8–30° about the horizontal axis perpendicular
                // to the spike's direction.
                go.transform.rotation = Quaternion.AngleAxis(Random.Range(8f, 30f), Vector3.Cross(Vector3.up, dir)) * Quaternion.Euler(0, Random.Range(0f, 72f), 0);
                go.transform.localScale = Vector3.zero;
                Assets3D.SetTex(mr, null, new Color(0.45f, 0.58f, 0.68f, 0.5f), "_TintColor");
                // Heights are 0.9–2.0 and radii 0.16–0.30. The start delay is i*0.03 plus up to
                // 0.03, so the spikes rise in turn around the ring. burst starts false.
                spikes.Add((go.transform, mr, at, Random.Range(0.9f, 2.0f), Random.Range(0.16f, 0.30f), i * 0.03f + Random.Range(0f, 0.03f), false));
            }
            board.Shake(0.1f, 0.2f);
            float tSpike = dur * 0.28f;
            yield return Tween(tSpike, k =>
            {
                for (int i = 0; i < spikes.Count; i++)
                {
                    var s = spikes[i];
                    // Each spike's own progress is the elapsed time minus its delay, divided by a
                    // window of 45% of tSpike with a minimum of 0.05. For example, with dur=2,
                    // tSpike=0.56 and the window is 0.252, so a spike with rise 0.12 grows from
                    // k≈0.214 to k≈0.664.
                    float kk = Mathf.Clamp01((k * tSpike - s.rise) / Mathf.Max(0.05f, tSpike * 0.45f));
                    if (kk <= 0f) continue; // 遅延中はスケール0のまま
                    if (!s.burst)
                    {
                        // Writing the flag back to the list makes the spark puff fire only once
                        // per spike.
                        s.burst = true; spikes[i] = s;
                        Sparks(s.at + Vector3.up * 0.1f, new Color(0.8f, 0.95f, 1f), 5, 4f, 1f, true);
                        Fx.Particles(fxRoot, s.at, new Color(0.9f, 0.97f, 1f, 0.35f), Assets3D.Soft, 2, 0.9f, 0.6f, 0.6f, false, 0f,
                            null, 0.15f, -0.1f, null, false, 0.5f, false);
                    }
                    // Width stays at r while height follows EaseOutBack, including its overshoot.
                    s.t.localScale = new Vector3(s.r, s.h * EaseOutBack(kk), s.r);
                }
            });
            // The flash and the stronger shake mark the moment the spikes finish rising.
            Flash(new Color(0.8f, 0.95f, 1f, 0.32f), 0.25f);
            board.Shake(0.2f, 0.25f);
            // 中心と地表に衝撃波、光の粒と火花を散らす
            StartCoroutine(Shock(mid, Color.Lerp(ice, Color.white, 0.5f), 5f, 0.4f));
            StartCoroutine(Shock(ground, ice, 5.8f, 0.5f, true, new Color(0.3f, 0.6f, 0.9f, 0.4f)));
            Fx.Particles(fxRoot, mid, Color.white, Assets3D.Star, 60, 0.9f, 0.24f, 6.5f, false, 0f,
                null, 0.5f, 0.9f, ice, true, 0.5f, false);
            Sparks(mid, new Color(0.8f, 0.95f, 1f), 34, 9f, 1.2f, false);
            var dust = Fx.Particles(fxRoot, pos + Vector3.up * 2.5f, Color.white, Assets3D.Star, 0, 1.5f, 0.15f, 0.25f, true, 36f,
                new Vector3(2.6f, 0.2f, 2.2f), 0.2f, 0.3f, ice, true, 0.5f, false);
            yield return Tween(dur * 0.24f, k =>
            {
                // wk swings between 0.25 and 0.75 over 1.5 sine cycles. That brightens each tint
                // channel by 0.05–0.15 for a shimmer.
                float wk = 0.5f + 0.25f * Mathf.Sin(k * Mathf.PI * 3f);
                foreach (var s in spikes) Assets3D.SetTex(s.mr, null, new Color(0.45f + 0.2f * wk, 0.58f + 0.2f * wk, 0.68f + 0.2f * wk, 0.5f), "_TintColor");
            });
            // Dust stops after the shimmer and is removed 2 s later.
            dust.Stop(); Destroy(dust.gameObject, 2f);
            // A small sparkle at 40% of each spike's height marks the start of the melt.
            foreach (var s in spikes)
                Fx.Particles(fxRoot, s.at + Vector3.up * s.h * 0.4f, Color.white, Assets3D.Star, 4, 0.6f, 0.16f, 2f, false, 0f,
                    null, 0.2f, 1.2f, ice, true, 0.5f, false);
            yield return Tween(dur * 0.18f, k =>
            {
                var k2 = EaseIn(k);
                foreach (var s in spikes)
                {
                    // 先細りしながら縮み、最後に溶けて消える
                    s.t.localScale = new Vector3(s.r * (1f - 0.4f * k2), s.h * (1f - k2), s.r * (1f - 0.4f * k2));
                    // Scale follows EaseIn(k), while alpha fades linearly with k, so spikes are
                    // already fading before they shrink much.
                    Assets3D.SetTex(s.mr, null, new Color(0.45f, 0.58f, 0.68f, 0.5f * (1f - k)), "_TintColor");
                }
                // The frost fades out during the same tween, from its 0.9 alpha.
                TintAlpha(frost, 0.9f * (1f - k));
            });
            // Destroys the spikes and frost created above. The shatter and burst particles are not
            // destroyed here.
            foreach (var s in spikes) Destroy(s.t.gameObject);
            Destroy(frost);
        }

        // 裂け目演出用のテクスチャ。v=0.5が裂け目の中心線に当たる前提で生成している。
        static Texture2D GapVoidTex { get {
            // The texture is cached the first time and returned directly afterwards.
            if (gapVoidTex != null) return gapVoidTex;
            var t = new Texture2D(256, 128, TextureFormat.RGBA32, true);
            t.wrapMode = TextureWrapMode.Clamp; t.filterMode = FilterMode.Bilinear;
            gapVoidTex = t;
            var px = new Color[256 * 128];
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 256; x++)
                {
                    // Maps pixels to u and v in [-1, 1].
                    float u = x / 255f * 2 - 1, v = y / 127f * 2 - 1;
                    // The half-width is 0.9 at u=0 and 0 at u=±1, giving a lens-shaped opening.
                    float am = Mathf.Pow(Mathf.Max(0, 1 - u * u), 0.8f) * 0.9f; // 裂けの幅
                    float di = Mathf.Abs(v) - am; // 裂けの縁からの距離（正なら裂けの外）
                    Color c;
                    if (di < 0)
                    {
                        // 深部は紫の黒、縁に近いほど明るいピンク
                        float r = Mathf.Clamp01(Mathf.Sqrt(u * u * 0.5f + v * v));
                        c = Color.Lerp(new Color(0.04f, 0f, 0.1f), new Color(0.3f, 0.04f, 0.5f), r * r);
                        // Only the 0.1 band just inside the edge brightens. For example, di=-0.05
                        // gives rim=0.5 and a pink blend of 0.225.
                        float rim = Mathf.Clamp01(1f + di / 0.1f);
                        c = Color.Lerp(c, new Color(1f, 0.6f, 1f), rim * rim * 0.9f);
                        c.a = 1;
                    }
                    else
                    {
                        // Outside the opening, the glow fades to zero within 0.18. For example,
                        // di=0.09 gives an alpha of about 0.21.
                        float hl = Mathf.Clamp01(1f - di / 0.18f);
                        c = new Color(0.85f, 0.4f, 1f, hl * hl * 0.85f);
                    }
                    px[y * 256 + x] = c;
                }
            // Apply uploads the pixels, and by default it also regenerates the mipmaps.
            gapVoidTex.SetPixels(px); gapVoidTex.Apply(); return gapVoidTex;
        } }
        // 裂けから覗く眼の形（上下まぶた、赤い虹彩に黒い縦裂け）
        static Texture2D GapEyeTex { get {
            // Built the same way as the void texture, but in 96×96. The later ifs overwrite the
            // earlier ones, so the eyelid rim, drawn last, covers anything within 0.07 of the lid
            // edge.
            if (gapEyeTex != null) return gapEyeTex;
            var t = new Texture2D(96, 96, TextureFormat.RGBA32, true);
            t.wrapMode = TextureWrapMode.Clamp; t.filterMode = FilterMode.Bilinear;
            gapEyeTex = t;
            var px = new Color[96 * 96];
            for (int y = 0; y < 96; y++)
                for (int x = 0; x < 96; x++)
                {
                    float u = x / 95f * 2 - 1, v = y / 95f * 2 - 1;
                    float am = Mathf.Pow(Mathf.Max(0, 1 - u * u), 0.7f) * 0.6f; // 上下まぶた
                    float di = Mathf.Abs(v) - am;
                    Color c;
                    if (di < 0)
                    {
                        c = new Color(1f, 0.9f, 0.93f, 1f); // 白目
                        float rad = Mathf.Sqrt(u * u + v * v);
                        if (rad < 0.52f) c = Color.Lerp(new Color(1f, 0.25f, 0.2f), new Color(0.55f, 0f, 0.1f), Mathf.Clamp01(rad / 0.52f)); // 赤い虹彩
                        // The slit's half-width is 0.1 at v=0 and narrows to zero at |v|=0.5.
                        if (Mathf.Abs(u) < 0.1f * Mathf.Sqrt(Mathf.Max(0, 1 - v * v / 0.25f))) c = new Color(0.05f, 0, 0.05f, 1); // 縦に走る黒い裂け目
                        if (new Vector2(u + 0.17f, v - 0.2f).magnitude < 0.09f) c = Color.white; // 白いハイライト
                        if (di > -0.07f) c = new Color(0.16f, 0f, 0.22f, 1); // まぶたの縁
                    }
                    else
                    {
                        // The pink glow outside the lids fades over 0.2.
                        float hl = Mathf.Clamp01(1f - di / 0.2f);
                        c = new Color(1f, 0.3f, 0.6f, hl * hl * 0.6f);
                    }
                    px[y * 96 + x] = c;
                }
            gapEyeTex.SetPixels(px); gapEyeTex.Apply(); return gapEyeTex;
        } }
        // 中心から渦を巻いて外へ伸びる3本の白い筋
        static Texture2D GapSwirlTex { get {
            // Angle times 3 gives three arms, and adding r*1.7 twists them with radius. sin^6
            // narrows each arm to a sharp ridge.
            if (gapSwirlTex != null) return gapSwirlTex;
            var t = new Texture2D(128, 128, TextureFormat.RGBA32, true);
            t.wrapMode = TextureWrapMode.Clamp; t.filterMode = FilterMode.Bilinear;
            gapSwirlTex = t;
            var px = new Color[128 * 128];
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                {
                    float u = x / 127f * 2 - 1, v = y / 127f * 2 - 1;
                    float r = Mathf.Sqrt(u * u + v * v);
                    // 向きと半径でずれるsinで渦の腕を作り、中心と外周で薄める
                    float band = Mathf.Pow(Mathf.Sin(Mathf.Repeat(Mathf.Atan2(v, u) / (2f * Mathf.PI) * 3f + r * 1.7f, 1f) * Mathf.PI), 6f);
                    // The first SmoothStep brings alpha to 0 at r≥1 and leaves it full for r≤0.3.
                    // The second clears the centre below r=0.12.
                    float ridge = band * Mathf.SmoothStep(0f, 1f, (1f - r) / 0.7f) * Mathf.SmoothStep(0f, 1f, r / 0.12f);
                    px[y * 128 + x] = new Color(1f, 1f, 1f, ridge);
                }
            gapSwirlTex.SetPixels(px); gapSwirlTex.Apply(); return gapSwirlTex;
        } }
        // FX用キャンバス: 呼び側がalpha(u,v)で形を決める小粒テクスチャ
        static Texture2D MakeFxTex(int w, int h, System.Func<float, float, float> alpha)
        {
            // A new texture is made on every call and not cached.
            var t = new Texture2D(w, h, TextureFormat.RGBA32, true);
            t.wrapMode = TextureWrapMode.Clamp; t.filterMode = FilterMode.Bilinear;
            var px = new Color[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    px[y * w + x] = new Color(1, 1, 1, Mathf.Clamp01(alpha((x + 0.5f) / w, (y + 0.5f) / h)));
            t.SetPixels(px); t.Apply();
            return t;
        }
        /// <summary>
        /// Gives a repeatable pseudo-random value in [0, 1), taken from the fractional part of a
        /// scaled sine of n.
        /// </summary>
        static float Hash1(float n)
        {
            float x = Mathf.Sin(n * 127.1f) * 43758.5453f;
            return x - Mathf.Floor(x);
        }
    }
}
