/*
 * Plays the combat visuals on the 3D board: tier-scaled attack bursts, looping auras on cards, a
 * staged heavy strike, hit reactions for cards and players, and shield set and break sequences.
 * Each routine spawns emitters, quads and helper coroutines under fxRoot and adds camera feedback
 * through board.Shake and board.FovKick. Auras live in the shared auras dictionary keyed by Card,
 * and StartAura and StopAura are the only code here that adds or removes entries. The coroutines
 * pace their stages with Tween and WaitForSeconds, so the caller chooses whether to wait on them
 * or just start them.
 */
using System.Collections;
using System.Collections.Generic;
using Melranex;
using UnityEngine;
using UnityEngine.UI;
using static EvlaRix.Fx;

namespace EvlaRix
{
    /// <summary>
    /// Effects + animation for 3D board.
    /// </summary>
    public partial class FX3D : MonoBehaviour
    {
        /// <summary>
        /// Emits a single burst at the card's TPos, sized by k from TierScale. The fire count grows
        /// with k squared, so k = 1.5 gives RoundToInt(16 * 2.25) = 36 particles. From tier 2 the
        /// dust and shockwave lifetimes double, and a ground ring, shock, FOV kick and shake are
        /// added. Tier 3 and above also adds a translucent screen flash in the side colour.
        /// </summary>
        void AttackBurst(CardObj o, int tier)
        {
            float k = TierScale(tier);
            Color c = SideCol(o.Card.Owner);
            Vector3 p = o.TPos + Vector3.up * 0.15f;
            // dust ring
            Particles(fxRoot, p + Vector3.up * 0.1f, Color.white, Assets3D.Soft, 1, 0.3f * (tier >= 2 ? 2 : 1), 2.6f, 0f, false, 0f, null, 0.01f, 0f, null, true, 0.5f, false);
            // team shockwave
            Particles(fxRoot, p + Vector3.up * 0.5f, Color.Lerp(c, Color.white, 0.5f), Assets3D.Soft, 1, 0.4f * (tier >= 2 ? 2 : 1), 3.2f * k, 0f, false, 0f, null, 0.01f, 0f, null, true, 0.5f, false);
            // fire burst
            Particles(fxRoot, p, c, Assets3D.Soft, Mathf.RoundToInt(16 * k * k), 0.5f, 0.6f * k, 2.4f * k, false, 0f, null, 0.75f * k, 0f, Color.Lerp(c, Color.black, 0.45f), true, 0.5f, true);
            // stars
            Particles(fxRoot, p, Color.Lerp(c, Color.white, 0.6f), Assets3D.Star, Mathf.RoundToInt(14 * k), 0.6f, 0.22f, 3 * k, false, 0f, null, 0.5f, -0.3f, null, true, 0.5f, false);
            if (tier >= 2)
            {
                StartCoroutine(Shock(p, Color.Lerp(c, Color.white, 0.4f), 3.2f * k, 0.45f, true));
                StartCoroutine(Circle(new Vector3(p.x, 0.02f, p.z), c, 2.4f * k, 0.9f, 240f));
                // Camera feedback scales with the tier itself: tier 2 gives a FOV kick of 5 and a
                // shake of 0.16, and tier 3 gives 7.5 and 0.24.
                board.FovKick(2.5f * tier);
                board.Shake(0.08f * tier, 0.2f);
            }
            if (tier >= 3)
            {
                Flash(new Color(c.r, c.g, c.b, 0.22f), 0.35f);
            }
        }

