/*
 * Plays the battle and card-movement effects of the 3D board and its UI overlay. Strike runs a
 * three-phase charge by calling Lunge from successive Tweens, then fires the hit effects between
 * the dash and the return. LightToHand and DrawShow fly a UI node along a path while writing
 * arrival times into gs.HandHold and gs.JustShown, which hold the hand card until the flight ends.
 * RaysTex, EyeTex and GlassTex build their textures pixel by pixel on first access and cache them
 * in static fields. GlassBurst shatters a card's back into grid pieces and glass bits and animates
 * them in its own loop.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Melranex;

namespace EvlaRix
{
    // ════════════════════════════════════════════════════════════════════════
    //  FX 3D — Unity 版のエフェクトと演出一式。
    //    3D 空間で起きるものは本物の 3D オブジェクトに、画面で起きるもの
    //    （一瞬の光、立ち絵が飛んでいくやつ）は UI の上に。
    // ════════════════════════════════════════════════════════════════════════
    public partial class FX3D : MonoBehaviour
    {
        // ──── バトル：突撃 ────

        /// <summary>1体を体当たりさせる。off はカードにかける差分。</summary>
        void Lunge(CardObj o, Vector3 off, float tilt)
        {
            // Zeroing the unit offset on every call means only the card under the unit is ever
            // displaced by a charge.
            o.UnitOffset = Vector3.zero;          // ユニットは動かさず、下のカードだけ持って行く
            // A non-zero offset is lifted 0.2 and floored at 0.15 so the card stays above the
            // board, e.g. off.y = -0.3 gives max(0.15, -0.1) = 0.15; a zero offset passes through
            // untouched, which lets the final call return the card exactly to rest.
            o.CardOffset = off == Vector3.zero ? Vector3.zero
                : new Vector3(off.x, Mathf.Max(0.15f, off.y + 0.2f), off.z);
            o.CardTilt = tilt;
        }

        // ════════════════════════════════════════════════════════════════════
        //  Strike — 突撃の3フェーズを定義。
        //    溜め  ユニットは動かない。カードが後ろに引かれる
        //    突き  一直線に滑り込んで当てる
        //    振り抜き 弧を描いて戻る
        // ════════════════════════════════════════════════════════════════════
        IEnumerator Strike(GameEvent e, float dur, float retDur = -1f)
        {
            // With no board object for the card the whole charge is skipped, including sound and
            // aura.
            var o = board.Obj(e.C);
            if (o == null) yield break;
            // An aura is started only when none exists, but StopAura at the end is called
            // unconditionally.
            if (!auras.ContainsKey(e.C)) StartAura(o, gs.Tier(e.C));     // 突撃のあいだ機体にオーラを付ける
            // 出発点。ユニットが無ければカード位置の少し上
            Vector3 from = o.UnitHolder != null ? o.UnitHolder.position - o.UnitOffset
                : o.TPos + Vector3.up * 0.1f;
            // A card target aims at its focus point and a player at its board point; any other
            // target falls back to from, so dir and hitPos collapse and the charge plays in place.
            Vector3 target = e.Target is Card tc ? board.FocusPoint(tc)
                : e.Target is Player p ? board.PlayerPoint(p) : from;
            // 当たる点は目標の少し手前
            Vector3 hitPos = Vector3.Lerp(from, target, 0.82f);
            Color col = SideCol(e.C.Owner);

            // Timing for dur = 1: wind-up 0.2 s, dash 0.2 s, hit pause 0.08 s, return 0.35 s
            // unless retDur is given.
            float wind = dur * 0.2f, dash = dur * 0.2f;
            // Any retDur of zero or below, including the default -1, selects the 35% default.
            float ret = retDur > 0 ? retDur : dur * 0.35f;

            // 溜め — 後ろへ引く
            SFX.Play(AtkSe(e.C, false, 1), 1f);
            Vector3 dir = (target - from).normalized;
            yield return Tween(wind, k =>
            {
                float e4 = EaseOut(k);
                // Wind-up eases the card back 0.40 against the attack direction while rising 0.2
                // and tilting to -18 degrees.
                Lunge(o, -dir * 0.40f * e4 + Vector3.up * 0.2f * k, -18f * e4);   // 斜め後ろへ
            });

            // 突き — 残光を引いて一直線に
            var trail = Fx.Particles(fxRoot, from, col, Assets3D.Soft, 0,
                0.35f, 0.4f, 0.2f, true, 120f, null, 0.2f, 0f);
            // startOff repeats the full wind-up pose so the dash begins where the pull-back ended.
            Vector3 startOff = -dir * 0.40f + Vector3.up * 0.2f;
            yield return Tween(dash, k =>
            {
                // The straight eased path to hitPos gets a sine hop peaking at 0.8 when k = 0.5
                // and vanishing at both ends.
                Vector3 off = Vector3.Lerp(startOff, hitPos - from, EaseIn(k)) + Vector3.up * Mathf.Sin(k * Mathf.PI) * 0.8f;
                // The tilt swings linearly from the wind-up's -18 to 16 degrees, matching the
                // value the return phase starts from.
                Lunge(o, off, Mathf.Lerp(-18f, 16f, k));
                // The trail emitter follows the card 0.6 above its offset position.
                trail.transform.position = from + off + Vector3.up * 0.6f;
            });
            // Emission stops first and the object is destroyed after 1 s, so particles already
            // emitted can fade out.
            trail.Stop();
            Object.Destroy(trail.gameObject, 1);

            // 当たり — 二重の衝撃波、火花、斬撃、白い閃き
            SFX.Play(AtkSe(e.C, false, 2), 1f);
            // Everything from here to the pause fires in the same frame at the target point.
            board.Shake(0.28f, 0.3f);
            // Two overlapping shock rings of different colour, size and duration form the double
            // impact wave.
            StartCoroutine(Shock(target, Color.Lerp(col, Color.white, 0.5f), 4.5f, 0.35f, false));
            StartCoroutine(Shock(target, new Color(1f, 0.9f, 0.6f), 2.5f, 0.25f, false));
            Fx.Particles(fxRoot, target, new Color(1f, 0.9f, 0.5f), Assets3D.Star, 50,
                0.6f, 0.35f, 7f, color2: col);
            Fx.Particles(fxRoot, target, new Color(1f, 0.5f, 0.2f), Assets3D.Soft, 25,
                0.5f, 0.9f, 3f, false, 0f, null, 0.3f, 0f);
            // 太い一本筋の斬撃
            StartCoroutine(Slash(target, Color.Lerp(col, Color.white, 0.3f), 4.4f, Random.Range(20f, 50f) * (Random.value < 0.5f ? 1 : -1), 0.28f));
            Sparks(target, new Color(1f, 0.85f, 0.5f), 28, 11f, 1.5f, false);
            // A third, flattened ring is placed at ground height under the target with a
            // translucent side-coloured tint.
            StartCoroutine(Shock(new Vector3(target.x, 0, target.z), Color.Lerp(col, Color.white, 0.4f), 3.6f, 0.4f, true,
                new Color(col.r, col.g, col.b, 0.35f)));
            board.FovKick(2.5f);
            ScreenLines(new Color(1f, 1f, 1f, 0.22f), 0.3f);
            var td = e.Target as Card;
            // Only a card target that has a board object is flashed red; player targets get no
            // flash.
            if (td != null && board.Obj(td) is CardObj to0) to0.FlashRed = 1;
            Flash(new Color(1f, 1f, 1f, 0.25f), 0.15f);
            // The brief pause of 8% of dur freezes the card at the hit point before the return.
            yield return new WaitForSeconds(dur * 0.08f);

            // 振り抜き — 弧を描いて滑り戻る
            Vector3 hitOff = hitPos - from;
            // The return eases from the hit offset back to zero with a smaller 0.5 hop while the
            // tilt relaxes from 16 to 0.
            yield return Tween(ret, k =>
            {
                float e3 = EaseOutQuad(k);
                Vector3 off = Vector3.Lerp(hitOff, Vector3.zero, e3) + Vector3.up * Mathf.Sin(k * Mathf.PI) * 0.5f;
                Lunge(o, off, 16f * (1 - e3));
            });
            // An explicit reset leaves offset and tilt exactly at rest once the return tween
            // finishes.
            Lunge(o, Vector3.zero, 0f);

            // Ends the aura started or already present for this card.
            StopAura(e.C);
        }

        // ──── テスト用の呼び出し ────
        public void TestTimeStop(Card c)
        {
            // The card argument is not used; time stop runs without a subject.
            StartCoroutine(TimeStop());
        }

        public void TestHypno(Card c)
        {
            // Builds a synthetic Activate event so Hypno can be played without a real game event.
            StartCoroutine(Hypno(new GameEvent { Kind = Ev.Activate, C = c, Text = "催眠" }, 1f));
        }

        public void TestDawn()
        {
            // Dawn is given a null event here.
            StartCoroutine(Dawn(null, 1f));
        }

        public void TestDawnEnd()
        {
            // Clearing DawnRush on the board ends the dawn effect started above.
            board.DawnRush = false;
        }

        // ──── UI 用のテクスチャ ────
        static Texture2D RaysTex
        {
            get
            {
                // After the first build the cached texture is returned, so the loop runs once per
                // process.
                if (raysTex != null) return raysTex;      // 14 本と 9 本の光条を重ねた放射状の光
                const int n = 256;
                var t = raysTex = new Texture2D(n, n, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
                var px = new Color[n * n];
                for (int y = 0; y < n; y++) for (int x = 0; x < n; x++)
                {
                    // u and v map pixel centres into -1..1 with the origin at the texture centre.
                    float u = (x + 0.5f) / n * 2 - 1, v = (y + 0.5f) / n * 2 - 1;
                    float r = Mathf.Sqrt(u * u + v * v);
                    float a = Mathf.Atan2(v, u);
                    // Two cosine ray sets are added: 14 rays raised to the 5th power at weight
                    // 0.8, and 9 narrower rays at the 8th power, rotated 1.3 rad, at weight 0.5.
                    float k = Mathf.Clamp01(Mathf.Pow(0.5f + 0.5f * Mathf.Cos(a * 14), 5) * 0.8f
                                          + Mathf.Pow(0.5f + 0.5f * Mathf.Cos(a * 9 + 1.3f), 8) * 0.5f);
                    // The radial mask is zero at the centre, full from r = 0.25 and fades to zero
                    // at r = 1; at r = 0.5 it is min(0.5, 1) = 0.5.
                    k *= Mathf.Clamp01(1 - r) * Mathf.Clamp01(r * 4);
                    px[y * n + x] = new Color(1, 1, 1, k);
                }
                t.SetPixels(px); t.Apply(); return t;
            }
        }
        static Texture2D EyeTex
        {
            get
            {
                if (eyeTex != null) return eyeTex;
                const int w = 512, h = 256;
                var t = eyeTex = new Texture2D(w, h, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
                var px = new Color[w * h];
                for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
                {
                    float u = (x + 0.5f) / w * 2 - 1;               // -1..1
                    // v is halved so that, on the 2:1 texture, u and v measure equal on-screen
                    // distances (v spans -0.5..0.5).
                    float v = ((y + 0.5f) / h * 2 - 1) * 0.5f;
                    // Half-height of the eye opening: 0.42 at the centre, shrinking to zero at u =
                    // ±1.
                    float hw = 0.42f * (1 - u * u);                  // 内側がふくらみ、端がすぼまった形
                    // The factor 120 makes the opening's edge a soft ramp about 1/120 wide instead
                    // of a hard cut.
                    float lash = Mathf.Clamp01((hw - Mathf.Abs(v)) * 120f);
                    // lash2 is the 0.03-wide band just outside the opening, later drawn black as
                    // the outline.
                    float lash2 = Mathf.Clamp01((hw + 0.03f - Mathf.Abs(v)) * 120f) - lash;    // 太い外側のまつ毛
                    // 虹彩と瞳孔
                    float wx = u * 2.2f, wy = v * 4.4f;
                    // Since wy²·0.25 = (2.2v)², r equals 2.2·√(u²+v²), a true circle, so the iris
                    // edge at r = 0.78 has radius about 0.355.
                    float r = Mathf.Sqrt(wx * wx + wy * wy * 0.25f);
                    float iris = Mathf.Clamp01((0.78f - r) * 30f);
                    // A vertical slit pupil: half-width 0.07 in wx at the centre, narrowing as |v|
                    // grows, and clipped to r < 0.62 inside the iris.
                    float pupil = Mathf.Clamp01((0.07f - Mathf.Abs(wx) * (1f + 0.6f * Mathf.Abs(v * 4f))) * 60f)
                                * Mathf.Clamp01((0.62f - r) * 30f);
                    // The white of the eye is dark red, darker toward the corners as |u| grows.
                    var vein = Color.Lerp(new Color(0.18f, 0.02f, 0.04f), new Color(0.05f, 0f, 0.01f), Mathf.Abs(u));
                    var irisC = Color.Lerp(new Color(1f, 0.35f, 0.3f), new Color(0.65f, 0f, 0.05f), Mathf.Clamp01(r / 0.78f));
                    // Adds a pale ring around r = 0.45 about 1/18 wide, at half strength.
                    irisC = Color.Lerp(irisC, new Color(1f, 0.85f, 0.6f), Mathf.Clamp01(1 - Mathf.Abs(r - 0.45f) * 18f) * 0.5f);
                    var c = Color.Lerp(vein, irisC, iris);
                    c = Color.Lerp(c, new Color(0.03f, 0, 0), pupil);
                    // 瞳のハイライト
                    float shine = Mathf.Clamp01((0.09f - Vector2.Distance(new Vector2(wx, wy), new Vector2(-0.28f, 0.3f))) * 40f);
                    c = Color.Lerp(c, Color.white, shine * 0.9f);
                    c = Color.Lerp(c, Color.black, lash2);
                    // Alpha comes only from the opening and its outline, so everything outside the
                    // eye is transparent.
                    c.a = Mathf.Max(lash, lash2);
                    px[y * w + x] = c;
                }
                t.SetPixels(px); t.Apply(); return t;
            }
        }

        // ──── 光が手札へ送られていく ────
        IEnumerator LightToHand(Card c, Vector2 fromUI, float delay, float dur, bool mine)
        {
            if (mine)
            {
                // For the local player's hand, the card is held until 0.05 s after arrival and
                // marked as shown at the arrival time.
                gs.HandHold[c] = Time.time + delay + dur + 0.05f;
                gs.JustShown[c] = Time.time + delay + dur;
            }
            yield return new WaitForSeconds(delay);
            Vector2 to;
            if (mine)
            {
                var slot = gs.HandSlotOf(c);
                // Uses the card's hand slot converted to local UI space, or a point 430 below the
                // view centre when there is no slot or the conversion fails.
                to = slot is Vector2 p && RectTransformUtility.ScreenPointToLocalPointInRectangle(ui, p, null, out var lp)
                     ? lp
                     : ViewCenter() + new Vector2(0, -430);
            }
            else to = UIPos(board.OppHandSlotOf(c));
            var root = NewNode("shieldLight");
            root.sizeDelta = new Vector2(10, 10);
            root.localPosition = fromUI;
            var col = new Color(0.65f, 0.9f, 1f);
            var glow = RawUI(root, MD.Radial, new Vector2(170, 170), new Color(col.r, col.g, col.b, 0.85f));
            var core = RawUI(root, Assets3D.Star, new Vector2(80, 80), Color.white);
            SFX.Play("flip", 0.6f);
            // 放物線で飛ばし、残光を少しずつ置いていく
            var midp = (fromUI + to) / 2 + new Vector2(0, 160);
            float t0 = Time.time;
            var prev = fromUI;
            while (Time.time - t0 < dur)
            {
                float k = (Time.time - t0) / dur;
                // Smoothstep easing: slow at both ends, e = 0.5 at k = 0.5.
                float e = k * k * (3 - 2 * k);
                // Nested lerps evaluate a quadratic Bézier through fromUI, midp and to.
                var p = Vector2.Lerp(Vector2.Lerp(fromUI, midp, e), Vector2.Lerp(midp, to, e), e);
                root.localPosition = p;
                root.localScale = Vector3.one * Mathf.Lerp(1.1f, 0.7f, k);
                // The star core spins at 360 degrees per second of game time.
                core.rectTransform.localRotation = Quaternion.Euler(0, 0, -Time.time * 360);
                // A trail blob is dropped only after moving more than √300 ≈ 17.3 units since the
                // last one, so spacing does not depend on frame rate.
                if ((p - prev).sqrMagnitude > 300)
                {
                    var tr = RawUI(ui, MD.Radial, new Vector2(70, 70), new Color(col.r, col.g, col.b, 0.6f));
                    tr.rectTransform.localPosition = p;
                    // The blob takes root's sibling index; when both share the ui parent this
                    // places the trail behind the moving light.
                    tr.transform.SetSiblingIndex(root.GetSiblingIndex());
                    StartCoroutine(Tween(0.3f, kk =>
                    {
                        // The null check covers a blob already destroyed while its fade is still
                        // running.
                        if (tr) { tr.color = new Color(col.r, col.g, col.b, 0.6f * (1 - kk)); tr.rectTransform.localScale = Vector3.one * (1 - 0.5f * kk); if (kk >= 1) Destroy(tr.gameObject); }
                    }));
                    prev = p;
                }
                yield return null;
            }
            // 手札の位置で溶ける
            yield return Tween(0.15f, k =>
            {
                root.localScale = Vector3.one * Mathf.Lerp(0.7f, 1.6f, k);
                glow.color = new Color(col.r, col.g, col.b, 0.85f * (1 - k));
                core.color = new Color(1, 1, 1, 1 - k);
            });
            // Removing root also removes glow and core, which are its children.
            Destroy(root.gameObject);
        }

        // ──── 盾が割れる ────
        static Texture2D GlassTex
        {
            get
            {
                // The texture is stored in glassTex only after it is filled, and reused on later
                // accesses.
                if (glassTex != null) return glassTex;
                const int n = 64;
                var t = new Texture2D(n, n, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
                var px = new Color[n * n];
                // 三角の破片。辺に近いほど明るく、斜めの筋を一本入れる
                Vector2 a = new(4, 6), b = new(60, 14), c = new(22, 60);
                for (int y = 0; y < n; y++) for (int x = 0; x < n; x++)
                {
                    var s = new Vector2(x + 0.5f, y + 0.5f);
                    // d is the signed distance to the nearest edge, positive inside the triangle.
                    float d = Mathf.Min(EdgeDist(a, b, c, s), Mathf.Min(EdgeDist(b, c, a, s), EdgeDist(c, a, b, s)));
                    // inside goes from 0 at half a pixel outside to 1 at half a pixel inside,
                    // anti-aliasing the outline.
                    float inside = Mathf.Clamp01(d + 0.5f);
                    // rim is brightest on the edge and fades to zero 3 pixels in; deep inside,
                    // alpha is 0.28 plus any streak.
                    float rim = Mathf.Clamp01(1 - d / 3f) * inside;
                    // The streak follows the line x = 0.6y + 14 with a half-width of 6 pixels and
                    // adds up to 0.5 alpha.
                    float streak = Mathf.Clamp01(1 - Mathf.Abs(x - y * 0.6f - 14) / 6f) * 0.5f;
                    px[y * n + x] = new Color(0.75f + 0.25f * rim, 0.9f + 0.1f * rim, 1, inside * (0.28f + 0.6f * rim + streak));
                }
                t.SetPixels(px); t.Apply(); return glassTex = t;

                // 辺 p-q から、toward のある側を正とした距離
                static float EdgeDist(Vector2 p, Vector2 q, Vector2 toward, Vector2 s)
                {
                    var edge = q - p;
                    var nrm = new Vector2(-edge.y, edge.x).normalized;
                    // The normal is flipped toward the third vertex, so the inside is positive
                    // regardless of winding order.
                    if (Vector2.Dot(toward - p, nrm) < 0) nrm = -nrm;
                    return Vector2.Dot(s - p, nrm);
                }
            }
        }
        IEnumerator GlassBurst(Vector3 pos, Quaternion rot, Vector3 scale)
        {
            // Scale signs are dropped so mirrored cards still give positive shard sizes.
            float w = Board3D.CardSize.x * Mathf.Abs(scale.x), hgt = Board3D.CardSize.y * Mathf.Abs(scale.y); // 絵の縦横比に合わせる
            // 閃光と衝撃。
            Flash(new Color(0.85f, 0.95f, 1f, 0.35f), 0.2f);
            StartCoroutine(Shock(pos + Vector3.up * 0.2f, new Color(0.8f, 0.95f, 1f), 3f, 0.5f, false));
            var foilMat = Assets3D.Add(GlassTex);
            var back = Assets3D.Back;
            var shards = new List<(Transform t, Vector3 v, Vector3 rot, MeshRenderer r, bool glass)>();
            // 破片はカードの裏面を砕き、ガラスのかけらと一緒に飛び散る。
            for (int row = 0; row < 4; row++)
                for (int cx = 0; cx < 3; cx++)
                {
                    // Each of the 12 cells shows its own UV rect of the card back, so together
                    // they rebuild the whole back.
                    var g = Assets3D.QuadObj("shieldShard", fxRoot, Assets3D.UnlitMat, new Rect(cx / 3f, row / 4f, 1f / 3, 1f / 4));
                    var r0 = g.GetComponent<MeshRenderer>();
                    Assets3D.SetTex(r0, back);
                    // Cell centres around the card centre, e.g. cx = 0 gives x = -w/3; no cell
                    // sits exactly at the centre, so normalizing off is never zero.
                    var off = new Vector3(((cx + 0.5f) / 3 - 0.5f) * w, ((row + 0.5f) / 4 - 0.5f) * hgt, 0);
                    g.transform.rotation = rot;
                    g.transform.position = pos + rot * off + Vector3.up * 0.05f;
                    // Shrinking to 96% leaves thin gaps between the pieces.
                    g.transform.localScale = new Vector3(w / 3, hgt / 4, 1) * 0.96f;
                    // Pieces fly outward from the card centre and upward, with random speeds.
                    var v = (rot * off).normalized * Random.Range(1.2f, 2.4f) + Vector3.up * Random.Range(1.5f, 3f);
                    shards.Add((g.transform, v, Random.insideUnitSphere * 220, r0, false));
                }
            for (int i = 0; i < 22; i++)
            {
                var g = Assets3D.QuadObj("glass", fxRoot, foilMat);
                var m = g.GetComponent<MeshRenderer>();
                g.transform.position = pos + new Vector3(Random.Range(-0.5f, 0.5f) * w, 0.15f, Random.Range(-0.5f, 0.5f) * hgt);
                g.transform.rotation = Random.rotation;
                g.transform.localScale = Vector3.one * Random.Range(0.12f, 0.32f);
                var v = new Vector3(Random.Range(-1f, 1f), Random.Range(1.5f, 3.5f), Random.Range(-1f, 1f)) * Random.Range(1f, 2.2f);
                shards.Add((g.transform, v, Random.insideUnitSphere * 260, m, true));
            }
            Fx.Particles(fxRoot, pos + Vector3.up * 0.3f, new Color(0.85f, 0.95f, 1f), Assets3D.Star, 30,
                0.9f, 0.22f, 2.5f);
            // 飛び散らせ、薄れて消える
            float t0 = Time.time, life = 1f * Speed;
            while (Time.time - t0 < life)
            {
                float k = (Time.time - t0) / life;
                // For the first 8% of the lifetime time runs at full rate, then at 12% speed for a
                // slow drift.
                float sp = k < 0.08f ? 1f : 0.12f;    // 最初の一瞬だけ等速、あとはスローで漂わせる
                float dt = Time.deltaTime * sp;
                for (int i = 0; i < shards.Count; i++)
                {
                    var s = shards[i];
                    if (s.t == null) continue;
                    s.v += Vector3.down * 3f * dt;
                    // The list holds value tuples, so the changed velocity must be written back.
                    shards[i] = s;
                    s.t.position += s.v * dt * 2.2f;
                    s.t.Rotate(s.rot * dt * 2.2f);
                    // Alpha stays 1 until k = 0.75, then falls linearly to 0 at the end.
                    float a = k < 0.75f ? 1f : 1 - (k - 0.75f) / 0.25f;
                    // Glass bits flicker through a sine on the tint alpha, phase-shifted per
                    // index.
                    if (s.glass) Assets3D.SetTex(s.r, null, new Color(1, 1, 1, a * (0.6f + 0.4f * Mathf.Sin(Time.time * 18 + i))), "_TintColor");
                    else { var sc = s.t.localScale; sc *= k < 0.75f ? 1f : 0.93f; s.t.localScale = sc; }
                }
                yield return null;
            }
            // Pieces are destroyed after the loop, and any already gone are skipped.
            foreach (var s in shards) if (s.t != null) Destroy(s.t.gameObject);
        }

        // ──── 盾を離れたら（最長 6 秒待って）カードを消す ────
        IEnumerator RemoveWhenGone(Card c)
        {
            float t0 = Time.time;
            while (c.Zone == Zone.Shield && Time.time - t0 < 6) yield return null;
            // The card is removed once it leaves the shield zone, or after 6 seconds even if it
            // has not.
            board.Remove(c);
        }

        // ──── ドロー演出 ────

        /// <summary>時間差で引いたカードを見せる</summary>
        IEnumerator DrawShowAfter(Card c, float delay, float dur, Vector2 fromUI)
        {
            // Waits first, then runs DrawShow in full.
            yield return new WaitForSeconds(delay);
            yield return DrawShow(c, dur, fromUI);
        }

        // ════════════════════════════════════════════════════════════════════
        //  DrawShow — ドロー
        //    山札から浮かび出る → 裏返る → 大きく見せて止まる → 手札の位置へ着く
        //  手札の位置への「着地」はカード側が担当する（JustShown）。
        // ════════════════════════════════════════════════════════════════════
        IEnumerator DrawShow(Card c, float dur, Vector2? fromUI = null)
        {
            // The hand card is held 0.2 s past the end and marked to land when the effect
            // finishes.
            gs.HandHold[c] = Time.time + dur + 0.2f;
            gs.JustShown[c] = Time.time + dur;           // 着地の時刻
            var root = NewNode("drawShow");
            root.sizeDelta = new Vector2(10, 10);
            var center = ViewCenter() + new Vector2(0, 30);
            root.localPosition = center;
            var glow = RawUI(root, MD.Radial, new Vector2(760, 760), new Color(0.6f, 0.9f, 1f, 0));
            var card = RawUI(root, Assets3D.CardFace(c.Def), new Vector2(330, 461), Color.white);
            card.material = Assets3D.FoilUI(c.Def);    // 素材差も見えるように

            // 浮かび出て、裏返りながら手前へ。ひかり。
            Vector2 from = (fromUI ?? UIPos(board.DeckPos(gs.Me))) - center;
            // A provisional landing point 100 units above the bottom edge, used when no slot can
            // be resolved later.
            var to = new Vector2(ViewCenter().x - center.x, -ui.rect.height * 0.5f + 100f - center.y);   // あとで実際の手札位置へ取り直す
            // Rise, hold and landing take 25%, 50% and 25%; dur = 2 gives 0.5, 1 and 0.5 s.
            float showAt = dur * 0.25f, hold = dur * 0.5f, toHand = dur * 0.25f;
            yield return Tween(showAt, k =>
            {
                float e = EaseOut(k);
                card.rectTransform.anchoredPosition = Vector2.Lerp(from, Vector2.zero, e);
                card.transform.localScale = Vector3.one * Mathf.Lerp(0.25f, 1f, e);
                // Y rotation runs from 180 to 0 degrees, so the card turns face-up as it arrives.
                card.transform.localRotation = Quaternion.Euler(0f, 180f * (1 - e), 0f);
                glow.color = new Color(0.6f, 0.9f, 1f, 0.55f * k);
            });
            // 見せる
            yield return Tween(hold, k => card.rectTransform.anchoredPosition = new Vector2(0f, Mathf.Sin(k * Mathf.PI) * 6f));
            // 手札の位置へ
            if ((gs.HandSlotScreen(c) ?? gs.NextHandSlotScreen()) is Vector2 s
                && RectTransformUtility.ScreenPointToLocalPointInRectangle(ui, s, null, out var lp)) to = lp - center;
            // The landing target is re-read after the hold from the card's slot, or the next free
            // slot, since the hand may have changed meanwhile.
            yield return Tween(toHand, k =>
            {
                float e = EaseIn(k);
                card.rectTransform.anchoredPosition = Vector2.Lerp(Vector2.zero, to, e);
                // The card shrinks to 1/2.2 of its display size.
                card.transform.localScale = Vector3.one * Mathf.Lerp(1f, 1f / 2.2f, e);
                glow.color = new Color(0.6f, 0.9f, 1f, 0.55f * (1 - k));
            });
            Destroy(root.gameObject);
            // 着地済みにして、手札の保持を解く
            gs.JustShown[c] = Time.time;
            gs.HandHold.TryRemove(c, out _);
        }

        // ────────────────────────────────────────────────────────────────
        //  文明ごとの効果音キー
        // ────────────────────────────────────────────────────────────────
        static string CivKey(Card c) => c.Def.Civ switch
        {
            Civ.Light => "light", Civ.Water => "water", Civ.Darkness => "darkness",
            Civ.Fire => "fire", _ => "nature",
        };   // それ以外は自然で通す
        /// <summary>
        /// For a fire card, n = 2 gives "atk_fire_2", or "atk_fire_sp_2" when special.
        /// </summary>
        static string AtkSe(Card c, bool special, int n) => $"atk_{CivKey(c)}{(special ? "_sp" : "")}_{n}";
        // 段階ごとの大きさ
        static float TierScale(int tier) => tier <= 1 ? 1f : tier == 2 ? 1.6f : 2.2f;
    }
}
