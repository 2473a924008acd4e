/*
 * Builds the overlays through which the human player answers the game: a list of labelled choices,
 * a card's action popup placed at the mouse, a general request modal with yes/no, candidate-grid
 * and reveal variants, and a dedicated shield-break picker. Every builder clears `overlay` first
 * and rebuilds it completely, so each rebuild draws outlines and order badges from the current
 * contents of `sel`. Buttons either close the overlay and run an action, or send a `Response` to
 * `human.Answer`. The "view board" buttons set `modalHidden` and `dirty` instead of answering.
 * Clicks on candidates go through `ModalPick`, which toggles the pick against `shownReq`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Melranex;
using Object = UnityEngine.Object;
using Input = UnityEngine.Input;

namespace EvlaRix
{
    public partial class GameScreen3D : MonoBehaviour
    {
        /// <summary>
        /// The panel height grows by 60 per item, so three items give 80 + 180 + 58 = 318. Each
        /// item button clears `popupOpen` and the overlay before it invokes its action, so an
        /// action that opens a new overlay is not wiped by that clear.
        /// </summary>
        void ShowChoice(Card c, string title, List<(string, Action)> items)
        {
            popupOpen = true;
            U.Clear(overlay);
            var back = U.Panel(overlay, new Color(0, 0, 0, 0.35f), "choiceBack");
            U.Stretch(back.rectTransform, 0, 0, 0, 0);
            var panel = U.Panel(overlay, LightBox, "choice");
            U.Outline(panel.gameObject, EdgeCol, 3);
            RichBox(panel, true);
            float W = 560, H = 80 + items.Count * 60 + 58;
            var pr = panel.rectTransform;
            pr.anchorMin = pr.anchorMax = new Vector2(0.55f, 0.5f);
            pr.sizeDelta = new Vector2(W, H);
            U.VL(panel.gameObject, 6, 10, TextAnchor.UpperCenter, true);
            var head = U.Label(panel.transform, "<b>" + c.DisplayName + "</b>\n" + title, 19, Ink, TextAnchor.MiddleCenter, true, 12);
            head.supportRichText = true;
            U.LE(head.gameObject, -1, 64);
            foreach (var (label, act) in items)
            {
                var a = act;
                LBtn(panel.transform, label, () => { popupOpen = false; U.Clear(overlay); a(); }, 0, 19, W - 20, 54);
            }
            // Cancel runs no item action. It sets `dirty` and plays the cancel sound.
            LBtn(panel.transform, "キャンセル（右クリック）", () => { popupOpen = false; U.Clear(overlay); dirty = true; SFX.Play("cancel", 0.6f, 1f); }, 2, 17, W - 20, 48);
        }

        void ShowPopup(Card c, List<GameAction> acts)
        {
            popupOpen = true;
            U.Clear(overlay);
            var back = U.Panel(overlay, new Color(0, 0, 0, 0.30f), "popupBack");
            U.Stretch(back.rectTransform, 0, 0, 0, 0);
            // The backdrop's `OnLeft` callback dismisses the popup in the same way as the cancel
            // button.
            Hover.On(back.gameObject).OnLeft = () => { popupOpen = false; U.Clear(overlay); dirty = true; };
            var panel = U.Panel(overlay, LightBox, "popup");
            U.Outline(panel.gameObject, EdgeCol, 2);
            RichBox(panel, true);
            // ふわ出し位置はマウスの所
            var pr = panel.rectTransform;
            pr.anchorMin = pr.anchorMax = new Vector2(0, 0);
            pr.pivot = new Vector2(0, 0);
            // Converts the mouse position into the overlay's local space, with a null camera.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(overlay, Input.mousePosition, null, out var mp);
            // For example, two actions give H = 60 + 112 + 54 = 226.
            float W = 480, H = 60 + acts.Count * 56 + 54;
            var sz = overlay.rect.size;
            // Adding half the overlay size moves a centre-origin point to the bottom-left origin
            // set by the (0,0) anchor and pivot. Clamping keeps the whole panel on screen. With a
            // 1920x1080 overlay and a local mouse point of (900, 500), x becomes 1860 and is
            // clamped to 1440, and y becomes 1040 and is clamped to 1080 - 226 = 854.
            pr.anchoredPosition = new Vector2(Mathf.Clamp(mp.x + sz.x / 2, 0, sz.x - W), Mathf.Clamp(mp.y + sz.y / 2, 0, sz.y - H));
            pr.sizeDelta = new Vector2(W, H);
            U.VL(panel.gameObject, 6, 8, TextAnchor.UpperCenter, true);
            U.LE(U.Label(panel.transform, c.DisplayName, 18, Ink, TextAnchor.MiddleCenter, true, 8).gameObject, -1, 40);
            foreach (var a in acts)
            {
                var act = a;
                var label = ActionLabel(a);
                // Charge actions get button style 4 and attacks get style 1. Every other kind gets
                // style 0.
                var style = act.Kind == ActionKind.Charge ? 4 : act.Kind == ActionKind.Attack ? 1 : 0;
                // The click closes the popup first. A target equal to `SpellFlowMark` goes to
                // `SpellFlow` instead of being answered. When `SummonWarn` returns true the action
                // is not sent, and otherwise it goes to `human.Answer`.
                var btn = LBtn(panel.transform, label, () => { popupOpen = false; U.Clear(overlay); if (act.Target == SpellFlowMark) { SpellFlow(act.Card); return; } if (SummonWarn(act)) return; human.Answer(new Response { Action = act }); }, style, 17, W - 16, 50);
            }
            LBtn(panel.transform, "キャンセル", () => { popupOpen = false; U.Clear(overlay); dirty = true; }, 2, 18, W - 16, 48);
        }

        /// <summary>
        /// Builds the button text for one action. The cost written into Play labels comes from
        /// `CostOf` at the moment the label is built.
        /// </summary>
        string ActionLabel(GameAction a)
        {
            var c = a.Card;
            switch (a.Kind)
            {
                case ActionKind.Charge: return "霊力にチャージ（" + Names.CivOf(c.Def) + "）";
                // Play cases are checked in order. Master-zone cards come first, then evolutions
                // (with or without a chosen base card in `Target`), then the `SpellFlowMark`
                // marker, then a non-creature with a card target, and last a plain spell versus a
                // summon.
                case ActionKind.Play:
                    if (c.InMasterZone) return c.Def.Type == CardType.Evolution
                        ? $"マスターをプレイ：ラストワード（コスト{g.CostOf(me, c)}・このあと元を選ぶ）" : $"マスターをプレイ（コスト{g.CostOf(me, c)}）";
                    if (c.Def.Type == CardType.Evolution)
                    {
                        return a.Target is Card under ? $"ラストワード（{under.DisplayName}の上に）（コスト{g.CostOf(me, c)}）"
                            : $"ラストワード（コスト{g.CostOf(me, c)}・このあと元を選ぶ）";
                    }
                    if (a.Target == SpellFlowMark)
                        return "アクションを使う";
                    if (!c.Def.IsCreature && a.Target is Card spellTarget)
                        return "スペカ宣言（" + spellTarget.DisplayName + "を休息状態にしてタダで使う）";
                    return (!c.Def.IsCreature ? $"アクションを使う（コスト{g.CostOf(me, c)}）" : $"召喚（コスト{g.CostOf(me, c)}）");
                // A non-player target is cast to `Card`, so any other target type throws here.
                case ActionKind.Attack: return a.Target is Player ? "相手プレイヤーを攻撃（シールドをブレイク）" : ((Card)a.Target).DisplayName + " を攻撃";
                // Kinds with no case of their own show the action's own `Label`.
                default: return a.Label;
            }
        }

        /// <summary>
        /// True only for a Choose request that has at least one `Card` candidate currently in the
        /// deck zone. A null request gives false.
        /// </summary>
        static bool IsDeckLook(Request r)
            => r != null && r.Kind == ReqKind.Choose && r.Candidates.OfType<Card>().Any(c => c.Zone == Zone.Deck);

        void BuildModal(Request r)
        {
            U.Clear(overlay);
            // テスト演出：保留の確認要求の代わりにSトリガー使用確認を出す
            if (TestStriggerReq != null) r = TestStriggerReq;
            if (!NeedsModal(r) || modalHidden) return;
            // Your own deck-look request is held back while `Time.time` is still before
            // `fx.PresentUntil`. `modalWait` is set and nothing is drawn.
            if (r.Player == me && IsDeckLook(r) && fx != null && Time.time < fx.PresentUntil) { modalWait = true; return; }
            // シールドブレイクは専用の演出
            if (r.Tag == "breakShield") { BuildShieldModal(r); return; }
            // This compact branch applies only when the S-trigger yes/no's `Source` is the very
            // same object as `fx.ShieldCutCard`. Other S-trigger confirmations fall through to the
            // full modal.
            if (r.Kind == ReqKind.YesNo && r.Tag == "strigger"
                && fx != null && fx.ShieldCutCard != null && ReferenceEquals(fx.ShieldCutCard, r.Source))
            {
                // 大きな判定モーダルは出さず、確認文＋2択ボタンだけにする
                var anyNL = r.Source != null ? r.Prompt.Replace(r.Source.Def.Name + " ", CardArt.TwoLineName(r.Source.Def, 12)) : r.Prompt;
                bool n2 = anyNL.Contains("\n");
                myBubble?.Hide();
                float ph = n2 ? 206 : 178;
                var pickCard = U.Panel(overlay, new Color(0.13f, 0.05f, 0.02f, 0.94f), "striggerFrame"); pickCard.raycastTarget = false;
                var pr2 = pickCard.rectTransform;
                pr2.anchorMin = pr2.anchorMax = new Vector2(SpotDark, 0.21f); pr2.sizeDelta = new Vector2(900, ph);
                var edge = new Color(1f, 0.74f, 0.2f);
                U.Outline(pickCard.gameObject, edge, 3);
                var inner = U.Panel(pr2, new Color(0, 0, 0, 0), "inner");
                U.Stretch(inner.rectTransform, 7, 7, 7, 7); inner.raycastTarget = false;
                U.Outline(inner.gameObject, new Color(edge.r, edge.g, edge.b, 0.45f), 1.5f);
                var btn = U.Rect("striggerBtns", pr2);
                btn.anchorMin = btn.anchorMax = new Vector2(0.5f, 0); btn.pivot = new Vector2(0.5f, 0); btn.sizeDelta = new Vector2(700, 80); btn.anchoredPosition = new Vector2(0, 16);
                U.HL(btn.gameObject, 24, 4);
                var anyText = U.Label(pr2, anyNL, 24, Color.white, anchor: TextAnchor.MiddleCenter);
                anyText.raycastTarget = false;
                // 1行・2行どちらでも収まる大きさに（はみ出しを吸収する）
                anyText.verticalOverflow = VerticalWrapMode.Overflow;
                var atr = anyText.rectTransform;
                atr.anchorMin = atr.anchorMax = new Vector2(0.5f, 1); atr.pivot = new Vector2(0.5f, 1);
                atr.sizeDelta = new Vector2(860, n2 ? 74 : 44); atr.anchoredPosition = new Vector2(0, n2 ? -18 : -22);
                U.Outline(anyText.gameObject, new Color(0.3f, 0.1f, 0), 2.5f);
                // 「使う」はこの確認の主な行動＝強調（黄＋脈動）、「使わない」は通常
                LBtn(btn, "使う", () => human.Answer(new Response { Yes = true }), 3, 26, 240, 66).gameObject.AddComponent<MDPulseGlow>();
                LBtn(btn, "使わない", () => human.Answer(new Response { Yes = false }), 1, 22, 220, 60);
                // Setting `modalHidden` makes later `BuildModal` calls return early at the
                // `NeedsModal` check until that flag is cleared.
                LBtn(btn, "盤面を見る", () => { modalHidden = true; dirty = true; }, 2, 18, 170, 52);
                // The source card's detail is shown next to the compact prompt.
                ShowDetail(r.Source, null, true);
                return;
            }

            // 画面にふんわり暗い覆いを掛けて、盤面を透かして見える（半透明）
            var back = U.Panel(overlay, new Color(0.05f, 0.2f, 0.35f, 0.35f), "modalBack");
            U.Stretch(back.rectTransform, 0, 0, 0, 0);
            // モーダルの位置は固定
            var panel = U.Panel(overlay, LightBox, "modal");
            // `ynCut` marks an S-trigger yes/no that did not take the compact path. It gets a warm
            // outline 4 wide, an orange gradient and title, and "use / don't use" in place of "yes
            // / no".
            bool ynCut = r.Kind == ReqKind.YesNo && r.Tag == "strigger";
            U.Outline(panel.gameObject, ynCut ? new(1f, 0.7f, 0.15f) : EdgeCol, ynCut ? 4 : 2.5f);
            // Sトリガーは枠と同じ系統の暖かいグラデーションに
            RichBox(panel, false, ynCut ? new Color(1f, 0.62f, 0.15f) : (Color?)null, true);
            var head = MD.Raw(panel.transform, MD.HGrad, new Color(0.36f, 0.78f, 0.98f, SpotDark), "head");
            U.Anchor(head.rectTransform, 0, 0.86f, 1, 1, 0);   // 見出しだけスカイブルー
            // The panel is fixed to the 0.3–0.9 by 0.3–0.95 region of the overlay, and the zeroed
            // offsets make it fill exactly those anchors.
            panel.rectTransform.anchorMin = new Vector2(0.3f, 0.3f);
            panel.rectTransform.anchorMax = new Vector2(0.9f, 0.95f);
            panel.rectTransform.offsetMax = panel.rectTransform.offsetMin = Vector2.zero;
            var ttl = U.Label(panel.transform, r.Prompt, 24, ynCut ? new Color(0.7f, 0.35f, 0) : Ink, TextAnchor.MiddleLeft, true, 14);
            U.Anchor(ttl.rectTransform, 0, 0.86f, 1, 1, 10);

            var bottom = U.Rect("bottom", panel.transform);
            U.Anchor(bottom, 0, 0, 1, 0.14f, 6);
            U.HL(bottom.gameObject, 12, 4);
            // A yes/no request shows only its source card, enlarged, and returns before the
            // candidate scroll area is built. Hovering the card re-shows its detail.
            if (r.Kind == ReqKind.YesNo)
            {
                // 対象カードを大きく出す
                var relArea = U.Rect("rel", panel.transform);
                U.Anchor(relArea, 0, 0.14f, 1, 0.86f, 6);
                U.HL(relArea.gameObject, 8, 4);
                if (r.Source != null)
                {
                    var relImg = CardView.Build(relArea, g, r.Source, null, 240, 335, true);
                    var relSrc = r.Source;
                    Hover.On(relImg.gameObject).OnEnter = () => ShowDetail(relSrc, null, true);
                    ShowDetail(r.Source, null, true);
                }
                LBtn(bottom, ynCut ? "使う" : "はい", () => human.Answer(new Response { Yes = true }), 0, 22, 200, 56);
                LBtn(bottom, ynCut ? "使わない" : "いいえ", () => human.Answer(new Response { Yes = false }), 1, 22, 200, 56);
                LBtn(bottom, "盤面を見る", () => { modalHidden = true; dirty = true; }, 2, 18, 160, 52);
                return;
            }
            // The scroll area fills the band between the bottom bar (0 to 0.14) and the header
            // (0.86 to 1).
            var sr = U.Scroll(panel.transform, true, out var content, new Color(1, 1, 1, 0.45f));
            U.Anchor(sr.GetComponent<RectTransform>(), 0, 0.14f, 1, 0.86f, 8);
            // カードはグリッドに並べる
            bool cards = r.Candidates.Any(c => c is Card);
            if (cards) U.Grid(content.gameObject, new Vector2(154, 214), new Vector2(10, 10), 6);
            else U.VL(content.gameObject, 8, 10, TextAnchor.UpperCenter, false);
            foreach (var cand in r.Candidates)
            {
                var o = cand; var card = cand as Card;
                GameObject go;
                if (card != null)
                {
                    // A card is drawn face down when the request is hidden and the card is not
                    // yours. Face-down cards get no hover detail.
                    bool cbFlip = r.Hidden && card.Owner != me;
                    var img = cbFlip ? CardView.Back(content, 150, 210) : CardView.Build(content, g, card, null, 150, 210, true);
                    go = img.gameObject; var h = Hover.On(go);
                    if (!cbFlip) h.OnEnter = () => ShowDetail(card, null, true);   // 裏向きは中身を漏らさない
                    // Clicking a candidate toggles it through `ModalPick`.
                    h.OnLeft = () => ModalPick(o);
                }
                else
                    go = LBtn(content, cand is Player pl ? pl.Name : cand.ToString(), () => ModalPick(o), 0, 20, 400, 54).gameObject;
                // Selected candidates get an outline and a badge with their 1-based position in
                // `sel`.
                if (sel.Contains(cand))
                {
                    U.Outline(go, SelColor, 5);
                    CheckBadge(go.transform, sel.IndexOf(cand) + 1);
                }
            }
            var okLabel = "決定";
            // A reveal request is answered with an empty pick list, so no selection is needed to
            // close it.
            if (r.Tag == "reveal")
            {
                LBtn(bottom, "確認終了", () => human.Answer(new Response { Picks = new List<object>() }), 0, 22, 240, 56);
                LBtn(bottom, "盤面を見る", () => { modalHidden = true; dirty = true; }, 2, 18, 160, 52);
                return;
            }
            // The confirm threshold is max(1, min(Min, candidate count)). Min 3 with 2 candidates
            // needs 2 picks, and Min 0 still needs 1. An empty answer is then only possible
            // through the cancel button. The button shows style 3 once enough are picked and style
            // 2 before that.
            bool enough = sel.Count >= Math.Max(1, Math.Min(r.Min, r.Candidates.Count));
            LBtn(bottom, r.Max > 1 ? $"決定（{sel.Count}／{r.Max}）" : okLabel, () =>
            {
                // The count is checked again when the button is clicked, and a click with too few
                // picks does nothing.
                if (sel.Count < Math.Max(1, Math.Min(r.Min, r.Candidates.Count))) return;
                human.Answer(new Response { Picks = sel.ToList() });
            }, enough ? 3 : 2, 22, 260, 54);
            // A cancelable request answers with `Cancel`. Otherwise, when Min is 0, the cancel
            // button sends an empty pick list.
            if (r.Cancelable) LBtn(bottom, "キャンセル", () => human.Answer(new Response { Cancel = true }), 1, 20, 180, 52);
            else if (r.Min == 0)
                LBtn(bottom, "キャンセル", () => human.Answer(new Response { Picks = new List<object>() }), 1, 20, 180, 52);
            if (sel.Count > 0) LBtn(bottom, "選択解除", ClearPicks, 2, 18, 140, 52);
            LBtn(bottom, "盤面を見る", () => { modalHidden = true; dirty = true; }, 2, 18, 160, 52);
        }

        /// <summary>シールドブレイク：盤面中央でシールドを並べて選ばせる。</summary>
        void BuildShieldModal(Request r)
        {
            var back = U.Panel(overlay, new Color(0.08f, 0.02f, 0.1f, 0.45f), "modalBack");
            U.Stretch(back.rectTransform, 0, 0, 0, 0);
            // `n` is at least 1, so an empty candidate list does not divide by zero.
            int n = Mathf.Max(1, r.Candidates.Count);
            // Cards share 972 units of row width with 22-unit gaps and are capped at 168 wide.
            // Five shields give (972 − 88) / 5 = 176.8, which is capped to 168. Eight give (972 −
            // 154) / 8 = 102.25. Height is 1.4 times the width.
            float cw = Mathf.Min(168f, (972f - 22f * (n - 1)) / n);
            float ch = cw * 1.4f;
            // The box is 88 units of margin plus the row, but never narrower than 640. Five
            // shields at 168 give 88 + 840 + 88 = 1016.
            float boxW = Mathf.Max(640f, 88f + cw * n + 22f * (n - 1));
            // The extra 244 holds the title, the prompt, the 112-unit drop to the row and the
            // bottom bar.
            float boxH = ch + 244f;
            var box = U.Panel(overlay, new Color(0.13f, 0.06f, 0.16f, 0.96f), "shieldModal");
            var boxR = box.rectTransform;
            boxR.anchorMin = boxR.anchorMax = new Vector2(SpotDark, 0.56f);
            boxR.pivot = new Vector2(0.5f, 0.5f);
            boxR.sizeDelta = new Vector2(boxW, boxH);
            var edge = new Color(0.95f, 0.75f, 0.3f);
            U.Outline(box.gameObject, edge, 3);
            var inner = U.Panel(box.transform, new Color(0, 0, 0, 0), "inner");
            U.Stretch(inner.rectTransform, 8, 8, 8, 8);
            inner.raycastTarget = false;
            U.Outline(inner.gameObject, new Color(edge.r, edge.g, edge.b, 0.45f), 1.5f);
            // 背景に赤系のグラデーション
            var colorGrad = MD.Raw(box.transform, MD.VGrad, new Color(0.85f, 0.2f, 0.35f, 0.35f), "grad");
            U.Stretch(colorGrad.rectTransform, 0, 0, 0, 0);
            colorGrad.raycastTarget = false;
            var title = U.Label(box.transform, "SHIELD BREAK", 40, new Color(1f, 0.92f, 0.7f), anchor: TextAnchor.UpperCenter);
            title.fontStyle = FontStyle.BoldAndItalic;
            U.Anchor(title.rectTransform, 0, 1, 1, 1, 0);
            title.rectTransform.pivot = new Vector2(0.5f, 1);
            title.rectTransform.sizeDelta = new Vector2(0, 56);
            title.rectTransform.anchoredPosition = new Vector2(0, -14);
            U.Outline(title.gameObject, new Color(0.45f, 0.08f, 0.15f), 3);
            var prompt = U.Label(box.transform, r.Prompt, 21, Color.white, anchor: TextAnchor.UpperCenter);
            U.Anchor(prompt.rectTransform, 0, 1, 1, 1, 0);
            prompt.rectTransform.pivot = new Vector2(0.5f, 1);
            prompt.rectTransform.sizeDelta = new Vector2(0, 30);
            prompt.rectTransform.anchoredPosition = new Vector2(0, -72);
            // シールド列（番号を付けて選べる形）
            var row = U.Rect("shields", box.transform);
            row.anchorMin = row.anchorMax = new Vector2(0.5f, 1); row.pivot = new Vector2(0.5f, 1);
            row.sizeDelta = new Vector2(cw * n + 22f * (n - 1), ch);
            row.anchoredPosition = new Vector2(0, -112);
            for (int ci = 0; ci < r.Candidates.Count; ci++)
            {
                var cand = r.Candidates[ci];
                var card = cand as Card;
                // A non-card candidate or a hidden opponent card is drawn as a card back with no
                // hover detail.
                bool sbFlip = card == null || (r.Hidden && card.Owner != me);
                Component v = sbFlip ? CardView.Back(row, cw, ch) : (Component)CardView.Build(row, g, card, null, cw, ch, true);
                var rt = v.GetComponent<RectTransform>();
                rt.anchorMin = rt.anchorMax = new Vector2(0, 0.5f); rt.pivot = new Vector2(0, 0.5f);
                // Each card is left-anchored at ci * (cw + 22), which lines the cards up with the
                // row width set above.
                rt.sizeDelta = new Vector2(cw, ch); rt.anchoredPosition = new Vector2(ci * (cw + 22f), 0);
                var go = v.gameObject;
                go.name = "shield" + (ci + 1);   // the number shown under it, for a typed "click #shield1"
                var h = Hover.On(go);
                if (!sbFlip) h.OnEnter = () => ShowDetail(card, null, true);
                h.OnLeft = () => ModalPick(cand);
                var num = U.Label(row, (ci + 1).ToString(), 18, new Color(1f, 0.9f, 0.65f), anchor: TextAnchor.UpperCenter);
                var nr = num.rectTransform;
                nr.anchorMin = nr.anchorMax = new Vector2(0, 0); nr.pivot = new Vector2(0.5f, 1);
                // The number is centred under its card and hangs 4 units below the row.
                nr.sizeDelta = new Vector2(cw, 24); nr.anchoredPosition = new Vector2(ci * (cw + 22f) + cw / 2f, -4);
                num.raycastTarget = false;
                if (sel.Contains(cand))
                {
                    U.Outline(go, new Color(1f, 0.35f, 0.3f), 5);
                    CheckBadge(go.transform, sel.IndexOf(cand) + 1);
                }
            }
            // 決定ボタン（枚数指定の調整＋盤面を見る）
            var bottom = U.Rect("bottom", box.transform);
            bottom.anchorMin = new Vector2(0, 0); bottom.anchorMax = new Vector2(1, 0);
            bottom.pivot = new Vector2(0.5f, 0); bottom.sizeDelta = new Vector2(0, 70); bottom.anchoredPosition = new Vector2(0, 12);
            U.HL(bottom.gameObject, 14, 4);
            // This uses the same threshold rule as the general modal, but the ready style here is
            // 1.
            bool enough = sel.Count >= Math.Max(1, Math.Min(r.Min, r.Candidates.Count));
            LBtn(bottom, r.Max > 1 ? $"ブレイク！（{sel.Count}／{r.Max}）" : "ブレイク！", () =>
            {
                if (sel.Count < Math.Max(1, Math.Min(r.Min, r.Candidates.Count))) return;
                human.Answer(new Response { Picks = sel.ToList() });
            }, enough ? 1 : 2, 22, 260, 54);
            if (sel.Count > 0) LBtn(bottom, "選択解除", ClearPicks, 2, 18, 140, 52);
            LBtn(bottom, "盤面を見る", () => { modalHidden = true; dirty = true; }, 2, 18, 160, 52);
        }

        /// <summary>
        /// The pick is checked against `shownReq` at click time, not the request passed to the
        /// builder. A click is ignored when no request is shown.
        /// </summary>
        void ModalPick(object o)
        {
            var r = shownReq;
            if (r == null) return;
            TogglePick(r, o);
        }
    }
}
