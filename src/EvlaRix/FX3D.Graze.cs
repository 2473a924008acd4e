/*
 * Plays the effect for a card leaving the board for a hand. The card weaves as a stream of bullets
 * passes it, then spins upward and shrinks. After that, a glowing mote flies from the card along a
 * curve to a hand slot. Graze drives the sequence. It stamps the hand and board timing
 * dictionaries, animates the board object together with the cards returned by TakeUnder, removes
 * them all, and starts one LightToHand per card. SpellDeclareDeco animates a spell-declaration
 * overlay of rings, a portrait, a name plate and orbs inside a given root. SpiralTex builds a
 * spiral alpha texture on first use and caches it.
 */
using System.Collections;
using System.Collections.Generic;
using Melranex;
using UnityEngine;
using UnityEngine.UI;

namespace EvlaRix
{
    public partial class FX3D : MonoBehaviour
    {
        /// <summary>
        /// Coroutine in which sp scales every duration. The dodge and lift phases run only when the
        /// card has a board object. The coroutine waits only for the card's own light, while the
        /// lights for the cards under it run as separate coroutines that may still be flying when
        /// it ends.
        /// </summary>
        private IEnumerator Graze(GameEvent e, float sp)
        {
            var c = e.C;
            // A missing card ends the coroutine at once, with no timestamps written and no effects
            // spawned.
            if (c == null) { yield break; }
            var mine = c.Owner == gs.Me;
            if (mine) { gs.HandHold[c] = Time.time + 60f; gs.JustShown[c] = Time.time + 60f; }
            else { board.HandArrive[c] = Time.time + 60f; }
            var o = board.Obj(c);
            // With no board object, the light still starts at the owner's player point, and only
            // the flight to the hand plays.
            var p0 = o != null ? o.T.position : board.PlayerPoint(c.Owner);
            // The cards underneath are taken before the dodge so that FollowTop can carry them
            // along with the top object every frame.
            var unders = TakeUnder(c, true);
            if (o != null)
            {
                o.Dying = true;
                Vector3 s0 = o.T.localScale;
                var r0 = o.T.rotation;
                var pTop = p0;
                // The camera's right vector is flattened to the horizontal so that weave and
                // bullet offsets stay level whatever the camera tilt.
                var right = board.Cam.transform.right; right.y = 0f; right.Normalize();
                var camFwd = board.Cam.transform.forward;
                Vector3 from = new Vector3(0f, 0f, mine ? 1f : -1f); // danmaku travels across the field
                var cols = new[] { new Color(1f, 0.25f, 0.3f), new Color(0.3f, 0.55f, 1f),
                    new Color(1f, 0.85f, 0.3f), new Color(0.75f, 0.4f, 1f) };
                var bullets = new List<(GameObject g, float start, float side, bool passed)>();
                for (int i = 0; i < 10; i++)
                    bullets.Add((null, i * 0.045f, (i % 2 == 0 ? 1f : -1f) * Random.Range(0.42f, 0.7f), false));
                // The loop runs for dodgeDur + flight so that late bullets can finish. With sp=1,
                // the last bullet starts at 0.405 and lands at 0.665, inside the 0.88 the loop
                // allows.
                float dodgeDur = 0.62f * sp, flight = 0.26f * sp, t0 = Time.time;
                bool popped = false; int grazeCount = 0;
                var uiCard = UIPos(p0 + Vector3.up * 0.4f);
                while (Time.time - t0 < dodgeDur + flight)
                {
                    float t = Time.time - t0;
                    float k = Mathf.Clamp01(t / dodgeDur);
                    // Three half-waves inside a sine envelope, so the weave is zero at k=0 and
                    // k=1. For example, at k=1/6 the value is 1 × 0.42 × 0.5 = 0.21.
                    float weave = Mathf.Sin(k * Mathf.PI * 3f) * 0.42f * Mathf.Sin(k * Mathf.PI);
                    // The absolute sine makes the card hop three times, to at most 0.12 high, in
                    // step with the weave.
                    o.T.position = p0 + right * weave + Vector3.up * 0.12f * Mathf.Abs(Mathf.Sin(k * Mathf.PI * 3f));
                    // The tilt runs opposite the weave at 38° per unit, which gives about 16° at
                    // the widest swing.
                    o.T.rotation = Quaternion.AngleAxis(-weave * 38f, camFwd) * r0;
                    o.FlashRed = 0f; // graze is not damage

                    FollowTop(unders, o, pTop, r0, s0);
                    for (int i = 0; i < bullets.Count; i++)
                    {
                        var b = bullets[i];
                        // bf is this bullet's progress through its own flight. Negative values
                        // mean the bullet has not launched yet, and values of 1 or more mean it is
                        // finished.
                        float bf = (t - b.start * sp) / flight;
                        if (bf < 0f) { continue; }
                        if (bf >= 1f)
                        {
                            // The null stored back makes sure a finished bullet is destroyed only
                            // once.
                            if (b.g != null) { Destroy(b.g); b.g = null; bullets[i] = b; }
                            continue;
                        }
                        // Each bullet travels from 5.2 ahead to 3.6 behind along from, drifting
                        // sideways against 0.6 of the card's weave. Its height varies per index by
                        // 0.1·sin(1.7i).
                        var bp = p0 + from * Mathf.Lerp(5.2f, -3.6f, bf)
                            + right * (b.side - weave * 0.6f) + Vector3.up * (0.55f + 0.1f * Mathf.Sin(i * 1.7f));
                        if (b.g == null) { b.g = Bullet(bp, cols[i % cols.Length], 0.42f); }
                        b.g.transform.position = bp;
                        // At bf = 0.58 the bullet is at 5.2 − 8.8 × 0.58 ≈ 0.1 along from, about
                        // level with the card, so each bullet counts as a graze exactly once
                        // there.
                        if (!b.passed && bf >= 0.58f)
                        {
                            b.passed = true; grazeCount++;
                            var sp3 = p0 + right * (b.side * 0.55f) + Vector3.up * 0.6f;
                            Fx.Particles(fxRoot, sp3, Color.white, Assets3D.Star, 7, 0.32f, 0.2f, 3.2f,
                                false, 0f, null, 0.08f, 0f, new Color(0.8f, 0.95f, 1f), true, 0.5f);
                            // Sound plays on odd counts only, with pitch rising 0.06 per graze:
                            // 1.06 on the first, 1.18 on the third, up to 1.54 on the ninth.
                            if (grazeCount % 2 == 1) { SFX.Play("graze", 0.75f, 1f + 0.06f * grazeCount); }
                            // The popup text appears only on the first graze. uiCard was fixed
                            // from the starting position, so the weave does not move it.
                            if (!popped)
                            {
                                popped = true;
                                var gt = Popup("GRAZE!", new Color(0.92f, 0.98f, 1f), uiCard + new Vector2(0f, 120f),
                                    54, 60f, 1f * sp);
                                if (gt != null) { gt.font = CardArt.Mincho; gt.fontStyle = FontStyle.BoldAndItalic; }
                            }
                        }
                        bullets[i] = b;
                    }
                    yield return null;
                }
                // Any bullet object still alive when the loop exits is removed here.
                foreach (var b in bullets) { if (b.g != null) { Destroy(b.g); } }
                SFX.Play("graze_out", 0.7f, 1f);
                StartCoroutine(Shock(p0 + Vector3.up * 0.05f, new Color(0.85f, 0.95f, 1f), 3.2f, 0.35f * sp));
                Fx.Particles(fxRoot, p0 + Vector3.up * 0.5f, Color.white, Assets3D.Star, 26, 0.6f, 0.26f, 3.5f,
                    false, 0f, null, 0.3f, -0.4f, new Color(0.7f, 0.9f, 1f), true, 0.5f);

                // Lift phase: the card rises 1.1, spins 540° around the vertical, and shrinks
                // quadratically to 10% scale, while its unit holder shrinks linearly to 5%.
                yield return Tween(0.26f * sp, k =>
                {
                    float y = EaseOut(k);
                    o.T.position = p0 + Vector3.up * 1.1f * y;
                    o.T.rotation = Quaternion.AngleAxis(540f * y, Vector3.up) * r0;
                    o.T.localScale = s0 * Mathf.Lerp(1f, 0.1f, k * k);
                    if (o.UnitHolder != null) { o.UnitHolder.localScale = Vector3.one * Mathf.Lerp(1f, 0.05f, k); }
                    FollowTop(unders, o, pTop, r0, s0);
                });
                // p0 takes the lifted end position so that the card's light starts where the
                // object vanished.
                p0 = o.T.position;
                board.Remove(c);
                board.Bouncing[c] = c.MoveStamp;
            }
            // The cards underneath arrive after the top card, staggered. With sp=1, the top card
            // takes 0.42, the first under card 0.48 and the second 0.54.
            float hand = 0.42f * sp;
            for (int i = 0; i < unders.Count; i++)
            {
                var u = unders[i];
                // An under card with no live object starts its light from p0 instead.
                var up = u.O != null && u.O.T != null ? u.O.T.position : p0;
                board.Remove(u.C);
                board.Bouncing[u.C] = u.C.MoveStamp;
                var mine2 = u.C.Owner == gs.Me;
                float ud = hand + 0.06f * (i + 1);
                // Opponent arrival times use the exact flight time, unlike the 60-second
                // placeholders.
                if (!mine2) { board.HandArrive[u.C] = Time.time + ud; }
                StartCoroutine(LightToHand(u.C, UIPos(up), ud, mine2));
            }
            if (!mine) { board.HandArrive[c] = Time.time + hand; }
            yield return LightToHand(c, UIPos(p0), hand, mine);
        }

