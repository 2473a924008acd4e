using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Melranex;
using UnityEngine;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

namespace EvlaRix
{
    public partial class FX3D : MonoBehaviour
    {
        static float EaseInQuad(float t) => t * t;

        /// <summary>
        /// GA is written by the shield cut-in's exit (0 → 1 → 0 over the tween); nothing reads it.
        /// </summary>
        static class Image3D
        {
            public static float GA;
        }

        // ---- 衝撃波 ----
        /// <summary>
        /// An expanding ring: flat lies on the ground, otherwise it faces the camera. fill adds a
        /// soft disc inside the ring that fades faster. Size is the final diameter, for example 4
        /// grows the ring to 4 m over dur.
        /// </summary>
        IEnumerator Shock(Vector3 pos, Color c, float size = 3f, float dur = 0.4f, bool flat = false, Color? fill = null)
        {
            Quaternion rot = flat ? Quaternion.Euler(90, 0, 0) : FaceCam;
            // The flat ring sits just above the board so it never sinks into the table.
            Vector3 at = flat ? new Vector3(pos.x, Mathf.Max(pos.y, 0.04f), pos.z) : pos;
            var ring = Fx.Quad(fxRoot, at, rot, Vector3.zero, Assets3D.Shock, c, true);
            GameObject disc = fill.HasValue
                ? Fx.Quad(fxRoot, at + (flat ? Vector3.down * 0.005f : Vector3.zero), rot, Vector3.zero, Assets3D.Soft, fill.Value, true)
                : null;
            yield return Tween(dur, k =>
            {
                float s = size * EaseOut(k);
                if (ring != null)
                {
                    ring.transform.localScale = new Vector3(s, s, 1f);
                    if (!flat) ring.transform.rotation = FaceCam;
                    // Full strength for the first 20%, then a linear fade to zero.
                    Fx.Tint(ring, new Color(c.r, c.g, c.b, c.a * (k < 0.2f ? 1f : 1f - (k - 0.2f) / 0.8f)));
                }
                if (disc != null)
                {
                    var f = fill.Value;
                    disc.transform.localScale = new Vector3(s * 0.85f, s * 0.85f, 1f);
                    if (!flat) disc.transform.rotation = FaceCam;
                    Fx.Tint(disc, new Color(f.r, f.g, f.b, f.a * (1f - k) * (1f - k)));
                }
            });
            if (ring != null) Destroy(ring);
            if (disc != null) Destroy(disc);
        }