        /// <summary>
        /// Calling StopAura first keeps at most one aura per card. The container follows the card
        /// through FollowCardObj, and its emitters are given a count of 0 and a rate, so they
        /// stream continuously instead of bursting once. The colour defaults to the owner's side
        /// colour.
        /// </summary>
        void StartAura(CardObj o, int tier, Color? color = null)
        {
            StopAura(o.Card);
            float k = TierScale(tier);
            Color c = color ?? SideCol(o.Card.Owner);
            var go = new GameObject("aura");
            go.transform.SetParent(fxRoot, false);
            go.transform.position = o.T.position;
            go.AddComponent<FollowCardObj>().O = o;
            // The emission box is 95% of the card footprint and very thin, so the glow rises from
            // the card's face.
            Vector3 box = new Vector3(Board3D.CardSize.x * 0.95f, 0.05f, Board3D.CardSize.y * 0.95f);
            // core ground glow
            Particles(go.transform, o.T.position, c, Assets3D.Soft, 0, 0.6f, 0.5f * Mathf.Sqrt(k), 1.1f, additive: true, loop: true, rate: 40f * k, shapeBox: box, gravity: -0.7f, color2: Color.Lerp(c, Color.white, 0.55f));
            Particles(go.transform, o.T.position, Color.Lerp(c, Color.white, 0.6f), Assets3D.Star, 0, 0.7f, 0.17f, 1.6f, additive: true, loop: true, rate: 12f * k, shapeBox: box, gravity: -0.5f);
            // sparkle column on hero
            if (tier >= 2)
            {
                // The rate of 9 and the speed of 0.05 make a slow, thin column of soft particles
                // just above the card.
                Particles(go.transform, o.T.position + Vector3.up * 0.2f, Color.Lerp(c, Color.white, 0.3f), Assets3D.Soft, 0, 0.35f, 2.2f * Mathf.Sqrt(k), 0.05f, true, 9f, null, 0.1f, 0f, null, true, 0.5f, false);
            }
            if (tier >= 3)
            {
                Particles(go.transform, o.T.position, new Color(1f, 0.95f, 0.8f), Assets3D.Star, 0, 0.45f, 0.3f, 5f, true, 30f, null, 0.6f, 0f, c, true, 0.5f, false);
            }
            // Registering the aura is what lets StopAura and StrikeBig find it. The 8-second
            // Destroy ends an aura that is never stopped, and the entry left in the dictionary
            // then points at a destroyed object.
            auras[o.Card] = go;
            Destroy(go, 8f);
        }

        /// <summary>
        /// Removes the entry before anything else, so a second call returns at once. The emitters
        /// are stopped rather than destroyed, which lets live particles fade out before the
        /// container is removed 1.2 seconds later.
        /// </summary>
        void StopAura(Card c)
        {
            if (c == null || !auras.TryGetValue(c, out var go)) return;
            auras.Remove(c);
            // Unity's null check also catches an aura already removed by the 8-second timeout.
            if (go == null) return;
            foreach (var p in go.GetComponentsInChildren<ParticleSystem>())
            {
                p.Stop();
            }
            Destroy(go, 1.2f);
        }

