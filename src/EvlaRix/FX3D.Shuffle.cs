/*
 * Plays card-game board animations as coroutines on a MonoBehaviour: a mesh-driven deck shuffle, a
 * quad-based shuffle for both players, an energy burst, a delayed sound and a card presentation.
 * Each one spawns temporary objects through fxRoot, CardQuad or Fx, moves them frame by frame with
 * Tween or a while loop, then destroys them. The shuffles hide the player's deck with
 * board.SetDeckVisible at the start and show it again at the end. Shuffle starts ShuffleOne per
 * player, which raises the shared Busy counter around ShuffleBody and lowers it in a finally
 * block, never below zero.
 */
using System.Collections;
using System.Collections.Generic;
using Melranex;
using UnityEngine;

namespace EvlaRix
{
    public partial class FX3D : MonoBehaviour
    {
        //デッキシャッフル：対象のデッキからカードが2枚舞い上がる→その場でシャッフル→山に重なる
        IEnumerator DeckShuffle(Player p, float sp)
        {
            // If LoadShuffle returns null the coroutine ends before the deck is hidden, so the
            // board stays unchanged.
            var m = LoadShuffle();
            if (m == null) yield break;
            SFX.Play("shuffle");
            board.SetDeckVisible(p, false);
            var go = new GameObject("deckShuffle");
            go.transform.SetParent(fxRoot, false);
            var mesh = new Mesh(); mesh.MarkDynamic();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterials = new[] { UnlitOf(Assets3D.Back), UnlitOf(Assets3D.Back), UnlitOf(cardSide != null ? cardSide : Texture2D.whiteTexture) };
            //三角形ごと：骨の先取り + ローカル座標 + 面0=裏,1=表の素材    
            int nt = m.Tris.Count;
            // Vertices are unshared, three per triangle; they stay zero until the loop fills them
            // each frame.
            var verts = new Vector3[nt * 3];
            var uvs = new Vector2[nt * 3];
            var lst = new List<int>[] { new(), new(), new() };
            for (int i = 0; i < nt; i++)
            {
                var (node, f, v) = m.Tris[i];
                // Each vertex record is five floats: position at offsets 0..2 and UV at 3..4, with
                // V flipped as 1 - v.
                for (int c = 0; c < 3; c++) uvs[i * 3 + c] = new Vector2(v[c * 5 + 3], 1f - v[c * 5 + 4]);
                var ids = lst[Mathf.Clamp(f, 0, 2)];
                ids.Add(i * 3); ids.Add(i * 3 + 1); ids.Add(i * 3 + 2);
                // A second copy with reversed winding makes every triangle visible from both
                // sides.
                ids.Add(i * 3); ids.Add(i * 3 + 2); ids.Add(i * 3 + 1); //裏も貼る
            }
            mesh.vertices = verts;
            mesh.uv = uvs;
            mesh.subMeshCount = 3;
            for (int s = 0; s < 3; s++) mesh.SetTriangles(lst[s], s);
            float K = Board3D.CardSize.y / 88f * 0.55f; //ピクセル→メートル。演出用だから少し大きく
            var deck = board.DeckPos(p) + Vector3.down * 0.4f; //山札の位置
            Vector3 mid = new Vector3(0, 1.2f, p == gs.Me ? -0.9f : 0.9f);       //盤面中央の手前
            float rot0 = p == gs.Me ? 0f : Mathf.PI;
            // Only the y axis is scaled by this; 20 cards give 0.5, and an empty deck is clamped
            // to 0.05.
            float thick = Mathf.Max(0.05f, p.Deck.Count / 40f); //残り枚数で厚みを変える
            //舞い上げて崩し、その崩れた札から順に束ねていく
            float RISE = 8f;            //舞い上げ
            // The timeline is counted in frames: RISE frames up, SHUF2 frames of shuffling, RISE
            // frames down; for m.Len = 61, SHUF2 = 30 and END = 46.
            float SHUF2 = (m.Len - 1) / 2f; //崩し〜戻し
            float END = RISE * 2f + SHUF2;
            float t0 = Time.time;
            var tr = new Vector3[m.Inv.Count];
            int lastSe = -1;
            // The frame counter is elapsed seconds × 45 / sp, with sp clamped to at least 0.3, so
            // a larger sp slows the effect; with sp = 1 and END = 46 it lasts about 1.02 s.
            while ((Time.time - t0) * 30 * 1.5f / Mathf.Max(0.3f, sp) < END)
            {
                //45fpsで流す
                float f = (Time.time - t0) * 30 * 1.5f / Mathf.Max(0.3f, sp);
                // lift ramps 0→1 over RISE, holds at 1 during the shuffle, then falls back to 0;
                // the next line smooths it with 3l² − 2l³.
                float lift = f < RISE ? f / RISE : f < RISE + SHUF2 ? 1f : 1f - (f - RISE - SHUF2) / RISE;
                lift = lift * lift * (3 - 2 * lift);
                // Over SHUF2 frames sh runs 0..Len−1, so the clip advances two of its frames per
                // timeline frame.
                float sh = Mathf.Clamp01((f - RISE) / SHUF2) * (m.Len - 1); //崩し位相（今どこまで束ねたか）
                // lastSe makes each mark fire once; mark 0 only arms the sequence, and marks 10,
                // 20 and 31 each play a flip sound.
                foreach (int s in new[] { 0, 10, 20, 31 }) if (sh >= s && lastSe < s && f >= RISE) { lastSe = s; if (s > 0) SFX.Play("flip", 0.5f); } //拍に乗せて、1回分重なった所で
                // As lift goes 0→1, the cloud grows from 1× to 3× and turns an extra 45°; rot0
                // starts the opponent's deck a half turn around.
                float sc = 1f + 2f * lift;
                float ang = rot0 + (Mathf.PI / 4f) * lift;
                float cs = Mathf.Cos(ang), sn = Mathf.Sin(ang);
                //各ノードのローカル位置
                for (int i = 0; i < m.Inv.Count; i++)
                {
                    var t = i < m.Nodes.Count ? m.Nodes[i] : null;
                    // Nodes[i] gives the start index of three consecutive scalar tracks in m.A for
                    // x, y and z, sampled at sh; a missing or negative entry gives no offset.
                    tr[i] = t == null || t[0] < 0 ? Vector3.zero : new Vector3(ScalarTrack(m.A[t[0]], sh), ScalarTrack(m.A[t[0] + 1], sh), ScalarTrack(m.A[t[0] + 2], sh));
                }
                var o = Vector3.Lerp(deck, mid, lift);
                for (int i = 0; i < nt; i++)
                {
                    var (ni, f2, v) = m.Tris[i];
                    var mtx = m.Inv[ni];
                    var off = tr[ni];
                    for (int c = 0; c < 3; c++)
                    {
                        float ix = v[c * 5], iy = v[c * 5 + 1], iz = v[c * 5 + 2];
                        // Inv is read as a column-major 4×4 matrix, with 12..14 as translation,
                        // and the node's track offset is added after it.
                        float wx = mtx[0] * ix + mtx[4] * iy + mtx[8] * iz + mtx[12] + off.x;
                        float wy = (mtx[1] * ix + mtx[5] * iy + mtx[9] * iz + mtx[13] + off.y) * thick;
                        float wz = mtx[2] * ix + mtx[6] * iy + mtx[10] * iz + mtx[14] + off.z;
                        // This rotates about the vertical axis by ang and applies the scale; z is
                        // negated when the vertex is built, and K converts to board units.
                        float sx = sc * (wx * cs + wz * sn), sz = sc * (-wx * sn + wz * cs);
                        verts[i * 3 + c] = o + new Vector3(sx, sc * wy, -sz) * K;
                    }
                }
                mesh.vertices = verts;
                // Vertices move far from their start, so bounds are recomputed to keep the mesh
                // from being culled with stale bounds.
                mesh.RecalculateBounds();
                yield return null;
            }
            Destroy(go);
            // The mesh was created in code, so it is destroyed separately from its GameObject.
            Destroy(mesh);
            board.SetDeckVisible(p, true);
        }

