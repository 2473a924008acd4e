/*
 * Drives the per-frame UI of the 3D duel screen: it keeps screen-space labels over board cards,
 * fills the card detail panel, builds round action buttons for the current request, and refreshes
 * the clickable log. BuildButtons calls CollectButtons while btnCollect is set, so RBtn only
 * records button specs. It then compares a key built from those specs with the last build and
 * recreates the real buttons only when something changed. Click handlers change shared state such
 * as atkCard, atkTarget, blockPick, sel, modalHidden and dirty, or answer the pending request
 * through human.Answer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melranex;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace EvlaRix
{
    /// <summary>3D デュエル画面（Unity）。</summary>
    public partial class GameScreen3D : MonoBehaviour
    {
        // ---- 盤面上のラベル（カードの上下に追従） ----
        private void UpdateLabels()
        {
            // Every label position comes from the camera projection, so nothing can be placed
            // without a board and camera.
            if (board == null || board.Cam == null) return;
            UpdateSelMarks();
            // An InvalidOperationException from the master button is swallowed so the clocks and
            // labels below still update this frame.
            try { UpdateMasterButton(); }
            catch (InvalidOperationException) { }
            UpdateClocks();
            // Pray labels and normal labels use the same anchor point; only the offsets differ
            // (+26 and -3), which stacks the two label kinds at different heights.
            foreach (var kv in prayLabels)
            {
                if (kv.Value == null) continue;
                var obj = board.Obj(kv.Key);
                // Labels of cards that are gone or dying are hidden but stay in the dictionary.
                if (obj == null || obj.Dying)
                {
                    kv.Value.gameObject.SetActive(false);
                    continue;
                }
                // A negative z means the point is behind the camera, where the projected position
                // would be meaningless, so the label is hidden.
                Vector3 sp = board.Cam.WorldToScreenPoint(board.LabelPoint(kv.Key));
                // A null camera converts the screen point the way Unity does for an overlay
                // canvas.
                RectTransformUtility.ScreenPointToLocalPointInRectangle(labelLayer, sp, null, out Vector2 lp);
                SetLabel(kv.Value, sp.z > 0f, lp + new Vector2(0f, 26f));
            }
            foreach (var kv in labels)
            {
                if (kv.Value == null) continue;
                var obj = board.Obj(kv.Key);
                if (obj == null || obj.Dying)
                {
                    kv.Value.gameObject.SetActive(false);
                    continue;
                }
                Vector3 sp = board.Cam.WorldToScreenPoint(board.LabelPoint(kv.Key));
                RectTransformUtility.ScreenPointToLocalPointInRectangle(labelLayer, sp, null, out Vector2 lp);
                SetLabel(kv.Value, sp.z > 0f, lp + new Vector2(0f, -3f));
            }
        }

        /// <summary>
        /// Touches the object only on change: activity is toggled only if it differs, and the
        /// position is written only after a move above 0.1 units (squared 0.01), so a 0.05 jitter
        /// (0.0025) is ignored.
        /// </summary>
        private static void SetLabel(Transform t, bool on, Vector2 pos)
        {
            if (t.gameObject.activeSelf != on) t.gameObject.SetActive(on);
            if (!on) return;
            Vector3 p = pos;
            if ((t.localPosition - p).sqrMagnitude > 0.01f) t.localPosition = p;
        }

        /// <summary>いま確認中のマスターのｒボムの宣言（空欄なら確認はないぞ）。</summary>
        private Request AskingBomb
        {
            get
            {
                // A test request takes precedence over the human player's pending request.
                var r = TestStriggerReq ?? human?.Pending;
                // Only a YesNo request tagged "strigger" with a source card counts, and only while
                // the modal is shown.
                return r != null && r.Kind == ReqKind.YesNo && r.Tag == "strigger"
                       && r.Source != null && !modalHidden ? r : null;
            }
        }
        public void ShowDetail(Card c, CardDef def, bool force = false)
        {
            // マスターのｒボムの宣言の確認中は、お伺いがかたづくまで出したままだぞ
            var ask = AskingBomb;
            // While that confirmation is open, the panel stays locked to the source card and other
            // hover calls are ignored.
            if (ask != null && c != ask.Source) return;
            // 専用スレッドが連射のフラッシュを出している間は枠を作り替えないぞ
            if (detailFrozen && !force) return;
            // 相手の見えない手札・山札・シールドは見せない
            if (!force && c != null)
            {
                // Hidden cases: the CPU's unrevealed hand, and any deck or shield card whoever
                // owns it; force skips this check.
                bool hide = (c.Owner == cpu && c.Zone == Zone.Hand && !c.Revealed)
                         || c.Zone == Zone.Deck || c.Zone == Zone.Shield;
                if (hide) return;
            }
            // The panel is rebuilt from scratch each call; a given card's own definition overrides
            // the def argument.
            detailCard.Clear();
            if (c != null) def = c.Def;
            // 画（光りつき）
            var img = U.Rect("img", detailCard).gameObject.AddComponent<RawImage>();
            img.rectTransform.Stretch(0, 0, 0, 0);
            img.texture = Assets3D.CardFace(def);
            img.material = Assets3D.FoilUI(def);
            img.raycastTarget = false;
            nameText.text = def.Name;
            infoText.text = (c != null && c.FromMaster ? "<color=#b06a00>【マスター】</color>" : "")
                + $"{Names.CivOf(def)}色　コスト{def.Cost}\n{Names.Type(def.Type)}{(!string.IsNullOrEmpty(def.Race) ? "：" + def.Race : "")}"
                + (CustomCards.IsIllegal(def) ? "\n<color=#c0302a><b>違法カード</b></color>" : "")
                + ((c != null && c.InBattle && !string.IsNullOrEmpty(c.Mask))
                    ? "\n<color=#b06a00>お面「" + c.Mask + "」：" + CustomCards.MaskGain(c.Mask) + "</color>" : "");
            powerRow.gameObject.SetActive(def.IsCreature);
            if (def.IsCreature)
            {
                // In battle, the shown power is the live value from g.Power, which depends on
                // whether the card is attacking. For example, base 5000 boosted to 7000 shows
                // "7000（元 5000）".
                int p = (c != null && c.InBattle) ? g.Power(c, c.Attacking) : def.Power;
                powerText.text = p == def.Power ? def.PowerString
                                                : $"{p}<size=15>（元 {def.PowerString}）</size>";
            }
            string skill = CardView.Detail(g, c, def);
            // Only the text from the separator line onward is appended, with bold tags removed;
            // without a separator only the body text is shown.
            int sep = skill.IndexOf("――――――――");
            detailText.text = DeckEditor.BodyText(def) + (sep >= 0 ? "\n" + skill.Substring(sep).Replace("<b>", "").Replace("</b>", "") : "");
            DeckEditor.SetFlavor(flavorText, def);
        }

        /// <summary>
        /// While btnCollect is set, the call only records its arguments and returns null;
        /// BuildButtons replays the list later with the flag cleared.
        /// </summary>
        private Button RBtn(string text, Action act, Color? col, int size, float w, float h, bool small = false)
        {
            if (btnCollect) { btnSpecs.Add((text, act, col, size, w, h, small)); return null; }
            // The first non-small button goes into mainBtn at size 132. Any further button, small
            // or not, stacks upward in the buttons column at 86 each. For example, index 2 sits at
            // y = 2 × 96 = 192.
            bool toMain = !small && mainBtn.GetComponentsInChildren<Button>().Length == 0;
            RectTransform parent = toMain ? mainBtn : buttons;
            int index = toMain ? 0 : buttons.GetComponentsInChildren<Button>().Length;
            float D = toMain ? 132 : 86;
            // 陰陽の球
            Color baseCol = col ?? new Color(0.28f, 0.30f, 0.45f);
            // Colors whose RGB sum exceeds 1.9 count as bright. The default color sums to 1.03, so
            // it takes the dark branch.
            bool yang = baseCol.r + baseCol.g + baseCol.b > 1.9f;   // 明るい色か
            Color bodyCol = yang ? Color.Lerp(baseCol, Color.white, 0.15f) : Color.Lerp(new Color(0.03f, 0.08f, 0.17f), baseCol, 0.55f);
            var panel = parent.Panel(bodyCol, "rbtn");
            panel.sprite = CardArt.Circle;
            var rt = panel.rectTransform;
            rt.anchorMax = rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(D, D);
            rt.anchoredPosition = toMain ? Vector2.zero : new Vector2(0f, index * (D + 10));
            // 外周の光る輪（あとで本体の後ろへ回す）
            var aura = panel.transform.Panel(Color.Lerp(baseCol, MD.Cyan, 0.55f), "ring");
            aura.sprite = CardArt.Circle;
            aura.raycastTarget = false;
            aura.rectTransform.Stretch(-4, -4, -4, -4);
            // 本体の画
            var orb = MD.Raw(panel.transform, MD.YinYang(Color.Lerp(baseCol, new Color(0.85f, 0.10f, 0.15f), baseCol.r > baseCol.b ? 0.3f : 0f)), Color.white, "orb");
            orb.rectTransform.Stretch(2, 2, 2, 2);
            orb.gameObject.AddComponent<MDSpin>().Speed = 22f;
            // 文字の下に敷く帯
            var band = panel.transform.Panel(yang ? new Color(0.04f, 0.20f, 0.08f, 0.86f) : new Color(0.05f, 0.04f, 0.14f, 0.86f), "veil");
            band.raycastTarget = false;
            var br = band.rectTransform;
            br.anchorMax = br.anchorMin = new Vector2(0.5f, 0.5f);
            br.sizeDelta = new Vector2(D * 0.9f, D * 0.42f);
            MD.WaLine(band.transform, true, D > 100 ? 2.5f : 1.5f, 1f, 0f);
            MD.WaLine(band.transform, false, D > 100 ? 2.5f : 1.5f, 1f, 0f);
            var shine = MD.Raw(band.transform, MD.VGrad, new Color(1, 1, 1, 0.14f), "shine");
            shine.rectTransform.Stretch(0, 0, 0, 0);
            // 外周の輪を本体の後ろへ
            var ring = aura.transform;
            ring.SetAsFirstSibling();
            ring.SetParent(parent, true);
            ring.SetSiblingIndex(panel.transform.GetSiblingIndex());   // 本体の後ろに置く
            var b = panel.gameObject.AddComponent<Button>();
            var cs = b.colors;
            // Button tints multiply the graphic color, so a value above 1 brightens on hover and
            // 0.8 darkens on press.
            cs.highlightedColor = new Color(1.2f, 1.2f, 1.2f);
            cs.pressedColor = new Color(0.8f, 0.8f, 0.8f);
            b.colors = cs;
            if (act != null) b.onClick.AddListener(() => act());
            // A line break goes before each full-width opening parenthesis, so any note in
            // brackets sits on its own line.
            var label = panel.transform.FillLabel(text.Replace("（", "\n（"), D > 100 ? 27 : 18,
                new Color(1f, 0.97f, 0.86f), TextAnchor.MiddleCenter, D * 0.1f, true);
            label.fontStyle = FontStyle.Bold;
            label.font = CardArt.Mincho;
            label.resizeTextMinSize = 10;
            U.Outline(label.gameObject, new Color(0, 0, 0, 0.9f), 2.2f);
            label.gameObject.AddComponent<UnityEngine.UI.Shadow>().effectDistance = new Vector2(2, -2f);
            // Only the large main button (D = 132) gets the pulse, halo, bagua circle and gems;
            // the 86 side buttons get just the gold ring.
            if (D > 100) panel.gameObject.AddComponent<PulseScale>();
            // 金枠リング＋内側下地枠（輪の後ろ）
            Color gold = new Color(1f, 0.83f, 0.38f);
            var deco = U.Rect("deco", parent);
            deco.anchorMax = deco.anchorMin = new Vector2(0.5f, 0.5f);
            deco.sizeDelta = new Vector2(D, D);
            deco.anchoredPosition = rt.anchoredPosition;
            // The deco is placed at the ring's index, so it draws behind both the ring and the
            // panel.
            deco.SetSiblingIndex(ring.GetSiblingIndex());
            if (D > 100)
            {
                var halo = MD.Raw(deco, MD.Radial, new Color(Mathf.Lerp(baseCol.r, 1f, 0.4f), Mathf.Lerp(baseCol.g, 1f, 0.4f), Mathf.Lerp(baseCol.b, 1f, 0.4f), 0.55f), "halo");
                halo.raycastTarget = false;
                halo.rectTransform.sizeDelta = new Vector2(D * 1.9f, D * 1.9f);
                halo.gameObject.AddComponent<PulseScale>();
                var circle = MD.Raw(deco, MD.Bagua, new Color(gold.r, gold.g * 0.92f, gold.b * 0.7f, 0.95f), "circle");
                circle.raycastTarget = false;
                circle.rectTransform.sizeDelta = new Vector2(D * 1.92f, D * 1.92f);
                circle.gameObject.AddComponent<MDSpin>().Speed = -9f;
                var circleBg = MD.Raw(deco, MD.Radial, new Color(0.05f, 0.04f, 0.14f, 0.5f), "circleBg");
                circleBg.raycastTarget = false;
                circleBg.rectTransform.sizeDelta = new Vector2(D * 2.3f, D * 2.3f);
                // The dark backing disc is moved to the circle's index so it draws behind the
                // spinning bagua.
                circleBg.transform.SetSiblingIndex(circle.transform.GetSiblingIndex());
            }
            var goldRing = deco.Panel(gold, "goldRing");
            goldRing.sprite = CardArt.Circle;
            goldRing.raycastTarget = false;
            goldRing.rectTransform.sizeDelta = new Vector2(D + (D > 100 ? 16 : 10), D + (D > 100 ? 16 : 10));
            var inner = goldRing.transform.Panel(new Color(0.08f, 0.06f, 0.12f, 1f), "inner");
            inner.sprite = CardArt.Circle;
            inner.raycastTarget = false;
            inner.rectTransform.Stretch(3, 3, 3, 3);
            if (D > 100)
            {
                // 回る四つの飾り石
                var gems = U.Rect("gems", deco);
                gems.anchorMax = gems.anchorMin = new Vector2(0.5f, 0.5f);
                gems.sizeDelta = new Vector2(D, D);
                gems.gameObject.AddComponent<MDSpin>().Speed = 18f;
                for (int i = 0; i < 4; i++)
                {
                    var gem = gems.Panel(Color.Lerp(gold, Color.white, 0.35f), "gem");
                    gem.raycastTarget = false;
                    var gr = gem.rectTransform;
                    gr.anchorMax = gr.anchorMin = new Vector2(0.5f, 0.5f);
                    gr.sizeDelta = new Vector2(12f, 12f);
                    float ang = i * Mathf.PI / 2f;
                    // Four gems at 0°, 90°, 180° and 270° on a radius of D/2 + 13 (79 for the main
                    // button), each rotated 45° into a diamond.
                    gr.anchoredPosition = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * (D / 2f + 13f);
                    gr.localRotation = Quaternion.Euler(0f, 0f, 45f);
                    U.Outline(gem.gameObject, new Color(0.45f, 0.28f, 0.05f), 1.5f);
                }
            }
            return b;
        }
        // ---- ボタンを作る ----
        private void Pass() => human.Answer(new Response { Action = GameAction.Pass });

        private void BuildButtons(Request r)
        {
            // Status priority: thread error, then game over, then intro, then waiting with no
            // request, then the request prompt.
            string status = threadError != null ? "<color=#ff6060>エラーが発生しました</color>"
                           : g.Over ? "ゲーム終了"
                           : introRunning ? "<color=#ffe27a>デュエル前の会話中…（クリックで飛ばせます）</color>"
                           : r == null ? "<color=#aaaaaa>" + (g.Active == me ? "準備中…" : "相手の行動中…") + "</color>"
                           : "<color=#ffe27a><b>" + r.Prompt + "</b></color>";
            phaseSub.text = phaseSubBase + "　｜　" + status;
            // DefaultButton is cleared here; only CollectButtons sets it again.
            DefaultButton = null;
            var specs = new System.Text.StringBuilder();
            btnSpecs.Clear();
            // The finally block always resets the flag, even if collecting throws; otherwise later
            // RBtn calls would keep recording instead of building.
            btnCollect = true;   // いったん集めるだけ
            try { if (r != null) CollectButtons(r); }
            finally { btnCollect = false; }
            // Handlers are not part of the key, so the request reference and the attack and block
            // picks are also compared below.
            foreach (var s in btnSpecs) specs.Append(s.text).Append('/').Append(s.col).Append('/').Append(s.size).Append('/').Append(s.small).Append('|');
            // 同じ内容なら作り直さない
            string key = specs.ToString();
            if (key == lastBtnKey && ReferenceEquals(r, lastBtnReq) && Equals(atkCard, lastBtnAtk)
                && Equals(atkTarget, lastBtnTarget) && Equals(blockPick, lastBtnBlock)
                && (btnSpecs.Count == 0 || mainBtn.childCount + buttons.childCount > 0)) return;
            lastBtnKey = key; lastBtnReq = r; lastBtnAtk = atkCard; lastBtnTarget = atkTarget; lastBtnBlock = blockPick;
            buttons.Clear(); mainBtn.Clear();
            foreach (var s in btnSpecs)
                RBtn(s.text, s.act, s.col, s.size, s.w, s.h, s.small);
        }

        private void CollectButtons(Request r)
        {
            switch (r.Kind)
            {
                case ReqKind.Main:
                    // Attack flow with a chosen attacker: first "アタック" enters targeting; while
                    // targeting without a target only cancel is offered; once a target is set,
                    // "アタック" confirms.
                    if (IsAttackStep(r) && atkCard != null)
                    {
                        if (atkTargeting && atkTarget == null)
                        {
                            RBtn("キャンセル", ResetAttack, new Color(0.4f, 0.25f, 0.25f), 18, 200, 50, true);
                            phaseSub.text = phaseSubBase + "　｜　<color=#ffe27a><b>" + atkCard.DisplayName + "：攻撃先（相手のシールドゾーンか、光っているブレイカー）をクリック</b></color>　右クリックでキャンセル";
                            return;
                        }
                        if (atkTargeting)
                        {
                            RBtn("アタック", ConfirmAttack, new Color(0.7f, 0.2f, 0.12f), 24, 250, 64);
                            // This cancel clears only the target and stays in targeting mode.
                            RBtn("キャンセル", () => { atkTarget = null; dirty = true; }, new Color(0.4f, 0.25f, 0.25f), 18, 200, 50, true);
                            DefaultButton = ConfirmAttack;
                            phaseSub.text = phaseSubBase + "　｜　<color=#ffe27a><b>" + atkCard.DisplayName + " → " + (atkTarget is Card tc ? tc.DisplayName : cpu.Name) + "　アタックしますか？</b></color>（もう一度クリックでもアタック）";
                            return;
                        }
                        Action attackIt = () => { atkTargeting = true; dirty = true; };
                        RBtn("アタック", attackIt, new Color(0.7f, 0.2f, 0.12f), 24, 250, 64);
                        RBtn("キャンセル", ResetAttack, new Color(0.4f, 0.25f, 0.25f), 18, 200, 50, true);
                        DefaultButton = attackIt;
                        phaseSub.text = phaseSubBase + "　｜　<color=#ffe27a><b>" + atkCard.DisplayName + " でアタックしますか？</b></color>";
                    }
                    else
                    {
                        // With no attacker chosen there is only the pass button, tinted red during
                        // the attack step and green otherwise.
                        RBtn(r.PassLabel, Pass,
                            IsAttackStep(r) ? new Color(0.5f, 0.22f, 0.2f) : new Color(0.2f, 0.45f, 0.3f), 22, 250, 64);
                        DefaultButton = Pass;
                        if (IsAttackStep(r)) phaseSub.text = phaseSubBase + "　｜　<color=#ffe27a><b>アタックするブレイカーをクリック</b></color>";
                    }
                    return;
                case ReqKind.Block:
                    // An empty Response means no block.
                    Action noBlock = () => human.Answer(new Response());   // Picksが空＝ブロックしない
                    if (blockPick != null)
                    {
                        // The picked blocker is copied into a local, so the handler answers with
                        // the card chosen at build time.
                        Card bp = blockPick;
                        Action doBlock = () => human.Answer(new Response { Picks = new List<object> { bp } });
                        RBtn("ブロック", doBlock, new Color(0.2f, 0.4f, 0.7f), 22, 250, 64);
                        RBtn("ブロックしない", noBlock, new Color(0.45f, 0.25f, 0.25f), 16, 200, 50, true);
                        DefaultButton = doBlock;
                        phaseSub.text = phaseSubBase + "　｜　<color=#ffe27a><b>" + bp.DisplayName + " でブロックしますか？</b></color>（もう一度クリックでもブロック）";
                    }
                    else
                    {
                        RBtn("ブロックしない", noBlock, new Color(0.45f, 0.25f, 0.25f), 22, 250, 64);
                        DefaultButton = noBlock;
                    }
                    return;
                case ReqKind.Choose:
                    // Requests shown in the modal skip the inline buttons and fall through to the
                    // return-to-modal button below.
                    if (NeedsModal(r)) break;
                    // The required count is capped by the number of candidates and is never below
                    // one. For example, Min 3 with 2 candidates needs 2, and Min 0 still needs 1.
                    int minC = Math.Min(r.Min, r.Candidates.Count);
                    bool ready = sel.Count >= Math.Max(1, minC);
                    Action decide = () =>
                    {
                        // The check is repeated at click time, because sel can change after the
                        // buttons were built.
                        int mn = Math.Min(r.Min, r.Candidates.Count);
                        if (sel.Count >= Math.Max(1, mn))
                            human.Answer(new Response { Picks = sel.ToList() });
                    };
                    string dl = r.Max > 1 ? $"決定（{sel.Count}／{r.Max}）" : "決定";
                    RBtn(dl, decide, ready ? new Color(0.2f, 0.45f, 0.3f) : new Color(0.25f, 0.27f, 0.3f), 22, 250, 64);
                    if (ready) DefaultButton = decide;
                    // Cancelable requests send Cancel; otherwise a request with Min 0 offers
                    // cancel as an empty pick list.
                    if (r.Cancelable)
                        RBtn("キャンセル", () => { SFX.Play("cancel", 0.8f); human.Answer(new Response { Cancel = true }); },
                            new Color(0.75f, 0.25f, 0.3f), 16, 200, 50, true);
                    else if (r.Min == 0)
                        RBtn("キャンセル", () => human.Answer(new Response { Picks = new List<object>() }),
                            new Color(0.45f, 0.25f, 0.25f), 16, 200, 50, true);
                    if (sel.Count > 0)
                        RBtn("選択解除", ClearPicks, new Color(0.3f, 0.38f, 0.55f), 16, 200, 50, true);
                    string pr = string.IsNullOrEmpty(r.Prompt) ? "対象を選んでください" : r.Prompt;
                    phaseSub.text = phaseSubBase + "　｜　<color=#ffe27a><b>" + pr + "</b></color>"
                                    + (ready ? "　→ 「決定」で決める" : "（光っているカードをクリック → 「決定」）");
                    return;
            }
            // Reached by modal Choose requests and by kinds without inline buttons; the button
            // appears only while the modal is hidden.
            if (modalHidden)
                RBtn("選択画面に戻る", () => { modalHidden = false; dirty = true; }, new Color(0.3f, 0.3f, 0.5f), 18, 250, 56);
        }
        // ---- ログ（箇条書き／クリックでカード表示） ----
        private void BuildLog()
        {
            // Rebuilds only when the line count changed and the menu is visible; new lines added
            // while it is hidden still show once it opens, since the count differs then.
            if (g.LogLines.Count == lastLogCount || menuPanel == null || !menuPanel.gameObject.activeSelf) return;
            lastLogCount = g.LogLines.Count;
            // The name list is built once: names of two or more characters, one definition per
            // name, longest first.
            logNames ??= Melranex.CardDB.All.Values
                .Where(d => !string.IsNullOrEmpty(d.Name) && d.Name.Length >= 2)
                .GroupBy(d => d.Name).Select(x => (x.Key, x.First()))
                .OrderByDescending(x => x.Key.Length).ToList();
            // Only the last 150 lines are shown; with 400 lines, the first 250 are skipped.
            var show = g.LogLines.Skip(Math.Max(0, g.LogLines.Count - 150)).ToList();
            for (int i = 0; i < show.Count; i++)
            {
                // Rows are pooled: new text rows are created only when more lines are shown than
                // ever before.
                if (i >= logRows.Count)
                {
                    var row = logContent.Label("", 21, new Color(0.86f, 0.89f, 0.93f),
                        TextAnchor.UpperLeft, false, 8);
                    row.horizontalOverflow = HorizontalWrapMode.Wrap;
                    row.verticalOverflow = VerticalWrapMode.Overflow;
                    row.raycastTarget = true;
                    // A per-row local is captured, so each click handler receives its own row.
                    var r = row;
                    row.gameObject.AddComponent<LogLineClick>().OnClick = ev => OnLogClick(r, ev);
                    logRows.Add(row);
                }
                var t = logRows[i];
                t.gameObject.SetActive(true);
                string line = show[i];
                // The object name is set to the raw, uncolored line text.
                t.name = line;
                // Lines starting with "――" are shown as bold gold headings; other lines get
                // card-name coloring.
                t.text = line.StartsWith("――") ? "<color=#ffd060><b>" + line + "</b></color>" : ColorCardNames(line);
            }
            // Pooled rows beyond the shown lines are hidden rather than destroyed.
            for (int i = show.Count; i < logRows.Count; i++) logRows[i].gameObject.SetActive(false);
            // Forcing a canvas update makes the scroll content size include the new rows before
            // jumping to the bottom (0).
            Canvas.ForceUpdateCanvases();
            logScroll.verticalNormalizedPosition = 0f;
        }
    }
}