        /// <summary>
        /// Runs in four stages whose shares of dur add up to 1: wind-up 0.32, dash 0.1, hold 0.18
        /// and return 0.4. sc is 1.15 from tier 3 and 0.7 below it, and it scales most of the
        /// impact. An aura is started only if the card lacks one, and it is stopped when the strike
        /// ends.
        /// </summary>
        IEnumerator StrikeBig(GameEvent e, float dur, int tier)
        {
            var o = board.Obj(e.C);
            if (o == null) { yield break; }
            float sc = tier >= 3 ? 1.15f : 0.7f;
            if (!auras.ContainsKey(e.C)) { StartAura(o, tier); }
            // With a unit model present, the strike starts from the holder position minus its
            // offset. Otherwise it starts just above the card's TPos.
            Vector3 from = o.UnitHolder != null ? o.UnitHolder.position - o.UnitOffset : o.TPos + Vector3.up * 0.1f;
            Vector3 target;
            switch (e.Target)
            {
                case Card c2: target = board.FocusPoint(c2); break;
                default:
                    // When the target is neither a card nor a player, target equals from, dir is
                    // the zero vector and the strike lands in place.
                    if (e.Target is Player p2) { target = board.PlayerPoint(p2); } else { target = from; }
                    break;
            }
            Vector3 ground = new Vector3(target.x, 0.02f, target.z);
            // The hit point sits 82% of the way to the target, so the lunge stops just short of
            // it.
            Vector3 hitPos = Vector3.Lerp(from, target, 0.82f);
            Color col = SideCol(e.C.Owner);
            Color hot = Color.Lerp(SideCol(e.C.Owner), new Color(1f, 0.55f, 0.15f), 0.35f);
            Vector3 dir = (target - from).normalized;

            // === WIND-UP: chest glow rising, atmosphere gathering ===
            StartCoroutine(Circle(new Vector3(from.x, 0.02f, from.z), new Color(1f, 0.3f, 0.1f), 3.6f, dur * 0.5f, 360f));
            var charge = Particles(fxRoot, from + Vector3.up * 0.9f, hot, Assets3D.Star, 0, 0.45f, 0.3f, -4f, true, 160f, null, 2.2f, 0f, Color.white, true, 0.5f, false);
            var aura = Particles(fxRoot, from, new Color(1f, 0.25f, 0.05f), Assets3D.Soft, 0, 0.6f, 0.9f, 1.5f, true, 60f, null, 0.5f, -1.5f, null, true, 0.5f, true);
            // unit tenses and leans back
            float windup = dur * 0.32f;
            // The card leans back along -dir and upward as k rises, with jitter that grows with k
            // and a red tint that rises to 0.3.
            yield return Tween(windup, k =>
            {
                Lunge(o, -dir * 0.5f * EaseOut(k) + Vector3.up * 0.7f * EaseOut(k) + Random.insideUnitSphere * 0.05f * k, -22f * EaseOut(k));
                o.FlashRed = 0.3f * k;
            });
            // Stopping the emitters and destroying them after a delay lets their particles finish
            // before the dash.
            charge.Stop(); aura.Stop();
            Destroy(charge.gameObject, 1f); Destroy(aura.gameObject, 1.5f);
            SFX.Play(AtkSe(e.C, true, 1));
            // This gives 1.4 * 5 * sc, so 8.05 at tier 3 and 4.9 below it.
            board.FovKick(1.4f * 5f * sc);

            // === DASH: fast low lunge, lightning trail ===
            var trail = Particles(fxRoot, from, hot, Assets3D.Soft, 0, 0.5f, 0.8f, 0.3f, true, 400f, null, 0.3f, 0f, new Color(1f, 0.9f, 0.4f), true, 0.5f, false);
            // The wind-up's end pose, so the dash starts from the leaned-back pose rather than
            // snapping to rest first.
            Vector3 startOff = -dir * 0.5f + Vector3.up * 0.7f;
            yield return Tween(dur * 0.1f, k =>
            {
                // The card eases in from the wind-up pose to the hit offset, and the sine term
                // adds an arc that is 0.5 high at the midpoint. The trail follows 0.7 above the
                // card.
                Vector3 p = Vector3.Lerp(startOff, hitPos - from, EaseIn(k)) + Vector3.up * Mathf.Sin(k * Mathf.PI) * 0.5f;
                Lunge(o, p, Mathf.Lerp(-18f, 16f, k));
                trail.transform.position = from + p + Vector3.up * 0.7f;
            });
            trail.Stop(); Destroy(trail.gameObject, 1f);

            // === IMPACT ===
            SFX.Play(AtkSe(e.C, true, 2));
            // Shake, FOV kick and flash all use sc, so a tier-3 impact is about 1.6 times (1.15 /
            // 0.7) a lower-tier one.
            board.Shake(0.9f * sc, 0.75f * sc);
            board.FovKick(10f * sc);
            Flash(new Color(1f, 1f, 1f, 0.75f * sc), 0.25f);
            if (tier >= 3) { StartCoroutine(DelayedFlash(new Color(1f, 0.25f, 0.05f, 0.35f), 0.12f, 0.5f)); }
            StartCoroutine(Shock(target, Color.white, 6f * sc, 0.4f, false));
            StartCoroutine(DelayedShock(target, hot, 10f * sc, 0.55f, 0.08f));
            if (tier >= 3) { StartCoroutine(DelayedShock(target, col, 14f, 0.7f, 0.18f)); }
            if (tier >= 3) { StartCoroutine(Pillar(ground, new Color(1f, 0.6f, 0.2f), 9f, 0.9f)); }
            StartCoroutine(Circle(ground, new Color(1f, 0.4f, 0.1f), 7f * sc, 1.1f, 200f));
            Particles(fxRoot, target, new Color(1f, 0.95f, 0.6f), Assets3D.Star, Mathf.RoundToInt(160 * sc), 0.9f, 0.45f, 12 * sc, false, 0f, null, 0.3f, 1.2f, hot, true, 0.5f, false);
            Particles(fxRoot, target, hot, Assets3D.Soft, Mathf.RoundToInt(70 * sc), 0.9f, 1.6f * sc, 5 * sc, false, 0f, null, 0.5f, 0f, new Color(1f, 0.25f, 0.05f), true, 0.5f, false);
            Particles(fxRoot, ground, new Color(1f, 0.5f, 0.2f), Assets3D.Soft, 50, 1.4f, 0.25f, 6f, false, 0f, null, 0.6f, 2f, null, true, 0.5f, true);

            // The two slashes use opposite angles of 25–45 degrees to form an X, and the second
            // one starts 0.07 seconds later. Tier 3 adds an upright third slash.
            float rot = UnityEngine.Random.Range(25f, 45f);
            StartCoroutine(Slash(target, hot, 6f * sc, rot, 0.34f));
            StartCoroutine(Slash(target, col, 6f * sc, -rot, 0.34f, 0.07f));
            if (tier >= 3) { StartCoroutine(Slash(target, new Color(1f, 0.85f, 0.5f), 8f, 90f, 0.4f, 0.14f)); }
            Sparks(target, new Color(1f, 0.8f, 0.4f), Mathf.RoundToInt(80 * sc), 16f * sc, 1.2f, false, 0.6f);
            // screen-space slash lines on impact
            ScreenLines(new Color(1f, 0.97f, 0.9f, tier >= 3 ? 0.6f : 0.42f), 0.45f);
            // ground scuff
            Particles(fxRoot, ground + Vector3.up * 0.3f, new Color(0.2f, 0.15f, 0.15f, 0.45f), Assets3D.Soft, Mathf.RoundToInt(16 * sc), 1.5f, 1.8f * sc, 1.4f, false, 0f, null, 0.7f, -0.35f, null, false, 0.5f, true);
            // Only a card target gets the full red flash here. A player target gets nothing on
            // this path.
            if (e.Target is Card tc)
            {
                var to = board.Obj(tc);
                if (to != null) { to.FlashRed = 1f; }
            }
            yield return new WaitForSeconds(dur * 0.18f);
            // === RETURN ===
            Vector3 hitOff = hitPos - from;
            // The card eases back from the hit offset to rest with a 0.6 sine hop, while its tilt
            // decays from 16 to 0.
            yield return Tween(dur * 0.4f, k => Lunge(o, Vector3.Lerp(hitOff, Vector3.zero, EaseOutQuad(k)) + Vector3.up * Mathf.Sin(k * Mathf.PI) * 0.6f, 16f * (1f - EaseOutQuad(k))));
            // This explicitly resets the offset and tint to rest before the aura is stopped.
            Lunge(o, Vector3.zero, 0); o.FlashRed = 0;
            StopAura(e.C);
        }