        IEnumerator Shuffle(float dur)
        {
            // Both players' coroutines start and this returns at once; a caller yielding on it
            // does not wait for them.
            foreach (var p in new[] { gs.Me, gs.G.Opp(gs.Me) }) StartCoroutine(ShuffleOne(p, dur));
            yield break;
        }

        //1人分のシャッフル演出（その間はBusy）
        IEnumerator ShuffleOne(Player p, float dur)
        {
            Busy++;
            try { yield return ShuffleBody(p, dur); }
            finally { Busy = Mathf.Max(0, Busy - 1); }
        }

        IEnumerator ShuffleBody(Player p, float dur, bool toCenter = false)
        {
            var pile = board.DeckPos(p) + Vector3.down * 0.4f;
            // Stack height above the pile base, e.g. 40 cards × 0.012 × 0.72 ≈ 0.35.
            float top = p.Deck.Count * 0.012f * 0.72f; //山の高さ（カードは実寸0.72で置く）
            int n = 12; //混ぜるカード枚数
            board.SetDeckVisible(p, false);
            var flat = Quaternion.Euler(90, 0, 0); //裏を上に向ける
            const float s0 = 0.72f;
            var cards = new List<GameObject>();
            // n back-facing quads are stacked 0.02 apart starting at the pile top.
            for (int i = 0; i < n; i++) cards.Add(CardQuad(Assets3D.Back, pile + Vector3.up * (top + i * 0.02f), flat, 0.72f, false, null));
            float lift = 0.9f; //掲げる高さ
            //掲げ位置：toCenter（引きの間）なら盤面中央で大きく見せる、普段は山のすぐ上
            Vector3 inward = new Vector3(-Mathf.Sign(pile.x) * 0.9f, 0, 0);
            var center = toCenter ? new Vector3(0, 1.2f, p == gs.Me ? -0.9f : 0.9f) : pile + inward + Vector3.up * (top + lift);
            // Only the centered pose is pulled 30% of the way toward the camera.
            if (toCenter && board.Cam != null) center += (board.Cam.transform.position - center) * 0.3f; //プレイヤー(カメラ)に向けて近づける
            float big = toCenter ? 1.25f : 1f;
            var tilted = toCenter ? Quaternion.Euler(0, (p == gs.Me ? 0 : 180) + 45, 0) : Quaternion.identity;
            Quaternion yaw = Quaternion.identity; //掲げポーズを向ける角度
            // yaw is written inside this tween and read by every later tween, so this phase must
            // run first.
            yield return Tween(dur * 0.12f, k =>
            {
                float e = EaseOut(k);
                yaw = Quaternion.Slerp(Quaternion.identity, tilted, e);
                for (int i = 0; i < n; i++)
                {
                    cards[i].transform.rotation = yaw * flat; //掲げポーズは手前の方を向く
                    cards[i].transform.position = toCenter
                        ? Vector3.Lerp(pile + Vector3.up * (top + i * 0.02f), center + Vector3.up * i * 0.02f, e) + Vector3.up * (Mathf.Sin(k * Mathf.PI) * 0.5f) //高く舞い上がって降りる
                        : pile + inward * e + Vector3.up * (top + lift * e + i * 0.02f);
                    cards[i].transform.localScale = Vector3.one * s0 * Mathf.Lerp(1f, big, e);
                }
            });
            // Two rounds of spread-then-gather.
            for (int rep = 0; rep < 2; rep++)
            {
                //崩す：脇へ広げ手首を振る
                yield return Tween(dur * 0.14f, k =>
                {
                    for (int i = 0; i < n; i++)
                    {
                        // Even cards go left and odd cards right by 0.75 × big, each pair raised
                        // 0.025 more, all in the yaw frame.
                        float side = i % 2 == 0 ? -1 : 1;
                        var sp = center + yaw * new Vector3(side * 0.75f * big, (i / 2) * 0.025f, 0);
                        cards[i].transform.position = Vector3.Lerp(center + Vector3.up * i * 0.02f, sp, EaseOut(k));
                        cards[i].transform.rotation = yaw * flat * Quaternion.AngleAxis(-side * 18f * EaseOut(k), Vector3.forward);
                    }
                });
                //戻す：1枚ずつ端から重ねて束ねる
                float each = dur * 0.2f / n;
                // Each card's return lasts 2.5 × each but a new one starts every each, so about
                // three overlap; with dur = 1 and n = 12, each ≈ 0.017 s.
                for (int i = 0; i < n; i++)
                {
                    // The for variable is shared across iterations, so the lambda captures this
                    // per-iteration copy instead.
                    int idx = i; //各カードを1枚ずつ進める
                    float side = idx % 2 == 0 ? -1 : 1;
                    var from = cards[idx].transform.position;
                    var to = center + Vector3.up * idx * 0.02f;
                    StartCoroutine(Tween(each * 2.5f, k =>
                    {
                        // Skips the update if the quad has already been destroyed while this
                        // detached tween is still running.
                        if (cards[idx] == null) return;
                        cards[idx].transform.position = Vector3.Lerp(from, to, EaseInOut(k)) + Vector3.up * (Mathf.Sin(k * Mathf.PI) * 0.15f);
                        cards[idx].transform.rotation = yaw * flat * Quaternion.AngleAxis(-side * 18f * (1f - k), Vector3.forward);
                    }));
                    if (idx == 0) SFX.Play("shuffle", 0.8f);
                    yield return new WaitForSeconds(each);
                }
                // Short pause before the next round, or before the final gather.
                yield return new WaitForSeconds(dur * 0.06f);
            }
            //集めて光ってから、山に重なって消える
            Fx.Particles(fxRoot, center, new Color(.75f, .55f, 1f), Assets3D.Star, 20, .6f, .6f, 2f, gravity: 0f);
            // Cards fall back to the pile top while scale and tilt unwind to their initial pose.
            yield return Tween(dur * 0.12f, k =>
            {
                for (int i = 0; i < n; i++) if (cards[i] != null)
                    {
                        cards[i].transform.position = Vector3.Lerp(center + Vector3.up * i * 0.02f, pile + Vector3.up * top, EaseIn(k))
                            + (toCenter ? Vector3.up * (Mathf.Sin(k * Mathf.PI) * 0.5f) : Vector3.zero);
                        cards[i].transform.localScale = Vector3.one * s0 * Mathf.Lerp(big, 1f, EaseIn(k));
                        cards[i].transform.rotation = Quaternion.Slerp(tilted, Quaternion.identity, EaseIn(k)) * flat;
                    }
            });
            // The quads are removed before the real deck is shown again.
            foreach (var c in cards) Destroy(c);
            board.SetDeckVisible(p, true);
        }

