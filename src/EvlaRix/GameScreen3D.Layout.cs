/*
 * Builds the whole game-screen UI hierarchy once, in a fixed order. The right 80% is the play area
 * (center) and the left 20% is the card-detail panel. BuildLayout creates the playfield layers,
 * toast, phase bar and badge, hint and drag banners, the detail panel, the buttons and the ≡ menu,
 * calling VolumeRow, Toggle and BuildPhaseBar on the way. Later siblings draw over earlier ones,
 * so creation order and the explicit SetSiblingIndex calls set the stacking. Labels that read game
 * or app state are not written here; their first text is enqueued on pendingActions, so it appears
 * only once that queue is processed.
 */
using System;
using System.Linq;
using Melranex;
using UnityEngine;
using UnityEngine.UI;

namespace EvlaRix
{
    // ゲーム画面の UI 一式と描画コード
    public partial class GameScreen3D : MonoBehaviour
    {
        /// <summary>
        /// Must run before anything reads the fields it assigns (rootRT, center, handRoot,
        /// phaseBarRT, menuPanel and the rest), since they are all created here.
        /// </summary>
        void BuildLayout()
        {
            rootRT = (RectTransform)transform;
            U.Stretch(rootRT, 0, 0, 0, 0);
            center = U.Rect("center", rootRT);
            // center spans 0.20 to 1 of the root's width, leaving the left fifth for the detail
            // panel anchored at 0 to 0.2 further down.
            U.Anchor(center, 0.20f, 0, 1, 1, 0);
            labelLayer = U.Rect("labels", center);
            U.Stretch(labelLayer, 0, 0, 0, 0);
            // カードラベル: 独自の Canvas で常に最前面
            DeckEditor.OwnCanvas(labelLayer.gameObject);

            // The enemy plate is placed from the top-right and the player's plate from the
            // bottom-left, and each is then scaled up separately.
            oppPlate = Plate("oppPlate", new Vector2(1f, 1f), new Vector2(-8f, -362f));
            myPlate = Plate("myPlate", new Vector2(0f, 0f), new Vector2(14f, 60f));
            myPlate.pivot = new Vector2(0, 0);
            // プレイヤー/相手の本体カードの大きさ
            myPlate.localScale = Vector3.one * 125f / 100f;
            // Scales are written as percentages: 125/100 = 1.25 for the player and 112/100 = 1.12
            // for the opponent.
            oppPlate.localScale = Vector3.one * 112f / 100f;
            handRoot = U.Rect("hand", center);
            // The hand area hangs from the bottom centre of center: 900×230, nudged 15 px to the
            // right.
            handRoot.anchorMin = handRoot.anchorMax = new Vector2(0.5f, 0);
            handRoot.pivot = new Vector2(0.5f, 0);
            handRoot.sizeDelta = new Vector2(900, 230);
            handRoot.anchoredPosition = new Vector2(15f, 0f);

            toastRT = U.Rect("toast", center);
            toastRT.anchorMin = toastRT.anchorMax = new Vector2(0.5f, 0.5f);
            toastRT.sizeDelta = new Vector2(700, 60);
            Image toastBg = U.Panel(toastRT, new Color(0.05f, 0.03f, 0.12f, 0.8f), "bg");
            U.Stretch(toastBg.rectTransform, 0, 0, 0, 0);
            toastBg.raycastTarget = false;
            MD.WaFrame(toastBg.transform, 3f, 0.95f, 8f);
            toastText = U.FillLabel(toastRT, "", 24, new Color(1f, 0.9f, 0.6f),
                                    TextAnchor.MiddleCenter, 4f, false);
            // The toast starts hidden and is shown only when there is a message.
            toastRT.gameObject.SetActive(false);

            BuildPhaseBar();
            // The bar was created after handRoot, so taking handRoot's index moves the bar in
            // front of it in the sibling list and pushes the hand after it. The hand therefore
            // draws on top.
            phaseBarRT.SetSiblingIndex(handRoot.GetSiblingIndex());  // 手札より背面
            phaseBarRT.gameObject.SetActive(false);

            // フェーズ切り替えの合図と、操作の案内
            phaseBadge = U.Label(center, "", 30, Color.white, TextAnchor.MiddleCenter);
            phaseBadge.rectTransform.anchorMin = phaseBadge.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            phaseBadge.rectTransform.sizeDelta = new Vector2(420, 84);
            phaseBadge.rectTransform.anchoredPosition = new Vector2(0, 70);
            phaseBadge.fontStyle = FontStyle.Bold;
            phaseBadge.lineSpacing = 1f;
            phaseBadge.font = CardArt.Mincho;  // 引き締まった明朝
            phaseBadge.fontSize = 34;
            U.Outline(phaseBadge.gameObject, new Color(0.05f, 0.05f, 0.2f, 0.92f), 2.5f);
            RawImage phaseBgC = MD.Raw(center, MD.Streak,
                                      new Color(0.2f, 0.55f, 0.9f, 0.75f), "phaseBg");
            // The streak background starts hidden, the same as the bar.
            phaseBg = phaseBgC; phaseBgC.gameObject.SetActive(false);
            phaseBg.rectTransform.anchorMin = phaseBg.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            phaseBg.rectTransform.sizeDelta = new Vector2(520, 92);
            phaseBg.rectTransform.anchoredPosition = new Vector2(0, 70);
            // Taking the badge's index puts the background just before the badge, so the text
            // draws over the streak. Both share the same centre and the same 70 px lift, and the
            // background is 100 px wider than the badge.
            phaseBg.transform.SetSiblingIndex(phaseBadge.transform.GetSiblingIndex());
            hintRT = U.Rect("hint", center);
            hintRT.anchorMin = new Vector2(0.5f, 1); hintRT.anchorMax = new Vector2(0.5f, 1);
            hintRT.pivot = new Vector2(0.5f, 1);
            // The hint bar is 860×44 and pinned to the top centre of center, with its top edge 8
            // px below the top.
            hintRT.sizeDelta = new Vector2(860, 44); hintRT.anchoredPosition = new Vector2(0, -8);
            Image hintBg = U.Panel(hintRT, new Color(0.92f, 0.98f, 1f, 0.92f), "bg");
            U.Stretch(hintBg.rectTransform, 0, 0, 0, 0);
            hintBg.raycastTarget = false;
            MD.WaPattern(hintRT, new Color(0.2f, 0.55f, 0.9f, 0.16f),
                         new Vector2(860, 44), 0.5f);
            // The solid background was created before the pattern; moving it first keeps the
            // tinted pattern visible above it.
            hintBg.transform.SetAsFirstSibling();
            MD.WaLine(hintRT, true, 2f, 0.9f, 0f);
            Image hintLine = U.Panel(hintRT, new Color(MD.WaGold.r, MD.WaGold.g, MD.WaGold.b, 0.9f), "line");
            hintLine.raycastTarget = false;
            hintLine.rectTransform.anchorMin = new Vector2(0, 0);
            hintLine.rectTransform.anchorMax = new Vector2(1, 0);
            hintLine.rectTransform.sizeDelta = new Vector2(0, 2);
            // Anchors 0 to 1 with a width delta of 0 and a pivot at the bottom make a 2 px gold
            // rule along the bar's full bottom edge.
            hintLine.rectTransform.pivot = new Vector2(0.5f, 0);
            hintText = U.FillLabel(hintRT, "", 20, Ink, TextAnchor.MiddleCenter, 6f, true);
            hintRT.gameObject.SetActive(false);
            dragHint = U.Rect("dragHint", center);
            dragHint.anchorMin = dragHint.anchorMax = new Vector2(0.5f, 0.5f);
            dragHint.sizeDelta = new Vector2(640, 72);
            Image dragBg = U.Panel(dragHint, new Color(0.03f, 0.03f, 0.07f, 0.85f), "bg");
            U.Stretch(dragBg.rectTransform, 0, 0, 0, 0);
            dragBg.raycastTarget = false;
            U.Outline(dragBg.gameObject, new Color(1f, 0.85f, 0.4f, 0.8f), 2f);
            dragHintText = U.FillLabel(dragHint, "", 32, Color.white,
                                       TextAnchor.MiddleCenter, 4f, true);
            dragHintText.fontStyle = FontStyle.Bold;
            dragHint.gameObject.SetActive(false);
            // fxLayer and bubbleLayer hang from rootRT, not center. The bubble layer is anchored
            // back to the same 0.2 to 1 span as center, while fx covers the full screen.
            fxLayer = U.Rect("fx", rootRT);
            U.Stretch(fxLayer, 0, 0, 0, 0);
            // 吹き出しは盤面の範囲に置く
            bubbleLayer = U.Rect("bubbles", rootRT);
            U.Anchor(bubbleLayer, 0.2f, 0, 1, 1, 0);

            // ---- 左パネル（カード詳細：大カード表示＋スクロールで文章）----
            Image left = U.Panel(rootRT, PanelBG, "left");
            // The panel takes the left 0 to 0.2 of the full height, exactly the strip center
            // leaves free.
            U.Anchor(left.rectTransform, 0, 0, 0.2f, 1, 0);
            detailPanel = left.rectTransform;
            U.Outline(left.gameObject, EdgeCol, 2f);
            MD.WaFrame(left.transform, 2f, 0.95f, 10f);
            MD.WaPattern(left.transform, new Color(0.2f, 0.55f, 0.9f, 0.2f),
                         new Vector2(384, 1080), 1f);
            detailCard = U.Rect("detailCard", left.transform);
            detailCard.anchorMin = new Vector2(0, 1); detailCard.anchorMax = new Vector2(1, 1);
            detailCard.pivot = new Vector2(0.5f, 1);
            detailCard.offsetMin = new Vector2(6, 0); detailCard.offsetMax = new Vector2(-6, -6);
            // With WidthControlsHeight the card's height follows its width: height = width /
            // 0.71581966. For example, a width of 372 gives a height of about 519.7, so the card
            // keeps its portrait shape at any panel width.
            var arF = detailCard.gameObject.AddComponent<AspectRatioFitter>();
            arF.aspectMode = AspectRatioFitter.AspectMode.WidthControlsHeight;
            arF.aspectRatio = 0.71581966f;
            // 名前バナー：白地フレームに名前を印字
            Image nf = U.Panel(left.transform, new Color(1f, 1f, 1f, 0.92f), "nameFrame");
            nf.raycastTarget = false;
            nameFrame = nf.rectTransform;
            nameFrame.anchorMin = new Vector2(0, 1); nameFrame.anchorMax = new Vector2(1, 1);
            nameFrame.pivot = new Vector2(0.5f, 1);
            // With anchors 0 to 1, a width delta of -12 makes the banner 12 px narrower than the
            // panel, 6 px on each side, and 50 px tall.
            nameFrame.sizeDelta = new Vector2(-12, 50);
            U.Outline(nf.gameObject, EdgeCol, 2f);
            U.Stretch(MD.Raw(nf.transform, MD.HGrad,
                new Color(0.36f, 0.78f, 0.98f, 0.35f), "tint").rectTransform, 0, 0, 0, 0);
            MD.WaLine(nf.transform, false, 3f, 0.95f, 0f);
            MD.WaLine(nf.transform, true, 1.5f, 0.8f, 3f);
            nameText = U.Label(nf.transform, "カードの詳細", 22, Ink, TextAnchor.MiddleLeft);
            nameText.resizeTextForBestFit = true; nameText.resizeTextMinSize = 12; nameText.resizeTextMaxSize = 22;
            U.Stretch(nameText.rectTransform, 12, 2, 8, 2);
            var sc = U.Scroll(left.transform, true, out var cont2, new Color(1f, 1f, 1f, 0.55f));
            detailScroll = (RectTransform)sc.transform;
            detailScroll.anchorMin = new Vector2(0, 0); detailScroll.anchorMax = new Vector2(1, 1);
            // The -600 top offset leaves the upper 600 px of the panel for the card image and name
            // banner. The scroll area fills the rest with a 6 px margin.
            detailScroll.offsetMin = new Vector2(6, 6); detailScroll.offsetMax = new Vector2(-6, -600);
            U.VL(cont2.gameObject, 6, 10, TextAnchor.UpperLeft, true);
            infoText = U.Label(cont2, "", 18, Ink, TextAnchor.UpperLeft);
            infoText.verticalOverflow = VerticalWrapMode.Overflow;
            // The fitter sizes the label to its preferred height so the vertical layout can stack
            // and scroll text of any length.
            infoText.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            // パワー行（剣アイコン＋数値）
            powerRow = U.Rect("power", cont2);
            U.LE(powerRow.gameObject, -1, 40);
            U.HL(powerRow.gameObject, 8, 0, TextAnchor.MiddleLeft);
            var ico = U.Rect("icon", powerRow).gameObject.AddComponent<RawImage>();
            ico.texture = DeckEditor.SwordIcon; ico.raycastTarget = false;
            ico.rectTransform.sizeDelta = new Vector2(38, 38);
            powerText = U.Label(powerRow, "", 22, Ink); powerText.rectTransform.sizeDelta = new Vector2(260, 40);
            // The power row stays hidden until a card with a power value is shown.
            powerRow.gameObject.SetActive(false);
            // Default help text shown before any card is hovered.
            detailText = U.Label(cont2, "カードにマウスを乗せると詳細を表示します。\n\n" +
                "・手札を場へドラッグ → 召喚／アクション\n" +
                "・手札を左下の自分のキャラへドラッグ → 霊力チャージ（1ターン1枚）\n" +
                "・アタック：自分のブレイカーをクリック → 攻撃先をクリック → もう一度クリック（または「アタック」）\n" +
                "・同じカードを2回選ぶと決定\n" +
                "・右クリック：選択のキャンセル（選択中でなければ、カードの上で詳細を固定）",
                18, Ink, TextAnchor.UpperLeft);
            detailText.verticalOverflow = VerticalWrapMode.Overflow;
            // 詳細文のキーワードにアイコン表示を付ける
            KeywordIconText.Attach(detailText);
            detailText.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            // Created last, so the flavour text sits below the power row and body text in the
            // vertical layout.
            flavorText = DeckEditor.MakeFlavor(cont2);  // フレーバーテキスト

            // 詳細カード欄にカードの裏面を表示
            pendingActions.Enqueue(() => {
                RawImage img = U.Rect("back", detailCard).gameObject.AddComponent<RawImage>();
                U.Stretch((RectTransform)img.transform, 0, 0, 0, 0);
                img.texture = Assets3D.Back; img.raycastTarget = false;
            });

            // ---- 操作ボタン群 ----
            buttons = U.Rect("buttons", center);
            buttons.anchorMin = buttons.anchorMax = new Vector2(1f, 1f);
            buttons.pivot = new Vector2(0.5f, 0.5f);
            buttons.sizeDelta = new Vector2(10, 10);
            // Anchored at the top-right of center, with its centre 110 px in from the right and
            // 640 px down. The 10×10 size is only a holder.
            buttons.anchoredPosition = new Vector2(-110f, -640f);

            mainBtn = U.Rect("mainBtn", center);
            DeckEditor.OwnCanvas(mainBtn.gameObject);  // ボタンは独自Canvasで最前面に
            mainBtn.anchorMin = mainBtn.anchorMax = new Vector2(0.5f, 0.5f);
            mainBtn.sizeDelta = new Vector2(10, 10);

            // ≡ メニューのパネル（右上から下へ伸びる）
            menuPanel = U.Panel(rootRT, new Color(0.9f, 0.97f, 1f, 0.97f), "menu");
            RectTransform mrt = menuPanel.rectTransform;
            mrt.anchorMin = mrt.anchorMax = new Vector2(1, 1); mrt.pivot = new Vector2(1, 1);
            // The menu is 1280×1000 and anchored top-right, 68 px from the top. The menu button
            // below is 52 px tall at a 10 px offset (10 + 52 = 62), so the panel opens 6 px
            // beneath it.
            mrt.sizeDelta = new Vector2(1280, 1000); mrt.anchoredPosition = new Vector2(-10, -68);
            U.Outline(menuPanel.gameObject, new Color(MD.Cyan.r, MD.Cyan.g, MD.Cyan.b, 0.7f), 2f);
            MD.WaFrame(menuPanel.transform, 4f, 0.9f, 10f);
            MD.WaPattern(menuPanel.transform, new Color(0.2f, 0.55f, 0.9f, 0.14f),
                         new Vector2(1280, 1000), 1f);
            RectTransform mleft = U.Rect("top", menuPanel.transform);
            // The left column is 0 to 0.36 of the panel's width and 0.45 to 1 of its height; the
            // log fills 0.36 to 1.
            U.Anchor(mleft, 0, 0.45f, 0.36f, 1f, 10);
            U.VL(mleft.gameObject, 8, 4, TextAnchor.UpperCenter, true);
            U.LE(U.Label(mleft, "■ 音量調整", 19, Ink).gameObject, -1, 32);
            VolumeRow(mleft, "BGM", () => app.BgmLevel, v => { app.BgmLevel = v; app.ApplyVolumes(); });
            VolumeRow(mleft, "効果音", () => app.SeLevel, v => { app.SeLevel = v; app.ApplyVolumes(); SFX.Play("tick"); });
            U.Btn(mleft, "タイトルに戻る", () => { StopGame(); app.ShowTitle(); },
                  new Color(0.5f, 0.22f, 0.22f), 20, 420, 52);
            U.LE(U.Label(mleft, "■ 設定", 19, Ink).gameObject, -1, 32);
            // The 148 px height fits three rows of 44 px cells with 8 px spacing (3×44 + 2×8 =
            // 148), enough for the five toggles plus the close button at two per row.
            RectTransform togs = U.Rect("settings", mleft); U.LE(togs.gameObject, -1, 148);
            U.Grid(togs.gameObject, new Vector2(205, 44), new Vector2(8, 8)).childAlignment = TextAnchor.UpperCenter;
            // 何もできない時に待たずに進むかどうか
            Toggle(togs, () => human == null || human.AutoPass ? "何もできない時:自動で進む" : "何もできない時:止まる",
                   () => human.AutoPass = !human.AutoPass);
            // Speed flips between two values: anything at or under 450 becomes 900, otherwise 450.
            // For example, 900 → 450, 450 → 900, 300 → 900. g and fx are each updated only when
            // non-null.
            Toggle(togs, () => "速度:" + app.SpeedName(),
                   () => { app.Speed = app.Speed <= 450 ? 900 : 450;
                           if (g != null) g.PaceMs = PaceFor();
                           if (fx != null) fx.Speed = SpeedFactor(); });
            // Turning effects off also clears whatever fx is still playing. The pace is recomputed
            // either way.
            Toggle(togs, () => app.AnimOn ? "演出：ON" : "演出：OFF",
                   () => { app.AnimOn = !app.AnimOn; fx.Enabled = app.AnimOn;
                           g.PaceMs = PaceFor(); if (!app.AnimOn) fx.Clear(); });
            Toggle(togs, () => app.SoundOn ? "効果音：ON" : "効果音：OFF",
                   () => { app.SoundOn = !app.SoundOn; SFX.Enabled = app.SoundOn; });
            Toggle(togs, () => app.BgmOn ? "BGM：ON" : "BGM：OFF",
                   () => { app.BgmOn = !app.BgmOn; BGM.Enabled = app.BgmOn; });
            U.Btn(togs, "閉じる", () => menuPanel.gameObject.SetActive(false), null, 15, 205, 44);
            Button spb = U.Btn(mleft, "", null, new Color(0.25f, 0.24f, 0.4f), 14, 420, 44);
            // The label indexes ShieldPickNames with the current mode, so the mode must stay
            // within that array's range.
            Func<string> spLabel = () => "ブレイクするシールド：" + App.ShieldPickNames[App.ShieldPickMode];
            // The mode wraps with modulo: with 3 names, mode 2 becomes 0. It is saved under
            // "shieldPick" and the button text is refreshed at once.
            spb.onClick.AddListener(() => { App.ShieldPickMode = (App.ShieldPickMode + 1) % App.ShieldPickNames.Length;
                                           SavePrefs.SetInt("shieldPick", App.ShieldPickMode); U.SetBtnText(spb, spLabel()); });
            pendingActions.Enqueue(() => U.SetBtnText(spb, spLabel()));

            // The log title uses rich-text size and colour tags for a smaller grey sub-caption.
            U.Anchor(U.Label(menuPanel.transform, "■ ログ　<size=15><color=#5a7290>（カード名をクリックすると、左にそのカードの詳細）</color></size>", 19, Ink).rectTransform, 0.36f, 0.95f, 1, 1, 10);
            Image logBg = U.Panel(menuPanel.transform, new Color(0.02f, 0.02f, 0.04f), "logp");
            U.Anchor(logBg.rectTransform, 0.36f, 0, 1, 0.95f, 8);
            logScroll = U.Scroll(logBg.transform, true, out var logC, new Color(0, 0, 0, 0));
            U.Stretch(logScroll.GetComponent<RectTransform>(), 6, 6, 6, 6);
            U.VL(logC.gameObject, 3, 8, TextAnchor.UpperLeft, true);
            logContent = logC;
            // The menu is built fully and then hidden; the ≡ button toggles it.
            menuPanel.gameObject.SetActive(false);

            // 右上に固定の「≡ メニュー」ボタン
            Button menuBtn = MD.Button(rootRT, "≡ メニュー", () => {
                menuPanel.gameObject.SetActive(!menuPanel.gameObject.activeSelf);
                // -1 cannot match any real log count, so together with dirty the log is treated as
                // changed on its next check.
                lastLogCount = -1; dirty = true;   // メニューを開いたら履歴を最新位置へ
            }, 170, 52);
            menuBtn.GetComponent<Image>().color = new Color(0.36f, 0.78f, 0.98f, 0.95f);
            // The frame is moved to first sibling so it sits behind the button's label.
            MD.WaFrame(menuBtn.transform, 3f, 0.95f, 7f).SetAsFirstSibling();
            RectTransform mtrt = menuBtn.GetComponent<RectTransform>();
            mtrt.anchorMin = mtrt.anchorMax = new Vector2(1f, 1f);
            mtrt.pivot = new Vector2(1f, 1f); mtrt.anchoredPosition = new Vector2(-10, -10);
            // Created last under rootRT, so it is the final sibling and draws above every earlier
            // root child that has no Canvas of its own.
            overlay = U.Rect("overlay", rootRT);
            U.Stretch(overlay, 0, 0, 0, 0);
        }

