/*
 * Builds and plays a 3D rift effect at one player's side of the board, then runs the turn or
 * battle setup that follows it. One root object is created and stored in boundaryDoor. Every
 * visual piece (slit, glow, dark hole, two swirls, floor pool, seven eye sprites, two edge
 * ribbons) is built once up front. Local helpers then resize those pieces for a given progress
 * value, and the coroutines drive them frame by frame from Time.time. The last coroutine of each
 * path destroys boundaryDoor. The branch at the end chooses which coroutines run and what state is
 * set once they finish.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Melranex;
using static EvlaRix.DevCommand;
using static EvlaRix.SFX;

namespace EvlaRix
{
    public partial class FX3D : MonoBehaviour
    {
        // 境界をこじ開ける「亀裂」
        void BoundaryDoor(Player p)
        {
            // Only one rift exists at a time; a new call replaces the previous root, and the
            // coroutines later destroy whatever boundaryDoor points to at that moment.
            if (boundaryDoor != null) Destroy(boundaryDoor);
            var root = new GameObject("boundaryDoor").transform; boundaryDoor = root.gameObject;
            Quaternion rot = RowRot(p);
            // Mirrors the rift horizontally: x is -5.7 for gs.Me and 5.7 for the other player, at
            // height 2.1.
            Vector3 center = new Vector3(p == gs.Me ? -5.7f : 5.7f, 2.1f, 0);
            Vector3 fwd = RowFwd(p);
            // Render queues 3000, 3001 and 3002 put the slit first, then the hole, then the swirl
            // on top.
            GameObject slit = A("crackSlit", root, new Material(Assets3D.UnlitMat) { renderQueue=3000 });
            GameObject slitGlow = A("crackGlow", root, Assets3D.Add(Assets3D.Soft));
            Transform hole = A("slitHole", root, new Material(Assets3D.UnlitMat) { renderQueue=3001 }).transform;
            GameObject swirl = A("slitSwirl", root, new Material(Assets3D.UnlitMat) { renderQueue=3002 });
            GameObject swirl2 = A("slitSwirl2", root, Assets3D.Add(Assets3D.Soft));
            Fx.SetTex(swirl, Fx.Ring); Fx.SetTex(swirl2, Fx.Ring);
            foreach (var g in new[] { slit, slitGlow, hole.gameObject, swirl, swirl2 }) { g.transform.position = center; g.transform.rotation = rot; }
            GameObject pool = A("voidPool", root, new Material(Assets3D.DarkMat) { renderQueue=3002 });
            // Sits just above the floor at y 0.03 and is nudged 0.02 along fwd; the 90° X rotation
            // below lays the quad flat.
            pool.transform.position = new Vector3(center.x, 0.03f, center.z) + fwd * 0.02f;
            pool.transform.rotation = Quaternion.Euler(90, 0, 0);
            Fx.SetTex(pool, Fx.Soft); Fx.Tint(pool, new Color(0.12f, 0.0f, 0.2f, 0.5f));
            GameObject closeLine = null;
            List<(Transform t, Vector3 posL, float phase, float spin)> eyes = new();
            List<Transform> ribbons = new();
            // Unseeded, so each call gets a different eye layout.
            var rnd = new System.Random();
            // Each eye stores a local position, a phase in [0,1) and a spin in [0,360). Here x is
            // in [-0.4,0.4) and y is in [-0.35,0.4), both as fractions of the hole size. z is in
            // [0.06,0.13) and is used as the eye's base scale, not as a depth.
            for (int i = 0; i < 7; i++)
                eyes.Add((A("voidEye", root, Assets3D.Add(Assets3D.Soft)).transform,
                    new Vector3((float)rnd.NextDouble() * 0.8f - 0.4f, (float)rnd.NextDouble() * 0.75f - 0.35f, 0.06f + (float)rnd.NextDouble() * 0.07f),
                    (float)rnd.NextDouble(), (float)rnd.NextDouble() * 360f));
            for (int s = 0; s < 2; s++)
            {
                var rb = A("voidRibbon", root, Assets3D.Add(Assets3D.Additive)).transform;
                Fx.SetTex(rb.gameObject, Fx.Streak); Fx.Tint(rb.gameObject, new Color(0.55f, 0.25f, 1f, 0.35f));
                ribbons.Add(rb);
            }

            // At k=1 the slit reaches width 4.75 and the glow 5.32, both eased. The floor pool
            // grows linearly to 2.8 while its alpha rises to 0.5.
            void openSlit(float k)
            {
                float e = EaseOut(k);
                slit.transform.localScale = new Vector3(3.8f * 1.25f * e, 0.07f, 1);
                slitGlow.transform.localScale = new Vector3(3.8f * 1.4f * e, 0.45f, 1);
                pool.transform.localScale = new Vector3(2.8f * k, 2.8f * k, 1);
                Fx.Tint(pool, new Color(0.12f, 0.0f, 0.2f, 0.5f * k));
            }

            // Lays out every hole piece for the given progress values. open scales the hole's
            // height (1.7), wide scales its width (3.8), and pop controls the eyes and ribbons.
            // Swirl angles come from Time.time, so they keep turning even when the inputs are
            // constant.
            void layout(float open, float wide, float pop)
            {
                float t = Time.time;
                // Height is floored at 0.01 so the scale never reaches zero.
                hole.localScale = new Vector3(3.8f * wide, 1.7f * Mathf.Max(0.01f, open), 1);
                float k = 1.7f * open * 0.98f;
                swirl.transform.localScale = new Vector3(k, k, 1); swirl.transform.rotation = rot * Quaternion.Euler(0, 0, t * 140);
                swirl2.transform.localScale = new Vector3(k * 0.6f, k * 0.6f, 1); swirl2.transform.rotation = rot * Quaternion.Euler(0, 0, -t * 230);
                Fx.Tint(swirl, new Color(0.7f, 0.3f, 1f, 0.55f * open * wide)); Fx.Tint(swirl2, new Color(1f, 0.5f, 0.9f, 0.5f * open * wide));
                foreach (var (tr, posL, phase, spin) in eyes)
                {
                    tr.position = center + rot * new Vector3(posL.x * 3.8f * 0.5f * wide, posL.y * 1.7f * 0.5f * open, 0) - fwd * 0.05f;
                    tr.rotation = rot * Quaternion.Euler(0, 0, spin);
                    // The eye squashes to 12% height for the short stretch of each cycle where the
                    // sine exceeds 0.9.
                    float blink = Mathf.Sin(t * 2.6f + phase * 30) > 0.9f ? 0.12f : 1f;
                    // Eyes with a larger phase appear later. At pop 0.3, phase 0.5 gives
                    // 0.66-0.6=0.06, a barely visible eye; at pop 1 every phase clamps to 1.
                    float show = Mathf.Clamp01(pop * 2.2f - phase * 1.2f);
                    tr.localScale = new Vector3(posL.z, posL.z * blink * Mathf.Clamp01(open) * show, 1) * Mathf.Clamp01(wide * 1.5f) * (show > 0 ? 1 : 0);
                }
                for (int s = 0; s < ribbons.Count; s++)
                {
                    var tr = ribbons[s];
                    // Ribbon 0 goes on the left edge and ribbon 1 on the right, at ±1.9*wide from
                    // center and tilted ±18° with a small wobble.
                    float sgn = s == 0 ? -1 : 1;
                    tr.position = center + rot * new Vector3(sgn * 3.8f * 0.5f * wide, 0, 0) - fwd * 0.07f;
                    tr.rotation = rot * Quaternion.Euler(0, 0, sgn * 18 + Mathf.Sin(t * 5 + s) * 6);
                    tr.localScale = Vector3.one * 0.8f * pop;
                }
            }

            void widen(float k)
            {
                // Over time the pop input stays 0 until k=0.3 and reaches 1 at k=0.8. The open
                // input is floored at 0.02.
                layout(Mathf.Max(0.02f, EaseOutBack(k)), 1, Mathf.Clamp01(k * 2f - 0.6f));
                // The original slit thins from full thickness to zero over the same progress.
                float a = 1 - k; slit.transform.localScale = new Vector3(3.8f * 1.25f, 0.07f * a, 1); slitGlow.transform.localScale = new Vector3(3.8f * 1.4f, 0.45f * a, 1);
            }

            void hold(float k)
            {
                layout(1, 1, 1);
            }

            // Runs in two stages. For k<0.6 the hole collapses vertically while staying full
            // width. After that, open is fixed at 0.02 and the width eases to zero. For example,
            // k=0.8 gives wide=1-EaseIn(0.5). Pop reaches 0 at k=0.625.
            void tear(float k)
            {
                float open = k < 0.6f ? 1 - EaseIn(k / 0.6f) : 0.02f;
                float wide = k < 0.6f ? 1 : 1 - EaseIn((k - 0.6f) / 0.4f);
                layout(open, wide, 1 - EaseIn(Mathf.Clamp01(k * 1.6f)));
                // closeLine is assigned only in closingTorn, which is the only caller of tear.
                if (k >= 0.5f) closeLine.transform.localScale = new Vector3(3.8f * 1.15f * wide, 0.08f, 1);
            }

            IEnumerator closing()
            {
                // Cover is given a callback that re-enables Bg and MainBoard, the reverse of ent
                // below.
                StartCoroutine(Cover(() => { Bg.SetActive(true); MainBoard.gameObject.SetActive(true); }, 0.35f, 0.6f));
                float dur = 7.5f; float t0 = Time.time;
                while (Time.time - t0 < dur)
                {
                    widen((Time.time - t0) / dur);
                    yield return null;
                }
                Destroy(boundaryDoor);
            }

            IEnumerator opening()
            {
                // Three stages follow: the slit opens over 0.8s, holds for 5.5s, and then the
                // player sprite is drawn in over 0.55s.
                float dur = 0.8f; var t0 = Time.time;
                while (Time.time - t0 < dur) { openSlit((Time.time - t0) / dur); yield return null; }
                // Snaps to the fully open state, because the loop can exit with a last k below 1.
                openSlit(1);
                SFX.Play("door_open", 0.85f);
                dur = 5.5f; t0 = Time.time;
                while (Time.time - t0 < dur) { hold((Time.time - t0) / dur); yield return null; }
                var a = A("swirlGlow", root, Assets3D.Add(Assets3D.Soft)); a.transform.position = center - fwd * 0.09f; a.transform.rotation = rot;
                a.transform.localScale = new Vector3(3.9f, 1.85f, 1); Fx.SetTex(a, Fx.Soft); Fx.Tint(a, new Color(0.45f, 0.1f, 0.7f, 0.45f));
                StartCoroutine(Cover(() => { Bg.SetActive(true); MainBoard.gameObject.SetActive(true); }, 0.3f, 0.5f));
                // Start and end points are captured once, so the lerp below runs from the rift
                // center to Me.pos.
                var my = center; var mr = Me.pos;
                dur = 0.55f; t0 = Time.time;
                while (Time.time - t0 < dur)
                {
                    float k = EaseIn((Time.time - t0) / dur);
                    Me.Sprt.transform.position = Vector3.Lerp(my, mr, k);
                    // Shrinks to 15% of the sprite's width and height while spinning 540° (one and
                    // a half turns) and collapsing the hole.
                    float s = 1 - k; Me.Sprt.transform.localScale = new Vector3(Me.width * (0.15f + 0.85f * s), Me.height * (0.15f + 0.85f * s), 1);
                    Me.Sprt.transform.rotation = rot * Quaternion.Euler(0, 0, k * 540);
                    Ent(Me.Robot, 0, 0, 0, 0.8f);
                    slit.transform.localScale = new Vector3(3.8f, 0.07f, 1);
                    layout(1 - k, 1, 1 - k);
                    a.transform.localScale = new Vector3(3.9f * (0.15f + 0.85f * s), 1.85f * (0.15f + 0.85f * s), 1);
                    yield return null;
                }
                Destroy(boundaryDoor);
            }

            IEnumerator closingTorn()
            {
                StartCoroutine(Cover(() => { Bg.SetActive(true); MainBoard.gameObject.SetActive(true); }, 0.35f, 0.6f));
                float total = 9.5f; var t0 = Time.time; closeLine = A("sealLine", root, Assets3D.UnlitMat);
                while (Time.time - t0 < total)
                {
                    tear((Time.time - t0) / total);
                    yield return null;
                }
                Destroy(boundaryDoor);
            }

            // Anim receives a coroutine factory and a follow-up action; the branches below chain
            // stages through that second argument.
            Action<Func<IEnumerator>, Action> doorAnim = (a, b) => StartCoroutine(Anim(a, b));
            Action ent = () => { Bg.SetActive(false); MainBoard.gameObject.SetActive(false); };
            if (isNP)
            {
                // The stages run in order: opening, Fx.NPA, closing, and finally setting Phase to
                // EnemyPhase. ent is called right after each stage is started, so Bg and MainBoard
                // are hidden while it runs. The sprite scales are reset to one because opening
                // left Me's sprite shrunk.
                StartCoroutine(Delay(0.9f, () =>
                {
                    doorAnim(opening, () => { MainBoard.gameObject.SetActive(false); Me.Sprt.transform.localScale = Vector3.one; Foe.Sprt.transform.localScale = Vector3.one; doorAnim(Fx.NPA, () => { doorAnim(closing, () => { Phase = EnemyPhase; }); ent(); }); ent(); });
                })); return;
            }
            if (vsBattle) { StartCoroutine(Delay(0.6f, () => doorAnim(closing, () => Phase = BuildFoe))); }
            else if (EnemyP.DuelBat != null)
            {
                // Uses the enemy robot's Yin color at alpha 0.3, or a fallback purple at 0.25 when
                // no robot or definition exists.
                var my = (EnemyP.Robot != null && EnemyP.Robot.def != null) ? new Color(EnemyP.Robot.def.Yin.r, EnemyP.Robot.def.Yin.g, EnemyP.Robot.def.Yin.b, 0.3f) : new Color(0.6f, 0.2f, 0.9f, 0.25f);
                Col(EnemyP.GaugeColor, 10, 1, 0, ("Void", my, 0.24f), ("Star", new Color(MeP.Robot.def.Yang.r, MeP.Robot.def.Yang.g, MeP.Robot.def.Yang.b, 0.28f), 0.24f));
                // maxSec is read by name through GetField. When it is positive,
                // currentBattle*236-70 is passed (battle 2 gives 402); otherwise -1.
                double sec = GetField<double>(EnemyP.DuelBat, "maxSec"); StartCoroutine(StartDuel(sec > 0 ? currentBattle * 236f - 70 : -1));
                // Once closing ends, this adds a gauge if Foe lacks one and disposes any existing
                // Loop. It then makes Phase tick the duel and the gauge each time it runs,
                // subscribes NextTurnSub to Run, and reduces EffectTimeOut by WaitTime.
                StartCoroutine(Delay(0.55f, () => doorAnim(closing, () => { if (Foe.Gauge == null) SpawnGauge(Foe, 218); GetField<IDisposable>(EnemyP.DuelBat, "Loop")?.Dispose(); Phase = () => { TickDuel(); TickGauge(); }; EnemyP.DuelBat.gs = NVX.Program.GS; EnemyP.DuelBat.Run().Subscribe(NextTurnSub); EffectTimeOut -= (float)Bat.WaitTime; })));
            }
            else
            {
                StartCoroutine(Delay(0.55f, () =>
                {
                    // With no duel or special mode, closing simply leads into setting Playing,
                    // then QueueAll and Disp.
                    doorAnim(closing, () => { gs.Playing = true; QueueAll(); Disp(); });
                }));
            }
        }
    }
}