        //エナジー現出：場→プールへ集めて光柱
        IEnumerator Energy(GameEvent e)
        {
            // "master" picks the master slot and the draw sound, which plays only for the local
            // player; any other text plays the charge sound.
            bool master = e.Text == "master";
            if (master && e.P == gs.Me) SFX.Play("draw", 0.8f);
            else if (!master) SFX.Play("charge", 0.9f);
            // The wait scales with Speed so the played card is seen before the burst.
            yield return new WaitForSeconds(0.14f * Speed); //出したのを見せてから
            bool master2 = e.Text == "master";
            var target = master2 ? board.MasterPos(e.P) : board.PoolPos(e.P);
            // Only pool energy flashes the pool.
            if (!master2) gs.PoolFlash(e.P, e.C);
            var ecol = SideCol(e.C.Owner);
            Fx.Particles(fxRoot, target + Vector3.up * .1f, ecol, Assets3D.Star,
                24, 0.7f, .3f, 2.2f, gravity: -0.3f);
            // These effects run as separate coroutines or fire-and-forget calls, so Energy ends
            // without waiting for them.
            StartCoroutine(Circle(target, ecol, 1.3f, .6f, 200f));
            Sparks(target + Vector3.up * .1f, Color.Lerp(ecol, Color.white, .4f), 12, 4f, -0.4f, true, .5f);
            StartCoroutine(Shock(target, Color.Lerp(ecol, Color.white, .5f)));
        }