        // 音量（0=消音 ～ 10=最大）を 1 刻みで操作する行（－／■ ゲージ／＋／%）
        void VolumeRow(RectTransform parent, string name, Func<int> get, Action<int> set)
        {
            // Each row is a fixed 50 px tall line: name (80 px), minus, gauge (200 px), plus.
            RectTransform row = U.Rect("vol", parent); U.LE(row.gameObject, -1, 50);
            U.HL(row.gameObject, 6, 2, TextAnchor.MiddleLeft);
            Text lab = U.Label(row, name, 19, Ink); U.Fixed(lab.rectTransform, 80, 44); U.LE(lab.gameObject, 80, 44);
            // bar is declared null so refresh can capture it. The closure reads the variable, not
            // its value, so it sees the label once bar is assigned below, before the first refresh
            // call.
            Text bar = null;
            // The gauge draws l blue squares and 10 - l grey squares, then the percentage. For
            // example, level 7 gives 7 blue, 3 grey and "70%".
            Action refresh = () => { int l = get(); bar.text = $"<color=#1a78d0>{new string('■', l)}</color><color=#b8c8d8>{new string('■', 10 - l)}</color>  {l * 10}%"; };
            // Each button clamps the new level to 0..10 before calling set, then redraws the gauge
            // from get(), so the display shows the stored value.
            U.Btn(row, "－", () => { set(Mathf.Max(0, get() - 1)); refresh(); }, null, 24, 50, 44);
            bar = U.Label(row, "", 18, Ink, TextAnchor.MiddleCenter); U.Fixed(bar.rectTransform, 200, 44); U.LE(bar.gameObject, 200, 44);
            U.Btn(row, "＋", () => { set(Mathf.Min(10, get() + 1)); refresh(); }, null, 24, 50, 44);
            refresh();
        }

