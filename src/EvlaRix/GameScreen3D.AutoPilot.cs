/*
 * Runs the 3D screen's automated play and tutorial spotlight. SpotUpdate covers the screen around
 * focused rectangles with pooled dark images, leaving holes, and draws a pulsing frame around each
 * hole. AutoUi is called repeatedly for the current request: it asks the autopilot for a plan once
 * per new request, then advances autoStage one simulated click or drag per call, with gaps set by
 * autoWaitUntil. If a request stays open more than 3 seconds, AutoUi answers it directly. Outside
 * tutorial, network and PvMode games, it first stages one-off screenshot scenes, each recorded
 * once in autoShotNames, and the coroutines below capture them to the test directory.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Melranex;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace EvlaRix
{
    public partial class GameScreen3D : MonoBehaviour
    {
        /// <summary>
        /// Rebuilds the spotlight every call from the screen rectangles SpotRects returns for
        /// spotFocus, and does nothing until both spotRoot and spotFocus are set.
        /// </summary>
        void SpotUpdate()
        {
            // Anchors and pivot place (px0,py0) at the lower-left corner, measured from spotRoot's
            // centre in its local units. An inverted span is clamped to zero size instead of
            // flipping the image.
            void Put(Image im, float px0, float py0, float px1, float py1, Color aw)
            {
                var bk = im.rectTransform;
                var bg = new Vector2(0.5f, 0.5f);
                bk.anchorMax = bg; bk.anchorMin = bg; bk.pivot = Vector2.zero;
                bk.anchoredPosition = new Vector2(px0, py0);
                bk.sizeDelta = new Vector2(Mathf.Max(0, px1 - px0), Mathf.Max(0, py1 - py0));
                im.color = aw;
            }
            if (spotRoot == null || spotFocus == null) return;
            var rects = SpotRects(spotFocus);
            // An empty result keeps the previous non-empty set, so the spotlight persists through
            // frames where the target briefly has no rects. It hides only when no set has ever
            // been found.
            if (rects.Count > 0) spotLast = rects;
            else if (spotLast.Count == 0) { spotRoot.gameObject.SetActive(false); return; }
            spotRoot.gameObject.SetActive(true);
            SpotHoles = spotLast.Count;

            // Darkness fades in over 0.25 s after spotAt, but only while spotTalk is set; for
            // example, 0.1 s in gives 0.4 × SpotDark. Otherwise alpha is 0, so the dark panels are
            // still laid out but invisible.
            float e = Time.time - spotAt;
            float dark = spotTalk ? Mathf.Lerp(0, SpotDark, Mathf.Clamp01(e / 0.25f)) : 0f;
            if (spotTalk) TutBoxAway(spotLast);

            // Sin ranges over ±1, so pulse swings between 0.1 and 1.0, with a period of about 1.05
            // s.
            float pulse = 0.55f + 0.45f * Mathf.Sin(Time.time * 6f);

            // When detailPanel exists, the dark area starts at the panel's top-right corner
            // (GetWorldCorners index 2), mapped into spotRoot with a null camera and clamped
            // inside the root. Nothing left of that edge is darkened.
            var bound = spotRoot.rect;
            if (detailPanel != null)
            {
                var cs = new Vector3[4];
                detailPanel.GetWorldCorners(cs);
                Vector2 dropRight;
                RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    spotRoot, cs[2], null, out dropRight);
                bound = Rect.MinMaxRect(
                    Mathf.Clamp(dropRight.x, bound.xMin, bound.xMax),
                    bound.yMin, bound.xMax, bound.yMax);
            }

            // Each screen rect is grown by 10 px on every side, converted to local space and
            // clamped to the bound. Holes that collapse to nothing after clamping are dropped.
            var holes = new List<Rect>();
            foreach (var r in spotLast)
            {
                Vector2 p0, p1;
                RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    spotRoot, r.min - new Vector2(10, 10), null, out p0);
                RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    spotRoot, r.max + new Vector2(10, 10), null, out p1);
                float x0 = Mathf.Clamp(p0.x, bound.xMin, bound.xMax);
                float y0 = Mathf.Clamp(p0.y, bound.yMin, bound.yMax);
                float x1 = Mathf.Clamp(p1.x, bound.xMin, bound.xMax);
                float y1 = Mathf.Clamp(p1.y, bound.yMin, bound.yMax);
                if (x1 > x0 && y1 > y0) holes.Add(Rect.MinMaxRect(x0, y0, x1, y1));
            }

            int di = 0, ei = 0;
            Color dark2 = new Color(0.01f, 0.03f, 0.08f, dark);

            // Every hole edge and bound edge becomes a grid line. Sorting and removing duplicates
            // gives cells that lie wholly inside or wholly outside every hole. For example, one
            // hole x 100..200, y 50..80 inside bound ±400 × ±300 gives xs {-400,100,200,400} and
            // ys {-300,50,80,300}. The middle band yields two dark runs and the other bands one
            // full-width run each: five images.
            var xs = new List<float> { bound.xMin, bound.xMax };
            var ys = new List<float> { bound.yMin, bound.yMax };
            foreach (var h in holes) { xs.Add(h.xMin); xs.Add(h.xMax); ys.Add(h.yMin); ys.Add(h.yMax); }
            xs = xs.Distinct().OrderBy(v => v).ToList();
            ys = ys.Distinct().OrderBy(v => v).ToList();
            var spots = new SpotPool { screen = this, xs = xs };
            for (int j = 0; j + 1 < ys.Count; j++)
            {
                float cy = (ys[j] + ys[j + 1]) / 2f;
                int run = -1;
                // The loop goes one index past the last cell, where open is forced false, so a run
                // that reaches the right edge is still closed and drawn.
                for (int i = 0; i + 1 <= xs.Count; i++)
                {
                    // Testing only the cell's midpoint is enough, because grid lines include every
                    // hole edge, so no cell straddles a hole boundary.
                    bool open = i + 1 < xs.Count && !holes.Any(
                        h => h.Contains(new Vector2((xs[i] + xs[i + 1]) / 2f, cy)));
                    if (open && run < 0) run = i;
                    if (!open && run >= 0)
                    {
                        Put(spots.Take(spotDark, ref di, "dark", dark2),
                            xs[run], ys[j], xs[i], ys[j + 1], dark2);
                        run = -1;
                    }
                }
            }

            // Edge alpha follows the pulse, from 0.41 up to 0.95.
            var edge = new Color(1f, 0.85f, 0.3f, 0.35f + 0.6f * pulse);
            // Four 5-unit bars frame each hole. The top and bottom bars extend 5 past each side so
            // the corners are filled.
            foreach (var h in holes)
            {
                Put(spots.Take(spotEdge, ref ei, "edge", edge), h.xMin - 5, h.yMax, h.xMax + 5, h.yMax + 5, edge);
                Put(spots.Take(spotEdge, ref ei, "edge", edge), h.xMin - 5, h.yMin - 5, h.xMax + 5, h.yMin, edge);
                Put(spots.Take(spotEdge, ref ei, "edge", edge), h.xMin - 5, h.yMin, h.xMin, h.yMax, edge);
                Put(spots.Take(spotEdge, ref ei, "edge", edge), h.xMax, h.yMin, h.xMax + 5, h.yMax, edge);
            }
            // di and ei, advanced by reference through Take, count the pooled images used this
            // call. The rest are deactivated rather than destroyed, so the pool is reused next
            // frame.
            for (int i = di; i < spotDark.Count; i++) spotDark[i].gameObject.SetActive(false);
            for (int i = ei; i < spotEdge.Count; i++) spotEdge[i].gameObject.SetActive(false);
            // Active edge bars are moved to the end of the sibling list so they draw over the dark
            // panels.
            foreach (var im in spotEdge)
                if (im.gameObject.activeSelf) im.transform.SetAsLastSibling();
        }

        /// <summary>
        /// Cancels any attack in progress, the selection and the block pick, plays the cancel sound
        /// and shows msg as a toast with a fixed speaker prefix.
        /// </summary>
        void TutReject(string msg)
        {
            SFX.Play("cancel", 0.8f, 1f);
            ResetAttack();
            sel.Clear();
            blockPick = null;
            Toast("アリス：" + msg);
            // Max keeps an already longer toast from being cut short.
            toastUntil = Mathf.Max(toastUntil, Time.time + 3f);
            dirty = true;
        }

        /// <summary>
        /// Invokes the first button under root whose child Text, with newlines removed, starts with
        /// prefix, so wrapped labels still match. It returns false when nothing matches, and
        /// callers use that to try a second root.
        /// </summary>
        bool ClickBtn(Transform root, string prefix)
        {
            foreach (var b in root.GetComponentsInChildren<Button>())
            {
                var t = b.GetComponentInChildren<Text>();
                if (t != null && t.text.Replace("\n", "").StartsWith(prefix))
                { b.onClick.Invoke(); return true; }
            }
            return false;
        }

        /// <summary>
        /// Finds the hand card UI showing c and replays begin, drag and end pointer events over 0.7
        /// s, from the card's screen centre to `to`. It may screenshot before releasing.
        /// autoWaitUntil is reset to 0 on every exit so AutoUi resumes on its next call.
        /// </summary>
        IEnumerator SimDrag(Card c, Vector2 to, string shotName)
        {
            HandCard h = null;
            foreach (Transform t in handRoot)
            {
                var cr = t.GetComponent<CardRefUI>();
                // There is no break, so if several hand entries show c, the last one wins.
                if (cr != null && cr.Card == c) h = t.GetComponent<HandCard>();
            }
            if (h == null) { autoWaitUntil = 0; yield break; }
            var go = h.gameObject;

            // The card rect's centre goes through world space to a screen point with a null
            // camera, the same convention used for the spotlight.
            var from = RectTransformUtility.WorldToScreenPoint(
                null, ((RectTransform)go.transform).TransformPoint(((RectTransform)go.transform).rect.center));
            var ped = new PointerEventData(EventSystem.current)
            {
                position = from, pressPosition = from,
                button = PointerEventData.InputButton.Left,
                pointerDrag = go, dragging = true,
            };

            ExecuteEvents.Execute(go, ped, ExecuteEvents.beginDragHandler);
            float t0 = Time.time, dur = 0.7f;
            while (Time.time - t0 < dur)
            {
                // The pointer moves linearly with elapsed time; at 0.35 s it is halfway there.
                ped.position = Vector2.Lerp(from, to, (Time.time - t0) / dur);
                ExecuteEvents.Execute(go, ped, ExecuteEvents.dragHandler);
                yield return null;
            }
            // The loop can end before the fraction reaches 1, so one more drag event lands exactly
            // on the target.
            ped.position = to;
            ExecuteEvents.Execute(go, ped, ExecuteEvents.dragHandler);
            if (shotName != null)
            {
                // After a short settle, the drag event is resent and the capture happens at end of
                // frame. One more frame passes before endDrag, so the shot shows the card still
                // held.
                yield return new WaitForSeconds(0.25f);
                ExecuteEvents.Execute(go, ped, ExecuteEvents.dragHandler);
                yield return new WaitForEndOfFrame();
                ScreenCapture.CaptureScreenshot(
                    Path.Combine(app.AutoTestDir, shotName + ".png"));
                yield return null;
            }
            ExecuteEvents.Execute(go, ped, ExecuteEvents.endDragHandler);
            autoWaitUntil = 0;
        }

        IEnumerator ClearOverlayLater()
        {
            // Clears the overlay 1.2 s after the reveal modal opens and marks the screen dirty so
            // it redraws.
            yield return new WaitForSeconds(1.2f);
            U.Clear(overlay);
            dirty = true;
        }

        IEnumerator CloseMenuLater()
        {
            yield return new WaitForSeconds(1.2f);
            menuPanel.gameObject.SetActive(false);
        }

        /// <summary>
        /// Drag shots wait 0.3 s and all others 0.7 s. Waiting for end of frame captures a fully
        /// rendered frame.
        /// </summary>
        IEnumerator AutoShot(string name)
        {
            yield return new WaitForSeconds(name.StartsWith("09_drag") ? 0.3f : 0.7f);
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(app.AutoTestDir, name + ".png"));
        }

        /// <summary>
        /// Projects through the board camera; the depth component is dropped.
        /// </summary>
        Vector2 ScreenOf(Vector3 world)
        { return (Vector2)board.Cam.WorldToScreenPoint(world); }

        IEnumerator HypnoTestEnd(Card c)
        {
            // Clears HypnoCard only if it still holds the test card, so a hypnosis set later in
            // the meantime is kept.
            yield return new WaitForSeconds(4.5f);
            if (g.HypnoCard == c) g.HypnoCard = null;
        }

        /// <summary>
        /// Records key even in PvMode, so a scene is never staged twice. Otherwise it pauses
        /// automation for `wait` and moves autoStart forward by wait + 0.1, so the pause does not
        /// count toward the 3 s fallback. Shot("block", 0.9f), for example, adds 1.0 s.
        /// </summary>
        void Shot(string key, float wait)
        {
            if (autoShotNames.Contains(key)) return;
            autoShotNames.Add(key);
            if (app.PvMode) return;
            autoWaitUntil = Time.time + wait;
            autoStart += wait + 0.1f;
            StartCoroutine(AutoShot("09_" + key));
        }

        void AutoUi(Request r)
        {
            // A new request resets the plan, the stage and the fallback timer. The same request
            // keeps its stage across calls.
            if (autoReq != r)
            {
                autoReq = r; autoPlan = human.AutoPilot.Decide(g, r);
                autoStage = 0; autoStart = Time.time;
            }
            // This check runs before the autoWaitUntil check, so a stalled UI sequence still ends.
            // It logs the stage, planned action, toast and popup state to ui_fallback.txt and
            // answers with the plan directly.
            if (Time.time - autoStart > 3f)
            {
                UiFallbacks++;
                File.AppendAllText(Path.Combine(Application.persistentDataPath, "ui_fallback.txt"),
                    $"3D {r.Kind} {r.Tag} stage={autoStage} act={autoPlan.Action?.Kind} " +
                    $"card={autoPlan.Action?.Card?.Def.Name} zone={autoPlan.Action?.Card?.Zone} " +
                    $"toast={toastText.text} popup={popupOpen}\n");
                human.Answer(autoPlan);
                return;
            }
            if (Time.time < autoWaitUntil) return;

            // Only one scene step runs per call, and each returns early. Because Shot records the
            // name at once, the next call moves on to the next scene once autoWaitUntil has
            // passed.
            if (tut == null && net == null && !app.PvMode)
            {
                // From turn 3, logs the hand's aura count, playable actions and untapped mana,
                // then opens the menu for the screenshot; CloseMenuLater shuts it after 1.2 s.
                if (r.Kind == ReqKind.Main && !autoShotNames.Contains("menu") && g.Turn >= 3)
                {
                    Shot("menu", 1.4f);
                    File.AppendAllText(Path.Combine(app.AutoTestDir, "aura.txt"),
                        $"auras={handRoot.GetComponentsInChildren<CardAura>().Length} " +
                        $"playable={r.Actions.Count(x => x.Kind == ActionKind.Play)} mana={me.UntappedMana}"
                        + Environment.NewLine);
                    menuPanel.gameObject.SetActive(true);
                    lastLogCount = -1;
                    dirty = true;
                    StartCoroutine(CloseMenuLater());
                    return;
                }
                // The night, predawn and dawn shots set the clock to 0, then 330, then 360 with
                // the dawn effect. The dawn effect is then captured twice more at later moments.
                if (r.Kind == ReqKind.Main && !autoShotNames.Contains("night"))
                {
                    me.Clock = 0;
                    UpdateClocks();
                    board.Day = 0f;
                    Shot("night", 3.5f);
                    return;
                }
                if (r.Kind == ReqKind.Main && !autoShotNames.Contains("predawn"))
                {
                    me.Clock = 330;
                    UpdateClocks();
                    Shot("predawn", 5f);
                    return;
                }
                if (r.Kind == ReqKind.Main && !autoShotNames.Contains("dawnText"))
                {
                    me.Clock = 360;
                    UpdateClocks();
                    fx.TestDawn();
                    Shot("dawnText", 1.1f);
                    return;
                }
                if (r.Kind == ReqKind.Main && !autoShotNames.Contains("dawnFlash"))
                {
                    Shot("dawnFlash", 0.85f);
                    return;
                }
                if (r.Kind == ReqKind.Main && !autoShotNames.Contains("dawnAfter"))
                {
                    Shot("dawnAfter", 2f);
                    return;
                }
                // This block does not return. The `Clock >= 0` guard restores the clock to -1 and
                // ends the dawn test only once.
                if (r.Kind == ReqKind.Main && autoShotNames.Contains("dawnAfter") && me.Clock >= 0)
                {
                    me.Clock = -1;
                    fx.TestDawnEnd();
                    UpdateClocks();
                }
                // Hypnotises the opponent's first battle card. HypnoTestEnd clears it after 4.5 s,
                // so the hypnoAura shot on a following call still shows the effect.
                if (r.Kind == ReqKind.Main && !autoShotNames.Contains("hypno") && cpu.Battle.Count > 0)
                {
                    var target = cpu.Battle[0];
                    fx.TestHypno(target);
                    g.HypnoCard = target;
                    StartCoroutine(HypnoTestEnd(target));
                    Shot("hypno", 2.6f);
                    return;
                }
                if (r.Kind == ReqKind.Main && autoShotNames.Contains("hypno") && !autoShotNames.Contains("hypnoAura"))
                {
                    Shot("hypnoAura", 1.2f);
                    return;
                }
                if (r.Kind == ReqKind.Main && !autoShotNames.Contains("timestop") && cpu.Battle.Count > 0)
                {
                    fx.TestTimeStop(cpu.Battle[0]);
                    Shot("timestop", 0.5f);
                    return;
                }
                // Forces the two status strings onto the first battle card on each side for the
                // status screenshot.
                if (r.Kind == ReqKind.Main && !autoShotNames.Contains("status") && me.Battle.Count > 0 && cpu.Battle.Count > 0)
                {
                    me.Battle[0].Frozen = "freeze";
                    cpu.Battle[0].Frozen = "timestop";
                    Shot("status", 1.6f);
                    return;
                }
                // Bypasses Shot: it records the name itself, schedules three timed captures
                // through ShotLater, and holds automation for 4 s.
                if (r.Kind == ReqKind.Main && !autoShotNames.Contains("deckShuffle") && g.Turn >= 3)
                {
                    autoShotNames.Add("deckShuffle");
                    fx.TestDeckShuffle(me, me.Deck.FirstOrDefault());
                    StartCoroutine(ShotLater(0.6f, "09_deckShuffle"));
                    StartCoroutine(ShotLater(1.2f, "09_deckShuffle2"));
                    StartCoroutine(ShotLater(2.5f, "09_revealCard"));
                    autoWaitUntil = Time.time + 4f;
                    return;
                }
                // Opens a view-only Choose modal with Min and Max of 0 that lists the opponent's
                // hand. ClearOverlayLater removes it after 1.2 s.
                if (r.Kind == ReqKind.Main && !autoShotNames.Contains("reveal") && g.Turn >= 4 && cpu.Hand.Count > 0)
                {
                    Shot("reveal", 1f);
                    BuildModal(new Request
                    {
                        Kind = ReqKind.Choose, Tag = "reveal",
                        Prompt = $"{cpu.Name} の手札（{cpu.Hand.Count}枚）。見終わったら「確認終了」を押してください",
                        Candidates = cpu.Hand.Cast<object>().ToList(),
                        Min = 0, Max = 0, Player = me,
                    });
                    StartCoroutine(ClearOverlayLater());
                    return;
                }
            }

            UiSteps++;

            var p = autoPlan;

            // Stage-0 screenshots are taken before acting. Choose shots are limited to four
            // distinct tags.
            if (autoStage == 0 && r.Kind == ReqKind.Block && !autoShotNames.Contains("block"))
            { Shot("block", 0.9f); return; }

            if (autoStage == 0 && r.Kind == ReqKind.Choose && !autoShotNames.Contains("choose_" + r.Tag))
            {
                if (autoShotNames.Count(s => s.StartsWith("choose_")) < 4)
                { Shot("choose_" + r.Tag, 0.9f); return; }
            }

            if (autoStage == 0 && r.Kind == ReqKind.YesNo && !autoShotNames.Contains("yesno_" + r.Tag))
            { Shot("yesno_" + r.Tag, 0.9f); return; }
            // The strigger sequence: the first call opens the board view, the next call shoots it,
            // then the board view is left, trying buttons first and mainBtn second. Each click
            // returns, so the following call sees the updated modalHidden.
            if (autoStage == 0 && r.Kind == ReqKind.YesNo && r.Tag == "strigger")
            {
                if (!autoShotNames.Contains("strigger_peek"))
                {
                    if (!modalHidden) { ClickBtn(overlay, "盤面を見る"); return; }
                    Shot("strigger_peek", 0.9f);
                    return;
                }
                if (modalHidden)
                {
                    if (!ClickBtn(buttons, "選択画面に戻る")) ClickBtn(mainBtn, "選択画面に戻る");
                    return;
                }
            }

            if (autoStage == 0 && IsAttackStep(r) && !autoShotNames.Contains("attackstep"))
            { Shot("attackstep", 0.9f); return; }

            // The first call puts the UI into targeting mode, hovering the first Card target; the
            // next call takes the shot. The block below then clears all attack state before the
            // planned action runs.
            if (autoStage == 0 && IsAttackStep(r) && !autoShotNames.Contains("atktarget"))
            {
                var tg = r.Actions.FirstOrDefault(a => a.Target is Card);
                if (tg != null)
                {
                    if (atkCard != tg.Card)
                    {
                        atkCard = tg.Card; atkTargeting = true;
                        atkHover = (Card)tg.Target; dirty = true;
                        return;
                    }
                    Shot("atktarget", 1.2f);
                    return;
                }
            }
            if (autoStage == 0 && atkCard != null && autoShotNames.Contains("atktarget") && atkHover != null)
            {
                atkCard = null; atkTargeting = false;
                atkHover = null; atkTarget = null; dirty = true;
                return;
            }

            switch (r.Kind)
            {
                case ReqKind.Main:
                    // Passing clicks the pass label once, on the 0→1 stage change, on mainBtn
                    // first and then buttons. Later calls do nothing until the game issues a new
                    // request.
                    if (p.Action == null || p.Action.Kind == ActionKind.Pass)
                    {
                        if (autoStage++ == 0 && !ClickBtn(mainBtn, r.PassLabel))
                            ClickBtn(buttons, r.PassLabel);
                        break;
                    }
                    if (autoStage == 0)
                    {
                        autoStage = 1;
                        var act = p.Action;
                        // Once only, from turn 2: moves up to 7 top deck cards to mana while the
                        // deck holds more than 10. Clearing autoReq forces a fresh plan next call,
                        // since the legal actions have changed.
                        if (tut == null && net == null && !app.PvMode && !autoShotNames.Contains("manaBoost") && g.Turn >= 2)
                        {
                            autoShotNames.Add("manaBoost");
                            for (int i = 0; i < 7 && me.Deck.Count > 10; i++)
                                g.MoveTo(me.Deck[0], Zone.Mana, false);
                            autoReq = null;
                            dirty = true;
                            break;
                        }
                        // A master-zone mana card that is playable and costs less than the
                        // untapped mana is played once through PlayMaster for the masterSurplus
                        // case.
                        var boost = me.Mana.FirstOrDefault(x => x.InMasterZone
                            && r.Actions.Any(y => y.Card == x && y.Kind == ActionKind.Play));
                        if (boost != null && !app.PvMode && me.UntappedMana > g.CostOf(me, boost)
                            && !autoShotNames.Contains("masterSurplus"))
                        {
                            autoShotNames.Add("masterSurplus");
                            PlayMaster(boost);
                            break;
                        }
                        if (act.Kind == ActionKind.Play && act.Card.InMasterZone)
                        {
                            if (!autoShotNames.Contains("master_btn"))
                            { autoStage = 0; Shot("master_btn", 0.8f); break; }
                            PlayMaster(act.Card);
                            break;
                        }
                        if (act.Kind == ActionKind.Charge || act.Kind == ActionKind.Play)
                        {
                            // A charge drops at a fixed point near the player, or on the player's
                            // avatar centre when ScreenCenter returns one. A play onto a Card
                            // target goes to that card's board object, with a fixed fallback;
                            // other plays go to a fixed left-hand spot.
                            var dest = act.Kind == ActionKind.Charge
                                ? new Vector3(0f, 0f, -3.85f)
                                : !(act.Target is Card td) ? new Vector3(-4.5f, 0f, -1.35f)
                                : board.Obj(td) != null ? board.Obj(td).T.position : new Vector3(0f, 0f, -1.35f);
                            string key = "drag_" + act.Kind;
                            bool first = !autoShotNames.Contains(key); autoShotNames.Add(key);
                            // 2.5 s covers the 0.7 s drag plus any capture, and the extra 3 s on
                            // autoStart keeps the fallback from firing mid-drag. SimDrag zeroes
                            // autoWaitUntil when it finishes.
                            autoWaitUntil = Time.time + 2.5f; autoStart += 3f;
                            StartCoroutine(SimDrag(act.Card,
                                act.Kind == ActionKind.Charge
                                    ? ScreenCenter((RectTransform)myAv.transform) ?? ScreenOf(dest)
                                    : ScreenOf(dest),
                                first ? "09_" + key : null));
                        }
                        else if (act.Kind == ActionKind.Attack)
                        { OnCardClick(act.Card); autoWaitUntil = Time.time + SpotGap; break; }
                    }
                    // Reached only with a non-null action, because a null action breaks out above.
                    // The attack proceeds one step per call: stage 1 waits and shoots, stage 2
                    // clicks the target (card, first shield, or the opponent when no shields
                    // remain), stage 3 clicks it again or calls ConfirmAttack to commit.
                    if (p.Action.Kind == ActionKind.Attack)
                    {
                        var a = p.Action;
                        if (autoStage == 1)
                        {
                            autoStage = 2;
                            autoWaitUntil = Time.time + 0.3f;
                            if (!autoShotNames.Contains("attack_target"))
                                Shot("attack_target", 0.8f);
                        }
                        else if (autoStage == 2)
                        {
                            autoStage = 3;
                            if (a.Target is Card t) OnCardClick(t);
                            else if (cpu.Shields.Count > 0) OnCardClick(cpu.Shields[0]);
                            else { atkTarget = cpu; dirty = true; }
                            autoWaitUntil = Time.time + SpotGap;
                            if (!autoShotNames.Contains("attack_confirm"))
                                Shot("attack_confirm", 0.8f);
                        }
                        else if (autoStage == 3)
                        {
                            autoStage = 4;
                            if (a.Target is Card tc) OnCardClick(tc);
                            else if (cpu.Shields.Count > 0) OnCardClick(cpu.Shields[0]);
                            else ConfirmAttack();
                        }
                    }
                    break;

                case ReqKind.Block:
                    // Stage 0 clicks the first planned blocker, or the no-block button when there
                    // is none. Stage 1 clicks the same blocker again to confirm.
                    if (autoStage == 0)
                    {
                        autoStage = 1;
                        var pick = p.Picks.OfType<Card>().FirstOrDefault();
                        if (pick != null) { OnCardClick(pick); autoWaitUntil = Time.time + 0.3f; }
                        else if (!ClickBtn(mainBtn, "ブロックしない"))
                            ClickBtn(buttons, "ブロックしない");
                    }
                    else if (autoStage == 1)
                    {
                        autoStage = 2;
                        var pick = p.Picks.OfType<Card>().FirstOrDefault();
                        if (pick != null) OnCardClick(pick);
                    }
                    break;

                case ReqKind.Choose:
                    if (autoStage == 0)
                    {
                        autoStage = 1;
                        bool overlayChoose = NeedsModal(r);
                        // With no picks the choice is cancelled, trying overlay then buttons.
                        // Stage 1 then presses the decide button.
                        if (p.Picks.Count == 0)
                        { if (!ClickBtn(overlay, "キャンセル")) ClickBtn(buttons, "キャンセル"); }
                        else if (r.Tag == "payMana" && !overlayChoose)
                        {
                            if (!autoShotNames.Contains("payMana"))
                            { autoStage = 0; Shot("payMana", 0.8f); break; }
                            // Pays mana by picking at each card's projected screen position, the
                            // way a real click would. Cards with no board object, and picks that
                            // hit another card, are logged to paymana.txt together with the
                            // selected count against r.Min.
                            foreach (var o in p.Picks)
                            {
                                var ob = board.Obj((Card)o);
                                if (ob == null) { File.AppendAllText(Path.Combine(app.AutoTestDir, "paymana.txt"), "no obj" + Environment.NewLine); continue; }
                                var shot2 = ScreenOf(ob.T.position);
                                board.Pick(shot2, out var hit, out _, out _);
                                if (hit != (Card)o) File.AppendAllText(Path.Combine(app.AutoTestDir, "paymana.txt"),
                                    $"miss {((Card)o).Def.Name} hit={(hit == null ? "null" : hit.Def.Name)} zone={((Card)o).Zone} cand={r.Candidates.Contains(o)}"
                                    + Environment.NewLine);
                                if (hit != null) OnCardClick(hit);
                            }
                            File.AppendAllText(Path.Combine(app.AutoTestDir, "paymana.txt"),
                                $"sel={sel.Count}/{r.Min}" + Environment.NewLine);
                        }
                        else foreach (var o in p.Picks)
                        {
                            // A pick can close this request, so the loop stops once a different
                            // request is shown.
                            if (shownReq != r) break;
                            if (overlayChoose) ModalPick(o); else OnObjClick(o);
                        }
                    }
                    else if (autoStage == 1)
                    {
                        autoStage = 2;
                        if (!ClickBtn(buttons, "決定")) ClickBtn(overlay, "決定");
                    }
                    break;

                case ReqKind.YesNo:
                    // A single click, stage 0→1. strigger requests use their own yes and no
                    // labels.
                    if (autoStage++ == 0)
                        ClickBtn(overlay, p.Yes ? (r.Tag == "strigger" ? "使う" : "はい")
                            : (r.Tag == "strigger" ? "使わない" : "いいえ"));
                    break;
            }
        }
    }
}