        // ---- ターン・フェイズの帯 ----
        /// <summary>
        /// The banner across the view: a band opens, the title slides in from the right and the
        /// sub line from the left, then both leave. big is the turn banner (taller band,
        /// twinkling stars). The sound is the one Play picked into BannerSe just before.
        /// </summary>
        IEnumerator Banner(string title, string sub, Color col, float dur, bool big)
        {
            if (!string.IsNullOrEmpty(BannerSe)) SFX.Play(BannerSe, 0.9f);
            var root = NewNode("banner");
            root.sizeDelta = new Vector2(10, 10);
            root.localPosition = ViewCenter() + new Vector2(0, big ? 30 : 0);
            StartCoroutine(UnderAvatars(root));
            float h = big ? 190f : 120f;
            var band = U.Panel(root, new Color(col.r * 0.35f, col.g * 0.35f, col.b * 0.35f, 0f), "band");
            band.raycastTarget = false;
            band.rectTransform.sizeDelta = new Vector2(2600f, h);
            var sheen = MD.Raw(band.transform, MD.HGrad, new Color(col.r, col.g, col.b, 0f), "sheen");
            sheen.raycastTarget = false;
            U.Stretch(sheen.rectTransform, 0, 0, 0, 0);
            // 上下の縁だけ明るく
            var edges = new List<Image>();
            foreach (float ey in new[] { 1f, 0f })
            {
                var ed = U.Panel(band.transform, new Color(col.r, col.g, col.b, 0f), "edge");
                ed.raycastTarget = false;
                ed.rectTransform.anchorMin = new Vector2(0, ey); ed.rectTransform.anchorMax = new Vector2(1, ey);
                ed.rectTransform.sizeDelta = new Vector2(0, big ? 5 : 3); ed.rectTransform.anchoredPosition = Vector2.zero;
                edges.Add(ed);
            }
            var glints = big ? BannerGlints(band.transform, 12) : null;
            var t = U.Label(root, title, big ? 66 : 46, Color.white, TextAnchor.MiddleCenter, false, 8);
            t.font = CardArt.Mincho; t.fontStyle = FontStyle.Bold; t.raycastTarget = false;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.rectTransform.sizeDelta = new Vector2(1400f, h * 0.7f);
            U.Outline(t.gameObject, new Color(col.r * 0.3f, col.g * 0.3f, col.b * 0.4f, 0.95f), 3f);
            Text st = null;
            if (!string.IsNullOrEmpty(sub))
            {
                st = U.Label(root, sub, big ? 26 : 20, new Color(1f, 1f, 1f, 0.85f), TextAnchor.MiddleCenter, false, 8);
                st.fontStyle = FontStyle.BoldAndItalic; st.raycastTarget = false;
                st.horizontalOverflow = HorizontalWrapMode.Overflow;
                st.rectTransform.sizeDelta = new Vector2(1000f, 40f);
            }
            // The title settles a little above the middle and the sub line under it.
            Vector2 tHome = new Vector2(0, st != null ? h * 0.1f : 0f), sHome = new Vector2(0, -h * 0.32f);
            var cg = root.GetComponent<CanvasGroup>();
            // 20% in, 55% hold, 25% out.
            yield return Tween(dur, k =>
            {
                if (root == null) return;
                float kin = EaseOut(Mathf.Clamp01(k / 0.2f));
                float kout = EaseIn(Mathf.Clamp01((k - 0.75f) / 0.25f));
                band.rectTransform.localScale = new Vector3(1f, Mathf.Max(0.001f, kin * (1f - kout)), 1f);
                band.color = new Color(col.r * 0.35f, col.g * 0.35f, col.b * 0.35f, 0.88f * kin);
                sheen.color = new Color(col.r, col.g, col.b, 0.45f * kin);
                foreach (var ed in edges) ed.color = new Color(col.r, col.g, col.b, kin);
                // The title drifts 40 units to the left during the hold, so it never stands still.
                t.rectTransform.anchoredPosition = tHome + new Vector2((1f - kin) * 900f - 40f * k - kout * 900f, 0f);
                t.color = new Color(1f, 1f, 1f, kin * (1f - kout));
                if (st != null)
                {
                    st.rectTransform.anchoredPosition = sHome + new Vector2(-(1f - kin) * 700f + 30f * k + kout * 700f, 0f);
                    st.color = new Color(1f, 1f, 1f, 0.85f * kin * (1f - kout));
                }
                if (glints != null) TwinkleGlints(glints, k);
                cg.alpha = 1f - kout;
            });
            if (root != null) Destroy(root.gameObject);
        }

        // ---- 演出用のカード ----
        /// <summary>
        /// A card under the effect root, built like a board card: the face quad at the card's real
        /// size (scale multiplies it) and, with back, the card back on the reverse so it shows when
        /// the card turns. def gives the face its foil.
        /// </summary>
        GameObject CardQuad(Texture tex, Vector3 pos, Quaternion rot, float scale, bool back, CardDef def)
        {
            var go = new GameObject("fxCard");
            go.transform.SetParent(fxRoot, false);
            go.transform.position = pos;
            go.transform.rotation = rot;
            go.transform.localScale = Vector3.one * scale;
            var front = Assets3D.QuadObj("front", go.transform, Assets3D.CardFoilMat);
            front.transform.localScale = new Vector3(Board3D.CardSize.x, Board3D.CardSize.y, 1);
            front.transform.localPosition = new Vector3(0, 0, -.006f);
            var fr = front.GetComponent<MeshRenderer>();
            Assets3D.SetTex(fr, tex);
            Assets3D.SetFoil(fr, def);
            if (back)
            {
                var bq = Assets3D.QuadObj("back", go.transform, Assets3D.CardFoilMat);
                bq.transform.localScale = new Vector3(Board3D.CardSize.x, Board3D.CardSize.y, 1);
                bq.transform.localRotation = Quaternion.Euler(0, 180, 0);
                bq.transform.localPosition = new Vector3(0, 0, .006f);
                Assets3D.SetTex(bq.GetComponent<MeshRenderer>(), Assets3D.Back);
            }
            return go;
        }