        /// <summary>
        /// Makes a 205×44 settings button whose text comes from label. Each click runs act and then
        /// re-reads label, so the text reflects the new state.
        /// </summary>
        void Toggle(RectTransform parent, Func<string> label, Action act)
        {
            Button b = U.Btn(parent, "", null, new Color(0.25f, 0.24f, 0.4f), 14, 205, 44);
            b.onClick.AddListener(() => { act(); U.SetBtnText(b, label()); });
            // The first text is deferred to pendingActions, because label may read state that is
            // not ready while the layout is built.
            pendingActions.Enqueue(() => U.SetBtnText(b, label()));
        }

        // 手札の上に出るフェーズバー（5フェーズ＋補足行）
        void BuildPhaseBar()
        {
            RectTransform bar = U.Rect("phaseBar", center);
            phaseBarRT = bar;
            bar.anchorMin = new Vector2(0, 0); bar.anchorMax = new Vector2(1, 0);
            bar.pivot = new Vector2(0.5f, 0);
            // The bar spans center's width with 354 px cut from the left and 310 px from the
            // right. Its bottom is 262 px up and its top 366 px up, so it is 104 px tall and sits
            // above the 230 px hand area.
            bar.offsetMin = new Vector2(354, 262); bar.offsetMax = new Vector2(-310, 366);
            Image bg = U.Panel(bar, new Color(0.04f, 0.04f, 0.08f, 0.8f), "bg");
            U.Stretch(bg.rectTransform, 0, 0, 0, 0);
            bg.raycastTarget = false;
            U.Outline(bg.gameObject, new Color(0.9f, 0.78f, 0.4f, 0.5f), 1f);
            RectTransform row = U.Rect("row", bar);
            // The chip row takes the upper 70% of the bar. The sub-line below uses the bottom 32%,
            // so the two overlap slightly.
            U.Anchor(row, 0, 0.3f, 1, 1, 0);
            var hl = U.HL(row.gameObject, 4, 6, TextAnchor.MiddleCenter);
            hl.childControlWidth = true;
            hl.childForceExpandWidth = false;
            hl.childControlHeight = true;
            hl.childForceExpandHeight = true;
            // Five chips with an arrow before every chip but the first give 4 arrows. phaseChips,
            // phaseTexts and PhaseNames each need at least 5 entries.
            for (int i = 0; i < 5; i++)
            {
                if (i > 0)
                {
                    Text arrow = U.Label(row, "▶", 18, new Color(0.6f, 0.55f, 0.4f), TextAnchor.MiddleCenter, false);
                    // Arrows stay fixed at 22 px wide.
                    LayoutElement aleArrow = arrow.gameObject.AddComponent<LayoutElement>(); aleArrow.preferredWidth = 22; aleArrow.flexibleWidth = 0;
                }
                Image chip = U.Panel(row, new Color(0.15f, 0.15f, 0.2f), "chip");
                chip.raycastTarget = false;
                var chipLE = chip.gameObject.AddComponent<LayoutElement>();
                // Chips all have a flexible width of 1, so they split the width left after the
                // arrows equally.
                chipLE.flexibleWidth = 1;
                phaseChips[i] = chip;
                phaseTexts[i] = U.FillLabel(chip.transform, PhaseNames[i], 22,
                                            new Color(0.55f, 0.55f, 0.6f), TextAnchor.MiddleCenter, 2f, true);
                phaseTexts[i].font = CardArt.Mincho; phaseTexts[i].fontStyle = FontStyle.Bold;
            }
            phaseSub = U.Label(bar, "", 17, new Color(1, 0.95f, 0.8f), TextAnchor.MiddleCenter);
            U.Anchor(phaseSub.rectTransform, 0, 0, 1, 0.32f, 0);
            // Best-fit shrinks long sub-line text down to 12 pt, so it stays inside the bar.
            phaseSub.resizeTextForBestFit = true; phaseSub.resizeTextMinSize = 12; phaseSub.resizeTextMaxSize = 19;
        }
    }
}
