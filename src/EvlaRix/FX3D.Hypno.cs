/*
 * Plays the visual and sound effects for game events inside a MonoBehaviour partial, and holds
 * state shared with the rest of the class: an event queue, a speed factor, an enabled flag,
 * per-card auras and a static texture cache. Hypno, ReturnToDeck and Draw are IEnumerators run as
 * Unity coroutines, each getting its event plus a duration or speed factor. Hypno builds a UI node
 * tree, animates it frame by frame on one normalised timeline, then destroys the whole tree.
 * ReturnToDeck starts its own per-card tweens.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Melranex;
using UnityEngine;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

namespace EvlaRix
{
    public partial class FX3D : MonoBehaviour
    {
        public static string FrameEvents = "";
        /// <summary>
        /// ConcurrentQueue, so events can be enqueued and dequeued from different threads.
        /// </summary>
        readonly ConcurrentQueue<GameEvent> queue = new ConcurrentQueue<GameEvent>();
        /// <summary>
        /// Volatile, so writes from another thread are seen without locking.
        /// </summary>
        public volatile float Speed = 1f;
        public volatile bool Enabled = true;

        float lastTimeStop = -10f;
        readonly Dictionary<Card, GameObject> auras = new Dictionary<Card, GameObject>();

        /// <summary>
        /// Static, so the cached textures are shared by every FX3D instance.
        /// </summary>
        static readonly Dictionary<char, Texture2D> saberTex = new Dictionary<char, Texture2D>();
        static readonly Color Water = new Color(0.32f, 0.68f, 1f);

        internal static Material UnlitOf(Texture t)
        {
            // Each call builds a new Material copied from the unlit template with the texture set,
            // so the caller owns it.
            return new Material(Assets3D.UnlitMat) { mainTexture = t };
        }

        #region 催眠
        IEnumerator Hypno(GameEvent e, float sp)
        {
            CardObj o = board.Obj(e.C);
            SFX.Play("warp", 0.6f, 0.7f);
            var root = NewNode("hypno");
            root.sizeDelta = new Vector2(10, 10);
            root.localPosition = ViewCenter();
            var veil = U.Panel(root, new Color(0.22f, 0, 0.05f, 0), "veil");
            veil.rectTransform.sizeDelta = new Vector2(4000, 3000);
            veil.raycastTarget = false;
            var eyeAt = new Vector2(0, 120);
            var spiralA = RawUI(root, SpiralTex, new Vector2(1500, 1500), new Color(1, 0.1f, 0.2f, 0));
            spiralA.rectTransform.anchoredPosition = eyeAt;
            var spiralB = RawUI(root, SpiralTex, new Vector2(900, 900), new Color(1, 0.55f, 0.7f, 0));
            spiralB.rectTransform.anchoredPosition = eyeAt;
            spiralB.rectTransform.localScale = new Vector3(-1, 1, 1);
            var glow = RawUI(root, MD.Radial, new Vector2(1300, 700), new Color(1, 0.05f, 0.1f, 0));
            glow.rectTransform.anchoredPosition = eyeAt;
            var waves = new List<RawImage>();
            for (int i = 0; i < 5; i++)
            {
                var w = RawUI(root, MD.RingTex, Vector2.one, new Color(1, 0.2f, 0.3f, 0));
                w.rectTransform.anchoredPosition = eyeAt;
                waves.Add(w);
            }
            var eye = RawUI(root, EyeTex, new Vector2(760, 380), Color.white);
            eye.rectTransform.anchoredPosition = eyeAt;
            // Card position relative to the view centre, because root sits at ViewCenter; with no
            // card object it is zero, so the orbs fly to the root's centre.
            var cardPos = o != null ? UIPos(o.T.position) - ViewCenter() : Vector2.zero;
            var orbs = new List<RawImage>();
            for (int i = 0; i < 14; i++)
            {
                var orb = RawUI(root, MD.Radial, new Vector2(54, 54), new Color(1, 0.15f, 0.25f, 0));
                var core = RawUI(orb.rectTransform, MD.Radial, new Vector2(24, 24), new Color(1, 1, 1, 0));
                core.name = "core";
                orbs.Add(orb);
            }
            // perp is the unit normal of the eye-to-card path, used for the orbs' sideways wobble.
            Vector2 path = cardPos - eyeAt, perp = new Vector2(-path.y, path.x).normalized;
            float total = 1.9f * sp, t0 = Time.time; bool hit = false; RawImage mark = null;
            while (true)
            {
                // e01 maps the run onto a fixed 0 to 1.9 timeline whatever sp is, so every
                // threshold below is in these units.
                float k = Mathf.Clamp01((Time.time - t0) / total), e01 = k * 1.9f;
                // Full strength until 1.6, then linear to zero at 1.9; e.g. e01 = 1.75 gives fade
                // 0.5.
                float fade = e01 < 1.6f ? 1 : Mathf.Clamp01(1 - (e01 - 1.6f) / 0.3f);
                veil.color = new Color(0.22f, 0, 0.05f, 0.6f * Mathf.Clamp01(e01 / 0.25f) * fade);
                // The eye is shut before 0.15, eases open by 0.45, stays open until 1.5 and closes
                // by 1.75.
                float open = e01 < 0.15f ? 0 : e01 < 0.45f ? EaseOut((e01 - 0.15f) / 0.3f) : e01 < 1.5f ? 1 : Mathf.Clamp01(1 - (e01 - 1.5f) / 0.25f);
                // The vertical scale is kept at 0.001 or more so it is never exactly zero.
                eye.rectTransform.localScale = new Vector3(1 + 0.04f * Mathf.Sin(e01 * 20) * open, Mathf.Max(0.001f, open), 1);
                glow.color = new Color(1, 0.05f, 0.1f, 0.6f * open * (0.8f + 0.2f * Mathf.Sin(e01 * 14)));
                float sk = Mathf.Clamp01(e01 / 0.35f) * fade;
                spiralA.color = new Color(1, 0.1f, 0.2f, 0.42f * sk);
                spiralA.rectTransform.localRotation = Quaternion.Euler(0, 0, e01 * 150);
                spiralA.rectTransform.localScale = Vector3.one * (1.15f - 0.1f * e01);
                spiralB.color = new Color(1, 0.55f, 0.7f, 0.38f * sk);
                spiralB.rectTransform.localRotation = Quaternion.Euler(0, 0, e01 * 230);
                for (int i = 0; i < waves.Count; i++)
                {
                    // The five rings are phase-shifted by 0.2 and loop; e.g. ring 2 at e01 = 1 has
                    // p = 0.9, size 1740 by 870 and alpha 0.055 times open and fade.
                    float p = Mathf.Repeat(e01 * 1.3f - (float)i / waves.Count, 1f);
                    waves[i].rectTransform.sizeDelta = new Vector2(Mathf.Lerp(300, 1900, p), Mathf.Lerp(150, 950, p));
                    waves[i].color = new Color(1, 0.2f, 0.3f, 0.55f * (1 - p) * open * fade);
                }
                for (int i = 0; i < orbs.Count; i++)
                {
                    // Orb i starts at 0.5 + 0.035 i and travels for 0.5, so the last orb, i = 13,
                    // arrives at 1.455.
                    float p = (e01 - (0.5f + i * 0.035f)) / 0.5f;
                    // Alpha ramps up over the first sixth of the trip, down over the last sixth,
                    // and is zero outside it.
                    float a = p <= 0 || p >= 1 ? 0 : Mathf.Clamp01(p * 6) * Mathf.Clamp01((1 - p) * 6) * fade;
                    orbs[i].color = new Color(1, 0.15f, 0.25f, 0.95f * a);
                    // Finds the child by the "core" name set when the orb was built.
                    orbs[i].transform.Find("core").GetComponent<RawImage>().color = new Color(1, 1, 1, a);
                    if (a <= 0) continue;
                    // Smoothstep, so each orb eases out of the eye and into the card.
                    float s = p * p * (3 - 2 * p);
                    // The wobble is scaled by sin(s·π), so it is zero at both ends; at s = 0.5 the
                    // full 46 applies.
                    orbs[i].rectTransform.anchoredPosition = eyeAt + path * s
                        + perp * Mathf.Sin(s * Mathf.PI * 3 + e01 * 9) * 46 * Mathf.Sin(s * Mathf.PI);
                }
                // The hit flag makes the impact run once, at 1.05, and only when a card object
                // exists.
                if (!hit && e01 >= 1.05f && o != null)
                {
                    hit = true;
                    o.FlashRed = 1;
                    SFX.Play("damage", 0.6f, 0.6f);
                    Fx.Particles(fxRoot, o.T.position + Vector3.up * 0.3f, new Color(1f, 0.1f, 0.15f), Assets3D.Soft, 40, 0.8f, 0.6f, 2.5f, false, 0, null, 0.4f, 0f, new Color(0.4f, 0, 0.05f), true, 0.5f);
                    // cardPos is relative, so ViewCenter is added back for the popup's absolute
                    // position, 130 above the card.
                    var s = Popup("催眠", new Color(1, 0.25f, 0.35f), cardPos + ViewCenter() + new Vector2(0, 130), 60, 50, 1 * sp);
                    if (s != null) { s.font = CardArt.Mincho; s.fontStyle = FontStyle.Bold; }
                    mark = RawUI(root, SpiralTex, new Vector2(150, 150), new Color(1, 0.3f, 0.45f, 0.95f));
                    mark.rectTransform.anchoredPosition = cardPos + new Vector2(0, 40);
                }
                if (mark != null)
                {
                    // The mark fades in over 0.2 after the hit while shrinking from 2.2 to 1 and
                    // spinning.
                    float r = Mathf.Clamp01((e01 - 1.05f) / 0.2f);
                    mark.rectTransform.localRotation = Quaternion.Euler(0, 0, -e01 * 420);
                    mark.rectTransform.localScale = Vector3.one * Mathf.Lerp(2.2f, 1, EaseOut(r));
                    mark.color = new Color(1, 0.3f, 0.45f, 0.95f * r * fade);
                }
                // The break comes after drawing, so the final frame is shown at k = 1 before
                // cleanup.
                if (k >= 1) break;
                yield return null;
            }
            // Destroying root also removes every child, including the mark.
            Destroy(root.gameObject);
        }
        #endregion

        IEnumerator ReturnToDeck(GameEvent e, float dur)
        {
            SFX.Play("swoosh", 0.6f, 1.2f);
            Vector3 from = board.HandPos(e.P), to = board.DeckPos(e.P);
            // Falls back to 7 card backs when the event has no card list; with zero cards nothing
            // flies.
            int n = e.Cards?.Count ?? 7;
            for (int i = 0; i < n; i++)
            {
                var go = CardQuad(Assets3D.Back, from, FaceCam, 1f, false, null);
                // Spreads the cards 0.5 apart around the centre; e.g. n = 3 gives -0.5, 0 and 0.5.
                var off = new Vector3((i - (n - 1) / 2f) * 0.5f, 0, 0);
                StartCoroutine(Tween(dur * 0.6f, k =>
                {
                    // The quad may already have been destroyed before the tween ends.
                    if (go == null) return;
                    // Each card arcs 1.2 units high at mid-flight while lerping from its hand
                    // offset to the deck.
                    go.transform.position = Vector3.Lerp(from + off, to, EaseInOut(k)) + Vector3.up * Mathf.Sin(k * Mathf.PI) * 1.2f;
                    go.transform.rotation = Quaternion.Slerp(FaceCam, Quaternion.Euler(90, 0, 0), k);
                    if (k >= 1) Destroy(go);
                }));
                // Spawns are staggered over dur·0.4 in total, so the last card's 0.6·dur tween
                // ends within dur.
                yield return new WaitForSeconds(dur * 0.4f / n);
            }
        }

        IEnumerator Draw(GameEvent e, float dur)
        {
            if (e.Text == "opening")
            {
                // The opening-draw sound plays only for the local player and only once, guarded by
                // openingSe; a second draw sound follows 0.12 s later.
                if (e.P == gs.Me && !openingSe)
                {
                    openingSe = true;
                    SFX.Play("draw", 0.9f, 1f);
                    StartCoroutine(SeLater(0.12f, "draw", 0.6f));
                }
                yield break;
            }
            if (e.P == gs.Me) SFX.Play("draw", 0.8f, 1f);
            // The deck glint plays for either player; the draw sound above is local-only.
            DeckGlint(e.P);
            if (e.Text == "turn" && e.P == gs.Me && e.C != null)
            {
                // Waits for the reveal to finish, so the place sound follows it.
                yield return DrawShow(e.C, 0.9f * Speed, null);
                SFX.Play("place", 0.8f, 1f);
            }
        }

        #region 暗殺・汚名
        /// <summary>
        /// Dictionary keyed by string with an int per key.
        /// </summary>
        readonly Dictionary<string, int> shots = new Dictionary<string, int>();
        #endregion

        #region シャッフル
        class ShuffleModel
        {
            public int Len;
            public List<float[]> Inv = new List<float[]>();
            public List<int[]> Nodes = new List<int[]>();
            public List<float[]> A = new List<float[]>();
            public List<(int a, int b, float[] arr)> Tris = new List<(int, int, float[])>();
        }
        #endregion

        class UnderFollow
        {
            public Card C;
            public CardObj O;
            public Vector3 P, S, U;
            public Quaternion R;
        }
    }
}