        /// <summary>
        /// Flies a glow-and-star node along a quadratic Bezier curve to the card's hand slot over
        /// dur, leaving a trail. At the end it bursts into sparks and fades, then destroys the
        /// node.
        /// </summary>
        private IEnumerator LightToHand(Card c, Vector2 fromUI, float dur, bool mine)
        {
            // HandHold lasts 0.05 past arrival, while JustShown ends exactly on arrival.
            if (mine) { gs.HandHold[c] = Time.time + dur + 0.05f; gs.JustShown[c] = Time.time + dur; }
            Vector2 to;
            if (mine)
            {
                var sl = gs.HandSlotOf(c);
                // When there is no slot, or the point cannot be converted, the target falls back
                // to 430 units below the view centre.
                to = sl.HasValue && RectTransformUtility.ScreenPointToLocalPointInRectangle(ui, sl.Value, null, out var lp)
                    ? lp : ViewCenter() + new Vector2(0f, -430f);
            }
            else { to = UIPos(board.OppHandSlotOf(c)); }
            var root = NewNode("grazeLight");
            root.sizeDelta = new Vector2(10f, 10f);
            root.localPosition = fromUI;
            var glow = RawUI(root, MD.Radial, new Vector2(210f, 210f), new Color(0.75f, 0.92f, 1f, 0.75f));
            var core = RawUI(root, Assets3D.Star, new Vector2(120f, 120f), Color.white);
            // The control point sits above the midpoint by 190 and is pushed a further 15% of the
            // horizontal travel forward, which bows the path up and ahead.
            Vector2 midp = (fromUI + to) * 0.5f + new Vector2((to.x - fromUI.x) * 0.15f, 190f);
            float t0 = Time.time; Vector2 prev = fromUI;
            while (Time.time - t0 < dur)
            {
                // e is smoothstep (3t² − 2t³). The nested lerps evaluate the Bezier curve at e, so
                // the motion starts and ends slowly.
                float t = (Time.time - t0) / dur, e = t * t * (3f - 2f * t);
                var pos = Vector2.Lerp(Vector2.Lerp(fromUI, midp, e), Vector2.Lerp(midp, to, e), e);
                root.localPosition = pos;
                root.localScale = Vector3.one * Mathf.Lerp(1.15f, 0.7f, t);
                core.rectTransform.localRotation = Quaternion.Euler(0f, 0f, Time.time * 420f);
                // A trail piece spawns only after the node has moved about 14.8 units (√220) since
                // the last one, so trail density follows distance rather than frame rate.
                if ((pos - prev).sqrMagnitude > 220f)
                {
                    var tr = RawUI(ui, Assets3D.Star, Vector2.one * Random.Range(26f, 50f), new Color(0.9f, 0.97f, 1f, 0.9f));
                    tr.rectTransform.localPosition = pos + Random.insideUnitCircle * 16f;
                    tr.transform.SetSiblingIndex(root.GetSiblingIndex());
                    // Each trail piece shrinks to 40% and fades over 0.3. The null check keeps the
                    // tween harmless if the piece is already gone.
                    StartCoroutine(Tween(0.3f, k => { if (tr != null) { tr.rectTransform.localScale = Vector3.one * (1f - k * 0.6f); tr.color = new Color(0.9f, 0.97f, 1f, 0.9f * (1f - k)); if (k >= 1f) { Destroy(tr.gameObject); } } }));
                    prev = pos;
                }
                yield return null;
            }
            SFX.Play("draw", 0.5f, 1f);
            // Eight sparks are spaced by 0.785 rad (about 45°), forming a ring that spreads out
            // from the target.
            for (int i = 0; i < 8; i++)
            {
                var sp = RawUI(ui, Assets3D.Star, Vector2.one * Random.Range(24f, 44f), Color.white);
                sp.rectTransform.localPosition = to;
                var d = new Vector2(Mathf.Cos(i * 0.785f), Mathf.Sin(i * 0.785f)) * Random.Range(80f, 140f);
                StartCoroutine(Tween(0.32f, k => { if (sp != null) { sp.rectTransform.localPosition = to + d * k; sp.color = new Color(1f, 1f, 1f, 1f - k); if (k >= 1f) { Destroy(sp.gameObject); } } }));
            }
            yield return Tween(0.14f, k =>
            {
                root.localScale = Vector3.one * Mathf.Lerp(0.7f, 1.5f, k);
                glow.color = new Color(0.75f, 0.92f, 1f, 0.75f * (1f - k));
                core.color = new Color(1f, 1f, 1f, 1f - k);
            });
            Destroy(root.gameObject);
        }

