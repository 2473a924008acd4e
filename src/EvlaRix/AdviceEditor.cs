/*
 * Builds a debug screen for editing the defeat advice held in the shared StoryAdvice.All list. A
 * left column lists every entry, a right column edits the selected one, and a top row offers a
 * reset to defaults and a save. Edits change the entries in place, so Build runs after each change
 * to redraw both columns from the list. Changed marks the state dirty, and only Save writes it to
 * disk. Every exit goes through Leave, which asks about unsaved edits and reloads the file if they
 * are dropped, so the shared list matches disk again.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace EvlaRix
{
    /// <summary>
    /// 負けた時のアドバイスを編集する（デバッグ → アドバイス編集）。
    /// 文・重み・使うかどうか。ここの平文エディタに書いた文が
    /// プレイヤーの目にする文に直接なる。advice.json に保存する。
    /// </summary>
    public class AdviceEditor : MonoBehaviour
    {
        private App app;
        private RectTransform root, list, edit;
        /// <summary>
        /// Index into StoryAdvice.All of the entry shown on the right; Build clamps it, so a start
        /// index past the end lands on the last entry.
        /// </summary>
        private int sel;
        /// <summary>
        /// True from any edit until Save or a discarding reload; Leave reads it to decide whether
        /// to ask before moving away.
        /// </summary>
        private bool dirty;
        private Text msg;
        private static readonly Color Ink = new Color(0.12f, 0.2f, 0.3f);
        private static readonly Color Edge = new Color(0.35f, 0.6f, 0.85f);

        /// <summary>
        /// start lets a return from the story preview reopen on the same entry; Load(true) rereads
        /// the file even when already loaded, so the screen starts from the saved state rather than
        /// from edits left in memory.
        /// </summary>
        public void Init(App app, int start = 0)
        {
            this.app = app;
            sel = start;
            StoryAdvice.Load(true);
            root = (RectTransform)transform;
            var bg = MD.Raw(root, StoryBg.Get("sky"), Color.white, "bg");
            U.Stretch(bg.rectTransform, 0, 0, 0, 0);
            bg.raycastTarget = true;
            var veil = U.Panel(root, new Color(0.9f, 0.97f, 1f, 0.6f), "veil");
            U.Stretch(veil.rectTransform, 0, 0, 0, 0);
            veil.raycastTarget = false;
            // The back action goes through Leave so unsaved edits are not lost silently.
            MD.TopBar(root, "負けた時のアドバイス（デバッグ）",
                () => Leave(() => app.ShowDebug()));

            // 書き戻し・保存
            var btns = U.Rect("saveRow", root);
            btns.anchorMin = btns.anchorMax = new Vector2(1, 1);
            btns.pivot = new Vector2(1, 1);
            btns.sizeDelta = new Vector2(600, 52);
            btns.anchoredPosition = new Vector2(-24, -86);
            U.HL(btns.gameObject, 10, align: TextAnchor.MiddleRight);
            U.Btn(btns, "初めの文に戻す", () => Confirm("すべてのアドバイスを初めの文に戻しますか？", () =>
            {
                // Defaults() builds fresh Entry objects, so the whole list is replaced; Build then
                // redraws so no editor callback keeps a replaced entry, and the reset stays in
                // memory until Save.
                StoryAdvice.All.Clear();
                StoryAdvice.All.AddRange(StoryAdvice.Defaults());
                Changed();
                Build();
            }), new Color(0.9f, 0.4f, 0.45f), 20, 200, 50);
            U.Btn(btns, "保存する", Save, new Color(0.95f, 0.6f, 0.2f), 24, 220, 50)
                .GetComponentInChildren<Text>().font = DeckEditor.FontDB;
            msg = U.Label(root, "保存ボタンで advice.json に保存します", 20, Ink,
                align: TextAnchor.MiddleRight, pad: 8);
            msg.supportRichText = true;
            msg.rectTransform.anchorMin = msg.rectTransform.anchorMax = new Vector2(1, 1);
            msg.rectTransform.pivot = new Vector2(1, 1);
            msg.rectTransform.sizeDelta = new Vector2(900, 40);
            msg.rectTransform.anchoredPosition = new Vector2(-640, -92);

            // Width fractions split the screen: the list takes 1% to 45% and the editor 46% to
            // 99%.
            list = Column(0.01f, 0.45f, "アドバイスの一覧（重みが高い物ほど出やすい）");
            edit = Column(0.46f, 0.99f, "選んだアドバイス");
            Build();
        }

        /// <summary>
        /// Returns the scroll content rather than the outer panel, so rows added later land inside
        /// the scrolling area under the title strip.
        /// </summary>
        private RectTransform Column(float x0, float x1, string title)
        {
            var p = U.Panel(root, new Color(1, 1, 1, 0.9f), "col");
            U.Anchor(p.rectTransform, x0, 0.02f, x1, 0.86f);
            U.Outline(p.gameObject, Edge, 2);
            var t = U.Label(p.transform, title, 24, Ink, align: TextAnchor.MiddleLeft, pad: 8);
            t.font = DeckEditor.FontDB;
            U.Anchor(t.rectTransform, 0, 0.94f, 1, 1);
            t.rectTransform.offsetMin = new Vector2(16, 0);
            var scroll = U.Scroll(p.transform, true, out RectTransform c,
                new Color(0.9f, 0.96f, 1f, 0.6f));
            U.Anchor(scroll.GetComponent<RectTransform>(), 0, 0, 1, 0.94f, 8);
            U.VL(c.gameObject, 6, 8);
            DeckEditor.AddScrollbar(scroll);
            return c;
        }

        private void Build()
        {
            var all = StoryAdvice.All;
            // Keeps sel valid after the list changes; for example, sel 20 with 14 entries becomes
            // 13.
            sel = Mathf.Clamp(sel, 0, all.Count - 1);
            U.Clear(list);
            for (int i = 0; i < all.Count; i++)
            {
                // A per-iteration copy, so each button's callback keeps its own index instead of
                // the shared loop variable's final value.
                int idx = i;
                var e = all[i];
                // List rows show at most 30 characters plus an ellipsis; the full text appears
                // only in the editor field.
                string body = e.Text.Length > 30 ? e.Text.Substring(0, 30) + "…" : e.Text;
                // Disabled entries get a grey prefix, and the weight is printed with one decimal,
                // so 2.6 reads as 重み2.6.
                var b = U.Btn(list,
                    (e.On ? "" : "<color=#999999>（使わない）</color>") +
                    $"<b>重み{e.Weight:0.0}</b>\u3000{body}",
                    () => { sel = idx; Build(); },
                    i == sel ? new Color(1f, 0.86f, 0.55f) : new Color(1f, 1f, 1f, 0.95f),
                    18, 600, 50);
                U.LE(b.gameObject, minH: 50);
                var t = b.GetComponentInChildren<Text>();
                t.color = Ink;
                t.alignment = TextAnchor.MiddleLeft;
                t.font = DeckEditor.FontM;
                t.supportRichText = true;
                t.resizeTextForBestFit = false;
                t.fontSize = 18;
                t.rectTransform.offsetMin = new Vector2(12, 2);
                // The selected row gets a thicker orange outline to match its orange fill.
                U.Outline(b.gameObject, i == sel ? new Color(1f, 0.6f, 0.1f) : new Color(0.6f, 0.75f, 0.9f),
                    i == sel ? 2.5f : 1f);
            }
            // Runs after the list so the editor shows the entry that sel now points to.
            BuildEdit();
        }

        private void BuildEdit()
        {
            U.Clear(edit);
            // Relies on sel having just been clamped by Build, its only caller.
            var e = StoryAdvice.All[sel];
            Lab($"<b>出す条件</b>：{e.Label}", 52);
            Lab("アドバイスの文", 28);
            var field = Field(edit, e.Text, 170);
            // Fires when editing ends, not on each keystroke; the trimmed text is stored, and the
            // redraw replaces this field with a new one.
            field.onEndEdit.AddListener(v => { e.Text = v.Trim(); Changed(); Build(); });
            Lab($"<b>重み（出やすさ）</b>：{e.Weight:0.0}\u3000当てはまるアドバイスのうち、重みの高い2つから1つが出ます", 52);
            // Rounding to one decimal stops drift: 0.3 - 0.1 is 0.19999999999999998 as a double
            // and becomes 0.2. The lower step stops at 0, and the upper has no cap.
            Row(("－ 0.1", () => { e.Weight = System.Math.Max(0, System.Math.Round(e.Weight - 0.1, 1)); Changed(); Build(); }, new Color(0.4f, 0.55f, 0.75f)),
                ("＋ 0.1", () => { e.Weight = System.Math.Round(e.Weight + 0.1, 1); Changed(); Build(); }, new Color(0.4f, 0.55f, 0.75f)),
                (e.On ? "使う（ON）" : "使わない（OFF）", () => { e.On = !e.On; Changed(); Build(); },
                    e.On ? new Color(0.35f, 0.75f, 0.45f) : new Color(0.6f, 0.6f, 0.65f)));
            U.LE(U.Rect("sp", edit).gameObject, minH: 16);
            Lab("<b>出る場面を見る</b>（この文で）", 30);
            // The story preview passes through Leave, then gives App the text and a callback that
            // reopens this editor at the same index before switching screens.
            Row(("負けた時の結果画面", () => PreviewResult(e.Text), new Color(0.3f, 0.55f, 0.85f)),
                ("話の選択画面", () => Leave(() =>
                {
                    App.PendingAdvice = e.Text;
                    App.AdvicePreviewBack = () => app.ShowAdviceEditor(sel);
                    app.ShowStory();
                }), new Color(0.98f, 0.5f, 0.66f)));
        }

        private void Lab(string s, float h)
        {
            var t = U.Label(edit, s, 19, Ink, TextAnchor.MiddleLeft, true, 12);
            t.supportRichText = true;
            t.font = DeckEditor.FontM;
            U.LE(t.gameObject, minH: h);
        }
        /// <summary>
        /// Each tuple is (label, action, colour); the row forces the buttons to share its width.
        /// </summary>
        private void Row(params (string, System.Action, Color)[] btns)
        {
            var r = U.Rect("row", edit);
            U.LE(r.gameObject, minH: 56);
            var hl = r.gameObject.AddComponent<HorizontalLayoutGroup>();
            hl.spacing = 8; hl.childControlWidth = hl.childForceExpandWidth = hl.childControlHeight = true;
            foreach (var (t, act, col) in btns)
                U.Btn(r, t, act, col, 20, 100, 54).GetComponentInChildren<Text>().font = DeckEditor.FontM;
        }

        /// <summary>
        /// The field's own label has rich text off, so tags typed by the user stay visible as
        /// typed; a null value becomes empty.
        /// </summary>
        private InputField Field(Transform parent, string value, float h)
        {
            var go = U.Panel(parent, new Color(1, 1, 1, 0.98f), "input");
            U.LE(go.gameObject, minH: h);
            U.Outline(go.gameObject, Edge, 1.5f);
            var t = U.Label(go.transform, "", 22, Ink, align: TextAnchor.UpperLeft, pad: 8);
            t.font = DeckEditor.FontM;
            t.supportRichText = false;
            U.Stretch(t.rectTransform, 10, 6, 10, 6);
            var f = go.gameObject.AddComponent<InputField>();
            f.textComponent = t;
            f.lineType = InputField.LineType.MultiLineNewline;
            f.text = value ?? "";
            return f;
        }

        // 負けた時の結果画面の見本に文を置いて、見た目を確かめられる
        private void PreviewResult(string text)
        {
            var back = U.Panel(root, new Color(0.05f, 0.08f, 0.15f, 0.7f), "preview");
            U.Stretch(back.rectTransform, 0, 0, 0, 0);
            var cb = back.gameObject.AddComponent<Button>();
            cb.transition = Selectable.Transition.None;
            cb.onClick.AddListener(() => Destroy(back.gameObject));
            var box = U.Panel(back.transform, new Color(0.9f, 0.97f, 1f, 0.97f), "gameover");
            U.Anchor(box.rectTransform, 0.43f, 0.33f, 0.77f, 0.75f);
            U.Outline(box.gameObject, new Color(0.3f, 0.72f, 0.95f, 0.95f), 3);
            U.Anchor(U.Label(box.transform,
                "<size=42><color=#d02a40>あなたの敗北…</color></size>\n\nあなた はダイレクトアタックを受けた。相手の勝利！\nターン数：14",
                20, Ink, TextAnchor.MiddleCenter, true, 12).rectTransform,
                0, 0.56f, 1, 1, 10);
            var advice = U.Panel(box.transform, new Color(1f, 0.96f, 0.82f, 0.97f), "advice");
            advice.raycastTarget = false;
            U.Anchor(advice.rectTransform, 0.04f, 0.31f, 0.96f, 0.56f);
            U.Outline(advice.gameObject, new Color(0.9f, 0.65f, 0.2f), 2);
            var tx = U.Label(advice.transform, "<b><color=#c07000>ワンポイントアドバイス</color></b>\n" + text,
                20, Ink, align: TextAnchor.MiddleLeft, pad: 8);
            tx.supportRichText = true;
            tx.verticalOverflow = VerticalWrapMode.Overflow;
            tx.lineSpacing = 1.1f;
            U.Stretch(tx.rectTransform, 14, 6, 14, 6);
            // 画面の下のボタンも見る
            var bottom = U.Rect("bottom", box.transform);
            U.Anchor(bottom, 0, 0, 1, 0.3f, 6);
            U.HL(bottom.gameObject, 16, 4, TextAnchor.MiddleCenter);
            U.Btn(bottom, "話の選択へ", null, new Color(0.25f, 0.55f, 0.9f), 20, 200, 56);
            U.Btn(bottom, "やり直す", null, new Color(0.45f, 0.55f, 0.7f), 20, 200, 56);
            var ml = U.Label(back.transform, "見本です（どこかをクリックで閉じる）",
                24, Color.white, align: TextAnchor.MiddleCenter, pad: 8);
            ml.font = DeckEditor.FontDB;
            ml.rectTransform.anchorMin = ml.rectTransform.anchorMax = new Vector2(0.5f, 0);
            ml.rectTransform.sizeDelta = new Vector2(900, 60);
            ml.rectTransform.anchoredPosition = new Vector2(0, 80);
        }

        /// <summary>
        /// Every edit path calls this before Build, so the warning shows until Save.
        /// </summary>
        private void Changed() { dirty = true; msg.text = "<color=#c0502a>変更しました（まだ保存していません）</color>"; }

        /// <summary>
        /// Clears dirty and stamps the message with local time; StoryAdvice.Save logs write
        /// failures instead of throwing.
        /// </summary>
        private void Save()
        {
            StoryAdvice.Save();
            dirty = false;
            msg.text = $"保存しました（{System.DateTime.Now:HH:mm:ss}）";
            SFX.Play("decide", 0.8f);
        }

        /// <summary>
        /// Runs go at once when nothing changed; otherwise it overlays three choices. Discarding
        /// calls Load(true) so the shared list, which Pick also reads, returns to the file's
        /// contents before moving.
        /// </summary>
        private void Leave(System.Action go)
        {
            if (!dirty) { go(); return; }
            var back = U.Panel(root, new Color(0, 0, 0, 0.45f), "leave");
            U.Stretch(back.rectTransform, 0, 0, 0, 0);
            var box = U.Panel(back.transform, new Color(0.96f, 0.99f, 1f), "box");
            box.rectTransform.sizeDelta = new Vector2(760, 280);
            U.Outline(box.gameObject, Edge, 3);
            var q = U.Label(box.transform, "保存していませんが、保存して移動しますか？",
                28, Ink, align: TextAnchor.MiddleCenter, pad: 8);
            q.font = DeckEditor.FontDB;
            U.Anchor(q.rectTransform, 0, 0.45f, 1, 1, 16);
            var row = U.Rect("row", box.transform);
            U.Anchor(row, 0, 0, 1, 0.45f, 16);
            U.HL(row.gameObject, 16, align: TextAnchor.MiddleCenter);
            U.Btn(row, "保存して移動", () => { Destroy(back.gameObject); Save(); go(); },
                new Color(0.95f, 0.6f, 0.2f), 22, 220, 64);
            U.Btn(row, "保存せずに移動", () => { Destroy(back.gameObject);
                StoryAdvice.Load(true); dirty = false; go(); }, new Color(0.9f, 0.4f, 0.45f), 22, 220, 64);
            U.Btn(row, "やめる", () => Destroy(back.gameObject), new Color(0.4f, 0.55f, 0.75f), 22, 180, 64);
        }

        /// <summary>
        /// yes runs only after the overlay is destroyed, so its own redraw is not covered by the
        /// dialog.
        /// </summary>
        private void Confirm(string q, System.Action yes)
        {
            var back = U.Panel(root, new Color(0, 0, 0, 0.4f), "confirm");
            U.Stretch(back.rectTransform, 0, 0, 0, 0);
            var box = U.Panel(back.transform, new Color(0.96f, 0.99f, 1f), "box");
            box.rectTransform.sizeDelta = new Vector2(640, 260);
            U.Outline(box.gameObject, Edge, 3);
            U.Anchor(U.Label(box.transform, q, 26, Ink, align: TextAnchor.MiddleCenter, pad: 8).rectTransform,
                0, 0.4f, 1, 1, 16);
            var row = U.Rect("row", box.transform);
            U.Anchor(row, 0, 0, 1, 0.4f, 16);
            U.HL(row.gameObject, 20, align: TextAnchor.MiddleCenter);
            U.Btn(row, "はい", () => { Destroy(back.gameObject); yes(); }, new Color(0.9f, 0.4f, 0.45f), 22, 200, 60);
            U.Btn(row, "やめる", () => Destroy(back.gameObject), new Color(0.4f, 0.55f, 0.75f), 22, 200, 60);
        }

        /// <summary>
        /// Previews the currently selected entry's text without going through the editor buttons.
        /// </summary>
        public void TestPreview() => PreviewResult(StoryAdvice.All[sel].Text);
    }
}
