/*
 * Handles hand-card drag and drop, card and object clicks, and two confirm dialogs for the duel
 * screen. While a hand card is dragged, DragPreview runs Classify on the pointer position to
 * decide Play, Mana, Back or Invalid, shows highlights and a hint, and EndDragPreview clears them.
 * On release, DropHandCard runs the same Classify, then answers through human.Answer or hands off
 * to SpellFlow or SummonWarn. Clicks go through OnCardClick, which switches on the kind of
 * shownReq: Main opens a popup or does attack targeting, Choose toggles picks in sel, and Block
 * needs two clicks. The methods share shownReq, sel, atkCard/atkTarget/atkTargeting, blockPick,
 * popupOpen and the dirty flag, which is set whenever visible selection state changes.
 */
namespace EvlaRix
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Melranex;
    using UnityEngine;
    using UnityEngine.EventSystems;
    using UnityEngine.UI;

    /// <summary>
    /// 対戦画面。
    /// 対戦ロジックとテーマは流用し、操作をこの画面で組み立てる。
    /// </summary>
    public partial class GameScreen3D : MonoBehaviour
    {
        /// <summary>確認ダイアログを出す。</summary>
        private void AskConfirm(string msg, string yes, Action onYes)
        {
            // Setting popupOpen first makes OnCardClick ignore card clicks while this dialog is
            // up; nothing in this method clears it again.
            popupOpen = true;
            U.Clear(overlay);
            U.Stretch(((Graphic)U.Panel(overlay, new Color(0.05f, 0.2f, 0.35f, 0.35f), "confirmBack")).rectTransform, 0f, 0f, 0f, 0f);
            var band = U.Panel(overlay, LightBox, "confirm");
            var brt = band.rectTransform;
            var mid = new Vector2(SpotDark, 0.55f);
            // With anchorMin and anchorMax on the same point and a centred pivot, the band keeps a
            // fixed 640x230 size centred at that point, whatever size overlay has.
            brt.anchorMin = brt.anchorMax = mid;
            brt.pivot = new Vector2(0.5f, 0.5f);
            brt.sizeDelta = new Vector2(640f, 230f);
            U.Outline(band.gameObject, EdgeCol, 2.5f);
            // 上部の見出しグラデーション
            U.Anchor(MD.Raw(band.transform, MD.HGrad, new Color(0.36f, 0.78f, 0.98f, 0.5f), "head").rectTransform, 0f, 0.8f, 1f, 1f, 0f);
            var txt = U.Label(band.transform, msg, 28, Ink, TextAnchor.MiddleCenter, false, 8);
            txt.supportRichText = true;
            // The text fills the band from SpotGap up to 0.9 of its height; the button row below
            // is anchored from 0 to SpotGap, so the shared SpotGap boundary keeps the two from
            // overlapping.
            U.Anchor(txt.rectTransform, 0f, SpotGap, 1f, 0.9f, 12f);
            // 内枠と四隅の金色の飾り
            var gold = new Color(0.86f, 0.64f, 0.18f);
            // The inner frame is fully transparent and not a raycast target, so it never takes
            // clicks meant for the buttons beneath it.
            var inner = U.Panel(band.transform, new Color(0f, 0f, 0f, 0f), "inner");
            U.Stretch(inner.rectTransform, 7f, 7f, 7f, 7f);
            inner.raycastTarget = false;
            U.Outline(inner.gameObject, new Color(gold.r, gold.g, gold.b, 0.55f), 1.2f);
            // Each of the four corners gets two ticks, a 22x3 bar and a 3x22 bar, which together
            // form an L; eight ticks in all.
            foreach (var corner in new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) })
            {
                foreach (var (cw, ch) in new[] { (22f, 3f), (3f, 22f) })
                {
                    var tick = U.Panel(band.transform, gold, "corner");
                    tick.raycastTarget = false;
                    var trt = tick.rectTransform;
                    trt.anchorMin = trt.anchorMax = corner;
                    trt.pivot = corner;
                    trt.sizeDelta = new Vector2(cw, ch);
                    // Because the pivot equals the anchor, each tick's own corner sits on the
                    // band's corner, and the ±3 offset pushes it outward; for corner (0,0) the
                    // offset is (-3,-3), so that L sticks out past the bottom-left edge.
                    trt.anchoredPosition = new Vector2(corner.x < 0.5f ? -3f : 3f, corner.y < 0.5f ? -3f : 3f);
                }
            }
            // 上端中央の回る陰陽玉と左右の飾り線
            var orb = MD.Raw(band.transform, MD.YinYang(new Color(0.25f, 0.55f, 0.95f)), Color.white, "orb");
            orb.raycastTarget = false;
            var ort = orb.rectTransform;
            ort.anchorMin = ort.anchorMax = new Vector2(0.5f, 1f);
            ort.sizeDelta = new Vector2(44f, 44f);
            ort.anchoredPosition = new Vector2(0f, 2f);
            orb.gameObject.AddComponent<MDSpin>().Speed = 30f;
            // One line per side: the left one pivots on its right end at x = -30, the right one
            // pivots on its left end at x = +30, so each 150-wide line runs outward, leaving a
            // 60-wide gap around the 44-wide orb.
            foreach (float side in new[] { -1f, 1f })
            {
                var line = U.Panel(band.transform, new Color(gold.r, gold.g, gold.b, 0.8f), "deco");
                line.raycastTarget = false;
                var lrt = line.rectTransform;
                lrt.anchorMin = lrt.anchorMax = new Vector2(0.5f, 1f);
                lrt.pivot = new Vector2(side < 0f ? 1f : 0f, 0.5f);
                lrt.sizeDelta = new Vector2(150f, 2f);
                lrt.anchoredPosition = new Vector2(side * 30f, 2f);
            }
            var bottom = U.Rect("bottom", band.transform);
            U.Anchor(bottom, 0f, 0f, 1f, SpotGap, 10f);
            U.HL(bottom.gameObject, 18f, 4, TextAnchor.MiddleCenter);
            // Both buttons share one ConfirmScope, which holds this screen and onYes; the yes
            // button calls scope.Yes, and cancel plays the cancel sound before scope.Close.
            var scope = new ConfirmScope { screen = this, onYes = onYes };
            LBtn(bottom, yes, scope.Yes, 3, 22, 220f, 56f);
            LBtn(bottom, "キャンセル", () => { SFX.Play("cancel"); scope.Close(); }, 1, 20, 180f, 52f);
            var shadow = band.gameObject.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0.08f, 0.2f, 0.38f);
            shadow.effectDistance = new Vector2(0f, -11f);
            MenuDeco.Enter(band, 0f, 0.88f, 0.2f);
            SFX.Play("tick", 0.8f, 1f);
        }

        // ------------------------------------------------------------ ドラッグ＆ドロップ
        private enum DropKind { Play, Mana, Back, Invalid }

        /// <summary>
        /// Gives the first text when g is null or g.Active is not the same object as me; otherwise
        /// it gives the second text, asking the player to wait.
        /// </summary>
        private string WaitMsg()
        {
            return g == null || !object.ReferenceEquals(g.Active, me)
                ? "相手の行動中です"
                : "まだ準備中です。少し待ってから出してください";
        }

        /// <summary>手札カードをドロップ地点に対して何ができるかを判定し、執行する行動を返す。</summary>
        private DropKind Classify(Card c, Vector2 screen, out Card hit, out string msg, out GameAction act)
        {
            // Every return path leaves all three out values assigned; callers read hit and act
            // only for the kinds that set them.
            hit = null;
            msg = "";
            act = null;
            // shownReq is read once into a local, so every check below sees the same request
            // object.
            var req = shownReq;

            // 霊力ゾーンにドロップ
            if (OverPool(screen))
            {
                // The pool is checked before anything else, so a drop on it is judged only as a
                // charge; with no request, or outside the main step, it is Invalid.
                if (req == null || !IsMainStep(req)) { msg = req == null ? WaitMsg() : "今は霊力にできません"; return DropKind.Invalid; }
                // The charge has to be an offered action for this exact card instance (reference
                // equality), not just any card with the same definition.
                var charge = req.Actions.FirstOrDefault(a => object.ReferenceEquals(a.Card, c) && a.Kind == ActionKind.Charge);
                if (charge != null) { act = charge; msg = "霊力にチャージ（" + Names.CivOf(c.Def) + "）"; return DropKind.Mana; }
                // When no charge is offered, the message tells a second charge in the same turn
                // (ChargedThisTurn) apart from other reasons.
                msg = me.ChargedThisTurn ? "霊力チャージは1ターンに1枚までです" : "今は霊力にできません";
                return DropKind.Invalid;
            }

            // Over a UI panel or outside the board camera, the result is Back before any request
            // check, so such a drop returns the card to the hand even during the opponent's
            // action.
            if (IsOverPanel(screen) || !board.InCamera(screen)) { msg = "離すと手札に戻ります"; return DropKind.Back; }
            if (req == null || !IsMainStep(req))
            {
                msg = req == null ? WaitMsg() : IsAttackStep(req) ? "アタックフェイズ中はカードを出せません" : "今はカードを出せません";
                return DropKind.Invalid;
            }
            // Only actions whose Card is this instance are considered for playing.
            var mine = req.Actions.Where(a => object.ReferenceEquals(a.Card, c)).ToList();
            // どこにドロップされたか
            board.Pick(screen, out hit, out CardRef _, out Vector3 spot);
            // A spot rejected by FieldDropOK also counts as Back, and hit is cleared so callers
            // don't treat it as a target.
            if (!FieldDropOK(screen, spot, hit)) { hit = null; msg = "離すと手札に戻ります"; return DropKind.Back; }
            var plays = mine.Where(a => a.Kind == ActionKind.Play).ToList();
            var picked = hit; // the lambdas below can't capture the out parameter

            if (plays.Count > 0)
            {
                // For an Evolution card, dropping on a card that is the Target of an offered Play
                // uses that action; otherwise a new untargeted Play action is built, and its base
                // is chosen later.
                if (c.Def.Type == CardType.Evolution)
                {
                    var ev = hit != null ? plays.FirstOrDefault(a => object.ReferenceEquals(a.Target, picked)) : null;
                    if (ev != null) { act = ev; msg = hit.DisplayName + " からラストワード"; return DropKind.Play; }
                    hit = null;
                    act = new GameAction { Kind = ActionKind.Play, Card = c, Label = "ラストワード" };
                    msg = "ラストワード（このあとラストワード元を選ぶ）";
                    return DropKind.Play;
                }
                // Play actions split three ways: targeted at a Card, untargeted (null Target), and
                // the alternative cost marked by Game.AltCostMark.
                var tgts = plays.Where(a => a.Target is Card).ToList();
                var untgt = plays.FirstOrDefault(a => a.Target == null);
                var alt = plays.FirstOrDefault(a => object.ReferenceEquals(a.Target, Game.AltCostMark));
                var on = hit != null ? tgts.FirstOrDefault(a => object.ReferenceEquals(a.Target, picked)) : null;
                // Dropping onto a card that is a valid target picks that targeted action directly.
                if (on != null) { act = on; msg = "スペカ宣言（" + hit.DisplayName + "を休息状態にしてタダで使う）"; return DropKind.Play; }
                hit = null;
                // The order of choice: the alternative cost only when there is no normal and no
                // targeted action, then the first targeted action when no untargeted one exists,
                // else the untargeted one; e.g. targets A and B offered, no untargeted, dropped on
                // empty field → A's action.
                if (untgt == null && tgts.Count == 0 && alt != null) { act = alt; msg = alt.Label + "（霊力は使わない）"; return DropKind.Play; }
                if (untgt == null) { act = tgts[0]; msg = "スペカ宣言（" + ((Card)tgts[0].Target).DisplayName + "を休息状態にしてタダで使う）"; return DropKind.Play; }
                act = untgt;
                // The hint names the cost from g.CostOf; it adds a note when targeted plays exist
                // (non-creature only) and another when an alternative cost exists.
                msg = (c.Def.IsCreature ? $"召喚する（コスト{g.CostOf(me, c)}）" : $"アクションを使う（コスト{g.CostOf(me, c)}）" + (tgts.Count > 0 ? "\u3000※ブレイカーの上に置くとスペカ宣言" : "")) + (alt != null ? "\u3000※クリックすると代わりのコストも選べる" : "");
                return DropKind.Play;
            }
            // With no Play offered, the message explains why; colour is blamed only when untapped
            // mana would cover the cost.
            hit = null;
            // E.g. cost 5 with UntappedMana 3 and the colours present skips both first checks and
            // shows cost 5 against usable 3.
            if (!Game.HasCivs(me.ManaCards, c.Def) && me.UntappedMana >= g.CostOf(me, c)) msg = Names.CivOf(c.Def) + "色の霊力が必要です";
            else if (c.Def.Type == CardType.Evolution && !g.EvoBases(me, c).Any()) msg = "ラストワード元（" + Game.EvoRequirement(c.Def) + "）が場にいません";
            else msg = $"霊力が足りません（コスト{g.CostOf(me, c)}／使える霊力{me.UntappedMana}）";
            return DropKind.Invalid;
        }

        /// <summary>ドラッグ中：ドロップしたらどうなるかをプレビューし、説明文を出す。<paramref name="screen"/> はポインタの現在地</summary>
        private void DragPreview(Card c, Vector2 screen)
        {
            // Uses the same Classify as DropHandCard, so the preview always matches what releasing
            // at this point would do.
            var k = Classify(c, screen, out var hit, out var msg, out var act);
            board.HighlightZone = k == DropKind.Play && hit == null ? "field" : null;
            board.HighlightColor = new Color(0.35f, 0.75f, 1f);
            // 召喚先の場所にゴーストを出す
            board.SetGhost(k == DropKind.Play && hit == null && c.Def.Type == CardType.Creature
                ? (Vector3?)board.NextFieldSlot(me) : null, 1f, board.HighlightColor);
            // 霊力ゾーンを光らせる
            bool manacap = shownReq != null && shownReq.Actions.Any(a => object.ReferenceEquals(a.Card, c) && a.Kind == ActionKind.Charge);
            // poolHot is 1 when the pointer is over the pool with a charge available, SpotGap when
            // the card could be charged but the pointer is elsewhere, and 0 otherwise.
            poolHot = k == DropKind.Mana ? 1f : manacap ? SpotGap : 0f;
            var preview = k == DropKind.Play ? hit : null;
            // dirty is set only when the previewed target card changes, not on every pointer move.
            if (!object.ReferenceEquals(preview, dragHintTarget)) { dragHintTarget = preview; dirty = true; }
            dragHint.gameObject.SetActive(true);
            // Marks and colours follow the kind: blue ▼ for Play, gold ◆ for Mana, grey ↩ for
            // Back, red × for Invalid.
            string mark = k == DropKind.Play ? "▼" : k == DropKind.Mana ? "◆" : k == DropKind.Back ? "↩" : "×";
            string mk = k == DropKind.Play ? "#80d0ff" : k == DropKind.Mana ? "#ffd860" : k == DropKind.Back ? "#cccccc" : "#ff7070";
            dragHintText.text = $"<color={mk}>{mark} {msg}</color>";
            // The screen point is turned into center's local space with a null camera, and the
            // hint is then placed 150 units above it.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(center, screen, null, out var p);
            dragHint.localPosition = (Vector3)(p + new Vector2(0f, 150f));
        }

        /// <summary>ドラッグ終了：プレビューの光・ゴーストを片づける（執行・帰還どちらでも）。</summary>
        private void EndDragPreview()
        {
            // Undoes everything DragPreview set; dirty is raised only if a target card had been
            // previewed.
            poolHot = 0f;
            board.HighlightZone = null;
            board.SetGhost(null, 1f, Color.white);
            if (dragHintTarget != null) dirty = true;
            dragHintTarget = null;
            dragHint.gameObject.SetActive(false);
        }

        private void DropHandCard(Card c, Vector2 screen)
        {
            var k = Classify(c, screen, out var hit, out var msg, out var act);
            // Back and Invalid answer nothing; they only mark dirty, and Invalid also shows the
            // reason.
            if (k == DropKind.Back) { dirty = true; return; }
            if (k == DropKind.Invalid) { Toast(msg); dirty = true; return; }
            // スペルはクリックと同じくフローで使い方を選ばせる
            if (act != null && act.Kind == ActionKind.Play && c.Def.Type == CardType.Spell && c.Zone == Zone.Hand && !(act.Target is Card))
            { dirty = true; SpellFlow(c); return; }
            // 登場時の能力を発揮できないなら先に確認する
            if (act != null && SummonWarn(act)) { dirty = true; return; }
            // Play and Mana results always carry an action by this point, and SummonWarn returned
            // false, so the answer is sent only once.
            human.Answer(new Response { Action = act });
        }

        // ------------------------------------------------------------ 選択／攻撃

        /// <summary>スクリーン座標の上にUIパネル等があるか。</summary>
        private bool IsOverPanel(Vector2 screen)
        {
            // Collects every UI raycast hit at the point; any hit that is not inside a HandCard
            // and not under labelLayer counts as a panel.
            var ped = new PointerEventData(EventSystem.current) { position = screen };
            var rs = new List<RaycastResult>();
            EventSystem.current.RaycastAll(ped, rs);
            // 手札カードとラベル層は上のパネル扱いにしない。
            return rs.Any(x => x.gameObject.GetComponentInParent<HandCard>() == null
                && !x.gameObject.transform.IsChildOf(labelLayer));
        }

        private void OnObjClick(object o)
        {
            // The Charisma toast shows only for a Choose request when the card is not among the
            // candidates; otherwise picks toggle only if the request needs no modal.
            var req = shownReq;
            if (req == null) return;
            // カリスマ中のカードは効果の対象にならない
            if (req.Kind == ReqKind.Choose && o is Card cz && g.CharismaActive(cz) && !req.Candidates.Contains(o))
            { Toast("カリスマ中なので選べません（次の持ち主のターン開始時まで、効果の対象にならない）"); return; }
            if (req.Kind == ReqKind.Choose && !NeedsModal(req) && req.Candidates.Contains(o)) TogglePick(req, o);
        }

        /// <summary>選択を1件ぶんトグルする。上限が1件の場合は同じものを再度選ぶと答えを出す。</summary>
        private void TogglePick(Request r, object o)
        {
            // With Max 1, clicking the selected item again answers with it, and clicking another
            // replaces it.
            if (r.Max == 1)
            {
                if (sel.Contains(o)) { SFX.Play("decide", 0.8f, 1f); human.Answer(new Response { Picks = sel.ToList() }); return; }
                sel.Clear(); sel.Add(o);
            }
            else if (sel.Contains(o)) sel.Remove(o);
            else if (sel.Count < r.Max) sel.Add(o);
            SFX.Play("tick", 0.8f, 1f);
            dirty = true;
        }

        private void ClearPicks()
        {
            sel.Clear();
            SFX.Play("cancel", 0.8f, 1f);
            dirty = true;
        }

        private void OnCardClick(Card c)
        {
            var req = shownReq;
            // Card clicks are ignored while a popup is open (popupOpen).
            if (req == null || popupOpen) return;
            switch (req.Kind)
            {
                case ReqKind.Main:
                    if (IsAttackStep(req) && atkTargeting && atkCard != null)
                    {
                        // Clicking the chosen attacker again does nothing.
                        if (ReferenceEquals(c, atkCard)) return;
                        // 場のカードか、相手のシールド（＝相手プレイヤーへの攻撃）を攻撃対象にする
                        var foe = c.InBattle && CanTarget(c) ? (object)c : c.Zone == Zone.Shield && ReferenceEquals(c.Owner, cpu) && CanTarget(cpu) ? cpu : null;
                        if (foe != null)
                        {
                            // もう一度クリック＝決定
                            if (object.Equals(atkTarget, foe)) { ConfirmAttack(); return; }
                            atkTarget = foe; dirty = true; SFX.Play("tick", 0.8f, 1f); return;
                        }
                        // 自分の行動できるカードなら攻撃するカードを選び直す
                        if (ReferenceEquals(c.Owner, me) && req.Actions.Any(a => ReferenceEquals(a.Card, c)))
                        { atkCard = c; atkTarget = null; dirty = true; SFX.Play("tick", 0.8f, 1.2f); return; }
                        if (c.InBattle && ReferenceEquals(c.Owner, cpu)) Toast(CantAttackReason(c));
                        return;
                    }
                    var mine = req.Actions.Where(a => ReferenceEquals(a.Card, c)).ToList();
                    if (mine.Count == 0)
                    {
                        // A card of mine with no action shows the praying note only during the
                        // attack step; other cards with no action are ignored silently.
                        if (ReferenceEquals(c.Owner, me) && Praying(c) && IsAttackStep(req)) Toast("少女祈祷中…\u3000出したターンは攻撃できません");
                        return;
                    }
                    // In the attack step, picking an acting card starts targeting rather than
                    // opening a popup.
                    if (IsAttackStep(req)) { atkCard = c; atkTargeting = true; atkTarget = null; dirty = true; SFX.Play("tick", 0.8f, 1.2f); return; }
                    // 手札のスペルは使い方をフローで選ばせる
                    if (c.Def.Type == CardType.Spell && c.Zone == Zone.Hand && mine.Count(a => a.Kind == ActionKind.Play) > 0)
                    {
                        mine = mine.Where(a => a.Kind != ActionKind.Play).ToList();
                        mine.Add(new GameAction { Kind = ActionKind.Play, Card = c, Label = "アクションを使う", Target = SpellFlowMark });
                    }
                    // ラストワードは元をこの後選ぶ
                    if (c.Def.Type == CardType.Evolution && mine.Count(a => a.Kind == ActionKind.Play) > 0)
                    {
                        mine = mine.Where(a => a.Kind != ActionKind.Play).ToList();
                        mine.Add(new GameAction { Kind = ActionKind.Play, Card = c, Label = "ラストワード" });
                    }
                    ShowPopup(c, mine);
                    return;
                case ReqKind.Choose:
                    if (!NeedsModal(req) && !req.Candidates.Contains(c)) { Toast("そのカードは選べません：" + req.Prompt); return; }
                    OnObjClick(c); return;
                case ReqKind.Block:
                    // Blocking needs two clicks on the same candidate: the first stores blockPick,
                    // the second answers with it.
                    if (!req.Candidates.Contains(c)) return;
                    // 同じカードをもう一度クリックで決定
                    if (ReferenceEquals(blockPick, c))
                    { human.Answer(new Response { Picks = new List<object> { c } }); return; }
                    blockPick = c; dirty = true; SFX.Play("tick", 0.8f, 1f);
                    return;
            }
        }

        /// <summary>スペルの使い方を選ばせる。効果を発揮できない場合は先に確認する。</summary>
        private void SpellFlow(Card c)
        {
            var req = shownReq;
            // Does nothing unless a Main request is shown and it offers at least one Play for this
            // card.
            if (req == null || req.Kind != ReqKind.Main) return;
            var all = req.Actions.Where(a => ReferenceEquals(a.Card, c) && a.Kind == ActionKind.Play).ToList();
            if (all.Count == 0) return;
            var normal = all.FirstOrDefault(a => a.Target == null);
            var bombs = all.Where(a => a.Target is Card).ToList();
            var alt = all.FirstOrDefault(a => ReferenceEquals(a.Target, Game.AltCostMark));
            // pick is deferred and checks shownReq again when run, since it may run later from the
            // confirm choice.
            Action pick = () => { if (shownReq != null) new PlayChoice { c = c, screen = this, normal = normal, bombs = bombs, alt = alt }.ChoosePayment(); };
            bool useless = false;
            // The check runs under g.Sync; if it throws, useless stays false and the spell
            // proceeds with no warning.
            lock (g.Sync) { try { useless = CustomCards.SpellUseless(g, me, c); } catch (Exception) { } }
            if (useless)
            { ShowChoice(c, "使用しても効果を発揮できませんが使用しますか？", new List<(string, Action)>
                { ("使用する", pick) }); return; }
            pick();
        }

        /// <summary>登場時の能力を発揮できないカードを召喚するときに確認を出す。確認を出したら true。</summary>
        private bool SummonWarn(GameAction a)
        {
            // Only a Play of a creature from the hand is checked; every other action returns false
            // and is answered by the caller.
            var c = a.Card; if (a.Kind != ActionKind.Play || c == null || !c.Def.IsCreature || c.Zone != Zone.Hand) return false;
            bool useless = false;
            lock (g.Sync) { try { useless = CustomCards.EnterUseless(g, me, c); } catch (Exception) { } }
            if (!useless) return false;
            // Confirming answers the original action; returning true stops DropHandCard from
            // answering it a second time.
            ShowChoice(c, "登場時の能力を発揮できませんが召喚しますか？", new List<(string, Action)> { ("召喚する", () => { SFX.Play("decide", 0.8f, 1f); human.Answer(new Response { Action = a }); }) });
            return true;
        }

        /// <summary>対戦画面スタイルの確認ダイアログを <paramref name="parent"/> の最前面に出す。どちらのボタンでも背景ごと閉じる。</summary>
        public static GameObject DuelStyleConfirm(RectTransform parent, string title, string body, string yes, Action onYes, Action onNo,
            int yesKind = 1)
        {
            UnityEngine.UI.Image back;
            back = U.Panel(parent, new Color(0f, 0f, 0f, 0.35f), "choiceBack");
            U.Stretch(back.rectTransform, 0f, 0f, 0f, 0f);
            // Making the backdrop the last sibling draws it above the other children of parent.
            back.transform.SetAsLastSibling();
            // The band is a child of the backdrop, so destroying bg removes the whole dialog at
            // once.
            var band = U.Panel(back.transform, LightBox, "choice"); U.Outline(band.gameObject, EdgeCol, 3f);
            RichBox(band, true, null, false);
            float w = 720f, h = 318f;
            var brt = band.rectTransform;
            brt.anchorMin = brt.anchorMax = new Vector2(0.5f, 0.5f);
            brt.sizeDelta = new Vector2(w, h);
            U.VL(band.gameObject, 6f, 10, TextAnchor.UpperCenter, true);
            var ttl = U.Label(band.transform, $"<b>{title}</b>" + (string.IsNullOrEmpty(body) ? "" : $"\n\n<size=23>{body}</size>"), 29, Ink, TextAnchor.MiddleCenter, false, 8);
            ttl.supportRichText = true; ttl.horizontalOverflow = HorizontalWrapMode.Wrap; ttl.lineSpacing = 1.1f;
            U.LE(ttl.gameObject, -1f, 190f);
            var bg = back.gameObject;
            // Each button destroys the dialog before running its callback, so a callback can open
            // a new dialog without it being destroyed.
            LBtn(band.transform, yes, () => { UnityEngine.Object.Destroy(bg); onYes?.Invoke(); }, yesKind, 21, w - 20f, 54f);
            LBtn(band.transform, "やめる", () => { UnityEngine.Object.Destroy(bg); SFX.Play("cancel", SpotDark, 1f); onNo?.Invoke(); }, 2, 19, w - 20f, 48f);
            // Returns the backdrop so the caller can close the dialog itself without either
            // button.
            return bg;
        }
    }
}