        /// <summary>
        /// Runs until dur has elapsed or root becomes null, in which case the loop stops. The
        /// portrait and the name plate are laid out on opposite sides depending on the caster.
        /// </summary>
        private IEnumerator SpellDeclareDeco(RectTransform root, GameEvent e, float dur)
        {
            var c = e.C;
            bool mine = e.P == gs.Me;
            float side = mine ? -1f : 1f; // portrait sits on the caster's side of the screen
            var crimson = new Color(0.86f, 0.12f, 0.22f);
            var gold = new Color(1f, 0.84f, 0.42f);
            var ring = RawUI(root, MD.Bagua, new Vector2(980f, 980f), new Color(gold.r, gold.g, gold.b, 0f));
            ring.transform.SetSiblingIndex(2);
            var ring2 = RawUI(root, MD.RingTex, new Vector2(1180f, 1180f), new Color(1f, 0.4f, 0.5f, 0f));
            ring2.transform.SetSiblingIndex(2);
            RawImage chara = null;
            string avId = gs.AvatarIdOf(e.P);
            var info = Avatars.Get(avId);
            if (info != null)
            {
                var (tex, r8) = Avatars.Face(avId, Avatars.Index(info, Expr.Fight));
                chara = RawUI(root, tex, Vector2.one, new Color(1f, 1f, 1f, 0f));
                // The portrait is mirrored for the opponent so it always faces the other side.
                chara.uvRect = mine ? r8 : new Rect(r8.xMax, r8.y, -r8.width, r8.height);
                chara.rectTransform.sizeDelta = Avatars.Size(tex, r8, 900f);
                chara.transform.SetSiblingIndex(4);
            }
            var nameRoot = U.Rect("spellName", root);
            nameRoot.anchorMin = nameRoot.anchorMax = new Vector2(0.5f, 0.5f);
            // The plate is pivoted on its outer edge. For the own side, lowPos.x = 690 with a
            // right pivot, so the plate extends toward the centre from there.
            nameRoot.pivot = new Vector2(mine ? 1f : 0f, 0.5f);
            nameRoot.sizeDelta = new Vector2(1000f, 110f);
            var ncg = nameRoot.gameObject.AddComponent<CanvasGroup>(); ncg.alpha = 0f;
            var shade = RawUI(nameRoot, MD.HGrad, new Vector2(1000f, 74f), new Color(0.12f, 0.01f, 0.05f, 0.8f));
            // The gradient is flipped on the own side to match the mirrored plate.
            if (mine) { shade.uvRect = new Rect(1f, 0f, -1f, 1f); }
            var name = U.Label(nameRoot, c.Def.Name, 46, Color.white, mine ? TextAnchor.MiddleRight : TextAnchor.MiddleLeft, false);
            name.font = CardArt.Mincho; name.fontStyle = FontStyle.Bold;
            name.raycastTarget = false; name.resizeTextForBestFit = true; name.resizeTextMinSize = 22; name.resizeTextMaxSize = 46;
            name.horizontalOverflow = HorizontalWrapMode.Wrap;
            U.Stretch(name.rectTransform, 30f, 6f, 26f, 22f);
            U.Outline(name.gameObject, new Color(0.5f, 0.03f, 0.1f), 3f);
            var sub = U.Label(nameRoot, "", 22, gold, mine ? TextAnchor.LowerRight : TextAnchor.LowerLeft, false);
            sub.font = CardArt.Mincho; sub.fontStyle = FontStyle.BoldAndItalic;
            sub.raycastTarget = false;
            U.Stretch(sub.rectTransform, 30f, 80f, 30f, -26f);
            U.Outline(sub.gameObject, new Color(0.3f, 0.05f, 0.02f), 2f);
            var under = RawUI(nameRoot, MD.Streak, new Vector2(10f, 16f), new Color(1f, 0.55f, 0.6f));
            under.rectTransform.anchorMin = under.rectTransform.anchorMax = new Vector2(mine ? 1f : 0f, 0f);
            under.rectTransform.pivot = new Vector2(mine ? 1f : 0f, 0.5f);
            under.rectTransform.anchoredPosition = new Vector2(0f, 14f);
            var orbs = new List<RawImage>();
            for (int i = 0; i < 22; i++)
            {
                var g = RawUI(root, MD.Radial, new Vector2(48f, 48f), new Color(1f, 1f, 1f, 0f));
                g.transform.SetSiblingIndex(4);
                orbs.Add(g);
            }
            // Timeline as fractions of dur: rings and portrait ease in over 0–0.3, the name fades
            // in over 0.15–0.27, the underline grows over 0.2–0.45, the name rises and shrinks
            // over 0.42–0.62, and the orbs play over 0.3–0.85.
            float inT = dur * 0.3f, t0 = Time.time;
            var lowPos = new Vector2(-side * 690f, -270f);
            var highPos = new Vector2(-side * 690f, 330f);
            // The break on k ≥ 1 comes after drawing, so the final frame shows the end state
            // before the coroutine exits.
            while (root != null)
            {
                float t = Time.time - t0, k = Mathf.Clamp01(t / dur);
                float ei = EaseOut(Mathf.Clamp01(t / inT));
                ring.color = new Color(gold.r, gold.g, gold.b, 0.8f * ei);
                ring.rectTransform.localRotation = Quaternion.Euler(0f, 0f, -t * 40f);
                ring.rectTransform.localScale = Vector3.one * Mathf.Lerp(0.4f, 1f, ei);
                ring2.color = new Color(1f, 0.4f, 0.5f, 0.55f * ei);
                ring2.rectTransform.localRotation = Quaternion.Euler(0f, 0f, t * 70f);
                ring2.rectTransform.localScale = Vector3.one * Mathf.Lerp(0.4f, 1f, ei);
                if (chara != null)
                {
                    // The portrait slides from 1300 to 520 on the caster's side, then drifts 26
                    // units per second toward the centre.
                    float base0 = Mathf.Lerp(side * 1300f, side * 520f, ei);
                    chara.color = new Color(1f, 1f, 1f, 0.92f * ei);
                    chara.rectTransform.anchoredPosition = new Vector2(base0 + side * -26f * t, -70f);
                }
                float nin = Mathf.Clamp01((t - dur * 0.15f) / (dur * 0.12f));
                float nsnap = EaseInOut(Mathf.Clamp01((t - dur * 0.42f) / (dur * 0.2f)));
                ncg.alpha = nin;
                // The name starts 60 units further outward and slides in while fading in, then
                // moves to highPos.
                nameRoot.anchoredPosition = Vector2.Lerp(lowPos + new Vector2(-side * 60f * (1f - EaseOut(nin)), 0f), highPos, nsnap);
                nameRoot.localScale = Vector3.one * Mathf.Lerp(1.12f, 0.92f, nsnap);
                under.rectTransform.sizeDelta = new Vector2(Mathf.Lerp(10f, 1000f, EaseOut(Mathf.Clamp01((t - dur * 0.2f) / (dur * 0.25f)))), 16f);
                float oT = Mathf.Clamp01((t - inT) / (dur * 0.55f));
                for (int i = 0; i < orbs.Count; i++)
                {
                    if (orbs[i] == null) { continue; }
                    float ang = i / 22f * Mathf.PI * 2f + oT * 1.2f * (i % 2 == 0 ? 1f : -1f);
                    // Even orbs expand to 760 and odd ones to 560, and the two sets rotate in
                    // opposite directions by 1.2 rad.
                    float rad = Mathf.Lerp(150f, i % 2 == 0 ? 760f : 560f, EaseOut(oT));
                    orbs[i].rectTransform.anchoredPosition = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * rad;
                    var oc = i % 2 == 0 ? crimson : Color.white;
                    // Orb alpha is zero before inT, ramps up over the first eighth of oT, then
                    // falls linearly. It peaks at 0.95 × 0.875 ≈ 0.83 when oT = 0.125.
                    orbs[i].color = new Color(oc.r, oc.g, oc.b, t < inT ? 0f : 0.95f * Mathf.Clamp01(oT * 8f) * (1f - oT));
                }
                if (k >= 1f) { break; }
                yield return null;
            }
        }