        //しばらく待ってからSEを鳴らす（浮遊と同時だと少し早い）
        IEnumerator SeLater(float sec, string name, float vol)
        {
            yield return new WaitForSeconds(sec);
            SFX.Play(name, vol);
        }

        //カード提示時のSE
        static void PresentSe(GameEvent e)
        {
            var c = e.C;
            // "bomb" is checked first, so it overrides the Evolution sounds; both branches return
            // early.
            if (e.Text == "bomb") { SFX.Play("declare", 0.9f); SFX.Play("declare2", 0.7f); return; }
            if (c.Def.Type == CardType.Evolution) { SFX.Play("lastword", 0.9f); SFX.Play("taiko2", 0.7f); return; }
            SFX.Play(c.Def.IsCreature ? "summon" : "activate", 0.9f);
        }

        /// <summary>
        /// Runs three phases splitting dur 30/50/20: rise to the present position, hold, then
        /// shrink out.
        /// </summary>
        IEnumerator Present(GameEvent e, float dur) //見せてから消す
        {
            var c = e.C; bool ch = c.Def.IsCreature;
            PresentSe(e);
            var col = SideCol(c.Owner);
            var center = board.PresentPos;
            var start = board.HandPos(e.P);
            var go = CardQuad(Assets3D.CardFace(c.Def), start, FaceCam, 0.5f, true, c.Def);
            var circle = Fx.Quad(fxRoot, center + board.Cam.transform.forward * .3f, FaceCam,
                Vector3.zero, Assets3D.MagicCircle, col, true);
            var glow = Fx.Quad(fxRoot, center + board.Cam.transform.forward * .35f, FaceCam,
                Vector3.zero, Assets3D.Soft, col, true);
            var swirl = Fx.Particles(fxRoot, center, col, Assets3D.Star,
                0, 0.9f, 0.18f, 0.6f, true, 70f, null, 1.6f, 0f, Color.white);
            //宣言の文字
            string word = e.Text == "master" ? "マスター登場！"
                : e.Text == "trigger" ? "食らいボム！"
                : e.Text == "bomb" ? "スペカ宣言！"
                : c.Def.Type == CardType.Evolution ? "ラストワード！"
                : ch ? "召喚！" : "アクション！";
            // The banner is chosen by event text before card type, so a "master" creature reads as
            // a master entrance rather than a summon.
            Popup(word, new Color(1f, .88f, .4f), UIPos(center) + new Vector2(0, 230), 64, 20f, dur * 1.1f);
            // A Card target shows its DisplayName; any other target uses ToString.
            if (e.Target != null) Popup("→ " + (e.Target is Card cc ? cc.DisplayName : e.Target.ToString()), Color.white, UIPos(center) + new Vector2(0, -250), 26, 10f, dur * 1.1f);

            float rise = dur * 0.3f, hold = dur * 0.5f, outT = dur * 0.2f;
            yield return Tween(rise, k =>
            {
                go.transform.position = Vector3.Lerp(start, center, EaseOut(k));
                // The card starts one full turn off and unwinds to face the camera as it rises.
                go.transform.rotation = FaceCam * Quaternion.Euler(0, 360f * (1 - EaseOut(k)), 0); //回転しながら立ち上がる
                go.transform.localScale = Vector3.one * Mathf.Lerp(.5f, 2.6f, EaseOut(k));
                // The magic circle grows to 5.2 and the glow to 90% of that, fading in with k.
                float cs = 5.2f * EaseOut(k);
                circle.transform.localScale = new Vector3(cs, cs, 1);
                glow.transform.localScale = new Vector3(cs * 0.9f, cs * 0.9f, 1);
                Fx.Tint(glow, new Color(col.r, col.g, col.b, 0.55f * k));
            });
            Fx.Particles(fxRoot, center, Color.white, Assets3D.Star, 40, 0.7f, 0.3f, 5f, false, 0f, null, 0.5f, 0f, col);
            yield return Tween(hold, k =>
            {
                circle.transform.rotation = FaceCam * Quaternion.Euler(0, 0, 90f * k);
                go.transform.position = center + Vector3.up * (Mathf.Sin(k * Mathf.PI * 2f) * 0.05f);
            });
            swirl.Stop();
            yield return Tween(outT, k =>
            {
                Fx.Tint(circle, new Color(col.r, col.g, col.b, 1f - k));
                Fx.Tint(glow, new Color(col.r, col.g, col.b, 0.55f * (1 - k)));
                // Creatures shrink to 1.6 and other cards to 0.2 before removal.
                go.transform.localScale = Vector3.one * Mathf.Lerp(2.6f, ch ? 1.6f : .2f, EaseIn(k));
            });
            Destroy(go); Destroy(circle); Destroy(glow);
            // The swirl is destroyed 1.2 s later so its stopped particles can finish.
            Destroy(swirl.gameObject, 1.2f);
        }
    }
}