        /// <summary>
        /// Waits for the delay, then runs Shock to completion inside this same coroutine.
        /// </summary>
        IEnumerator DelayedShock(Vector3 pos, Color c, float size, float dur, float delay, bool flat = false)
        {
            yield return new WaitForSeconds(delay);
            yield return Shock(pos, c, size, dur, flat);
        }

        /// <summary>
        /// Waits for the delay, then triggers a flash with the given colour and length.
        /// </summary>
        IEnumerator DelayedFlash(Color c, float delay, float dur)
        {
            yield return new WaitForSeconds(delay);
            Flash(c, dur);
        }

        /// <summary>
        /// Damage whose Text is "combat" only tints the card red, with no sound or particles. Any
        /// other damage also plays a sound, a light shake and a hit burst at the card's focus
        /// point.
        /// </summary>
        IEnumerator DmgCard(GameEvent e)
        {
            var o = board.Obj(e.C);
            if (o == null) { yield break; }
            if (e.Text != "combat")
            {
                SFX.Play("damage", 0.7f, 1.2f);
                board.Shake(0.08f, 0.15f);
                Vector3 p = board.FocusPoint(e.C);
                Particles(fxRoot, p, new Color(1f, 0.3f, 0.2f), Assets3D.Star, 22, 0.5f, 0.25f, 4f, false, 0f, null, 0.2f, 0f, new Color(1f, 0.8f, 0.4f), true, 0.5f, false);
                StartCoroutine(Shock(p, new Color(1f, 0.4f, 0.3f), 2f, 0.3f));
                StartCoroutine(Slash(p, new Color(1f, 0.5f, 0.35f), 3.2f, UnityEngine.Random.Range(-40f, 40f), 0.24f));
                Sparks(p, new Color(1f, 0.7f, 0.4f), 16, 8f, 1.5f, false, 0.45f);
            }
            o.FlashRed = 1f;
        }