        // ---- 公開 ----
        /// <summary>
        /// One card revealed: it rises from its owner's deck turning face up, is held in the
        /// middle under the event's word (公開), and fades. Phases are 30% / 50% / 20% of dur.
        /// </summary>
        IEnumerator RevealCard(GameEvent e, float dur)
        {
            var c = e.C;
            if (c == null) yield break;
            Player p = e.P ?? c.Owner;
            SFX.Play("flip", 0.8f);
            var col = SideCol(p);
            var root = NewNode("reveal");
            root.sizeDelta = new Vector2(10, 10);
            var center = ViewCenter() + new Vector2(0, 30);
            root.localPosition = center;
            var glow = RawUI(root, MD.Radial, new Vector2(720, 720), new Color(col.r, col.g, col.b, 0));
            var card = RawUI(root, Assets3D.CardFace(c.Def), new Vector2(300, 419), Color.white);
            card.material = Assets3D.FoilUI(c.Def);
            var lt = U.Label(root, string.IsNullOrEmpty(e.Text) ? "公開" : e.Text, 48, Color.white, TextAnchor.MiddleCenter, false, 8);
            lt.font = CardArt.Mincho; lt.fontStyle = FontStyle.Bold; lt.raycastTarget = false;
            lt.rectTransform.sizeDelta = new Vector2(600, 80);
            lt.rectTransform.anchoredPosition = new Vector2(0, 270);
            U.Outline(lt.gameObject, new Color(col.r * 0.35f, col.g * 0.35f, col.b * 0.45f, 0.95f), 3f);
            var cg = root.GetComponent<CanvasGroup>();
            Vector2 from = UIPos(board.DeckPos(p)) - center;
            float inT = dur * 0.3f, hold = dur * 0.5f, outT = dur * 0.2f;
            yield return Tween(inT, k =>
            {
                float e2 = EaseOut(k);
                card.rectTransform.anchoredPosition = Vector2.Lerp(from, Vector2.zero, e2);
                card.transform.localScale = Vector3.one * Mathf.Lerp(0.3f, 1f, e2);
                // Turns from its back (180°) to face front as it rises.
                card.transform.localRotation = Quaternion.Euler(0, 180f * (1f - e2), 0);
                glow.color = new Color(col.r, col.g, col.b, 0.55f * k);
                lt.transform.localScale = Vector3.one * (1f + 0.6f * (1f - e2));
            });
            yield return Tween(hold, k =>
                card.rectTransform.anchoredPosition = new Vector2(0, Mathf.Sin(k * Mathf.PI) * 6f));
            yield return Tween(outT, k =>
            {
                cg.alpha = 1f - k;
                card.transform.localScale = Vector3.one * Mathf.Lerp(1f, 0.8f, EaseIn(k));
            });
            Destroy(root.gameObject);
        }

