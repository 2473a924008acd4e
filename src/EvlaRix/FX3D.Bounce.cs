/*
 * Animates cards returning from the board to their owners' hands with a water theme, along with
 * ripples, a shatter effect for a countered card and a line cut-in. BounceToHand gathers the
 * cards, pushes the hand and board hold deadlines ahead, and sweeps a wave quad across the cards
 * still on the board while shrinking and tilting them. It then removes those cards from the board
 * and starts one WaterToHand UI flight per card, and waits on the last flight. WaveTex, RingTex
 * and DropTex draw their textures pixel by pixel on first use and cache them in static fields.
 * Counter swaps a card quad for a 3x4 grid of falling shards, and CutInLine passes a text line to
 * Finisher.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Melranex;
using UnityEngine;
using UnityEngine.UI;

using Mg = EvlaRix.MD;

namespace EvlaRix
{
    public partial class FX3D : MonoBehaviour
    {
        // ---------- コアリターン ----------

        IEnumerator BounceToHand(GameEvent e, float sp)
        {
            var b = WithUnder(e);
            // If WithUnder returns no cards, nothing plays, not even the sound.
            if (b.Count == 0) yield break;

            // Each entry keeps the start position, scale, rotation and unit-holder scale, so every
            // frame of the sweep interpolates from the original values rather than compounding
            // onto the last frame.
            var items = new List<(Melranex.Card d, bool mine, CardObj obj, Vector3 p0, Vector3 p0s, Quaternion p0rot, Vector3 p0u)>();
            foreach (var d in b)
            {
                bool mine = d.Owner == gs.Me;
                if (mine)
                {
                    // Sixty seconds is only an upper bound that covers the whole animation;
                    // WaterToHand and the loop below later replace these deadlines with the real
                    // arrival times.
                    gs.HandHold[d] = Time.time + 60f;
                    gs.JustShown[d] = Time.time + 60f;
                }
                else
                {
                    board.HandArrive[d] = Time.time + 60f;
                }
                var o = board.Obj(d);
                if (o != null) o.Dying = true;
                // A card with no board object starts from its owner's PlayerPoint with identity
                // rotation and unit scales, and it skips the wave sweep.
                items.Add((d, mine, o,
                    o != null ? o.T.position : board.PlayerPoint(d.Owner),
                    o != null ? o.T.localScale : Vector3.one,
                    o != null ? o.T.rotation : Quaternion.identity,
                    o != null && o.UnitHolder != null ? o.UnitHolder.localScale : Vector3.one));
            }

            SFX.Play("splash", 0.85f, 1f);
            // Camera right is flattened onto the ground plane, so the wave travels horizontally
            // across the screen at table height.
            var right = board.Cam.transform.right;
            right.y = 0f;
            right.Normalize();
            var camFwd = board.Cam.transform.forward;
            var onBoard = items.Where(it => it.obj != null).ToList();
            if (onBoard.Count > 0)
            {
                // The center is the mean start position, and minX and maxX are the card extents
                // along right relative to it. Two cards 3 units apart give offsets of -1.5 and 1.5
                // and a stretch of 3, so the sweep lasts (0.5 + 0.21) * sp.
                var center = onBoard.Aggregate(Vector3.zero, (a, it) => a + it.p0) / onBoard.Count;
                float minX = onBoard.Min(it => Vector3.Dot(it.p0 - center, right));
                float maxX = onBoard.Max(it => Vector3.Dot(it.p0 - center, right));
                float stretch = maxX - minX;

                foreach (var it in onBoard)
                {
                    StartCoroutine(Ripple(it.p0, 1.9f, 0.55f * sp));
                    StartCoroutine(Ripple(it.p0, 1.2f, 0.4f * sp));
                    WaterTop(Fx.Particles(fxRoot, it.p0 + Vector3.up * 0.05f, new Color(Water.r, Water.g, Water.b, 0.85f),
                        Assets3D.Soft, 16, 0.5f, 0.1f, 1.9f, false, 0f, null, 0.45f, 3f, null, false, 0.5f, true));
                }
                // The wave starts 2.8 units before the first card and ends 3 units past the last,
                // so it is clear of every card at both ends. With the extents above, x runs from
                // -4.3 to 4.5.
                float w0 = minX - 2.8f, w1 = maxX + 3f;
                float wHeight = onBoard.Count > 1 ? 2.4f : 2.0f;
                var wave = WaterTop(Fx.Quad(fxRoot, center + right * w0 + Vector3.up * 0.6f, FaceCam,
                    new Vector3(3.4f, wHeight, 1f), WaveTex, new Color(1f, 1f, 1f, 0.95f), false));
                var foam = WaterTop(Fx.Quad(fxRoot, center + right * w0 + Vector3.up * 0.6f, FaceCam,
                    new Vector3(2.0f, 1.2f, 1f), Assets3D.Soft, new Color(0.85f, 0.97f, 1f, 0.6f), false));
                float nextSpray = 0f;
                yield return Tween((0.5f + 0.07f * stretch) * sp, k =>
                {
                    // The front follows x and bobs up by an extra 0.12 at the middle of the sweep.
                    float x = Mathf.Lerp(w0, w1, k);
                    var front = center + right * x + Vector3.up * (0.55f + 0.12f * Mathf.Sin(k * Mathf.PI));
                    if (wave != null)
                    {
                        wave.transform.position = front;
                        // Clamp01((1 - k) * 3) keeps the alpha full until k is 2/3, then fades it
                        // linearly to zero at k = 1.
                        Fx.Tint(wave, new Color(1f, 1f, 1f, 0.95f * Mathf.Clamp01((1f - k) * 3f)));
                    }
                    if (foam != null)
                    {
                        foam.transform.position = front + right * 0.9f + Vector3.up * 0.35f;
                        Fx.Tint(foam, new Color(0.85f, 0.97f, 1f, 0.6f * Mathf.Clamp01((1f - k) * 3f)));
                    }
                    bool any = false;
                    foreach (var it in onBoard)
                    {
                        if (it.obj == null || it.obj.T == null) continue;
                        // 波が通過した分だけ脇へ押し流されて沈む
                        float px = Vector3.Dot(it.p0 - center, right);
                        // A card's t starts when the front is 1.1 units before it and reaches 1
                        // when the front is 2.3 past it. For a card at px = 0 with x = 0.6, t and
                        // ease are both 0.5. The card is pushed 0.85 sideways, raised 0.625,
                        // tilted by -40 degrees and scaled to 0.785.
                        float t = Mathf.Clamp01((x - px + 1.1f) / 3.4f);
                        // Smoothstep, so each card starts and stops moving gently.
                        float ease = t * t * (3f - 2f * t);
                        it.obj.T.position = it.p0 + right * (1.7f * ease) + Vector3.up * (0.45f * Mathf.Sin(ease * Mathf.PI) + 0.35f * ease);
                        it.obj.T.rotation = Quaternion.AngleAxis(-80f * ease, camFwd) * it.p0rot;
                        // Squaring ease makes the shrink lag behind the push, so a card is visibly
                        // carried before it vanishes.
                        it.obj.T.localScale = it.p0s * Mathf.Lerp(1f, 0.14f, ease * ease);
                        if (it.obj.UnitHolder != null) it.obj.UnitHolder.localScale = it.p0u * Mathf.Lerp(1f, 0.05f, ease);
                        it.obj.FlashRed = 0f;
                        // Spray spawns only while some card is partway through its push, and at
                        // most once every 0.05 seconds.
                        if (t > 0f && t < 1f) any = true;
                    }
                    if (any && Time.time >= nextSpray)
                    {
                        nextSpray = Time.time + 0.05f;
                        WaterTop(Fx.Particles(fxRoot, front + right * 1.2f + Vector3.up * 0.25f, new Color(Water.r, Water.g, Water.b, 0.9f),
                            Assets3D.Soft, 7, 0.45f, 0.1f, 2.4f, false, 0f, null, 0.3f, 4f, new Color(0.85f, 0.97f, 1f, 0.9f), false, 0.5f, true));
                    }
                });
                if (wave != null) Destroy(wave);
                if (foam != null) Destroy(foam);
            }

            float flowDur = 0.5f * sp;
            for (int i = 0; i < items.Count; i++)
            {
                var it = items[i];
                // A swept card flies from where the wave left it, and a card never on the board
                // flies from its recorded start point.
                Vector3 fromWorld = it.obj != null && it.obj.T != null ? it.obj.T.position : it.p0;
                // The board object is removed only after the sweep, because the sweep still needed
                // to move it. Its MoveStamp is recorded in Bouncing under the card.
                if (it.obj != null) { board.Remove(it.d); board.Bouncing[it.d] = it.d.MoveStamp; }
                // Each later card's flight is 0.06 seconds longer, which staggers the arrivals.
                // With three cards and sp = 1, the flights last 0.5, 0.56 and 0.62 seconds.
                float dly = flowDur + 0.06f * i;
                // The opponent's sixty-second placeholder is shortened to the real arrival time.
                if (!it.mine) board.HandArrive[it.d] = Time.time + dly;
                // All flights but the last run in parallel. The last has the longest duration and
                // the same end pop as the others, so BounceToHand finishes when every flight has
                // finished.
                if (i < items.Count - 1)
                    StartCoroutine(WaterToHand(it.d, UIPos(fromWorld), dly, it.mine));
                else
                    yield return WaterToHand(it.d, UIPos(fromWorld), dly, it.mine);
            }
        }

        IEnumerator WaterToHand(Card c, Vector2 fromUI, float dur, bool mine)
        {
            // Your own card stays held 0.05 seconds past its arrival, so the hand does not show it
            // before the drop lands.
            if (mine) { gs.HandHold[c] = Time.time + dur + 0.05f; gs.JustShown[c] = Time.time + dur; }
            Vector2 to;
            if (mine)
            {
                var slot = gs.HandSlotOf(c);
                // A null camera converts the hand slot screen point directly into ui local space.
                // If there is no slot or the conversion fails, the target falls back to 430 units
                // below the view center.
                to = slot.HasValue && RectTransformUtility.ScreenPointToLocalPointInRectangle(ui, slot.Value, null, out var lp)
                    ? lp : ViewCenter() + new Vector2(0, -430);
            }
            else
            {
                to = UIPos(board.OppHandSlotOf(c));
            }
            var root = NewNode("waterFlow");
            root.sizeDelta = new Vector2(10, 10);
            root.localPosition = fromUI;
            var glow = RawUI(root, Mg.Radial, new Vector2(190, 190), new Color(Water.r, Water.g, Water.b, 0.7f));
            var drop = RawUI(root, DropTex, new Vector2(70, 96), Color.white);
            // The control point sits 140 units above the midpoint, and the nested lerps form a
            // quadratic Bezier arc, sampled at the eased e.
            Vector2 mid = (fromUI + to) / 2 + new Vector2(0, 140);
            float t0 = Time.time;
            Vector2 prev = fromUI;
            while (Time.time - t0 < dur)
            {
                float t = (Time.time - t0) / dur;
                float e = t * t * (3f - 2f * t);
                var p = Vector2.Lerp(Vector2.Lerp(fromUI, mid, e), Vector2.Lerp(mid, to, e), e);
                var d = p - prev;
                root.localPosition = p;
                root.localScale = Vector3.one * Mathf.Lerp(1.1f, 0.75f, t);
                // prev moves only when a trail is emitted, so d is the distance since the last
                // trail, not the distance this frame. The +90 degrees turns the drop texture's
                // pointed top to trail opposite the motion.
                if (d.sqrMagnitude > 1f) drop.rectTransform.localRotation = Quaternion.Euler(0, 0, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg + 90f);
                // A squared distance over 250 means about 16 UI units of travel since the last
                // trail, which spawns two droplets.
                if (d.sqrMagnitude > 250f)
                {
                    for (int n = 0; n < 2; n++)
                    {
                        var tr = RawUI(ui, Mg.Radial, Vector2.one * Random.Range(26f, 48f), new Color(Water.r, Water.g, Water.b, 0.7f));
                        var q = p + Random.insideUnitCircle * 18f;
                        tr.rectTransform.localPosition = q;
                        tr.transform.SetSiblingIndex(root.GetSiblingIndex());
                        float vx = Random.Range(-40f, 40f);
                        StartCoroutine(Tween(0.35f, kk =>
                        {
                            if (tr != null)
                            {
                                // Each trail droplet drifts sideways by vx, falls 90 units along a
                                // quadratic curve, fades out, and destroys itself when the tween
                                // reports kk = 1.
                                tr.rectTransform.localPosition = q + new Vector2(vx * kk, -90f * kk * kk);
                                tr.color = new Color(Water.r, Water.g, Water.b, 0.7f * (1f - kk));
                                if (kk >= 1f) Destroy(tr.gameObject);
                            }
                        }));
                    }
                    prev = p;
                }
                yield return null;
            }
            SFX.Play("draw", 0.5f, 1f);

            // 0.628 radians is about a tenth of a turn, so the ten sparks spread evenly in a ring
            // around the target.
            for (int n = 0; n < 10; n++)
            {
                var sp = RawUI(ui, Mg.Radial, Vector2.one * Random.Range(22f, 40f), new Color(0.7f, 0.9f, 1f, 0.9f));
                sp.rectTransform.localPosition = to;
                var v = new Vector2(Mathf.Cos(n * 0.628f), Mathf.Sin(n * 0.628f)) * Random.Range(90f, 150f);
                StartCoroutine(Tween(0.35f, kk =>
                {
                    if (sp != null)
                    {
                        sp.rectTransform.localPosition = to + v * kk + new Vector2(0, -60f * kk * kk);
                        sp.color = new Color(0.7f, 0.9f, 1f, 0.9f * (1f - kk));
                        if (kk >= 1f) Destroy(sp.gameObject);
                    }
                }));
            }
            // In the final pop the flight grows from 0.75 to 1.5 while the glow and drop fade.
            // Destroying root then removes both children with it.
            yield return Tween(0.15f, k =>
            {
                root.localScale = Vector3.one * Mathf.Lerp(0.75f, 1.5f, k);
                glow.color = new Color(Water.r, Water.g, Water.b, 0.7f * (1f - k));
                drop.color = new Color(1f, 1f, 1f, 1f - k);
            });
            Destroy(root.gameObject);
        }

        IEnumerator Ripple(Vector3 pos, float size, float dur)
        {
            // The quad lies flat just above the ground, facing up, and starts at zero scale so it
            // is invisible until the first tween step.
            var g = WaterTop(Fx.Quad(fxRoot, new Vector3(pos.x, 0.04f, pos.z), Quaternion.Euler(90f, 0, 0),
                Vector3.zero, RingTex, new Color(Water.r, Water.g, Water.b, 0.9f), false));
            yield return Tween(dur, k =>
            {
                if (g == null) return;
                // The growth eases out as 1 - (1 - k)^2. At k = 0.5 with size 1.9, s is 0.3 + 1.6
                // * 0.75 = 1.5.
                float s = Mathf.Lerp(0.3f, size, 1f - (1f - k) * (1f - k));
                g.transform.localScale = new Vector3(s, s, 1f);
                Fx.Tint(g, new Color(Water.r, Water.g, Water.b, 0.9f * (1f - k)));
            });
            if (g != null) Destroy(g);
        }

        static Texture2D WaveTex
        {
            get
            {
                if (waveTex != null) return waveTex;
                var tex = new Texture2D(160, 96, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
                var px = new Color[160 * 96];
                for (int y = 0; y < 96; y++)
                {
                    for (int x = 0; x < 160; x++)
                    {
                        float u = x / 159f, v = y / 95f;
                        float s = u * u * (3f - 2f * u);
                        // The crest height per column rises from 0.18 to about 0.84 along a
                        // smoothstep of u, with two small sine ripples added.
                        float crest = 0.18f + 0.66f * Mathf.Pow(s, 1.25f) + 0.025f * Mathf.Sin(u * 23f) + 0.015f * Mathf.Sin(u * 51f + 1.3f);
                        // Past u = 0.86 the crest drops by up to 0.5, which forms the falling lip
                        // at the leading edge.
                        if (u > 0.86f)
                        {
                            float r = (u - 0.86f) / 0.14f;
                            crest -= 0.5f * r * r;
                        }
                        float depth = crest - v;
                        // Multiplying by 60 gives a soft edge about 1/60 of the height deep below
                        // the crest line.
                        float inside = Mathf.Clamp01(depth * 60f);
                        // fadeL fades the trailing left part and saturates from about u = 0.59,
                        // while fadeB fades the bottom 22 percent.
                        float fadeL = Mathf.SmoothStep(0f, 1f, u * 1.7f);
                        float fadeB = Mathf.SmoothStep(0f, 1f, v / 0.22f);
                        // edge whitens a band that reaches 0.07 below the crest, and Perlin flecks
                        // add foam higher up.
                        float edge = Mathf.Clamp01(1f - depth / 0.07f) * inside;
                        float fleck = Mathf.PerlinNoise(u * 18f, v * 12f) > 0.62f ? 0.6f : 0f;
                        float h = Mathf.Clamp01(v / Mathf.Max(0.05f, crest));
                        var col = Color.Lerp(Color.Lerp(new Color(0.12f, 0.42f, 0.88f), new Color(0.55f, 0.85f, 1f), h),
                            Color.white, Mathf.Clamp01(edge + fleck * h * 0.5f));
                        float a = inside * fadeL * fadeB * (0.78f + 0.22f * edge);
                        px[y * 160 + x] = new Color(col.r, col.g, col.b, a);
                    }
                }
                tex.SetPixels(px);
                tex.Apply();
                return waveTex = tex;
            }
        }

        static Texture2D RingTex
        {
            get
            {
                if (ringTex != null) return ringTex;
                var tex = new Texture2D(128, 128, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
                var px = new Color[128 * 128];
                for (int y = 0; y < 128; y++)
                {
                    for (int x = 0; x < 128; x++)
                    {
                        // r is the distance from the center in units of the half-width, so the
                        // corners, beyond 1, stay transparent.
                        float r = new Vector2(x - 64f + 0.5f, y - 64f + 0.5f).magnitude / 64f;
                        // A bright ring peaks at r = 0.85 with a half-width of 0.07, and a ring at
                        // 0.45 strength peaks at r = 0.62. The white color lets the quad tint
                        // supply the hue.
                        float a = Mathf.Clamp01(1f - Mathf.Abs(r - 0.85f) / 0.07f) + 0.45f * Mathf.Clamp01(1f - Mathf.Abs(r - 0.62f) / 0.05f);
                        px[y * 128 + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(a));
                    }
                }
                tex.SetPixels(px);
                tex.Apply();
                return ringTex = tex;
            }
        }

        static Texture2D DropTex
        {
            get
            {
                if (dropTex != null) return dropTex;
                var tex = new Texture2D(64, 88, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
                var px = new Color[64 * 88];
                var c = new Vector2(32f, 30f);
                float rad = 26f;
                for (int y = 0; y < 88; y++)
                {
                    for (int x = 0; x < 64; x++)
                    {
                        var p = new Vector2(x + 0.5f, y + 0.5f);
                        // A signed distance to a circle of radius 26 centered at (32, 30) forms
                        // the round end of the drop.
                        float circle = (p - c).magnitude - rad;
                        // Above the circle center, the tail is a band whose half-width shrinks
                        // from 26 at y = 30 to 0 at y = 84. The value 99 excludes the tail below
                        // the center.
                        float tail = y > c.y ? Mathf.Abs(x + 0.5f - 32f) - rad * (1f - (y - c.y) / (84f - c.y)) : 99f;
                        float dist = Mathf.Min(circle, tail);
                        // Taking the minimum unions the two shapes, and 0.5 - dist gives an edge
                        // about one pixel wide.
                        float a = Mathf.Clamp01(0.5f - dist);
                        // A highlight of radius 7 at (23, 38) is blended toward white.
                        float hi = Mathf.Clamp01(1f - (p - new Vector2(23f, 38f)).magnitude / 7f);
                        var col = Color.Lerp(new Color(0.35f, 0.7f, 1f), new Color(0.75f, 0.92f, 1f), Mathf.Clamp01((y - 8) / 60f));
                        col = Color.Lerp(col, Color.white, hi);
                        px[y * 64 + x] = new Color(col.r, col.g, col.b, a * 0.95f);
                    }
                }
                tex.SetPixels(px);
                tex.Apply();
                return dropTex = tex;
            }
        }

        IEnumerator Counter(GameEvent e, float dur)
        {
            SFX.Play("counter", 1f, 1f);
            var center = board.PresentPos;
            var go = CardQuad(Assets3D.CardFace(e.C.Def), center, FaceCam, 2.3f, true, e.C.Def);
            var ccard = RawUI(ui, Assets3D.CardFace(e.C.Def), new Vector2(300, 419), Color.white);
            ccard.rectTransform.localPosition = ViewCenter() + new Vector2(0, 40);
            // The UI copy fades its green and blue by up to 0.6, which reddens it, while EaseIn
            // drives the alpha out over 55 percent of dur.
            StartCoroutine(Tween(dur * 0.55f, k => { if (ccard != null) { ccard.color = new Color(1, 1 - k * 0.6f, 1 - k * 0.6f, 1 - EaseIn(k)); if (k >= 1f) Destroy(ccard.gameObject); } }));
            Popup("無効", new Color(1, 0.15f, 0.1f), ViewCenter() + new Vector2(0, 40), 150, 0, dur).rectTransform.parent.localRotation = Quaternion.Euler(0, 0, 15f);
            // The shatter begins at 45 percent of dur, and the shards then fall for another half
            // of dur.
            yield return new WaitForSeconds(dur * 0.45f);
            board.Shake(0.15f, 0.2f);
            var tex = Assets3D.CardFace(e.C.Def);
            var shards = new List<(Transform t, Vector3 v)>();
            for (int j = 0; j < 4; j++)
                for (int i = 0; i < 3; i++)
                {
                    // Each of the 12 shards maps its own third-by-quarter UV rectangle of the card
                    // face.
                    var sh = Assets3D.QuadObj("shard", fxRoot, Assets3D.UnlitMat, new Rect(i / 3f, j / 4f, 1f / 3f, 1f / 4f));
                    Assets3D.SetTex(sh.GetComponent<MeshRenderer>(), tex);
                    // local is the center of the shard's cell on the card, scaled by 2.3 to match
                    // the quad. For i = 0, j = 0 it is (-1/3 CardSize.x, -3/8 CardSize.y) * 2.3.
                    var local = new Vector3(((i + 0.5f) / 3 - 0.5f) * Board3D.CardSize.x, ((j + 0.5f) / 4 - 0.5f) * Board3D.CardSize.y, 0) * 2.3f;
                    sh.transform.rotation = go.transform.rotation;
                    sh.transform.position = center + go.transform.rotation * local;
                    sh.transform.localScale = new Vector3(Board3D.CardSize.x / 3, Board3D.CardSize.y / 4, 1) * 2.3f;
                    // Velocity is twice the cell offset outward, plus up and toward -z in card
                    // space, plus a random unit-sphere kick.
                    shards.Add((sh.transform, go.transform.rotation * (local * 2 + new Vector3(0, 1, -1)) + Random.insideUnitSphere));
                }
            Destroy(go);
            SFX.Play("shatter", 0.8f, 1f);
            float rest = dur * 0.5f, t0 = Time.time;
            while (Time.time - t0 < rest)
            {
                float dt = Time.deltaTime;
                for (int i = 0; i < shards.Count; i++)
                {
                    var s = shards[i];
                    // The value tuple in the list is a copy, so the velocity is written back
                    // before moving the shard. Gravity is 8 units per second squared.
                    s.v += Vector3.down * 8f * dt;
                    shards[i] = s;
                    s.t.position += s.v * dt;
                    s.t.Rotate(new Vector3(200, 300, 100) * dt);
                }
                yield return null;
            }
            foreach (var s in shards) Destroy(s.t.gameObject);
        }

        public void CutInLine(Player p, string line, bool strong)
        {
            if (!Enabled || string.IsNullOrEmpty(line)) return;
            LineCutIns++;
            // The unscaled clock keeps the 1.8 second window independent of Time.timeScale.
            LineCutInUntil = Time.unscaledTime + 1.8f;
            // Newlines become ideographic spaces, so the line is drawn as one row, and it is
            // routed through Finisher with a Finish event for player p.
            StartCoroutine(Finisher(new GameEvent { Kind = Ev.Finish, P = p }, line.Replace("\n", "\u3000"), ""));
        }
    }
}