        /// <summary>
        /// When Text is "direct", the routine waits 0.3 seconds, plays the finish seal and then the
        /// result screen, and exits. The local player wins when the damaged player is not gs.Me.
        /// </summary>
        IEnumerator DmgPlayer(GameEvent e)
        {
            bool direct = e.Text == "direct";
            if (direct)
            {
                yield return new WaitForSeconds(0.3f);
                // ResultShown keeps the result from showing more than once when several
                // direct-damage events arrive.
                if (!ResultShown)
                {
                    ResultShown = true;
                    bool win = e.P != gs.Me;
                    yield return FinishSeal(win);
                    yield return Result(win, false, gs.AvatarIdOf(gs.Me), gs.AvatarIdOf(gs.Opp));
                }
                yield break;
            }
            SFX.Play(direct ? "direct" : "damage");
            board.Shake(direct ? 0.9f : (e.N >= 2 ? 0.4f : 0.25f), direct ? 0.8f : 0.4f);
            Flash(new Color(0.9f, 0f, 0f, direct ? 0.6f : 0.3f), direct ? 0.9f : 0.45f);
            Vector3 p3 = board.PlayerPoint(e.P);
            Particles(fxRoot, p3, new Color(1f, 0.3f, 0.2f), Assets3D.Soft, direct ? 120 : 40, 0.7f, 0.8f, direct ? 8f : 4f, false, 0f, null, 0.5f, 0f, new Color(1f, 0.7f, 0.3f), true, 0.5f, false);
            // When N is 2 or more, the vignette is stronger and longer and the sparks rise from 24
            // to 40.
            Vignette(new Color(1f, 0.12f, 0.08f, e.N >= 2 ? 0.5f : 0.36f), e.N >= 2 ? 0.8f : 0.6f);
            Sparks(p3, new Color(1f, 0.6f, 0.4f), e.N >= 2 ? 40 : 24, 9f, 1.5f, false, 0.45f);
            var lp = gs.LifePoint(e.P);
            if (lp != null) { RectTransformUtility.ScreenPointToLocalPointInRectangle(ui, lp.Value, null, out _); }
        }

        /// <summary>
        /// Plays the place sound and waits half of dur. It then sparkles at each of the player's
        /// current shields and ends with a ring under the player.
        /// </summary>
        IEnumerator ShieldSet(GameEvent e, float dur)
        {
            SFX.Play("place", 0.9f);
            yield return new WaitForSeconds(dur * 0.5f);
            for (int i = 0; i < e.P.Shields.Count; i++)
            {
                Vector3 sp = board.ShieldPos(e.P, e.P.Shields[i]) + Vector3.down * 0.1f;
                Particles(fxRoot, sp + Vector3.up * 0.1f, new Color(0.55f, 0.85f, 1f), Assets3D.Star, 10, 0.6f, 0.2f, 1.6f, false, 0f, null, 0.3f, -0.4f, null, true, 0.5f, true);
            }
            StartCoroutine(Circle(board.PlayerPoint(e.P) + Vector3.down * 0.55f, new Color(0.55f, 0.85f, 1f), 5f, 0.7f, 120f));
        }