        /// <summary>
        /// Game.RevealToGrave / RevealToHand: up to five cards come up from where they are (hand or
        /// deck) into a row face up, are held, then fly to the grave or to the hand ("hand"). The
        /// game moves them only after this wait. Phases are 30% / 40% / 30% of dur.
        /// </summary>
        IEnumerator RevealToGrave(GameEvent e, float dur)
        {
            var cards = e.Cards != null && e.Cards.Count > 0 ? e.Cards : e.C != null ? new List<Card> { e.C } : null;
            if (cards == null) yield break;
            Player p = e.P ?? cards[0].Owner;
            bool toHand = e.Text == "hand";
            SFX.Play("flip", 0.8f);
            var col = SideCol(p);
            var root = NewNode("revealMove");
            root.sizeDelta = new Vector2(10, 10);
            var center = ViewCenter() + new Vector2(0, 30);
            root.localPosition = center;
            var glow = RawUI(root, MD.Radial, new Vector2(1300, 700), new Color(col.r, col.g, col.b, 0));
            var lt = U.Label(root, toHand ? "公開して手札へ" : "公開して墓地へ", 40, Color.white, TextAnchor.MiddleCenter, false, 8);
            lt.font = CardArt.Mincho; lt.fontStyle = FontStyle.Bold; lt.raycastTarget = false;
            lt.horizontalOverflow = HorizontalWrapMode.Overflow;
            lt.rectTransform.sizeDelta = new Vector2(800, 70);
            lt.rectTransform.anchoredPosition = new Vector2(0, 230);
            U.Outline(lt.gameObject, new Color(col.r * 0.35f, col.g * 0.35f, col.b * 0.45f, 0.95f), 3f);
            var cg = root.GetComponent<CanvasGroup>();
            int n = cards.Count;
            var items = new List<(RawImage img, Vector2 from, Vector2 slot)>();
            for (int i = 0; i < n; i++)
            {
                var c = cards[i];
                var img = RawUI(root, Assets3D.CardFace(c.Def), new Vector2(220, 307), Color.white);
                img.material = Assets3D.FoilUI(c.Def);
                // Cards leave from their own zone: a discarded hand card from the hand, anything
                // else from the deck.
                Vector2 from = UIPos(c.Zone == Zone.Hand ? board.HandPos(c.Owner) : board.DeckPos(c.Owner)) - center;
                // Slots 240 apart, centred: five cards give -480 … 480.
                items.Add((img, from, new Vector2((i - (n - 1) / 2f) * 240f, 0f)));
            }
            Vector2 to = UIPos(toHand ? board.HandPos(p) : board.GravePos(p)) - center;
            float inT = dur * 0.3f, hold = dur * 0.4f, outT = dur * 0.3f;
            yield return Tween(inT, k =>
            {
                float e2 = EaseOut(k);
                foreach (var it in items)
                {
                    it.img.rectTransform.anchoredPosition = Vector2.Lerp(it.from, it.slot, e2);
                    it.img.transform.localScale = Vector3.one * Mathf.Lerp(0.3f, 1f, e2);
                    it.img.transform.localRotation = Quaternion.Euler(0, 180f * (1f - e2), 0);
                }
                glow.color = new Color(col.r, col.g, col.b, 0.5f * k);
            });
            yield return Tween(hold, k =>
            {
                for (int i = 0; i < items.Count; i++)
                    items[i].img.rectTransform.anchoredPosition = items[i].slot + new Vector2(0, Mathf.Sin(k * Mathf.PI * 2f + i) * 5f);
            });
            SFX.Play(toHand ? "draw" : "grave", 0.7f);
            yield return Tween(outT, k =>
            {
                float e3 = EaseIn(k);
                foreach (var it in items)
                {
                    it.img.rectTransform.anchoredPosition = Vector2.Lerp(it.slot, to, e3);
                    it.img.transform.localScale = Vector3.one * Mathf.Lerp(1f, 0.3f, e3);
                }
                glow.color = new Color(col.r, col.g, col.b, 0.5f * (1f - k));
                lt.color = new Color(1f, 1f, 1f, 1f - k);
                // The cards stay visible until they reach the pile; only the last 30% fades.
                cg.alpha = k < 0.7f ? 1f : 1f - (k - 0.7f) / 0.3f;
            });
            Destroy(root.gameObject);
        }

