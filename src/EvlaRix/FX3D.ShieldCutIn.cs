/*
 * Plays two effects of the board view as coroutines on the partial FX3D behaviour. ShieldCutIn
 * builds a temporary UI cut-in for a card leaving a shield. It holds the cut-in on screen while
 * the game state may be asking a trigger question, then shrinks it away. Unless the card was spent
 * as a bomb, it then passes the card to LightToHand. It shares HandHold, JustShown and
 * ShieldCutCard with the rest of the view. FinishStrike animates a unit charging and lunging at
 * the loser's side, then a slowed-time impact burst; it changes Time.timeScale only inside a try
 * block whose finally restores it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Melranex;
using UnityEngine;
using UnityEngine.UI;

namespace EvlaRix
{
    public partial class FX3D : MonoBehaviour
    {
        // 食らいボム
        IEnumerator ShieldCutIn(Card c, Vector2 fromUI, bool oppBomb = false)
        {
            // Speed is read once, so every timing below scales by the value it had when the cut-in
            // started.
            float speed = Speed;
            // An opponent's bomb always counts as a bomb; the card's own definition is only
            // checked for one's own shields.
            bool bomb = oppBomb || c.Def.Has("食らいボム");
            if (!oppBomb)
            {
                // Both entries expire 60 seconds ahead, well past any cut-in; on the used-bomb
                // path they are removed explicitly near the end.
                gs.HandHold[c] = Time.time + 60f;
                gs.JustShown[c] = Time.time + 60f;
                // The pause before the cut-in appears happens only for one's own shields; an
                // opponent's bomb shows at once.
                yield return new WaitForSeconds(0.75f * speed);
            }
            var col = bomb ? new Color(1f, 0.78f, 0.25f) : new Color(0.45f, 0.75f, 1f);
            RectTransform root = NewNode("shieldCut");
            root.sizeDelta = new Vector2(10f, 10f);
            Vector2 center = ViewCenter() + new Vector2(0f, 20f);
            root.localPosition = center;
            // 相手の食らいボム中は自分の盾を振るわせない
            if (!oppBomb) ShieldCutCard = c;
            Image band = U.Panel(root, bomb ? new Color(0.2f, 0.08f, 0.02f, 0.9f) : new Color(0.05f, 0.1f, 0.22f, 0.85f), "band");
            band.raycastTarget = false;
            RectTransform brt = band.rectTransform;
            // The band is 2600 wide, well beyond the 1920-wide bolt layer, so its tilted ends stay
            // out of view; bombs get a taller band.
            brt.sizeDelta = new Vector2(2600f, bomb ? 360f : 300f);
            brt.localRotation = Quaternion.Euler(0f, 0f, -6f);
            RawImage streaks = MD.Raw(brt, SpeedTex, new Color(1f, 1f, 1f, 0.35f), "lines");
            U.Stretch(streaks.rectTransform, 0f);
            // A uvRect 3 wide repeats the streak texture three times across the band; the hold
            // loop scrolls its x offset to make the lines move.
            streaks.uvRect = new Rect(0, 0, 3f, 1.4f);
            // ey is 1 and then 0, which anchors one edge strip to the band's top and one to its
            // bottom; the stretched anchors with a zero width make each strip span the band.
            foreach (float ey in new[] { 1f, 0f })
            {
                Image e = U.Panel(brt, col, "edge");
                e.raycastTarget = false;
                RectTransform et = e.rectTransform;
                et.anchorMin = new Vector2(0f, ey);
                et.anchorMax = new Vector2(1f, ey);
                et.sizeDelta = new Vector2(0f, bomb ? 6f : 4f);
                et.anchoredPosition = Vector2.zero;
            }
            BoltGraphic bolts = null;
            var rnd = new System.Random();
            if (bomb)
            {
                // The bolt layer exists only for bombs, and the hold loop uses its null check to
                // decide whether strikes, flash and glow run at all.
                bolts = U.Rect("bolts", root).gameObject.AddComponent<BoltGraphic>();
                RectTransform bt = bolts.rectTransform;
                bt.anchorMax = bt.anchorMin = new Vector2(0.5f, 0.5f);
                bt.sizeDelta = new Vector2(1920f, 1080f);
            }
            // nextStrike is in hold-loop seconds, and starting at 0 makes the first loop frame
            // strike again right after the entry strike.
            float nextStrike = 0f;
            float strikeFlash = 0f;
            // One strike from above the view down to the spot the shield left, and a flash that
            // the hold loop below fades.
            void FlashEmptyShieldPile()
            {
                // The target is taken relative to center because root sits at center, so strike
                // points are in root-local space.
                Vector2 to = UIPos(board.ShieldPos(c.Owner, c)) - center;
                // The start x is within 300 of the target's x, so a target at x 100 gets a start
                // anywhere from -200 to 400, always at height 560.
                Vector2 from = new Vector2(to.x + (float)(rnd.NextDouble() * 2 - 1) * 300f, 560f);
                bolts.Strikes.Add(BoltGraphic.Make(from, to, 4f, col, rnd, 0.3f));
                strikeFlash = 1f;
            }
            Image flash = U.Panel(root, new Color(1f, 1f, 1f, 0f), "flash");
            flash.raycastTarget = false;
            flash.rectTransform.sizeDelta = new Vector2(4000f, 3000f);
            // The glow starts fully transparent; only the bomb branch of the hold loop gives it
            // alpha.
            RawImage glow = RawUI(root, MD.Radial, new Vector2(560f, 560f), new Color(col.r, col.g, col.b, 0f));
            RawImage icon = RawUI(root, Assets3D.CardFace(c.Def), new Vector2(250f, 349f), Color.white);
            icon.material = Assets3D.FoilUI(c.Def);
            Text head = U.Label(root, bomb ? "食らいボム！" : "SHIELD → HAND", bomb ? 52 : 34,
                bomb ? col : new Color(0.85f, 0.95f, 1f));
            head.fontStyle = FontStyle.BoldAndItalic;
            head.raycastTarget = false;
            if (bomb) head.font = CardArt.Mincho;
            head.horizontalOverflow = HorizontalWrapMode.Overflow;
            head.rectTransform.sizeDelta = new Vector2(600f, 70f);
            head.rectTransform.anchoredPosition = new Vector2(-330f, bomb ? 115f : 95f);
            head.rectTransform.localRotation = Quaternion.Euler(0f, 0f, -6f);
            U.Outline(head.gameObject, bomb ? new Color(0.35f, 0.1f, 0f) : new Color(0.05f, 0.15f, 0.35f), 3f);
            string nmStr = CardArt.TwoLineName(c.Def, 12);
            // A newline from TwoLineName marks a two-line name, which gets a taller rect and
            // slightly tighter spacing.
            bool twoLine = nmStr.Contains("\n");
            Text nm = U.Label(root, nmStr, 28, Color.white);
            nm.raycastTarget = false;
            nm.horizontalOverflow = HorizontalWrapMode.Overflow;
            nm.verticalOverflow = VerticalWrapMode.Overflow;
            if (twoLine) nm.lineSpacing = 0.95f;
            nm.alignment = TextAnchor.MiddleLeft;
            // With a left pivot, the name grows rightward from x 150 whatever its length.
            nm.rectTransform.pivot = new Vector2(0f, 0.5f);
            nm.rectTransform.sizeDelta = new Vector2(800f, twoLine ? 84f : 44f);
            nm.rectTransform.anchoredPosition = new Vector2(150f, bomb ? -115f : -95f);
            U.Outline(nm.gameObject, new Color(0.05f, 0.15f, 0.35f), 2.5f);
            var rootCG = root.GetComponent<CanvasGroup>();
            SFX.Play(bomb ? "counter" : "flip", 0.9f, 1.0f);
            float inT = 0.45f * speed;
            // The icon starts 360 to the left of center and the entry tween slides it to 0.
            icon.rectTransform.anchoredPosition = new Vector2(-360f, 0f);
            CutInDeco(root, icon, col, inT, bomb, true);
            // The resting positions are captured before the tween so the slide is an offset from
            // them: at k 0 both texts sit 900 to the right, and they reach home at k 1.
            Vector2 headHome = head.rectTransform.anchoredPosition;
            Vector2 nmHome = nm.rectTransform.anchoredPosition;
            yield return Tween(inT, k =>
            {
                float e = EaseOutQuad(k);
                if (k < 1f)
                {
                    icon.rectTransform.anchoredPosition = new Vector2(Mathf.Lerp(-360f, 0f, e), 0f);
                }
                float ke = EaseOut(k);
                // 文字は右から滑り込んで真中より左で落ち着く（帯にかからない位置で静止）
                head.rectTransform.anchoredPosition = headHome + new Vector2((1f - ke) * 900f, 0f);
                nm.rectTransform.anchoredPosition = nmHome + new Vector2((1f - ke) * 900f, 0f);
            });
            if (bomb)
            {
                // A bomb lands with one strike on the emptied shield spot and a short board shake
                // as soon as the entry finishes.
                FlashEmptyShieldPile();
                board.Shake(0.2f, 0.25f);
            }
            // 盾を引く前に YES/NO を撮る，引いた後だと窓ごと消えている
            if (App.I != null && App.I.AutoTest && !shots.ContainsKey(bomb ? "shieldCutBomb" : "shieldCut"))
            {
                // The key is recorded before the shot is scheduled, so each kind of cut-in is
                // captured once per shots dictionary.
                shots[bomb ? "shieldCutBomb" : "shieldCut"] = 1;
                StartCoroutine(ShotAfter(0.05f, bomb ? "fx3d_shieldCutBomb" : "fx3d_shieldCut"));
            }
            // 保持を始めてから表示したい時間ぶん保持してから戻す．トリガーの
            // 確認窓（YES/NO）中は表示時間を延ばして応答を待つ
            float holdStart = Time.time;
            // With speed 1 the cut-in stays at least 0.85 seconds after the hold starts, whatever
            // else happens.
            float minTail = 0.85f * speed;
            bool seenTrigger = false;
            while (true)
            {
                float k = Time.time - holdStart;
                // Bombs scroll at 3 texture units per second and plain cut-ins at 1.5, so the
                // bomb's streaks race twice as fast.
                streaks.uvRect = new Rect(-k * (bomb ? 3f : 1.5f), 0f, 3f, 1.4f);
                if (bolts != null)
                {
                    if (k >= nextStrike)
                    {
                        FlashEmptyShieldPile();
                        // Strikes then repeat at random gaps of 0.18 to 0.50 seconds.
                        nextStrike = k + 0.18f + (float)rnd.NextDouble() * 0.32f;
                    }
                    float now = Time.unscaledTime;
                    // Strikes expire by unscaled time, comparing their Born and Life against
                    // Time.unscaledTime.
                    bolts.Strikes.RemoveAll(st => now - st.Born > st.Life);
                    bolts.Refresh();
                    // The flash fades at 6 units a second, so a full flash dies in about 0.17
                    // seconds; the white overlay peaks at alpha 0.18 and the glow swings between
                    // 0.55 and 0.85.
                    strikeFlash = Mathf.MoveTowards(strikeFlash, 0f, Time.deltaTime * 6f);
                    flash.color = new Color(1f, 0.95f, 0.8f, 0.18f * strikeFlash);
                    glow.color = new Color(col.r, col.g, col.b, 0.55f + 0.3f * strikeFlash);
                }
                bool trig = gs.StriggerAsking(c);
                if (trig) seenTrigger = true;
                // While a trigger question is open and the player is peeking at the board, the
                // whole cut-in goes invisible but keeps running.
                if (rootCG != null) rootCG.alpha = trig && gs.PeekingBoard ? 0f : 1f;
                // After the minimum time, opponent bombs and plain shield-to-hand cut-ins leave at
                // once. One's own bomb waits until a trigger question it saw has closed, or until
                // 2.2 seconds pass with none asked, or until the card leaves hand and shield with
                // no question open. At speed 1, a bomb that is never asked about leaves at 2.2
                // seconds.
                if (k >= minTail && (oppBomb || !bomb || (seenTrigger && !trig) ||
                    (!trig && !seenTrigger && k > 2.2f) ||
                    (!trig && c.Zone != Zone.Hand && c.Zone != Zone.Shield && k > minTail))) break;
                yield return null;
            }
            // 食らいボムを認めたら(自分のものでも相手のものでも)もう揺らさない,収束の間も止めない
            if (!oppBomb) ShieldCutCard = null;
            // A bomb no longer in hand has been played out, so it must not fly to the hand.
            bool used = oppBomb || (bomb && c.Zone != Zone.Hand);
            yield return Tween(0.18f * speed, k =>
            {
                // GA ramps from 0 to 1 over the first half of the exit and back to 0 over the
                // second; k 0.25 gives 0.5 and k 0.75 gives 0.5.
                Image3D.GA = k <= 0.5f ? (k / 0.5f) : (1f - (k - 0.5f) / 0.5f);
                float ke = EaseInQuad(k);
                // Over the exit the cut-in shrinks to 40 percent while the icon slides 360 right,
                // turns 30 degrees and the group fades to 20 percent alpha.
                root.localScale = Vector3.one * Mathf.LerpUnclamped(1f, 0.4f, ke);
                icon.rectTransform.anchoredPosition = Vector2.Lerp(Vector2.zero, new Vector2(360f, 0f), ke);
                icon.rectTransform.localRotation = Quaternion.Euler(0f, 0f, ke * 30f);
                rootCG.alpha = 1f - ke * 0.8f;
            });
            Destroy(root.gameObject);
            if (used)
            {
                // A used bomb clears both hold entries here and skips the flight to the hand.
                gs.HandHold.TryRemove(c, out _);
                gs.JustShown.TryRemove(c, out _);
                yield break;
            }
            if (App.I != null && App.I.AutoTest && !shots.ContainsKey("shToHandMe"))
            {
                shots["shToHandMe"] = 1;
                StartCoroutine(ShotAfter(0.30f * speed, "fx3d_shToHandMe_a"));
                StartCoroutine(ShotAfter(0.55f * speed, "fx3d_shToHandMe_b"));
                StartCoroutine(ShotAfter(0.90f * speed, "fx3d_shToHandMe_c"));
                // Hand logs are scheduled at the same three offsets as the screenshots, so each
                // log lines up with one capture.
                foreach (var (t, lbl) in new[]
                {
                    (0.30f, "a"), (0.55f, "b"), (0.90f, "c"),
                })
                {
                    StartCoroutine(HandLogAfter(t * speed, lbl, c));
                }
            }
            // The card's flight to the hand starts from the cut-in's center.
            yield return LightToHand(c, center, 0f, 0.45f * speed, true);
        }

        /// <summary>
        /// Plays the finishing blow of event e: the attacking unit charges up, lunges at the
        /// victim's side, freezes time briefly and bursts, then springs back.
        /// </summary>
        IEnumerator FinishStrike(GameEvent e)
        {
            var o = board.Obj(e.C);
            var victim = e.Target as Player;
            // The finisher's name and the silencing are set before the null check, so they apply
            // even when the visuals are skipped.
            finishBy = e.C?.DisplayName;
            gs.SilenceForFinish();
            if (o == null || victim == null) yield break;
            var col = Assets3D.ColorOf(e.C.Def.Civ);
            Color hot = Color.Lerp(col, Color.white, 0.35f);
            // A unit with a holder starts from the holder's position minus its offset; otherwise
            // it starts just above its tile position.
            Vector3 from = o.UnitHolder != null ? o.UnitHolder.position - o.UnitOffset : o.TPos + Vector3.up * 0.1f;
            // The blow lands at z -2.75 when the victim is gs.Me and at +2.75 otherwise; aim is
            // the same spot dropped to y 0.02 for ground effects.
            Vector3 target = new Vector3(0, 0.6f, victim == gs.Me ? -2.75f : 2.75f);
            Vector3 aim = new Vector3(target.x, 0.02f, target.z);
            var dir = (target - from).normalized;

            StartAura(o, 3, col);
            StartCoroutine(Circle(new Vector3(from.x, 0.02f, from.z), col, 4.2f, 0.6f, 360f));
            var charge = Fx.Particles(fxRoot, from + Vector3.up * 0.9f, hot, Assets3D.Star,
                0, 0.45f, 0.32f, -4f, true, 220f, null, 2.4f, 0f, Color.white, true, 0.5f, false);
            var build = Fx.Particles(fxRoot, from, col, Assets3D.Soft,
                0, 0.6f, 1.1f, 1.8f, true, 90f, null, 0.6f, -1.6f, hot, true, 0.5f, true);
            SFX.Play("finish_charge", 0.9f);
            Vignette(new Color(0.02f, 0.01f, 0.08f, 0.75f), 0.95f);
            StartCoroutine(Circle(new Vector3(from.x, 0.03f, from.z), Color.white, 2.6f, 0.7f, -520f));
            // 溜め：反り返って力を溜める
            yield return Tween(0.7f, k =>
            {
                // The unit pulls back 0.75 opposite the attack direction and rises 1, tilting to
                // -26 degrees; the random shake grows with k², reaching 0.09 at the end.
                Lunge(o, -dir * 0.75f * EaseOut(k) + Vector3.up * 1.0f * EaseOut(k)
                         + UnityEngine.Random.insideUnitSphere * 0.09f * k * k, -26f * EaseOut(k));
            });
            charge.Stop();
            build.Stop();
            Destroy(charge.gameObject, 1f);
            Destroy(build.gameObject, 1.5f);
            SFX.Play(AtkSe(e.C, true, 1), 1f);
            board.FovKick(9f);
            var trail = Fx.Particles(fxRoot, from, hot, Assets3D.Soft,
                0, 0.5f, 1.0f, 0.3f, true, 500f, null, 0.35f, 0f, col, true, 0.5f, false);
            // 体を起こして構え，一気に振り下ろす．動く影が突進のなごりを引く
            var startOff = -dir * 0.75f + Vector3.up * 1.0f;
            yield return Tween(0.18f, k =>
            {
                // The sine adds an arc that peaks 0.5 up at k 0.5 and is zero at both ends, so the
                // unit still lands exactly on target.
                var off = Vector3.Lerp(startOff, target - from, EaseIn(k)) + Vector3.up * Mathf.Sin(k * Mathf.PI) * 0.5f;
                Lunge(o, off, Mathf.Lerp(-20f, 18f, k));
                trail.transform.position = from + off + Vector3.up * 0.7f;
            });
            trail.Stop();
            Destroy(trail.gameObject, 1f);

            // 停止は 0.16 秒のリアル時間
            float tcScale = Time.timeScale;
            try
            {
                // At timeScale 0.02 scaled time nearly stops, while the loop below runs on
                // unscaled time, so the freeze lasts 0.16 real seconds and scaled time moves only
                // about 0.003 seconds.
                Time.timeScale = 0.02f;
                SFX.Play("finish_stop", 1f);
                Flash(new Color(1f, 1f, 1f, 0.75f), 0.004f);
                var face = board.Cam.transform.rotation;
                var hit = Fx.Quad(fxRoot, target, face, Vector3.one * 0.5f, Assets3D.Star,
                    new Color(1f, 1f, 1f, 1f));
                var slash = Fx.Quad(fxRoot, target, face * Quaternion.Euler(0f, 0f, -18f),
                    new Vector3(0.5f, 0.35f, 1f), MD.Streak,
                    new Color(hot.r, hot.g, hot.b, 1f));
                float t0 = Time.unscaledTime;
                while (Time.unscaledTime - t0 < 0.16f)
                {
                    float k = (Time.unscaledTime - t0) / 0.16f;
                    float ke = EaseOut(k);
                    // Over the freeze the hit star grows from 0.5 to 9 and turns 45 degrees. The
                    // slash widens from 0.5 to 26, and its height ends at 0.9 times 0.5, which is
                    // 0.45.
                    hit.transform.localScale = Vector3.one * Mathf.Lerp(0.5f, 9f, ke);
                    hit.transform.rotation = face * Quaternion.Euler(0f, 0f, 45f * ke);
                    slash.transform.localScale = new Vector3(Mathf.Lerp(0.5f, 26f, ke),
                        Mathf.Lerp(0.35f, 0.9f, ke) * (1f - k * 0.5f), 1f);
                    yield return null;
                }
                StartCoroutine(FadeQuad(hit, 0.25f));
                StartCoroutine(FadeQuad(slash, 0.2f));
                // After the freeze the game runs in slow motion at 0.22 for the rest of the burst.
                Time.timeScale = 0.22f;
                SFX.Play(AtkSe(e.C, true, 2), 1f);
                SFX.Play("crash", 1f);
                SFX.Play("finish_burst", 0.9f);
                StartCoroutine(DanmakuRing(target, hot, 30, 9.5f, 70f, 0f, 0.42f));
                StartCoroutine(DanmakuRing(target, Color.white, 24, 7.2f, -95f, 0.12f, 0.34f));
                StartCoroutine(DanmakuRing(target, col, 36, 12f, 45f, 0.24f, 0.5f));
                board.Shake(1.4f, 1.4f);
                board.FovKick(14f);
                Flash(new Color(1f, 1f, 1f, 0.95f), 0.3f);
                StartCoroutine(DelayedFlash(new Color(col.r, col.g, col.b, 0.45f), 0.03f, 0.25f));
                StartCoroutine(Shock(target, Color.white, 9f, 0.45f));
                StartCoroutine(DelayedShock(target, hot, 15f, 0.6f, 0.05f));
                StartCoroutine(DelayedShock(target, col, 21f, 0.8f, 0.12f));
                StartCoroutine(Pillar(aim, Color.Lerp(col, Color.white, 0.5f), 12f, 1f));
                StartCoroutine(Circle(aim, col, 10f, 1.2f, 200f));
                Fx.Particles(fxRoot, target, new Color(1f, 0.97f, 0.8f), Assets3D.Star,
                    320, 1.1f, 0.5f, 16f, false, 0f, null, 0.4f, 1f, col, true, 0.5f, false);
                Fx.Particles(fxRoot, target, hot, Assets3D.Soft,
                    140, 1.1f, 2.2f, 7f, false, 0f, null, 0.6f, 0f, col, true, 0.5f, false);
                Fx.Particles(fxRoot, aim, col, Assets3D.Soft,
                    90, 1.5f, 0.3f, 8f, false, 0f, null, 0.8f, 2f, Color.white, true, 0.5f, true);

                ShatterSide(victim, target);
                StartCoroutine(ScatterCards(victim, target));

                // カード破裂は 1.25 秒で終える
                var burstStart = Time.unscaledTime;
                // The burst wait uses unscaled time, so it lasts 1.25 real seconds despite the
                // slow motion.
                while (Time.unscaledTime - burstStart < 1.25f)
                {
                    // 自動テスト時は 0.4 秒後の被弾を撮る
                    if (App.I != null && App.I.AutoTest && Time.unscaledTime - burstStart > 0.4f
                        && !shots.ContainsKey("finishHit"))
                    {
                        shots["finishHit"] = 1;
                        StartCoroutine(ShotAfter(0f, "fx3d_finishHit"));
                    }
                    yield return null;
                }
            }
            finally
            {
                // The saved scale is restored when the block is left, including by an exception; a
                // saved value of 0 or below becomes 1, so the game never resumes paused.
                Time.timeScale = tcScale <= 0f ? 1f : tcScale;
            }

            // 突進位置から元の位置へ戻る
            var hitOff = target - from;
            // The unit returns from the hit offset to its rest spot over 0.55 seconds with a 0.7
            // hop, and its tilt eases from 18 degrees to 0.
            yield return Tween(0.55f, k =>
            {
                Lunge(o, Vector3.Lerp(hitOff, Vector3.zero, EaseOutQuad(k))
                         + Vector3.up * Mathf.Sin(k * Mathf.PI) * 0.7f, 18f * (1f - EaseOutQuad(k)));
            });
            // Setting a zero offset explicitly leaves the unit exactly at rest whatever the last
            // tween frame applied.
            Lunge(o, Vector3.zero, 0f);
            StopAura(e.C);
        }
    }
}