        /// <summary>
        /// The effect is centred on the card object when it has one, otherwise on the player point.
        /// Three branches handle the card: "grave" hides it, marks it dying and shows a popup. The
        /// local player's own card is hidden the same way and shows a cut-in. An opponent's card is
        /// hidden and a light flies to the hand. A wall quad then grows and fades over dur.
        /// </summary>
        IEnumerator ShieldBreak(GameEvent e, float dur)
        {
            var o = board.Obj(e.C);
            Vector3 p = o != null ? o.T.position : board.PlayerPoint(e.P);
            Color col = new Color(0.55f, 0.85f, 1f);
            SFX.Play("shield_break");
            if (o != null && o.T != null)
            {
                StartCoroutine(GlassBurst(o.T.position, o.T.rotation, o.T.lossyScale));
            }
            if (e.Text == "grave")
            {
                if (o != null && o.Root != null)
                {
                    // Setting Dying and starting RemoveWhenGone before the root is hidden lets the
                    // card be removed later instead of reappearing.
                    o.Dying = true;
                    o.Root.SetActive(false);
                    StartCoroutine(RemoveWhenGone(e.C));
                }
                Popup("墓地へ", new Color(0.75f, 0.7f, 0.85f), UIPos(p) + new Vector2(0, 30), 40, 40f, dur * 1.6f);
            }
            else if (e.C != null && e.C.Owner == gs.Me)
            {
                if (o != null && o.Root != null)
                {
                    o.Dying = true;
                    o.Root.SetActive(false);
                    StartCoroutine(RemoveWhenGone(e.C));
                }
                StartCoroutine(ShieldCutIn(e.C, UIPos(p), false));
            }
            else if (o != null && o.Root != null)
            {
                o.Root.SetActive(false);
                // Records when the card should appear in hand, 1.35 * Speed after now, to match
                // the LightToHand flight started below.
                board.HandArrive[e.C] = Time.time + 1.35f * Speed;
                // In auto-test mode the shots key makes this screenshot sequence run only once,
                // taking three frames at fixed points along the flight to hand.
                if (App.I != null && App.I.AutoTest && !shots.ContainsKey("shToHandOpp"))
                {
                    shots["shToHandOpp"] = 1;
                    StartCoroutine(ShotAfter(1.2f * Speed, "fx3d_shToHandOpp_a"));
                    StartCoroutine(ShotAfter(1.45f * Speed, "fx3d_shToHandOpp_b"));
                    StartCoroutine(ShotAfter(1.9f * Speed, "fx3d_shToHandOpp_c"));
                }
                StartCoroutine(LightToHand(e.C, UIPos(p), 0.85f * Speed, 0.5f * Speed, false));
            }
            board.Shake(0.2f, 0.2f);
            var wall = Quad(fxRoot, p + Vector3.up * 0.8f, FaceCam, new Vector3(1.4f, 1.9f, 1f), Assets3D.Soft, col, true);
            StartCoroutine(Shock(p + Vector3.up * 0.6f, Color.white, 3.5f, 0.35f, false));
            Particles(fxRoot, p + Vector3.up * 0.6f, col, Assets3D.Star, 50, 0.7f, 0.3f, 6f, false, 0f, null, 0.4f, 1f, Color.white, true, 0.5f, false);
            if (o != null) { o.FlashRed = 0.6f; }
            // Over dur the wall grows from 1.4 × 1.9 to 2.6 × 3.3 while its alpha falls from 0.85
            // to 0, and it is destroyed afterwards.
            yield return Tween(dur, k =>
            {
                wall.transform.localScale = new Vector3(1.4f + k * 1.2f, 1.9f + k * 1.4f, 1f);
                Fx.Tint(wall, new Color(col.r, col.g, col.b, 0.85f * (1f - k)));
            });
            Destroy(wall);
        }
    }
}