        // ---- 決闘カットイン（DuelCutIn）の部品 ----
        /// <summary>
        /// One side of the duel cut-in: a panel in the side's colour whose inner edge lies on the
        /// seam (tilted 8° like it), with speed lines (img) that DuelCutIn scrolls. The returned
        /// node is what DuelCutIn slides in from the side.
        /// </summary>
        RectTransform BlitzChar(bool mine, Color col, out RawImage img, RectTransform stage)
        {
            var rt = U.Rect(mine ? "blitzMine" : "blitzTheirs", stage);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            // The pivot is on the inner edge, so at anchoredPosition zero the edge runs through the
            // middle of the stage.
            rt.pivot = new Vector2(mine ? 1f : 0f, 0.5f);
            rt.sizeDelta = new Vector2(2400f, 2600f);
            rt.localRotation = Quaternion.Euler(0, 0, 8);
            var bg = U.Panel(rt, new Color(col.r * 0.4f, col.g * 0.4f, col.b * 0.4f, 0.94f), "bg");
            bg.raycastTarget = false;
            U.Stretch(bg.rectTransform, 0, 0, 0, 0);
            // Brightest along the seam, darker toward the outer edge.
            var grad = MD.Raw(rt, MD.HGrad, new Color(col.r, col.g, col.b, 0.85f), "grad");
            grad.raycastTarget = false;
            U.Stretch(grad.rectTransform, 0, 0, 0, 0);
            if (mine) grad.uvRect = new Rect(1f, 0f, -1f, 1f);
            img = MD.Raw(rt, SpeedTex, new Color(Mathf.Lerp(col.r, 1f, 0.6f), Mathf.Lerp(col.g, 1f, 0.6f), Mathf.Lerp(col.b, 1f, 0.6f), 0.5f), "lines");
            img.raycastTarget = false;
            U.Stretch(img.rectTransform, 0, 0, 0, 0);
            img.uvRect = new Rect(0f, mine ? 0f : 0.37f, 3f, 5f);
            var edge = U.Panel(rt, Color.white, "edge");
            edge.raycastTarget = false;
            edge.rectTransform.anchorMin = new Vector2(mine ? 1f : 0f, 0f);
            edge.rectTransform.anchorMax = new Vector2(mine ? 1f : 0f, 1f);
            edge.rectTransform.sizeDelta = new Vector2(6f, 0f);
            edge.rectTransform.anchoredPosition = Vector2.zero;
            return rt;
        }

        /// <summary>
        /// The side's avatar in its fighting pose, mirrored for the opponent so both face the
        /// seam. Null when the avatar is unknown; DuelCutIn then leaves that side without one.
        /// </summary>
        RawImage ArtFighter(string av, bool mine, RectTransform stage)
        {
            var info = Avatars.Get(av);
            if (info == null) return null;
            var (tx, uv) = Avatars.Face(av, Avatars.Index(info, Expr.Fight));
            var img = RawUI(stage, tx, Vector2.one, Color.white);
            img.uvRect = mine ? uv : new Rect(uv.xMax, uv.y, -uv.width, uv.height);
            img.rectTransform.sizeDelta = Avatars.Size(tx, uv, 1000f);
            img.rectTransform.anchoredPosition = ArtOffset(0f, 0, mine ? 0 : 1, 0f);
            return img;
        }

        /// <summary>
        /// Where side 0 (me) or 1 (the opponent) stands at time t: it comes in with its panel (in
        /// place by 0.3 s) and edges toward the seam by 30 units a second. On the exit the cut-in
        /// (result 0) throws me down and the opponent up, as their panels go; a result banner parts
        /// them sideways. push is DuelCutIn's push at this time.
        /// </summary>
        Vector2 ArtOffset(float t, int result, int side, float push)
        {
            float s = side == 0 ? -1f : 1f;
            float total = result == 0 ? CutInSec : 3.7f;
            float outStart = result == 0 ? 1.92f : 3.10f;
            float charge = EaseOut(Mathf.Clamp01(t / 0.3f));
            float throwOut = t < outStart ? 0f : EaseIn(Mathf.Clamp01((t - outStart) / (total - outStart)));
            float x = s * (Mathf.Lerp(2200f, 560f, charge) - 30f * t) + push;
            float y = -60f;
            if (result == 0) y += s * throwOut * throwOut * 1900f;
            else x += s * throwOut * 1500f;
            return new Vector2(x, y);
        }

