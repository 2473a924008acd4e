/*
 * Plays the end-of-match effects: a full-screen cut-in with the finishing line appearing letter by
 * letter, a two-character seal banner, a spinning ring of glowing quads, a scatter of deck cards
 * across the board, and the shattering of one player's cards. Each coroutine builds its own UI or
 * 3D objects, sets every property each frame from the time elapsed since it started, and in most
 * cases destroys what it built when its timeline ends. All but ScatterCards use Time.unscaledTime,
 * so they keep running when the time scale is changed. The shots dictionary is shared so that an
 * auto-test run takes one screenshot per effect.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Melranex;

namespace EvlaRix
{
    public partial class FX3D : MonoBehaviour
    {
        /// <summary>
        /// Builds an overlay under gs.transform, runs a 1.8 s timeline, then destroys the overlay;
        /// the caller decides whether to wait on it.
        /// </summary>
        IEnumerator Finisher(GameEvent e, string lineOverride = null, string tagText = "")
        {
            // mine picks the blue accent and sets side to -1, so the character slides in from the
            // left and the text shifts right; the opponent gets red and the mirror image.
            bool mine = e.P == gs.Me;
            string charId = gs.AvatarIdOf(e.P);
            // Newlines become ideographic spaces because the letters are laid out on a single row
            // with no wrapping.
            string line = lineOverride ?? Dialogue.Tags(Dialogue.Finish(charId)).Replace("\n", "　");
            Color acc = mine ? new Color(0.15f, 0.4f, 1f) : new Color(0.95f, 0.15f, 0.3f);
            RectTransform root = U.Rect("finisher", gs.transform);
            U.Stretch(root, 0, 0, 0, 0);
            // Last sibling so the cut-in draws above everything else under gs.
            root.SetAsLastSibling();
            var cg = root.gameObject.AddComponent<CanvasGroup>();
            // Raycasts are turned off so the overlay does not swallow clicks while it plays.
            cg.blocksRaycasts = false; cg.interactable = false;

            RectTransform stage = U.Rect("stage", root);
            stage.anchorMin = stage.anchorMax = new Vector2(0.5f, 0.5f);
            // The stage is a fixed 1920x1080 frame centred on root, so every position below is in
            // those reference pixels whatever the screen size.
            stage.sizeDelta = new Vector2(1920, 1080);
            // dim を帯より「先」に置く。
            Image dim = U.Panel(root, new Color(0, 0, 0, 0), "dim");
            U.Stretch(dim.rectTransform, 0, 0, 0, 0);
            dim.raycastTarget = false;
            // dim is created after stage, so only this move to first sibling puts it behind the
            // band, the character and the flash.
            dim.transform.SetAsFirstSibling();
            float side = mine ? -1 : 1;

            // 横断帯
            Image slash = U.Panel(stage, new Color(acc.r * 0.35f, acc.g * 0.35f, acc.b * 0.35f, 0.92f), "band");
            slash.raycastTarget = false;
            RectTransform srt = slash.rectTransform;
            srt.anchorMin = srt.anchorMax = new Vector2(0.5f, 0.5f);
            // At 3200 wide the band, tilted -7°, still reaches past both edges of the 1920 stage.
            srt.sizeDelta = new Vector2(3200, 420);
            srt.localRotation = Quaternion.Euler(0, 0, -7f);
            // 流れる線（繰り返し模様を横へ流す）
            RawImage lines = MD.Raw(srt, SpeedTex, new Color(1, 1, 1, 0.5f), "lines");
            U.Stretch(lines.rectTransform, 0, 0, 0, 0);
            // A uvRect of 3.5 by 1.6 tiles SpeedTex across the band; the loop scrolls only its x
            // offset.
            lines.uvRect = new Rect(0, 0, 3.5f, 1.6f);
            Color gold = new Color(1f, 0.82f, 0.35f);
            // Two 5-pixel gold strips, anchored to the band's top (1) and bottom (0) and stretched
            // to its full width.
            foreach (float eyAnchor in new[] { 1f, 0f })
            {
                Image edge = U.Panel(srt, gold, "edge");
                edge.raycastTarget = false;
                RectTransform ert = edge.rectTransform;
                ert.anchorMin = new Vector2(0, eyAnchor);
                ert.anchorMax = new Vector2(1, eyAnchor);
                ert.sizeDelta = new Vector2(0, 5);
                ert.anchoredPosition = Vector2.zero;
            }

            // キャラ画像（相手なら左右反転）
            RawImage chara = null;
            var info  = Avatars.Get(charId);
            if (info!=null)
            { var (tx, uv) = Avatars.Face(charId, Avatars.Index(info, Expr.Fight));
              chara = RawUI(stage, tx, Vector2.one, Color.white);
              // For the opponent, starting at uv.xMax with a negative width mirrors the face
              // horizontally.
              chara.uvRect = mine ? uv : new Rect(uv.xMax, uv.y, -uv.width, uv.height);
              chara.rectTransform.sizeDelta = Avatars.Size(tx, uv, 1050);
            }

            // 決め台詞（一文字ずつ）
            var finPivot = U.Rect("line", stage);
            finPivot.anchorMin = finPivot.anchorMax = new Vector2(0.5f, 0.5f);
            finPivot.sizeDelta = new Vector2(1500, 200);
            finPivot.localRotation = Quaternion.Euler(0, 0, -7f);
            var chars = new List<Text>();
            // The size shrinks with length and is capped at 120: 8 letters give 162.5, which is
            // capped to 120, and 20 letters give 65. Max(1, …) stops an empty line from dividing
            // by zero; an empty line simply creates no letters.
            float fontSize = Mathf.Min(120, 1300f / Mathf.Max(1, line.Length));
            for (int ci = 0; ci < line.Length; ci++)
            {
                var t = U.Label(finPivot, line[ci].ToString(), Mathf.RoundToInt(fontSize), Color.white, TextAnchor.MiddleCenter, false, 8);
                t.font = CardArt.Mincho;
                t.fontStyle = FontStyle.Bold;
                t.raycastTarget = false;
                t.horizontalOverflow = HorizontalWrapMode.Overflow;
                t.verticalOverflow = VerticalWrapMode.Overflow;
                t.rectTransform.sizeDelta = new Vector2(fontSize * 1.1f, fontSize * 1.3f);
                // Letters are centred on 0 with a pitch of 0.98 × fontSize, then shifted by side ×
                // -120. For example, 3 letters at 120 for the local player sit at -117.6, 0 and
                // 117.6, plus 120.
                t.rectTransform.anchoredPosition = new Vector2((ci - (line.Length - 1) / 2f) * fontSize * 0.98f + side * -120, 0);
                U.Outline(t.gameObject, new Color(acc.r * 0.4f, acc.g * 0.4f, acc.b * 0.4f, 1f), 6);
                t.gameObject.AddComponent<Shadow>().effectDistance = new Vector2(6, -6);
                // Starts fully transparent; the loop fades each letter in on its own schedule.
                t.color = new Color(1, 1, 1, 0);
                chars.Add(t);
            }

            var tag = U.Label(stage, tagText ?? "", 46, gold, TextAnchor.MiddleCenter, false, 8);
            tag.fontStyle = FontStyle.BoldAndItalic;
            tag.raycastTarget = false;
            tag.rectTransform.sizeDelta = new Vector2(600, 70);
            tag.rectTransform.anchoredPosition = new Vector2(side * -150, 150);
            tag.rectTransform.localRotation = Quaternion.Euler(0, 0, -7f);
            U.Outline(tag.gameObject, new Color(0.3f, 0.12f, 0f, 1f), 3);
            tag.color = new Color(gold.r, gold.g, gold.b, 0);

            // 白フラッシュ
            var flash = U.Panel(root, new Color(1, 1, 1, 0), "flash");
            U.Stretch(flash.rectTransform, 0, 0, 0, 0);
            flash.raycastTarget = false;

            SFX.Play("cutin", 0.9f, 1.0f);
            // The decoration coroutine gets the same 1.8 s so that it runs in step with this
            // timeline.
            StartCoroutine(LineCutInDeco(stage, srt, side, acc, 1.8f));

            float total = 1.8f;
            float t0 = Time.unscaledTime;
            while (true)
            {
                float t = Time.unscaledTime - t0;
                if (t >= total) break;
                // ci eases from 0 to 1 over the first 0.22 s and drives the dim, the opening band
                // and the character's slide.
                float ci = EaseOut(Mathf.Clamp01(t / 0.22f));
                // 退場の進み
                float fadeOut = t < total - 0.25f ? 0 : Mathf.Clamp01((t - (total - 0.25f)) / 0.25f);
                dim.color = new Color(0, 0, 0, 0.55f * ci * (1 - fadeOut));
                // The band opens vertically from 5% to full height, then collapses back to zero as
                // it exits.
                srt.localScale = new Vector3(1, Mathf.Lerp(0.05f, 1f, ci) * (1 - fadeOut), 1);
                // The texture scrolls 3 tiles per second in the direction given by side.
                lines.uvRect = new Rect(side * t * 3f, 0, 3.5f, 1.6f);
                if (chara != null)
                    chara.rectTransform.anchoredPosition = new Vector2(Mathf.Lerp(side * 1600, side * 560, ci) + side * -20 * t + side * fadeOut * -400, -40);
                if (chara != null)
                    chara.color = new Color(1, 1, 1, 1 - fadeOut);
                for (int k = 0; k < chars.Count; k++)
                {
                    // Letter k starts at 0.25 + 0.045k s, so with 10 letters the last one begins
                    // at 0.655 s. Each letter fades in over 0.12 s while shrinking from 2.2× to
                    // 1×, and from 0.8 s on all letters swell to 1.04× by the end.
                    float ct = t - (0.25f + k * 0.045f);
                    var tk = chars[k];
                    if (ct < 0) continue;
                    float h = Mathf.Clamp01(ct / 0.12f);
                    tk.color = new Color(1, 1, 1, h * (1 - fadeOut));
                    tk.rectTransform.localScale = Vector3.one * (Mathf.Lerp(2.2f, 1f, EaseOut(h)) * (1 + 0.04f * Mathf.Clamp01(t - 0.8f)));
                }
                // The tag fades in between 0.2 and 0.35 s.
                tag.color = new Color(gold.r, gold.g, gold.b, Mathf.Clamp01((t - 0.2f) / 0.15f) * (1 - fadeOut));
                // The opening flash peaks at 0.6 at t = 0.21, has fallen to 0.15 by 0.3 s, and is
                // 0 from then on.
                float fl = t < 0.3f ? Mathf.Clamp01((t - 0.16f) / 0.05f) * Mathf.Clamp01(1 - (t - 0.21f) / 0.12f) * 0.6f : 0;
                // During the exit the flash follows a sine curve, peaking at 0.7 halfway through
                // fadeOut.
                if (t > total - 0.25f) fl = Mathf.Sin(fadeOut * Mathf.PI) * 0.7f; // 退場と同時にフラッシュ
                flash.color = new Color(1, 1, 1, fl);
                // shots keeps each screenshot to one per key, taken once the effect has run for 1
                // s.
                if (App.I != null && App.I.AutoTest && t > 1.0f
                    && !shots.ContainsKey("finisher"))
                {
                    shots["finisher"] = 1; StartCoroutine(ShotAfter(0, "fx3d_finisher"));
                }
                yield return null;
            }
            // Destroying root removes the dim, the stage, every letter and the flash along with
            // it.
            Destroy(root.gameObject);
        }

        /// <summary>
        /// Over dur seconds the quad's tint alpha falls from 1 to 0 and its scale grows to 1.3× the
        /// starting scale, then the quad is destroyed. The null checks stop the loop if something
        /// else destroys q first; with dur 0 it is destroyed at once.
        /// </summary>
        IEnumerator FadeQuad(GameObject q, float dur)
        {
            float t0 = Time.unscaledTime;
            Vector3 s0 = q.transform.localScale;
            while (q != null && Time.unscaledTime - t0 < dur)
            {
                float k = (Time.unscaledTime - t0) / dur;
                Fx.Tint(q, new Color(1, 1, 1, 1 - k));
                q.transform.localScale = s0 * (1 + 0.3f * k);
                yield return null;
            }
            if (q != null) Destroy(q);
        }

        // 弾幕リング：中心から円状に広がりながら回転し、終盤で薄れて消える
        IEnumerator DanmakuRing(Vector3 center, Color col, int count, float speed, float spin, float delay, float size)
        {
            float w0 = Time.unscaledTime;
            while (Time.unscaledTime - w0 < delay) yield return null;
            // The camera rotation is read once, so the quads keep the orientation they had at
            // spawn even if the camera moves.
            Quaternion rot = board.Cam.transform.rotation;
            var bullets = new List<(Transform tr, MeshRenderer mr, float ang)>();
            for (int i = 0; i < count; i++)
            {
                GameObject b = Fx.Quad(fxRoot, center, rot, Vector3.one * size, Assets3D.Soft, new Color(col.r, col.g, col.b, 0.95f), true);
                // The white core is a child, so it follows the bullet and scales with it; the
                // local z of -0.01 keeps it slightly apart from the outer quad.
                GameObject core = Fx.Quad(b.transform, center, rot, Vector3.one * size * 0.45f, Assets3D.Soft, Color.white, true);
                core.transform.localPosition = new Vector3(0, 0, -0.01f);
                core.transform.localScale = Vector3.one * 0.45f;
                // Start angles are spread evenly; with count 8 they are π/4 apart. A count of 0
                // spawns nothing, and the ring just waits out 1.5 s.
                bullets.Add((b.transform, b.GetComponent<MeshRenderer>(), (float)i / count * Mathf.PI * 2f));
            }
            float t0 = Time.unscaledTime;
            while (Time.unscaledTime - t0 < 1.5f)
            {
                float t = Time.unscaledTime - t0;
                float k = t / 1.5f;
                // The radius eases out from 0.3 at k = 0 to 0.9 × speed + 0.3 at k = 1.
                float r = speed * (1 - (1 - k) * (1 - k)) * 0.9f + 0.3f;
                // Alpha stays at 1 until k = 0.65 (0.975 s), then falls linearly to 0.
                float a = 1 - Mathf.Clamp01((k - 0.65f) / 0.35f);
                foreach (var (tr, mr, ang) in bullets)
                {
                    if (tr == null) continue;
                    float th = ang + spin * Mathf.Deg2Rad * t;
                    // The bullets trace an ellipse squashed to 0.8 in z and hop up to 0.15 at the
                    // midpoint of the timeline.
                    tr.position = center + new Vector3(Mathf.Cos(th) * r, 0.15f * Mathf.Sin(k * Mathf.PI), Mathf.Sin(th) * r * 0.8f);
                    Assets3D.SetTex(mr, null, new Color(col.r, col.g, col.b, 0.95f * a), "_TintColor");
                    // Each bullet shrinks to 35% of size as it fades.
                    tr.localScale = Vector3.one * size * (0.35f + 0.65f * a);
                }
                yield return null;
            }
            // Destroying each outer quad also removes its core child.
            foreach (var bl in bullets)
                if (bl.tr != null) Destroy(bl.tr.gameObject);
        }

        // 「決着」の二文字を叩きつけ、下線と八卦の印を重ねる
        IEnumerator FinishSeal(bool win)
        {
            // A win uses gold on dark red; a loss uses pale blue on navy.
            Color main = win ? new Color(1f, 0.86f, 0.4f) : new Color(0.62f, 0.72f, 1f);
            Color rim = win ? new Color(0.45f, 0.1f, 0.02f) : new Color(0.06f, 0.08f, 0.32f);
            RectTransform root = NewNode("finishSeal");
            root.sizeDelta = new Vector2(1200, 420);
            root.localPosition = ViewCenter() + new Vector2(0, 40);
            var cg = root.GetComponent<CanvasGroup>();
            RawImage dim = RawUI(root, MD.Radial, new Vector2(2600, 1300), new Color(0, 0, 0, 0));
            RawImage line = RawUI(root, MD.Streak, new Vector2(10, 46), new Color(main.r, main.g, main.b, 0.95f));
            RawImage seal = RawUI(root, MD.Bagua, new Vector2(470, 470), new Color(0.9f, 0.16f, 0.14f, 0));
            var chars = new List<Text>();
            // The two characters sit 150 px left and right of the centre.
            foreach (var (ch, x) in new[] { ("決", -150f), ("着", 150f) })
            {
                var t = U.Label(root, ch, 250, main, TextAnchor.MiddleCenter, false, 8);
                t.font = CardArt.Mincho;
                t.fontStyle = FontStyle.Bold;
                t.raycastTarget = false;
                t.horizontalOverflow = HorizontalWrapMode.Overflow;
                t.verticalOverflow = VerticalWrapMode.Overflow;
                t.rectTransform.sizeDelta = new Vector2(300, 320);
                t.rectTransform.anchoredPosition = new Vector2(x, 0);
                U.Outline(t.gameObject, rim, 7);
                t.gameObject.AddComponent<Shadow>().effectDistance = new Vector2(8, -8);
                t.color = new Color(main.r, main.g, main.b, 0);
                chars.Add(t);
            }
            SFX.Play("finish_seal", 1f, 1f);
            float t0 = Time.unscaledTime;
            bool shook2 = false;
            board.Shake(0.5f, 0.25f);
            // The fade starts at 1.45 s and is complete at 1.75 s; the loop stops at
            // SpellDeclareSec.
            while (Time.unscaledTime - t0 < SpellDeclareSec)
            {
                float t = Time.unscaledTime - t0;
                float fade = Mathf.Clamp01((t - 1.45f) / 0.3f);
                dim.color = new Color(0, 0, 0, 0.6f * Mathf.Clamp01(t / 0.15f) * (1 - fade));
                for (int k = 0; k < chars.Count; k++)
                {
                    // The second character lands 0.24 s after the first. Each one shrinks from
                    // 3.2× to 1× over 0.13 s, gets a 6% sine bump over the next 0.18 s, and
                    // untwists from ±14°.
                    float ct = t - k * 0.24f;
                    if (ct < 0) continue;
                    float h = Mathf.Clamp01(ct / 0.13f);
                    chars[k].color = new Color(main.r, main.g, main.b, h);
                    chars[k].rectTransform.localScale = Vector3.one * (Mathf.Lerp(3.2f, 1f, EaseOut(h)) + 0.06f * Mathf.Max(0, Mathf.Sin(Mathf.Clamp01((ct - 0.13f) / 0.18f) * Mathf.PI)));
                    chars[k].rectTransform.localRotation = Quaternion.Euler(0, 0, Mathf.Lerp(k == 0 ? 14 : -14, 0, EaseOut(h)));
                }
                // The second shake and the white flash fire once, timed to the second character's
                // landing; shook2 prevents repeats.
                if (!shook2 && t > 0.24f)
                {
                    shook2 = true;
                    board.Shake(0.7f, 0.3f);
                    Flash(new Color(1, 1, 1, 0.35f), 0.2f);
                }
                // The underline widens from 10 to 1500 px between 0.34 and 0.64 s.
                float ln = EaseOut(Mathf.Clamp01((t - 0.34f) / 0.3f));
                line.rectTransform.sizeDelta = new Vector2(Mathf.Lerp(10, 1500, ln), 46);
                line.rectTransform.anchoredPosition = new Vector2(0, -170);
                // The seal fades in to 0.55 alpha between 0.3 and 0.55 s, shrinking from 1.5× to
                // 1×, and spins at -14°/s for the whole timeline.
                float s = Mathf.Clamp01((t - 0.3f) / 0.25f);
                seal.color = new Color(0.9f, 0.16f, 0.14f, 0.55f * s);
                seal.rectTransform.localScale = Vector3.one * Mathf.Lerp(1.5f, 1f, EaseOut(s));
                seal.rectTransform.localRotation = Quaternion.Euler(0, 0, -t * 14f);
                // The CanvasGroup fades the whole node at once while root grows by 5%.
                cg.alpha = 1 - fade;
                root.localScale = Vector3.one * (1 + 0.05f * fade);
                if (App.I != null && App.I.AutoTest && t > 0.9f
                    && !shots.ContainsKey("finishSeal"))
                {
                    shots["finishSeal"] = 1; StartCoroutine(ShotAfter(0, "fx3d_finishSeal"));
                }
                yield return null;
            }
            Destroy(root.gameObject);
        }

        // 山札から最大 16 枚を場へばら撒く
        IEnumerator ScatterCards(Player p, Vector3 center)
        {
            // ToList makes a copy, so removing picks from it draws cards without repeats and
            // leaves p.Deck unchanged.
            var deck = p.Deck.ToList();
            var rng = new System.Random();
            // With an empty deck no cards are made, but the coroutine still waits 1.2 s and plays
            // the sound.
            int n = Mathf.Min(16, deck.Count);
            var objs = new List<(Transform tr, Vector3 from, Vector3 to, Quaternion r0, Quaternion r1, float delay, float arc)>();
            float side = p == gs.Me ? -1 : 1;
            for (int i = 0; i < n; i++)
            {
                int idx = rng.Next(deck.Count);
                Card card = deck[idx];
                deck.RemoveAt(idx);
                bool faceUp = rng.NextDouble() < 0.5;
                GameObject q = Assets3D.QuadObj("scatter", fxRoot, Assets3D.UnlitMat, null);
                Assets3D.SetTex(q.GetComponent<MeshRenderer>(), faceUp ? Assets3D.CardFace(card) : Assets3D.Back, null, "_Color");
                q.transform.localScale = new Vector3(Board3D.CardSize.x, Board3D.CardSize.y, 1) * 0.85f;
                // x falls within ±5.4; each card sits 0.002 higher than the one before; z ranges
                // over 0.35–4.25 on the owner's side (negative for the local player).
                Vector3 to = new Vector3((float)(rng.NextDouble() * 2 - 1) * 5.4f, 0.035f + i * 0.002f, side * (0.35f + (float)rng.NextDouble() * 3.9f));
                Vector3 from = center + Vector3.up * 0.5f + UnityEngine.Random.insideUnitSphere * 0.3f;
                float yaw = (float)(rng.NextDouble() * 360);
                // The landing pose lies flat, pitched 90°, with a random yaw.
                Quaternion r1 = Quaternion.Euler(90, yaw, 0);
                Quaternion r0 = Quaternion.Euler(UnityEngine.Random.Range(0, 360), UnityEngine.Random.Range(0, 360), UnityEngine.Random.Range(0, 360));
                q.transform.position = from;
                q.transform.rotation = r0;
                // Launches are staggered by 0.03 s, and each card gets an arc height between 1.5
                // and 3.5.
                objs.Add((q.transform, from, to, r0, r1, i * 0.03f, 1.5f + (float)rng.NextDouble() * 2f));
            }
            // Unlike the other effects, this one uses scaled Time.time.
            float t0 = Time.time;
            float dur = 0.7f;
            // The run lasts 1.2 s, so the 16th card, delayed 0.45 s, lands by 1.15 s.
            while (Time.time - t0 < dur + 0.5f)
            {
                float t = Time.time - t0;
                foreach (var o in objs)
                {
                    float k = Mathf.Clamp01((t - o.delay) / dur);
                    float e = 1 - (1 - k) * (1 - k);
                    // The arc adds sin(kπ) × arc on top of the eased path, so it is highest
                    // halfway through the flight.
                    o.tr.position = Vector3.Lerp(o.from, o.to, e) + Vector3.up * Mathf.Sin(k * Mathf.PI) * o.arc;
                    o.tr.rotation = Quaternion.Slerp(o.r0, o.r1, EaseOut(k));
                }
                yield return null;
            }
            SFX.Play("place", 0.8f, 1f);
        }

        /// <summary>
        /// Builds a 2x2 near-black texture on first access and returns the cached instance after
        /// that.
        /// </summary>
        static Texture2D DarkTex
        {
            get
            {
                if (darkTex == null)
                {
                    darkTex = new Texture2D(2, 2);
                    Color c = new Color(0.05f, 0.03f, 0.07f, 1f);
                    darkTex.SetPixels(new[] { c, c, c, c });
                    darkTex.Apply();
                }
                return darkTex;
            }
        }

        /// <summary>
        /// Shatters the player's battle cards, the mana cards in the master zone and, for the
        /// opponent, the hand. Each card's board object is replaced by a ShardsCo burst aimed at
        /// center and then hidden.
        /// </summary>
        void ShatterSide(Player p, Vector3 center)
        {
            var targets = new List<Card>();
            targets.AddRange(p.Battle);
            targets.AddRange(p.Mana.Where(m => m.InMasterZone));
            if (p != gs.Me) targets.AddRange(p.Hand); // 相手の手札は裏向きのまま砕け散る
            foreach (var card in targets)
            {
                var obj = board.Obj(card);
                // Cards with no board object, or no transform, are skipped.
                if (obj == null || obj.T == null) continue;
                // Unrevealed hand cards break apart showing their backs.
                Texture2D tex = (card.Zone == Zone.Hand && !card.Revealed) ? Assets3D.Back : Assets3D.CardFace(card);
                StartCoroutine(ShardsCo(tex, obj.T.position, obj.T.rotation, obj.T.lossyScale, center));
                obj.T.gameObject.SetActive(false); // カードは粉々になって消える
                if (obj.UnitHolder != null)
                {
                    // The unit shatters 0.8 above its holder, facing along the line from the
                    // camera to the holder, at a fixed scale of 1.6.
                    StartCoroutine(ShardsCo(Assets3D.CardFace(card), obj.UnitHolder.position + Vector3.up * 0.8f,
                        Quaternion.LookRotation(obj.UnitHolder.position - board.Cam.transform.position), Vector3.one * 1.6f, center));
                    obj.UnitHolder.gameObject.SetActive(false); // ユニットも一緒に粉々
                }
            }
            // デッキも裏面のまま粉々にして隠す
            Vector3 dp = board.DeckPos(p);
            // The opponent's deck back is turned 180° to match its side of the board.
            StartCoroutine(ShardsCo(Assets3D.Back, dp, Quaternion.Euler(90, p == gs.Me ? 0 : 180, 0), Vector3.one * 0.72f, center));
            board.SetDeckVisible(p, false);
            // The local hand is not in targets, so gs.ShatterHand is what breaks it instead.
            if (p == gs.Me) gs.ShatterHand();
            SFX.Play("shatter", 1.0f, 1.0f);
        }
    }
}
