/*
 * Plays the on-screen effects for cards and duels: a full-screen cut-in when a card is presented,
 * a lighter name banner, the landing burst when a creature arrives on the board, and a keyword
 * burst after that landing. Most effects are coroutines that build temporary UI or 3D effect
 * nodes, animate them with Tween callbacks, and then destroy them. PresentUI pushes PresentUntil
 * forward, and SummonName waits while LineCutInUntil is in the future, so those two timestamps
 * keep overlapping effects apart. It also builds and caches two procedural textures: a streak
 * texture for speed lines and per-character letter textures.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Melranex;

namespace EvlaRix
{
    public partial class FX3D : MonoBehaviour
    {
        // ================= CARD ↔ PLAYER カットイン =================
        IEnumerator PresentUI(GameEvent e, float dur)
        {
            // Takes the larger of the current and new end time, so a short cut-in never cuts short
            // a longer presentation that is already running.
            PresentUntil = Mathf.Max(PresentUntil, Time.time + dur);
            var c = e.C;
            bool cr = c.Def.IsCreature;
            PresentSe(e);
            Color col = SideCol(c.Owner);
            Vector2 center = ViewCenter() + new Vector2(0, 40);
            var root = NewNode("cutin");
            root.sizeDelta = new Vector2(10, 10);
            root.localPosition = center;
            // 画面を暗くする背景
            var plate = U.Panel(ui, new Color(0, 0, 0, 0), "cutinDim");
            U.Stretch(plate.rectTransform, 0, 0, 0, 0);
            plate.raycastTarget = false;
            // Moving the plate to root's current index pushes root up by one, so the dimmer draws
            // directly beneath the cut-in.
            plate.transform.SetSiblingIndex(root.GetSiblingIndex());
            var glow = RawUI(root, Assets3D.Soft, new Vector2(820, 820),
                new Color(col.r, col.g, col.b, 0));
            var magic = RawUI(root, Assets3D.MagicCircle, new Vector2(700, 700),
                new Color(col.r, col.g, col.b, 0));
            var innerCircle = RawUI(root, Assets3D.MagicCircle, new Vector2(460, 460),
                new Color(1, 1, 1, 0));
            var card = RawUI(root, Assets3D.CardFace(c.Def), new Vector2(300, 419), Color.white);
            card.material = Assets3D.FoilUI(c.Def);
            var white = RawUI(card.rectTransform, null, new Vector2(300, 419),
                new Color(1, 1, 1, 0.95f));
            // 散る星
            var stars = new List<(RawImage im, Vector2 dir, float spd)>();
            // Eighteen stars, each with a random unit direction and a speed between 200 and 420.
            // They stay invisible (alpha 0) until the hold phase.
            for (int i = 0; i < 18; i++)
            {
                var im = RawUI(root, Assets3D.Star, new Vector2(46, 46),
                    new Color(1, 1, 1, 0));
                float a = UnityEngine.Random.value * Mathf.PI * 2;
                stars.Add((im, new Vector2(Mathf.Cos(a), Mathf.Sin(a)),
                    UnityEngine.Random.Range(200f, 420f)));
            }

            // The headline is chosen in priority order: the "trigger" and "bomb" texts win over
            // card type, then Evolution, then creature, and anything else gets the last label.
            string top = e.Text == "trigger" ? "食らいボム"
                : e.Text == "bomb" ? "スペカ宣言"
                : c.Def.Type == CardType.Evolution ? "ラストワード"
                : cr ? "召喚" : "アクション";

            // 斜め帯
            var band = RawUI(root, MD.Streak, new Vector2(2600, 300),
                new Color(col.r, col.g, col.b, 0));
            // The two streak bands are moved to sibling indices 0 and 1, so they draw behind the
            // glow, circles and card that were created earlier.
            band.transform.SetAsFirstSibling();
            var band2 = RawUI(root, MD.Streak, new Vector2(2600, 60), new Color(1, 1, 1, 0));
            band2.transform.SetSiblingIndex(1);

            var lt = U.Label(root, top, 60, Color.white, TextAnchor.MiddleCenter, false, 8);
            lt.fontStyle = FontStyle.Bold;
            lt.lineSpacing = 0.85f;
            // 縁取り＋下影で明るい背景に沈まないようにする。
            U.Outline(lt.gameObject, new Color(0.05f, 0.25f, 0.50f, 0.95f), 3f);
            var sh = lt.gameObject.AddComponent<Shadow>();
            sh.effectDistance = new Vector2(0, -4);
            lt.rectTransform.sizeDelta = new Vector2(760, 160);
            lt.rectTransform.anchoredPosition = new Vector2(0, 318);
            // カード名プレート
            var np = U.Panel(root, new Color(0.02f, 0.06f, 0.14f, 0.92f), "namePlate");
            np.raycastTarget = false;
            np.rectTransform.anchorMin = np.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            np.rectTransform.sizeDelta = new Vector2(560, 52);
            np.rectTransform.anchoredPosition = new Vector2(0, -246);
            U.Outline(np.gameObject, new Color(MD.Cyan.r, MD.Cyan.g, MD.Cyan.b, 0.8f), 1.5f);
            // FillLabel fills the plate's rect, so the card name is centred in the 560×52 plate.
            var nm = U.FillLabel(np.rectTransform, c.Def.Name, 26, Color.white,
                TextAnchor.MiddleCenter, 6);
            nm.fontStyle = FontStyle.Bold;
            // 対象があれば矢印表示
            if (e.Target != null)
            {
                // A Card target shows its DisplayName. Any other target object falls back to
                // ToString().
                var tl = U.Label(root, "→ " + (e.Target is Card tc ? tc.DisplayName : e.Target.ToString()),
                    28, Color.white, TextAnchor.MiddleCenter, true, 14);
                U.Outline(tl.gameObject, Color.black, 2f);
                tl.rectTransform.sizeDelta = new Vector2(620, 50);
                tl.rectTransform.anchoredPosition = new Vector2(0, -255);
            }
            // カードの降下開始位置（発動者の手札の方向）
            Vector2 start = e.P == gs.Me
                ? new Vector2(center.x, -ui.rect.height * 0.5f + 60)
                : new Vector2(center.x, ui.rect.height * 0.5f - 60);
            // For "master" events, the card flies in from the player's master position on the
            // board instead of from their hand edge.
            if (e.Text == "master") start = UIPos(board.MasterPos(e.P));

            // The duration is split 30/50/20 across enter, hold and exit. For example, dur = 2
            // gives 0.6 s in, 1.0 s hold and 0.4 s out, which sums back to dur.
            float inT = dur * 0.3f;
            float hold = dur * 0.5f;
            float outT = dur * 0.2f;

            // 演出開始時に粒子を炸裂
            Fx.Particles(null, board.PresentPos, col, Assets3D.Star, 30, 0.8f, 0.3f, 4f,
                false, 0f, null, 0.8f, 0f, Color.white, true, 0.5f, false);
            // The last-but-one argument turns on the heavier decoration for Evolution cards and
            // for the bomb, trigger and master texts.
            CutInDeco(root, card, col, inT,
                c.Def.Type == CardType.Evolution || e.Text == "bomb" || e.Text == "trigger" || e.Text == "master",
                true);

            // The bomb case restyles the headline and hides the name plate before the tween runs.
            // SpellDeclareDeco then runs in parallel with the rest of this coroutine for the same
            // dur.
            if (e.Text == "bomb")
            {
                // スペカ宣言は明朝・金文字・赤縁にして、名前プレートは隠す
                lt.text = "スペカ宣言";
                lt.font = CardArt.Mincho;
                lt.color = new Color(1f, 0.9f, 0.55f);
                foreach (var ol in lt.GetComponents<Outline>())
                    ol.effectColor = new Color(0.5f, 0.04f, 0.1f, 0.95f);
                np.gameObject.SetActive(false);
                plate.color = new Color(0.1f, 0f, 0.05f, 0f);
                StartCoroutine(SpellDeclareDeco(root, e, dur));
            }

            // 登場イン
            yield return Tween(inT, k =>
            {
                // k is linear progress from 0 to 1. e2 is its eased value, used for motion. The
                // fades below use k directly.
                float e2 = EaseOut(k);
                // The start position is taken relative to center because the card is a child of
                // root, which sits at center.
                card.rectTransform.anchoredPosition =
                    Vector2.Lerp(start - center, Vector2.zero, e2);
                card.transform.localScale = Vector3.one * Mathf.Lerp(0.35f, 1f, e2);
                // The Y angle goes from 360 to 0, so the card makes one full turn while it lands
                // face-on.
                card.transform.localRotation = Quaternion.Euler(0, 360 * (1 - e2), 0);
                // The white overlay starts almost opaque and fades linearly, so the card looks
                // like it flashes in.
                white.color = new Color(1, 1, 1, 0.95f * (1f - k));
                plate.color = new Color(0, 0, 0, 0.35f * k);
                glow.color = new Color(col.r, col.g, col.b, 0.6f * k);
                magic.color = new Color(col.r, col.g, col.b, k);
                innerCircle.color = new Color(1, 1, 1, 0.7f * k);
                magic.transform.localScale = Vector3.one * e2;
                innerCircle.transform.localScale = Vector3.one * e2;
                lt.transform.localScale = Vector3.one * (1 + 0.8f * (1 - e2));
                band.color = new Color(col.r, col.g, col.b, 0.55f * e2);
                band.transform.localScale = new Vector3(1, e2, 1);
                band2.color = new Color(1, 1, 1, 0.8f * e2);
                band2.rectTransform.anchoredPosition =
                    new Vector2(Mathf.Lerp(-1400, 0, e2), 0);
                np.transform.localScale = new Vector3(e2, 1, 1);
            });
            // 滞留（回転リング＋揺れ）
            yield return Tween(hold, k =>
            {
                // The outer and inner circles turn in opposite directions, by 70° and −110° over
                // the hold.
                magic.transform.localRotation = Quaternion.Euler(0, 0, 70 * k);
                innerCircle.transform.localRotation = Quaternion.Euler(0, 0, -110 * k);
                // Sin(k·4π) gives two full pulses of ±6% glow scale during the hold.
                glow.transform.localScale = Vector3.one * (1 + 0.06f * Mathf.Sin(k * Mathf.PI * 4));
                card.rectTransform.anchoredPosition =
                    new Vector2(0, Mathf.Sin(k * Mathf.PI * 2) * 6);
                foreach (var s in stars)
                {
                    // Each star moves out from radius 120 to 120 + spd. Its alpha and scale follow
                    // sin(kπ), so they peak halfway through the hold and are zero at both ends.
                    s.im.rectTransform.anchoredPosition =
                        s.dir * (120 + s.spd * k);
                    s.im.color = new Color(1, 1, 1, Mathf.Sin(k * Mathf.PI));
                    s.im.transform.localScale = Vector3.one * (0.6f + 0.6f * Mathf.Sin(k * Mathf.PI));
                }
            });
            // アウト
            var cg = root.GetComponent<CanvasGroup>();
            yield return Tween(outT, k =>
            {
                // Fading the CanvasGroup fades every child of root together. The plate is not a
                // child, so it is faded separately below.
                cg.alpha = 1f - k;
                band.transform.localScale = new Vector3(1, 1 - k, 1);
                band2.rectTransform.anchoredPosition =
                    new Vector2(Mathf.Lerp(0, 1400, EaseIn(k)), 0);
                plate.color = new Color(0, 0, 0, 0.35f * (1f - k));
                // Creatures shrink to 0.6 and sink toward the owner's side (−160 for gs.Me, +160
                // otherwise). Non-creatures shrink to 0.2 in place.
                card.transform.localScale = Vector3.one * Mathf.Lerp(1, cr ? 0.6f : 0.2f, EaseIn(k));
                card.rectTransform.anchoredPosition = new Vector2(0,
                    cr ? Mathf.Lerp(0, e.P == gs.Me ? -160 : 160, EaseIn(k)) : 0);
            });
            // Both nodes are destroyed, because the plate lives outside root's hierarchy.
            Destroy(root.gameObject);
            Destroy(plate.gameObject);
        }

        /// <summary>
        /// Creates a non-raycasting RawImage centred in its parent at the given size and tint. A
        /// null texture gives a plain tinted rectangle, as used for the white flash.
        /// </summary>
        RawImage RawUI(RectTransform parent, Texture tex, Vector2 size, Color col)
        {
            var im = U.Rect("ri", parent).gameObject.AddComponent<RawImage>();
            im.texture = tex;
            im.color = col;
            im.raycastTarget = false;
            im.rectTransform.anchorMin = im.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            im.rectTransform.sizeDelta = size;
            im.rectTransform.anchoredPosition = Vector2.zero;
            return im;
        }

        bool IsPlainSummon(GameEvent e)
        {
            // Returns true only for a creature card whose event text is neither "trigger" nor
            // "bomb".
            return e.C != null && e.C.Def.IsCreature && e.Text != "trigger" && e.Text != "bomb";
        }

        bool IsOppBombBreaker(GameEvent e)
        {
            // Returns true for a non-null creature card played by any player other than gs.Me.
            return e.C != null && e.P != gs.Me && e.C.Def.IsCreature;
        }

        // 名前だけの軽量カットイン
        IEnumerator SummonName(GameEvent e)
        {
            // 派手なカットインと重ならせない
            while (Time.unscaledTime < LineCutInUntil) yield return null;
            // This uses unscaled time for the wait above, so the wait ignores Time.timeScale. The
            // later hold uses WaitForSeconds, which is scaled and also multiplied by Speed.
            SFX.Play("summon", 0.8f, 1f);
            var root = NewNode("summonName");
            root.sizeDelta = new Vector2(760, 64);
            root.localPosition = ViewCenter() + new Vector2(0, -150);
            var pl = MD.Raw(root, MD.Streak, new Color(0.02f, 0.08f, 0.2f, 0.95f), "raw");
            U.Stretch(pl.rectTransform, 0, 0, 0, 0);
            // The bar is anchored to the bottom edge across the full width with a height of 3,
            // giving a thin accent line under the banner.
            var bar = MD.Raw(root, MD.Streak, new Color(MD.Cyan.r, MD.Cyan.g, MD.Cyan.b, 0.9f), "raw");
            bar.rectTransform.anchorMin = new Vector2(0, 0);
            bar.rectTransform.anchorMax = new Vector2(1, 0);
            bar.rectTransform.sizeDelta = new Vector2(0, 3);
            var t = U.FillLabel(root, e.C.Def.Name, 30, Color.white, TextAnchor.MiddleCenter, 4);
            t.fontStyle = FontStyle.Bold;
            U.Outline(t.gameObject, new Color(0, 0.1f, 0.25f, 0.9f), 2f);
            var cg = root.GetComponent<CanvasGroup>();
            // The banner fades in over 0.15 s while it grows vertically from a flat line, then
            // holds for 0.9·Speed and fades out over 0.25 s.
            yield return Tween(0.15f, k =>
            {
                cg.alpha = k;
                root.localScale = new Vector3(1, k, 1);
            });
            yield return new WaitForSeconds(0.9f * Speed);
            yield return Tween(0.25f, k => cg.alpha = 1 - k);
            Destroy(root.gameObject);
        }

        // ================= カード着地 =================
        IEnumerator Summon(GameEvent e)
        {
            // カードがまだスポーンしていなければ出るまで待つ
            float t0 = Time.time;
            while (board.Obj(e.C) == null && Time.time - t0 < 0.6f) yield return null;
            // If the board object still has not appeared after about 0.6 s, the landing effect is
            // skipped. A card that is still flying is waited on for up to 1.2 s, and then the
            // effect plays anyway.
            var obj = board.Obj(e.C);
            if (obj == null) yield break;
            t0 = Time.time;
            while (obj.Flying && Time.time - t0 < 1.2f) yield return null;

            Vector3 p = obj.TPos;
            Color col = SideCol(e.C.Owner);
            // Cost 7 or more, or any Evolution card, gives the heavier variant. For example, cost
            // 6 gives the 4-unit shock and 18 sparks, while cost 7 gives 6.5 units and 40 sparks.
            bool big = e.C.Def.Cost >= 7 || e.C.Def.Type == CardType.Evolution;
            SFX.Play(big ? "land_high" : "land", 1f, 1f);
            board.Shake(big ? 0.35f : 0.12f, big ? 0.35f : 0.18f);
            if (big)
            {
                board.FovKick(5);
                Flash(new Color(1, 1, 1, 0.35f), 0.25f);
            }
            // 着地の衝撃波
            StartCoroutine(Shock(p, Color.Lerp(col, Color.white, 0.55f),
                big ? 6.5f : 4f, 0.45f, true,
                new Color(col.r, col.g, col.b, 0.42f)));
            StartCoroutine(DelayedShock(p, col, big ? 9f : 5.5f, 0.55f, 0.07f, true));
            StartCoroutine(Circle(p, col, big ? 4.2f : 3f, 0.9f, 120));
            // In auto-test runs, the loop claims the first free key of Land0 and Land1. This gives
            // at most two landing screenshots for as long as those keys stay in shots.
            if (App.I != null && App.I.AutoTest)
                for (int i = 0; i < 2; i++)
                    if (!shots.ContainsKey("Land" + i))
                    {
                        shots["Land" + i] = 1;
                        StartCoroutine(ShotAfter(0.14f, "fx3d_Land_" + i));
                        break;
                    }
            // 光柱
            if (big) StartCoroutine(Pillar(p, Color.Lerp(col, Color.white, 0.4f), 7f, 0.8f));
            else StartCoroutine(Pillar(p, new Color(col.r, col.g, col.b, 0.55f), 3.2f, 0.55f));
            // 文明色の衝撃波
            Color mc = Assets3D.ColorOf(e.C.Def.Civ);
            StartCoroutine(DelayedShock(p, Color.Lerp(mc, Color.white, 0.3f),
                big ? 7.5f : 4.6f, 0.6f, 0.12f, true));
            Fx.Particles(fxRoot, p + Vector3.up * 0.2f, mc, Assets3D.Star, big ? 36 : 18, 1.3f, 0.2f, 1.6f,
                false, 0f, null, 0.7f, -0.45f, Color.white, true, 0.5f, true);
            // スパーク（着地後に一拍おいて散らせる）
            Sparks(p + Vector3.up * 0.15f, Color.Lerp(mc, Color.white, 0.4f),
                big ? 40 : 18, big ? 9f : 6f, 0.8f, true, 0.45f);
            if (big) ScreenLines(new Color(1, 1, 1, 0.3f), 0.35f);
            // 足もとに舞い上がる土煙
            Fx.Particles(fxRoot, p + Vector3.up * 0.35f, new Color(0.85f, 0.9f, 1f, 0.7f), Assets3D.Soft,
                big ? 60 : 34, 0.7f, 0.5f, big ? 5f : 3.4f,
                false, 0f, null, 0.5f, 0f, null, true, 0.5f, true);
            Fx.Particles(fxRoot, p + Vector3.up * 0.35f, col, Assets3D.Star,
                big ? 70 : 36, 1f, 0.26f, big ? 5f : 3.2f,
                false, 0f, null, 0.5f, 0.4f, Color.white, true, 0.5f, true);
            // Hands the unit's drop and pop values to the board object, which animates from them
            // after the impact.
            obj.UnitDrop = 2.2f;
            obj.UnitPop = 0f;
            if (e.C.Def.Type == CardType.Evolution)
                GlowPopup("ラストワード！", SideCol(e.C.Owner), UIPos(p) + new Vector2(0, 170), 46, 50f, 1.4f);
            // The keyword burst starts as its own coroutine, so Summon does not wait for its
            // 0.25·Speed delay.
            if (e.C.HasKw("カリスマ"))
                StartCoroutine(CharismaBurst(p));
        }

        IEnumerator CharismaBurst(Vector3 pos)
        {
            // The delay is scaled by Speed, so the burst stays in step with the landing at any
            // playback speed.
            yield return new WaitForSeconds(0.25f * Speed);
            Color red = new Color(1f, 0.12f, 0.24f);
            Flash(new Color(1, 0.1f, 0.2f, 0.16f), 0.25f);
            StartCoroutine(Shock(pos, Color.Lerp(red, Color.white, 0.3f), 5f, 0.5f, true,
                new Color(red.r, red.g, red.b, 0.4f)));
            StartCoroutine(Circle(pos, red, 3.6f, 1.1f, 200));
            StartCoroutine(Pillar(pos, red, 6f, 0.9f));
            Fx.Particles(fxRoot, pos + Vector3.up * 0.3f, red, Assets3D.Star, 40, 1.1f, 0.22f, 3.2f,
                false, 0f, null, 0.6f, -0.4f, Color.white, true, 0.5f, true);
            GlowPopup("カリスマ", red, UIPos(pos) + new Vector2(0, 170), 46, 50f, 1.4f);
            // Only the first keyword burst in a test run is captured, because the key is recorded
            // before the shot is taken.
            if (App.I != null && App.I.AutoTest && !shots.ContainsKey("charismaBurst"))
            {
                shots["charismaBurst"] = 1;
                StartCoroutine(ShotAfter(0.30f, "fx3d_charismaBurst"));
            }
        }

        public void DuelStart(string myAv, string cpuAv)
        {
            // With effects disabled, only the start sound plays and no cut-in is built.
            if (!Enabled)
            {
                SFX.Play("duel_start", 1f, 1f);
                return;
            }
            StartCoroutine(DuelCutIn(myAv, cpuAv, "DUEL", 0, null));
        }

        static Texture2D SpeedTex
        {
            get
            {
                // The texture is built once and then shared through the static field. The fixed
                // seed 7 makes the pattern the same every time.
                if (speedTex != null) return speedTex;
                int w = 512, h = 256;
                var tx = new Texture2D(w, h, TextureFormat.RGBA32, false);
                // Repeat wrapping lets the streaks tile and scroll horizontally with no seam.
                tx.wrapMode = TextureWrapMode.Repeat;
                speedTex = tx;
                var px = new Color[w * h];
                var rng = new System.Random(7);
                for (int y = 0; y < h; y++)
                {
                    // 行ごとの明るさ・本数にムラ（アニメ集中線）
                    float bright = rng.NextDouble() < 0.35 ? (float)rng.NextDouble() * 0.9f
                        : (float)rng.NextDouble() * 0.12f;
                    int n = 1 + rng.Next(3);
                    var ph = new float[n]; var len = new float[n];
                    for (int i = 0; i < n; i++)
                    {
                        ph[i] = (float)rng.NextDouble();
                        // Each row has 1 to 3 streaks. Each streak has a random phase and a length
                        // between 0.2 and 0.8 of the width.
                        len[i] = 0.2f + (float)rng.NextDouble() * 0.6f;
                    }
                    for (int x = 0; x < w; x++)
                    {
                        float u = (float)x / w;
                        float a = 0;
                        for (int i = 0; i < n; i++)
                        {
                            // Repeat wraps the distance, so a streak that passes the right edge
                            // continues from the left. This keeps the row seamless.
                            float d = Mathf.Repeat(u - ph[i], 1f);
                            if (d < len[i])
                                a = Mathf.Max(a, Mathf.Sin(d / len[i] * Mathf.PI));
                        }
                        px[y * w + x] = new Color(1, 1, 1, a * bright);
                    }
                }
                speedTex.SetPixels(px);
                speedTex.Apply();
                return speedTex;
            }
        }

        // 筆文字風の字テクスチャ（R=斜体化した字、G=近いぼかし、B=遠いぼかし）
        static Texture2D SaberLetter(char ch)
        {
            // Results are cached per character. A cached entry that has been destroyed (compares
            // as null) is rebuilt.
            if (saberTex.TryGetValue(ch, out var cached) && cached != null) return cached;
            // The glyph is rendered once through the UI into a 360×400 source, and only the alpha
            // channel is read back.
            var src = CardArt.RenderUI(parent =>
            {
                var t = U.Rect("letter", parent);
                t.sizeDelta = new Vector2(360, 400);
                var lt = U.FillLabel(t, ch.ToString(), 230, Color.white,
                    TextAnchor.MiddleCenter, 0, false);
                lt.font = DeckEditor.FontDB;
                lt.fontStyle = FontStyle.Bold;
                return t;
            }, 360, 400);
            var sp = src.GetPixels();
            // 左へ傾ける（x' = x − (y − cy)*0.22 を線形補間でサンプル）
            float[] a = new float[360 * 400];
            for (int y = 0; y < 400; y++)
                for (int x = 0; x < 360; x++)
                {
                    // The shear depends on the row. At y = 200 there is no shift, and at y = 399
                    // each pixel samples 43.78 pixels to its left. Neighbouring pixels are blended
                    // linearly, and samples outside the image count as 0.
                    float sx = x - (y - 200f) * 0.22f;
                    int x0 = Mathf.FloorToInt(sx), x1 = x0 + 1;
                    float f = sx - x0;
                    float v0 = (x0 >= 0 && x0 < 360) ? sp[y * 360 + x0].a : 0;
                    float v1 = (x1 >= 0 && x1 < 360) ? sp[y * 360 + x1].a : 0;
                    // Alpha is boosted by 1.4 and clamped, which thickens anti-aliased edges into
                    // solid strokes.
                    a[y * 360 + x] = Mathf.Clamp01(Mathf.Lerp(v0, v1, f) * 1.4f);
                }

            float[] nearBlur = BoxBlur(a, 360, 400, 6, 2);
            float[] farBlur = BoxBlur(a, 360, 400, 22, 3);
            // The maxima start at 0.001, so the normalising divisions below stay finite even for
            // an empty glyph.
            float nearMax = 0.001f, farMax = 0.001f;
            for (int i = 0; i < a.Length; i++)
            {
                nearMax = Mathf.Max(nearMax, nearBlur[i]);
                farMax = Mathf.Max(farMax, farBlur[i]);
            }
            var px = new Color[360 * 400];
            for (int i = 0; i < a.Length; i++)
                px[i] = new Color(a[i], Mathf.Clamp01(nearBlur[i] / nearMax * 1.1f),
                    Mathf.Clamp01(farBlur[i] / farMax), 1f);

            var tx = new Texture2D(360, 400, TextureFormat.RGBA32, false);
            tx.wrapMode = TextureWrapMode.Clamp;
            tx.SetPixels(px);
            tx.Apply();
            saberTex[ch] = tx;
            // The temporary render is released once its pixels have been copied, so only the
            // cached letter texture stays alive.
            Destroy(src);
            return tx;
        }
    }
}