        /// <summary>
        /// Copies of the fighter image laid just behind it, for the frame stack; DuelCutIn places
        /// and colours each rung every frame. Empty without a fighter.
        /// </summary>
        RawImage[] TrailStack(RawImage img, RectTransform stage)
        {
            if (img == null) return new RawImage[0];
            var list = new RawImage[5];
            for (int i = 0; i < list.Length; i++)
            {
                var r = RawUI(stage, img.texture, img.rectTransform.sizeDelta, new Color(1f, 1f, 1f, 0f));
                r.uvRect = img.uvRect;
                r.rectTransform.anchoredPosition = img.rectTransform.anchoredPosition;
                // Inserting at the fighter's index pushes the fighter up, so every rung ends behind it.
                r.transform.SetSiblingIndex(img.transform.GetSiblingIndex());
                list[i] = r;
            }
            return list;
        }

        // ---- シャッフルのモデル ----
        /// <summary>
        /// Reads the shuffle animation for DeckShuffle once from StreamingAssets/shuffle.json:
        /// {"len": frames, "inv": [16 floats per node, column-major], "nodes": [[track index] or
        /// null per node], "a": [one value per frame per track], "tris": [[node, face, 15 floats:
        /// x y z u v per vertex]]}. Null when the file is missing or unreadable; DeckShuffle then
        /// shows nothing.
        /// </summary>
        static ShuffleModel LoadShuffle()
        {
            if (shufTried) return shufModel;
            shufTried = true;
            try
            {
                string p = Path.Combine(Plat.StreamingDir, "shuffle.json");
                if (!File.Exists(p) || !(Json.Parse(File.ReadAllText(p)) is Dictionary<string, object> d)) return null;
                float[] Floats(object o) => ((List<object>)o).Select(x => Convert.ToSingle(x)).ToArray();
                var m = new ShuffleModel { Len = Convert.ToInt32(d["len"]) };
                foreach (var o in (List<object>)d["inv"]) m.Inv.Add(Floats(o));
                foreach (var o in (List<object>)d["nodes"])
                    m.Nodes.Add(o == null ? null : ((List<object>)o).Select(x => Convert.ToInt32(x)).ToArray());
                foreach (var o in (List<object>)d["a"]) m.A.Add(Floats(o));
                foreach (var o in (List<object>)d["tris"])
                {
                    var l = (List<object>)o;
                    m.Tris.Add((Convert.ToInt32(l[0]), Convert.ToInt32(l[1]), l.Skip(2).Select(x => Convert.ToSingle(x)).ToArray()));
                }
                shufModel = m;
            }
            catch (Exception e) { Debug.LogWarning("shuffle.json: " + e.Message); }
            return shufModel;
        }

        /// <summary>
        /// A track's value at a fractional frame, linear between frames and held at both ends. A
        /// one-value track is a constant.
        /// </summary>
        static float ScalarTrack(float[] a, float frame)
        {
            if (a == null || a.Length == 0) return 0f;
            float f = Mathf.Clamp(frame, 0f, a.Length - 1);
            int i = Mathf.FloorToInt(f);
            int j = Mathf.Min(i + 1, a.Length - 1);
            return Mathf.Lerp(a[i], a[j], f - i);
        }

        // ──── テスト用の呼び出し ────
        /// <summary>
        /// Plays one event's effect now, as Update does for a queued event, without touching the
        /// game or waiting.
        /// </summary>
        public void TestPlay(GameEvent e)
        {
            var en = Play(e);
            if (en != null) StartCoroutine(en);
        }

        /// <summary>A shield break of c, as the game's Shield event shows it.</summary>
        public void TestShieldBreak(Card c)
        {
            TestPlay(new GameEvent { Kind = Ev.Shield, C = c, P = c.Owner, N = 1 });
        }

        /// <summary>The deck shuffle of p, then c revealed (nothing is revealed for a null c).</summary>
        public void TestDeckShuffle(Player p, Card c)
        {
            StartCoroutine(TestDeckShuffleCo(p, c));
        }

        IEnumerator TestDeckShuffleCo(Player p, Card c)
        {
            yield return DeckShuffle(p, Speed);
            if (c != null) yield return RevealCard(new GameEvent { Kind = Ev.RevealCard, P = p, C = c, Text = "公開" }, 1.25f * Speed);
        }
    }
}