        /// <summary>
        /// Built once into the static spiralTex and reused afterwards: a mipmapped 384×384 white
        /// texture whose shape is carried only in alpha.
        /// </summary>
        static Texture2D SpiralTex
        {
            get
            {
                if (spiralTex != null) { return spiralTex; }
                int n = 384;
                spiralTex = new Texture2D(n, n, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp };
                var px = new Color[n * n];
                for (int y = 0; y < n; y++)
                {
                    for (int x = 0; x < n; x++)
                    {
                        // Pixel centres are mapped to the range −1 to 1, so rr = 1 touches the
                        // edge midpoints and the corners fall outside.
                        float px2 = (x + 0.5f) / n * 2f - 1f;
                        float py2 = (y + 0.5f) / n * 2f - 1f;
                        float rr = Mathf.Sqrt(px2 * px2 + py2 * py2);
                        float ang = Mathf.Atan2(py2, px2);
                        // Two spiral arms come from sin(2θ + 22r), thresholded at 0.25 with a gain
                        // of 2.2. Alpha fades out for r > 2/3, reaching zero at r = 1, and also
                        // fades out for r < 0.125, leaving a hole in the centre.
                        float a = Mathf.Clamp01((Mathf.Sin(ang * 2f + rr * 22f) - 0.25f) * 2.2f)
                            * Mathf.Clamp01((1f - rr) * 3f) * Mathf.Clamp01(rr * 8f);
                        px[y * n + x] = new Color(1f, 1f, 1f, a);
                    }
                }
                spiralTex.SetPixels(px);
                spiralTex.Apply();
                return spiralTex;
            }
        }
    }
}
