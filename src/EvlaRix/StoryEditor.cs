/*
 * Builds an in-game editor for story chapters held in StoryData: a left column lists chapters, a
 * middle column lists the selected chapter's steps, and a right panel edits the selected step or
 * the chapter's missions. Every edit changes StoryData in memory and then calls Changed, which
 * compares a full snapshot string with lastSnap, pushes the previous snapshot onto a capped undo
 * stack and marks the screen dirty. Only Save writes the data out. Init must run first, because it
 * loads the data, builds the fixed frame and the three columns, and takes the first snapshot.
 * Rebuild clamps chIdx and stepIdx and redraws all three columns. Leave puts a save-or-discard
 * prompt in front of any move away from the screen while edits are unsaved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melranex;
using UnityEngine;
using UnityEngine.UI;

namespace EvlaRix
{
    /// <summary>ストーリー編集（#35）。デバッグ専用。
    /// 話を選ぶ→流れの歩を並べる→歩をクリックして種類と中身を選ぶ。
    /// 「ここからテストプレイ」で今の歩からすぐ見られる。</summary>
    public class StoryEditor : MonoBehaviour
    {
        /// <summary>
        /// Ink is the text colour for labels, step buttons and dialogs; Edge is the outline colour
        /// for the columns, dialogs and input fields.
        /// </summary>
        static readonly Color Ink = new Color(0.12f, 0.2f, 0.3f);
        static readonly Color Edge = new Color(0.35f, 0.6f, 0.85f);
        /// <summary>
        /// Types and TypeNames are parallel arrays: entry k of each describes the same option, and
        /// Cycle and Pick depend on that pairing, so both must keep the same length and order. The
        /// keys are what StoryStep.Type stores, and Summary and BuildEdit switch on them.
        /// </summary>
        static readonly string[] Types = { "say", "show", "hide", "bg", "pic", "fade", "bgm", "se", "duel", "retry", "gift", "money", "card", "end" };
        static readonly string[] TypeNames = { "セリフ", "立ち絵を出す", "立ち絵を消す", "背景", "絵を見せる・消す", "暗転", "BGM", "効果音（SE）", "デュエル", "もう一度デュエル（負けた時）", "デッキをもらう", "お金をもらう", "カードをもらう", "おわり" };
        /// <summary>
        /// BgmKeys and BgmNames are paired by index. Summary falls back to the raw key when a
        /// step's value is not in BgmKeys.
        /// </summary>
        static readonly string[] BgmKeys = { "story", "mystery", "festival", "menu", "title", "shop" };
        static readonly string[] BgmNames = { "ストーリー（ふだん）", "ストーリー（謎・図書館）", "ストーリー（魔法少女達の百年祭）", "メニュー", "タイトル", "香霖堂" };
        /// <summary>
        /// The empty key means a plain duel. Any other key is passed to TutorialScript.Get in
        /// Summary to fetch the script's name.
        /// </summary>
        static readonly string[] Tutorials = { "", "tutorial1" };
        static readonly string[] TutorialNames = { "なし（ふつうのデュエル）", "第1話：アリスのチュートリアル（マスターまで）" };
        /// <summary>
        /// The empty condition is shown with no tag in Summary, and the picker labels it as always
        /// shown.
        /// </summary>
        static readonly string[] Ifs = { "", "win", "lose", "trial", "full" };
        static readonly string[] IfNames = { "いつも", "勝った時だけ", "負けた時だけ", "体験版だけ", "製品版だけ" };
        /// <summary>
        /// Set in Init and used for every screen change: debug menu, story player and reopening
        /// this editor.
        /// </summary>
        App app;
        RectTransform root;
        /// <summary>
        /// Content transforms returned by Column. Each Build method clears and refills exactly one
        /// of them.
        /// </summary>
        RectTransform chapterList, stepList, editPanel;
        /// <summary>
        /// Selected chapter and step. Edits can leave these out of range for a moment; Rebuild
        /// clamps them before anything is drawn.
        /// </summary>
        int chIdx, stepIdx;
        /// <summary>
        /// Clamps on every read, so a stale chIdx still gives a chapter. Reads assume at least one
        /// chapter exists, which Rebuild guarantees by adding a default one.
        /// </summary>
        StoryChapter Ch => StoryData.Chapters[Mathf.Clamp(chIdx, 0, StoryData.Chapters.Count - 1)];
        InputField titleField;
        Text msg;
        Button saveBtn, undoBtn;
        bool dirty;                       //画面を出した後の編集があり、保存していない
        string lastSnap;                  //いちばん最近の中身（開いた時・編集の後）
        /// <summary>
        /// Full snapshots taken before each counted change. The top is the state just before the
        /// most recent edit.
        /// </summary>
        readonly Stack<string> undo = new Stack<string>();
        /// <summary>
        /// -1 means no pick is pending.
        /// </summary>
        int swapFrom = -1;                //入れ替えの、1つ目（節に「いまここ」の色を付ける）

        /// <summary>
        /// chapter and step let the editor reopen at a given position; TestPlay uses this when the
        /// player returns here.
        /// </summary>
        public void Init(App app, int chapter = 0, int step = 0)
        {
            this.app = app;
            chIdx = chapter;
            stepIdx = step;
            StoryData.Load(false);          //開いた時の中身を正にする
            root = (RectTransform)transform;
            // The background takes pointer hits on empty areas, while the veil drawn above it has
            // raycastTarget off so it never blocks clicks.
            var bg = MD.Raw(root, StoryBg.Get("sky"), Color.white, "bg");
            U.Stretch(bg.rectTransform, 0, 0, 0, 0);
            bg.raycastTarget = true;
            var veil = U.Panel(root, new Color(0.9f, 0.97f, 1f, 0.6f), "veil");
            U.Stretch(veil.rectTransform, 0, 0, 0, 0);
            veil.raycastTarget = false;
            // The back action goes through Leave, so unsaved edits bring up the prompt before
            // returning to the debug screen.
            MD.TopBar(root, "ストーリー編集（デバッグ）", () => Leave(() => app.ShowDebug()));
            //保存と「戻る」は画面の右上（上の帯の並びを変えない）
            var saveRow = U.Rect("saveRow", root);
            // Anchor and pivot both sit at the top-right corner, so (-24, -86) is measured inward
            // from that corner.
            saveRow.anchorMin = saveRow.anchorMax = new Vector2(1, 1);
            saveRow.pivot = new Vector2(1, 1);
            saveRow.sizeDelta = new Vector2(440, 52);
            saveRow.anchoredPosition = new Vector2(-24, -86);
            U.HL(saveRow.gameObject, 10, align: TextAnchor.MiddleRight);
            undoBtn = U.Btn(saveRow, "↶ 戻る", () => Undo(), new Color(0.45f, 0.55f, 0.72f), 22, 160, 50);
            undoBtn.GetComponentInChildren<Text>().font = DeckEditor.FontDB;
            saveBtn = U.Btn(saveRow, "保存する", Save, new Color(0.95f, 0.6f, 0.2f), 24, 220, 50);
            saveBtn.GetComponentInChildren<Text>().font = DeckEditor.FontDB;
            msg = U.Label(root, "", 20, Ink, TextAnchor.MiddleRight, false);
            msg.rectTransform.anchorMin = msg.rectTransform.anchorMax = new Vector2(1, 1);
            msg.rectTransform.pivot = new Vector2(1, 1);
            msg.rectTransform.sizeDelta = new Vector2(900, 40);
            // Placed 480 px in from the right edge, which clears the 440-wide save row plus its 24
            // px margin.
            msg.rectTransform.anchoredPosition = new Vector2(-480, -92);
            // Baseline taken right after loading. Changed compares against it, so opening the
            // editor counts as no edit.
            lastSnap = StoryData.Snapshot();
            // With the undo stack still empty, this call disables the undo button and shows the
            // default hint.
            ShowDirty();
            // The columns split the width into 1–20%, 21–60% and 61–99% of the screen.
            chapterList = Column(0.01f, 0.2f, "話");
            stepList = Column(0.21f, 0.6f, "流れ（クリックで選ぶ）");
            editPanel = Column(0.61f, 0.99f, "選んだ所の中身");
            Rebuild();
        }

        /// <summary>
        /// Anchors a panel between x0 and x1 and from 2% to 86% of the height. The title takes the
        /// top 6% and a scroll view fills the rest. The scroll content is returned, and its
        /// vertical layout stacks whatever is added to it.
        /// </summary>
        RectTransform Column(float x0, float x1, string title)
        {
            var panel = U.Panel(root, new Color(1, 1, 1, 0.9f), "col");
            U.Anchor(panel.rectTransform, x0, 0.02f, x1, 0.86f, 0);
            U.Outline(panel.gameObject, Edge, 2);
            var t = U.Label(panel.transform, title, 24, Ink, TextAnchor.MiddleLeft);
            t.font = DeckEditor.FontDB;
            U.Anchor(t.rectTransform, 0, 0.94f, 1, 1, 0);
            t.rectTransform.offsetMin = new Vector2(16, 0);
            var sv = U.Scroll(panel.transform, true, out var content, new Color(0.9f, 0.96f, 1f, 0.6f));
            U.Anchor(sv.GetComponent<RectTransform>(), 0, 0, 1, 0.94f, 8);
            U.VL(content.gameObject, 6, 8, control: true);
            DeckEditor.AddScrollbar(sv);
            return content;
        }

        /// <summary>編集したことを反映する。保存はしない（下の「保存する」で書く）。</summary>
        void Changed(string what = null)
        {
            // The whole story is serialised on each call, so undo is a plain string restore, and a
            // selection that leaves the data unchanged adds no entry.
            string now = StoryData.Snapshot();
            if (now == lastSnap) return;      //何も変わっていない（遷移クリックは数えない）
            undo.Push(lastSnap);              //1つ前へ戻す（直前の見た目を入れる）
            lastSnap = now;
            // After a push the count can reach 201. ToArray lists newest first, so Take(200) drops
            // the single oldest entry, and Reverse puts them back oldest first so pushing them
            // again restores the same order.
            if (undo.Count > 200)
            {
                var keep = undo.ToArray().Take(200).Reverse().ToList();
                undo.Clear(); foreach (var k in keep) undo.Push(k);
            }
            // Stays true until Save, even if later undos return to the saved content.
            dirty = true;
            ShowDirty(what);
        }

        void ShowDirty(string what = null)
        {
            // Returns early when called before Init has created the label.
            if (msg == null) return;
            // In the dirty state the message is wrapped in a rust-coloured rich text tag with a
            // not-saved suffix; what replaces the default wording in either state.
            msg.text = dirty ? "<color=#c0502a>" + (what ?? "変更しました") + "（まだ保存していません）</color>"
                             : (what ?? "保存ボタンで保存します");
            msg.supportRichText = true;
            // The undo button is usable only while the stack holds a snapshot.
            if (undoBtn != null) undoBtn.interactable = undo.Count > 0;
            if (saveBtn != null) U.SetBtnText(saveBtn, dirty ? "● 保存する" : "保存する"); //未保存を目立たせる
        }

        /// <summary>
        /// Writes the data and clears dirty, but leaves the undo stack intact, so an undo after
        /// saving makes the screen dirty again.
        /// </summary>
        void Save()
        {
            StoryData.Save();
            dirty = false;
            ShowDirty("保存しました（" + DateTime.Now.ToString("HH:mm:ss") + "）");
            SFX.Play("decide", 0.8f);
        }

        /// <summary>1つ前に戻る。直前の見た目と保存している全文を入れ替える。</summary>
        void Undo()
        {
            if (undo.Count == 0) return;
            // The popped snapshot becomes both the live data and the new baseline. The state being
            // undone is not stored anywhere, so there is no redo.
            lastSnap = undo.Pop();          //直前の見た目を入れる（lastSnap が保存している全文）
            StoryData.Restore(lastSnap);
            // Set even when the restored state matches what was last saved, because that is not
            // checked.
            dirty = true;
            // Cleared because a pending swap index could point at a different step once the list
            // is restored.
            swapFrom = -1;
            Rebuild();
            ShowDirty("1つ前に戻しました");
            SFX.Play("cancel", 0.6f);
        }

        /// <summary>行き先へ移る時、保存していなければ確認する。</summary>
        void Leave(Action go)
        {
            // With nothing unsaved, the move happens at once and no dialog is built.
            if (!dirty) { go(); return; }
            // A full-screen dimmed panel covers the editor while the three choices are shown.
            var back = U.Panel(root, new Color(0, 0, 0, 0.45f), "leave");
            U.Stretch(back.rectTransform, 0, 0, 0, 0);
            var box = U.Panel(back.transform, new Color(0.96f, 0.99f, 1f), "box");
            box.rectTransform.sizeDelta = new Vector2(760, 280);
            U.Outline(box.gameObject, Edge, 3);
            var q = U.Label(box.transform, "保存していませんが、保存して移動しますか？", 28, Ink, TextAnchor.MiddleCenter);
            q.font = DeckEditor.FontDB;
            U.Anchor(q.rectTransform, 0, 0.45f, 1, 1, 16);
            var row = U.Rect("row", box.transform);
            U.Anchor(row, 0, 0, 1, 0.45f, 16);
            U.HL(row.gameObject, 16, align: TextAnchor.MiddleCenter);
            U.Btn(row, "保存して移動", () => { Destroy(back.gameObject); Save(); go(); }, new Color(0.95f, 0.6f, 0.2f), 22, 220, 64);
            // Discards by reloading the story data instead of saving, then moves on.
            U.Btn(row, "保存せずに移動", () => { Destroy(back.gameObject); StoryData.Load(true); go(); }, new Color(0.9f, 0.4f, 0.45f), 22, 220, 64);
            // Only removes the dialog; the editor stays dirty and nothing moves.
            U.Btn(row, "やめる", () => Destroy(back.gameObject), new Color(0.4f, 0.55f, 0.75f), 22, 180, 64);
        }

        /// <summary>
        /// Shared column button: blue by default, with its height registered with the parent's
        /// vertical layout through U.LE, and the medium font applied.
        /// </summary>
        Button Btn(Transform p, string s, Action a, float h = 46f, Color? col = null, int size = 20)
        {
            var b = U.Btn(p, s, a, col ?? new Color(0.25f, 0.6f, 0.92f), size, 300, h);
            U.LE(b.gameObject, -1, h);
            b.GetComponentInChildren<Text>().font = DeckEditor.FontM;
            return b;
        }

        /// <summary>
        /// Puts the given buttons side by side in one 48-high row. Forced width expansion gives
        /// each button an equal share of the width.
        /// </summary>
        void Row(Transform p, params (string, Action, Color)[] btns)
        {
            var row = U.Rect("row", p);
            U.LE(row.gameObject, -1, 48);
            var hl = row.gameObject.AddComponent<HorizontalLayoutGroup>();
            hl.spacing = 6;
            hl.childControlWidth = true;
            hl.childForceExpandWidth = true;
            hl.childControlHeight = true;
            foreach (var (s, a, col) in btns) U.Btn(row, s, a, col, 18, 100, 46).GetComponentInChildren<Text>().font = DeckEditor.FontM;
        }

        /// <summary>
        /// Redraws everything after a structural change. Example of the clamp: with 3 steps and
        /// stepIdx 5 it becomes 2; with no steps Max(0, -1) keeps it at 0.
        /// </summary>
        void Rebuild()
        {
            // Guarantees the chapter list is never empty, which Ch depends on.
            if (StoryData.Chapters.Count == 0) StoryData.Chapters.Add(new StoryChapter { Id = "ch1", Title = "新しい話" });
            chIdx = Mathf.Clamp(chIdx, 0, StoryData.Chapters.Count - 1);
            stepIdx = Mathf.Clamp(stepIdx, 0, Mathf.Max(0, Ch.Steps.Count - 1));
            BuildChapters();
            BuildSteps();
            BuildEdit();
        }

        // ======== 話の一覧 ========
        void BuildChapters()
        {
            // The whole column is cleared and rebuilt each time, including the title field below.
            U.Clear(chapterList);
            for (int i = 0; i < StoryData.Chapters.Count; i++)
            {
                // idx copies i so each lambda keeps its own index instead of the loop's final
                // value.
                int idx = i;
                var c = StoryData.Chapters[i];
                // Choosing a chapter always resets the selection to its first step.
                Btn(chapterList, (i == chIdx ? "▶ " : "") + c.Title, () => { chIdx = idx; stepIdx = 0; Rebuild(); }, 56,
                    i == chIdx ? new Color(1f, 0.65f, 0.2f) : new Color(0.3f, 0.6f, 0.9f));
            }
            Btn(chapterList, "＋ 話を追加", () =>
            {
                // n is the new chapter's number: with 2 chapters the new one is titled as chapter
                // 3.
                int n = StoryData.Chapters.Count + 1;
                StoryData.Chapters.Add(new StoryChapter
                {
                    Id = "ch" + DateTime.Now.Ticks,
                    Title = $"第{n}話　（題名）",
                    Steps = new List<StoryStep>
                    {
                        new StoryStep { Type = "bg", Value = "shrine" },
                        new StoryStep { Type = "say", Text = "（ここに文章）" },
                        new StoryStep { Type = "end", Text = $"第{n}話　おわり" }
                    }
                });
                // The new chapter is selected, and Changed runs before Rebuild so its message
                // shows.
                chIdx = StoryData.Chapters.Count - 1; stepIdx = 0;
                Changed("話を追加しました"); Rebuild();
            }, 50, new Color(0.35f, 0.75f, 0.45f));
            U.LE(U.Label(chapterList, "題名", 18, Ink).gameObject, -1, 28);
            // Shows the selected chapter's title; it is recreated whenever this column is rebuilt.
            titleField = Field(chapterList, Ch.Title, 52, multi: false);
            // The title is applied when editing ends, then the chapter column is redrawn so the
            // button shows the new title.
            titleField.onEndEdit.AddListener(v => { Ch.Title = v; Changed(); BuildChapters(); });
            Row(chapterList,
                ("↑", () => MoveChapter(-1), new Color(0.4f, 0.55f, 0.75f)),
                ("↓", () => MoveChapter(1), new Color(0.4f, 0.55f, 0.75f)));
            Btn(chapterList, "この話を削除", () =>
            {
                // Deletion waits for the Confirm dialog's yes button.
                Confirm("「" + Ch.Title + "」を削除しますか？", () =>
                {
                    // Selection jumps to the first chapter. If the last chapter was removed,
                    // Rebuild adds a default one.
                    StoryData.Chapters.RemoveAt(chIdx); chIdx = 0;
                    Changed("削除しました"); Rebuild();
                });
            }, 46, new Color(0.9f, 0.4f, 0.45f));
            // Starts from step 0 of the selected chapter, through the same save prompt as the
            // per-step test.
            Btn(chapterList, "最初からテストプレイ", () => TestPlay(0), 52, new Color(0.95f, 0.6f, 0.2f));
            // Toggles mission mode and redraws the chapter column, for the marker, and the edit
            // panel, which then shows missions instead of a step.
            Btn(chapterList, missionEdit ? "▶ ミッションの編集" : "ミッションの編集", () => { missionEdit = !missionEdit; BuildChapters(); BuildEdit(); }, 52, new Color(0.75f, 0.5f, 0.95f));
        }

        /// <summary>
        /// When true, BuildEdit shows BuildMissions instead of the step editor. It is not reset
        /// when another chapter is chosen.
        /// </summary>
        bool missionEdit;

        void BuildMissions()
        {
            // Chapters that StoryMissions reports as having no missions get only a note.
            if (!StoryMissions.HasMissions(Ch))
            {
                U.LE(U.Label(editPanel, "この話には、ミッションはありません（チュートリアル・第2話）。", 18, Ink, TextAnchor.MiddleLeft).gameObject, -1, 56);
                return;
            }
            U.LE(U.Label(editPanel, "この話のミッション（4つ）。種類を押すと切り替わります。\n－ ＋ で数を変えます。", 18, Ink, TextAnchor.MiddleLeft).gameObject, -1, 56);
            // Copies the chapter's current missions as (Kind, N) pairs. The loop below reads the
            // first four, so For must return at least four entries.
            var list = StoryMissions.For(Ch, chIdx).Select(m => (m.Kind, m.N)).ToList();
            for (int k = 0; k < 4; k++)
            {
                int idx = k;
                var m = StoryMissions.Make(list[k].Kind, list[k].N);
                Btn(editPanel, $"{k + 1}．{m.Label}　▶", () =>
                {
                    // Advances to the next kind and wraps with modulo: with 5 kinds, index 4 goes
                    // to 0. A kind not in Kinds gives -1, which also goes to 0.
                    int i = System.Array.IndexOf(StoryMissions.Kinds, list[idx].Kind);
                    var kind = StoryMissions.Kinds[(i + 1) % StoryMissions.Kinds.Length];
                    // Switching kind resets the number to that kind's default.
                    list[idx] = (kind, StoryMissions.DefaultN(kind));
                    // Writing the whole list into Ch.Missions replaces the default missions for
                    // this chapter.
                    Ch.Missions = list.Select(x => (x.Kind, x.N)).ToList();
                    Changed(); BuildEdit();
                }, 50, new Color(0.3f, 0.55f, 0.85f));
                // Only kinds that take a number get the minus and plus buttons. Minus stops at 1;
                // plus has no upper limit.
                if (StoryMissions.HasN(list[k].Kind))
                    Row(editPanel, ("－", () => { list[idx] = (list[idx].Kind, Mathf.Max(1, list[idx].N - 1)); Ch.Missions = list.ToList(); Changed(); BuildEdit(); }, new Color(0.4f, 0.55f, 0.75f)),
                        ("＋", () => { list[idx] = (list[idx].Kind, list[idx].N + 1); Ch.Missions = list.ToList(); Changed(); BuildEdit(); }, new Color(0.4f, 0.55f, 0.75f)));
            }
            // Null clears the chapter's own list, so StoryMissions.For goes back to its defaults.
            Btn(editPanel, "決まったミッションに戻す", () => { Ch.Missions = null; Changed("戻しました"); BuildEdit(); }, 46, new Color(0.9f, 0.4f, 0.45f));
        }

        /// <summary>
        /// Remove-then-insert moves one chapter by d places; for example chIdx 2 with d -1 ends at
        /// index 1. Moves past either end are ignored.
        /// </summary>
        void MoveChapter(int d)
        {
            int n = chIdx + d;
            if (n < 0 || n >= StoryData.Chapters.Count) return;
            var c = StoryData.Chapters[chIdx];
            StoryData.Chapters.RemoveAt(chIdx);
            StoryData.Chapters.Insert(n, c);
            chIdx = n;
            Changed(); Rebuild();
        }

        // ======== 歩の一覧 ========
        string Summary(StoryStep s)
        {
            // A coloured tag marks conditional steps; steps with no condition get no tag.
            string cond = s.If == "win" ? "<color=#1a7a3a>[勝]</color>" : s.If == "lose" ? "<color=#b03040>[負]</color>"
                        : s.If == "trial" ? "<color=#a06000>[体験版]</color>" : s.If == "full" ? "<color=#3060a0>[製品版]</color>" : "";
            // Newlines are flattened and the text is cut to 24 characters plus an ellipsis so each
            // step stays on one line.
            string t = s.Text.Replace("\n", " ");
            if (t.Length > 24) t = t.Substring(0, 24) + "…";
            switch (s.Type)
            {
                // An empty speaker is shown as narration. Expr is clamped to 0–4 before indexing
                // ExprNames.
                case "say": return cond + (string.IsNullOrEmpty(s.Who) ? "<color=#557799>（ナレーション）</color>" + t
                    : "<b>" + StoryData.ShortName(s.Who) + "</b>（" + StoryData.ExprNames[Mathf.Clamp(s.Expr, 0, 4)] + "）：" + t);
                // Any position other than right or center is shown as left.
                case "show": return cond + "<color=#2a6aa8>■ 立ち絵：" + StoryData.ShortName(s.Who) + "（" + StoryData.ExprNames[Mathf.Clamp(s.Expr, 0, 4)] + "）を" + (s.Pos == "right" ? "右" : s.Pos == "center" ? "真ん中" : "左") + "に</color>";
                // An empty Who is shown as hiding everyone.
                case "hide": return cond + "<color=#2a6aa8>■ 立ち絵を消す：" + (string.IsNullOrEmpty(s.Who) ? "全員" : StoryData.ShortName(s.Who)) + "</color>";
                case "bg": return cond + "<color=#2a6aa8>■ 背景：" + StoryData.BgName(s.Value) + "（" + StoryData.PlaceName(s) + "）</color>";
                case "pic": return cond + (string.IsNullOrEmpty(s.Value) ? "<color=#8a5a2a>▲ 絵を消す</color>" : "<color=#8a5a2a><b>▲ 絵を見せる：" + StoryData.PicName(s.Value) + "</b></color>");
                case "fade": return cond + "<color=#334455><b>■ 暗転</b>" + (string.IsNullOrWhiteSpace(t) ? "" : "：" + t) + "</color>";
                case "duel":
                    // A value that names a known tutorial script shows the tutorial; otherwise the
                    // duel shows both decks, with "@player" shown as the player's own deck.
                    if (TutorialScript.Get(s.Value) != null)
                        return cond + "<color=#c05a00><b>◆ チュートリアル：" + StoryData.ShortName(s.Who) + " vs " + StoryData.ShortName(s.Opp) + "（" + TutorialScript.Get(s.Value).Name + "）</b></color>";
                    return cond + "<color=#c05a00><b>◆ デュエル：" + StoryData.ShortName(s.Who) + "（" + (s.MyDeck == "@player" ? "自分のデッキ" : s.MyDeck) + "） vs " + StoryData.ShortName(s.Opp) + "（" + s.OppDeck + "）</b></color>";
                case "retry": return cond + "<color=#c05a00>↺ もう一度、前のデュエル</color>";
                // Volume is shown only when Expr is positive and not the normal 100.
                case "se": return cond + "<color=#2a6aa8>♪ 効果音：" + (string.IsNullOrEmpty(s.Value) ? "（選んでいません）" : s.Value)
                    + (s.Expr > 0 && s.Expr != 100 ? $"（音量 {s.Expr}%）" : "") + "</color>";
                case "bgm": return cond + "<color=#2a6aa8>♪ BGM：" + (Array.IndexOf(BgmKeys, s.Value) >= 0 ? BgmNames[Array.IndexOf(BgmKeys, s.Value)] : s.Value) + "</color>";
                // Expr 1 adds the note that prize money starts after this step.
                case "money": return cond + "<color=#1a7a3a><b>￥ お金をもらう：" + s.Value + "円" + (s.Expr == 1 ? "（この後は賞金あり）" : "") + "</b></color>";
                // The card count is shown as at least 1.
                case "card": return cond + $"<color=#1a7a3a><b>◆ カードをもらう：{StoryData.CardLabel(s.Value)}×{Mathf.Max(1, s.Expr)}</b></color>";
                case "gift": return cond + "<color=#1a7a3a><b>★ デッキをもらう：" + (TutorialScript.Get(s.Value)?.GiftName ?? "（台本がありません）") + "</b></color>";
                case "end": return cond + "<color=#7a3aa8><b>● " + s.Text + "</b></color>";
                // An unknown type shows only its raw key.
                default: return s.Type;
            }
        }

        void BuildSteps()
        {
            U.Clear(stepList);
            for (int i = 0; i < Ch.Steps.Count; i++)
            {
                int idx = i;
                var s = Ch.Steps[i];
                // Left click selects and redraws only the step and edit columns. Colours: red for
                // a pending swap pick, orange for the selected step, white for the rest.
                var b = U.Btn(stepList, $"{i + 1}. " + Summary(s), () => { stepIdx = idx; BuildSteps(); BuildEdit(); },
                    i == swapFrom ? new Color(1f, 0.55f, 0.55f)
                    : i == stepIdx ? new Color(1f, 0.86f, 0.55f) : new Color(1, 1, 1, 0.95f), 18, 600, 44);
                // Right click goes to SwapPick, separate from the left-click selection.
                b.gameObject.AddComponent<RightClick>().On = () => SwapPick(idx);
                U.LE(b.gameObject, -1, 44);
                var t = b.GetComponentInChildren<Text>();
                t.color = Ink;
                t.alignment = TextAnchor.MiddleLeft;
                t.font = DeckEditor.FontM;
                //文字は箱に対して大きめ（節チップ相当の見やすさ。末尾は省略記号）
                t.resizeTextForBestFit = false;
                t.fontSize = 18;
                t.rectTransform.offsetMin = new Vector2(12, 2);
                U.Outline(b.gameObject, i == swapFrom ? new Color(0.9f, 0.1f, 0.1f) : i == stepIdx ? new Color(1f, 0.6f, 0.1f) : new Color(0.6f, 0.75f, 0.9f), i == swapFrom ? 3.5f : i == stepIdx ? 2.5f : 1f);
                // The pending swap step also pulses so it stands out.
                if (i == swapFrom) b.gameObject.AddComponent<MDPulseGlow>();
            }
            //常設の操作案内（左クリック・右クリック）
            var hint = U.Label(stepList, swapFrom >= 0
                ? "<color=#c02020>入れ替える所を右クリック（同じ所を右クリックでやめる）</color>"
                : "右クリックで選んで、別の所を右クリックすると入れ替えます", 16, Ink, TextAnchor.MiddleLeft, false);
            hint.supportRichText = true;
            U.LE(hint.gameObject, -1, 26);
            //追加・移動・複製・削除
            Row(stepList,
                ("＋ 下に追加", () => Insert(stepIdx + 1), new Color(0.35f, 0.75f, 0.45f)),
                ("↑", () => Move(-1), new Color(0.4f, 0.55f, 0.75f)),
                ("↓", () => Move(1), new Color(0.4f, 0.55f, 0.75f)),
                ("複製", () => { if (Ch.Steps.Count == 0) return; Ch.Steps.Insert(stepIdx + 1, Ch.Steps[stepIdx].Clone()); stepIdx++; Changed(); Rebuild(); }, new Color(0.45f, 0.6f, 0.8f)),
                ("削除", () => { if (Ch.Steps.Count == 0) return; Ch.Steps.RemoveAt(stepIdx); stepIdx = Mathf.Max(0, stepIdx - 1); Changed(); Rebuild(); }, new Color(0.9f, 0.4f, 0.45f)));
        }

        /// <summary>見栄え確認用――入れ替え予告の状態の歩の一覧と、種類を選ぶ画面を出す。</summary>
        public void TestUi()
        {
            // Forces a pending swap on step 1 and opens the type picker with a callback that does
            // nothing, so choosing an option changes no data. It assumes the chapter has steps.
            swapFrom = 1;
            BuildSteps();
            var cur = Ch.Steps[stepIdx];
            Pick("種類", Types, TypeNames, Array.IndexOf(Types, cur.Type), _ => { });
        }

        /// <summary>右クリックで歩を入れ替える（2回押して入れ替え、同じ所なら取り消し）</summary>
        void SwapPick(int k)
        {
            // The first right click records the pick. A pending index that is out of range, for
            // example after steps were deleted, is treated as no pick.
            if (swapFrom < 0 || swapFrom >= Ch.Steps.Count)
            {
                swapFrom = k;
                SFX.Play("tick", 0.6f);
                BuildSteps();
                return;
            }
            // Right-clicking the same step again cancels the pick.
            if (swapFrom == k) { swapFrom = -1; BuildSteps(); return; }
            // Swaps the two steps and selects the second. Example: right-click step 2, then step
            // 5, and the two exchange places with stepIdx 5.
            var tmp = Ch.Steps[swapFrom];
            Ch.Steps[swapFrom] = Ch.Steps[k];
            Ch.Steps[k] = tmp;
            swapFrom = -1;
            stepIdx = k;
            SFX.Play("decide", 0.7f);
            Changed("入れ替えました");
            Rebuild();
        }

        void Insert(int at)
        {
            // Copies the speaker from the current step when it is a say step; otherwise the new
            // line uses "001".
            var cur = Ch.Steps.Count > 0 ? Ch.Steps[Mathf.Clamp(stepIdx, 0, Ch.Steps.Count - 1)] : null;
            var s = new StoryStep { Type = "say", Who = cur != null && cur.Type == "say" ? cur.Who : "001", Text = "" };
            // at may equal Count, which appends. In an empty chapter it is clamped to 0.
            at = Mathf.Clamp(at, 0, Ch.Steps.Count);
            Ch.Steps.Insert(at, s);
            stepIdx = at;
            Changed(); Rebuild();
        }

        /// <summary>
        /// Same remove-then-insert move as MoveChapter, and the selection follows the moved step.
        /// </summary>
        void Move(int d)
        {
            int n = stepIdx + d;
            if (n < 0 || n >= Ch.Steps.Count) return;
            var s = Ch.Steps[stepIdx];
            Ch.Steps.RemoveAt(stepIdx);
            Ch.Steps.Insert(n, s);
            stepIdx = n;
            Changed(); Rebuild();
        }

        // ======== 中身の編集 ========
        /// <summary>ボタンを押すと選ぶ画面が出る（一覧をいつも出さず、画面を半分けちらない）</summary>
        void Cycle(string caption, string[] values, string[] names, string cur, Action<string> set)
        {
            // A value that is not in the list is shown as the first option. Pick then marks no
            // option as current, so choosing any option stores it.
            int found = Array.IndexOf(values, cur);
            // i is only for the label; a value not in the list shows the first name.
            int i = Mathf.Max(0, found);
            // After set, the step list and edit panel are rebuilt so the summary updates and the
            // fields for a new type appear.
            Btn(editPanel, caption + "：<b>" + names[i] + "</b>　▼", () => Pick(caption, values, names, found, v => { set(v); Changed(); BuildSteps(); BuildEdit(); }), 50, new Color(0.3f, 0.55f, 0.85f));
        }

        void Pick(string caption, string[] values, string[] names, int cur, Action<string> chosen)
        {
            // The dimmed backdrop is itself a button that closes the picker when clicked outside
            // the box.
            var back = U.Panel(root, new Color(0, 0, 0, 0.45f), "pick");
            U.Stretch(back.rectTransform, 0, 0, 0, 0);
            var close = back.gameObject.AddComponent<Button>();
            close.transition = Selectable.Transition.None;
            close.onClick.AddListener(() => Destroy(back.gameObject));
            //多いものは列を増やして出す（画面からはみ出さない）
            int cols = values.Length > 12 ? 3 : values.Length > 5 ? 2 : 1;
            int rows = Mathf.CeilToInt(values.Length / (float)cols);
            float w = cols == 3 ? 1200f : cols == 2 ? 900f : 560f;
            float h = Mathf.Min(860, 120 + rows * 58);
            var box = U.Panel(back.transform, new Color(0.96f, 0.99f, 1f), "box");
            box.rectTransform.sizeDelta = new Vector2(w, h);
            U.Outline(box.gameObject, Edge, 3);
            // A button on the box takes its clicks, so they do not bubble up to the backdrop's
            // close button.
            box.gameObject.AddComponent<Button>().transition = Selectable.Transition.None;
            var q = U.Label(box.transform, caption + "を選んでください", 26, Ink, TextAnchor.MiddleLeft);
            q.font = DeckEditor.FontDB;
            q.rectTransform.anchorMin = new Vector2(0, 1); q.rectTransform.anchorMax = new Vector2(1, 1);
            q.rectTransform.pivot = new Vector2(0.5f, 1); q.rectTransform.sizeDelta = new Vector2(-40, 60);
            q.rectTransform.anchoredPosition = new Vector2(0, -6);
            var sv = U.Scroll(box.transform, true, out var content, new Color(0.9f, 0.96f, 1f, 0.6f));
            U.Stretch(sv.GetComponent<RectTransform>(), 14, 70, 14, 14);
            DeckEditor.AddScrollbar(sv);
            // Cell width splits the box: with 3 columns, (1200 − 60) / 3 − 10 = 370.
            var grid = U.Grid(content.gameObject, new Vector2((w - 60) / cols - 10, 50), new Vector2(8, 8), 6);
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            grid.constraintCount = cols;
            for (int k = 0; k < values.Length; k++)
            {
                int kk = k;
                // Choosing the current option only closes the picker; chosen runs only for a
                // different index. With cur -1, any choice is stored.
                var t = U.Btn(content, (k == cur ? "▶ " : "") + names[k], () => { Destroy(back.gameObject); if (kk != cur) chosen(values[kk]); }, k == cur ? new Color(1f, 0.65f, 0.2f) : new Color(0.3f, 0.6f, 0.9f), 19, 100, 50).GetComponentInChildren<Text>();
                t.font = DeckEditor.FontM;
                t.supportRichText = true;
            }
        }

        void BuildEdit()
        {
            U.Clear(editPanel);
            // Mission mode replaces the whole step editor.
            if (missionEdit) { BuildMissions(); return; }
            // An empty chapter offers only a button that inserts the first step.
            if (Ch.Steps.Count == 0)
            {
                Btn(editPanel, "＋ 最初の1歩を追加", () => Insert(0), 56, new Color(0.35f, 0.75f, 0.45f));
                return;
            }
            // stepIdx is valid here because Rebuild and every edit handler keep it in range of a
            // non-empty list.
            var s = Ch.Steps[stepIdx];
            // Every step type gets the type and condition pickers first.
            Cycle("種類", Types, TypeNames, s.Type, v => s.Type = v);
            Cycle("出す条件", Ifs, IfNames, s.If, v => s.If = v);
            // candNames is parallel to StoryData.Cast, so the Skip(1) calls below drop the same
            // entry from both.
            var candNames = StoryData.Cast.Select(StoryData.ShortName).ToArray();
            switch (s.Type)
            {
                case "say":
                    Cycle("話す人", StoryData.Cast, candNames, s.Who, v => s.Who = v);
                    // Expression and motion appear only when a speaker is chosen.
                    if (!string.IsNullOrEmpty(s.Who))
                        Cycle("表情", new[] { "0", "1", "2", "3", "4" }, StoryData.ExprNames, s.Expr.ToString(), v => s.Expr = int.Parse(v));
                    if (!string.IsNullOrEmpty(s.Who))
                        Cycle("動き", StoryScreen.Motions, StoryScreen.MotionNames, s.Motion, v => s.Motion = v);
                    TextBox("セリフ（改行もそのまま出ます）", s.Text, v => s.Text = v);
                    break;
                case "show":
                    // The first Cast entry is left out. In the hide list its name is replaced by
                    // 全員 instead.
                    Cycle("キャラ", StoryData.Cast.Skip(1).ToArray(), candNames.Skip(1).ToArray(), s.Who, v => s.Who = v);
                    Cycle("表情", new[] { "0", "1", "2", "3", "4" }, StoryData.ExprNames, s.Expr.ToString(), v => s.Expr = int.Parse(v));
                    Cycle("位置", new[] { "left", "right", "center" },
                        new[] { "左", "右", "真ん中（3人目。左右が少し外へ寄る）" }, s.Pos, v => s.Pos = v);
                    Cycle("動き", StoryScreen.Motions, StoryScreen.MotionNames, s.Motion, v => s.Motion = v);
                    break;
                case "hide":
                    Cycle("消すキャラ", StoryData.Cast,
                        new[] { "全員" }.Concat(candNames.Skip(1)).ToArray(), s.Who, v => s.Who = v);
                    break;
                case "bg":
                    Cycle("背景", StoryData.Bgs, StoryData.BgNames, s.Value, v => s.Value = v);
                    TextBox("画面に出す場所の名前（空なら背景の名前）", s.Text, v => s.Text = v);
                    U.LE(U.Label(editPanel, "画像は StreamingAssets/bg/" + s.Value + ".png（または .jpg）に置きます。\n無い時は、仮の背景に場所の名前を出します。", 17, Ink, TextAnchor.MiddleLeft).gameObject, -1, 56);
                    break;
                case "pic":
                    var pics = StoryData.Pics();
                    // A picture that is no longer on disk is replaced by the first one available,
                    // or by empty.
                    if (!string.IsNullOrEmpty(s.Value) && !pics.Contains(s.Value)) s.Value = pics.FirstOrDefault() ?? "";   //無い絵は既定へ
                    // The empty first option removes the picture.
                    var opts = new[] { "" }.Concat(pics).ToArray();   //「消す」
                    Cycle("絵", opts, opts.Select(StoryData.PicName).ToArray(), s.Value, v => s.Value = v);
                    U.LE(U.Label(editPanel, "この後のセリフと一緒に、画面の真ん中に絵が出ます。\n「（絵を消す）」の歩・暗転・背景・デュエルまで出たままです。\n絵は StreamingAssets/pics/〇〇.png（.jpg）に置きます。", 17, Ink, TextAnchor.MiddleLeft).gameObject, -1, 80);
                    var tex = StoryData.PicTexture(s.Value);
                    if (tex != null)
                    {
                        var pf = U.Rect("picPreview", editPanel);
                        U.LE(pf.gameObject, -1, 240);
                        var img = MD.Raw(pf, tex, Color.white, "pic");
                        img.rectTransform.anchorMin = img.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
                        // Height is 230 and width keeps the aspect ratio: a 400×200 image is shown
                        // 460 wide.
                        img.rectTransform.sizeDelta = new Vector2(230f * tex.width / tex.height, 230);
                    }
                    break;
                case "card":
                    var prs = Melranex.CardDB.All.Values.Where(d => d.Rarity == "PR").OrderBy(d => d.Id).ToList();
                    if (prs.Count > 0)
                    {
                        string[] oc = prs.Select(d => d.Id.ToString()).ToArray();
                        // A current value that is not a PR id is added as the first option so the
                        // picker can still show it.
                        if (!oc.Contains(s.Value)) oc = new[] { s.Value }.Concat(oc).ToArray();
                        Cycle("もらうカード（PR）", oc, oc.Select(StoryData.CardLabel).ToArray(), s.Value, v => s.Value = v);
                    }
                    // Any card number can be typed. It is trimmed and parsed, so " 012" is stored
                    // as "12", and text that does not parse keeps the previous value.
                    TextBox("カードの番号（PR 以外のカードも書けます）", s.Value, v => { s.Value = int.TryParse(v.Trim(), out var n) ? n.ToString() : s.Value; });
                    // The correction is written to the step while drawing; Changed is not called
                    // here.
                    if (s.Expr < 1) s.Expr = 1;                       //空は1枚（#166）
                    // The picker shows counts above 4 as 4 and below 1 as 1.
                    Cycle("枚数", new[] { "1", "2", "3", "4" }, new[] { "1枚", "2枚", "3枚", "4枚" },
                        Mathf.Clamp(s.Expr, 1, 4).ToString(), v => s.Expr = int.Parse(v));
                    TextBox("出す文（ナレーション。空なら「〇〇を手に入れた！」）", s.Text, v => s.Text = v);
                    U.LE(U.Label(editPanel, "カードは一度だけもらえます（もう一度遊んでも増えません）。\nPR カードは「カード追加」でレアリティを PR にして作ります。", 17, Ink, TextAnchor.MiddleLeft).gameObject, -1, 56);
                    break;
                case "money":
                    // Input that does not parse as a number stores "0".
                    TextBox("金額（円）", s.Value, v => { s.Value = int.TryParse(v.Trim(), out var y) ? y.ToString() : "0"; });
                    Cycle("この後のデュエルの賞金", new[] { "0", "1" }, new[] { "変えない", "始める（勝つと500円）" }, s.Expr.ToString(), v => s.Expr = int.Parse(v));
                    TextBox("出す文（ナレーション）", s.Text, v => s.Text = v);
                    U.LE(U.Label(editPanel, "お金は一度だけもらえます。", 17, Ink, TextAnchor.MiddleLeft).gameObject, -1, 30);
                    break;
                case "bgm":
                    Cycle("曲", BgmKeys, BgmNames, s.Value, v => s.Value = v);
                    break;
                case "se":
                {
                    var sndsE = StoryData.Ses();
                    if (sndsE.Length == 0)
                        U.LE(U.Label(editPanel, "効果音がまだありません。下の「効果音のフォルダを開く」で開いたフォルダに、\n" +
                            "wav・ogg・mp3 のファイルを入れてください。", 17, Ink, TextAnchor.MiddleLeft).gameObject, -1, 56);
                    else
                    {
                        // A sound that is missing from the folder is replaced by the first one,
                        // and the volume is defaulted if unset.
                        if (!sndsE.Contains(s.Value)) { s.Value = sndsE[0]; if (s.Expr <= 0) s.Expr = 100; }
                        // Picking a sound also plays it at the step's current volume.
                        Cycle("鳴らす音", sndsE, sndsE, s.Value, v => { s.Value = v; StorySe.Play(v, s.Expr > 0 ? s.Expr / 100f : 1f); });
                    }
                    if (s.Expr <= 0) s.Expr = 100;                       //既定は 100%（#181）
                    // A volume not in the list, such as 110, is shown as the first name, 25%; any
                    // option picked is then stored.
                    Cycle("音量", new[] { "25", "50", "75", "100", "125", "150" }, new[] { "25%", "50%", "75%", "100%（ふつう）", "125%", "150%" },
                        s.Expr.ToString(), v => s.Expr = int.Parse(v));
                    Btn(editPanel, "▶ 試しに鳴らす", () => StorySe.Play(s.Value, s.Expr / 100f), 50, new Color(0.35f, 0.75f, 0.45f));
                    Btn(editPanel, "効果音のフォルダを開く（ここにファイルを入れると選べます）", () => CardArt.OpenFolder(StoryData.SeDir), 50, new Color(0.45f, 0.6f, 0.8f));
                    U.LE(U.Label(editPanel, "鳴らしてすぐ、次の歩へ進みます（セリフの前に置くと、セリフと同時に鳴ります）。\n" +
                        "フォルダ：StreamingAssets/se/story（wav・ogg・mp3）。ファイルを入れたら、\n" +
                        "別の歩を選んで戻ると一覧に出ます。途中から始めた時・スキップでは鳴りません。", 17, Ink, TextAnchor.MiddleLeft).gameObject, -1, 80);
                    break;
                }
                case "fade":
                    //文は空でもよい（#74）
                    if (s.Value != "short" && s.Value != "long") s.Value = "";
                    Cycle("暗いままの長さ", new[] { "short", "", "long" }, new[] { "短い", "ふつう", "長い" }, s.Value, v => s.Value = v);
                    TextBox("暗い間に出す文（空なら何も出さない。例：――30分後――）", s.Text, v => s.Text = v);
                    U.LE(U.Label(editPanel, "画面が暗くなって、また明るくなります。\nこの後に「背景」「立ち絵」を置くと、暗い間に切り替わります。", 17, Ink, TextAnchor.MiddleLeft).gameObject, -1, 56);
                    break;
                case "retry":
                    U.LE(U.Label(editPanel, "ふつうは「出す条件：負けた時だけ」にして、デュエルの後に置きます。\n前のデュエルを、もう一度始めます。", 17, Ink, TextAnchor.MiddleLeft).gameObject, -1, 56);
                    break;
                case "gift":
                    // tutorial1 is the only deck that can be given.
                    Cycle("もらうデッキ", new[] { "tutorial1" }, new[] { (TutorialScript.Get("tutorial1")?.GiftName ?? "チュートリアルのデッキ") + "（第1話）" }, s.Value, v => s.Value = v);
                    TextBox("出す文（ナレーション）", s.Text, v => s.Text = v);
                    break;
                case "duel":
                    var deckNames = StoryData.Decks.Select(d => d.Name).ToArray();
                    // With no decks, a single empty entry stands in and is shown as having no
                    // decks.
                    var dn = deckNames.Length > 0 ? deckNames : new[] { "" };
                    var decksShown = dn.Select(n => string.IsNullOrEmpty(n) ? "（デッキがありません）" : n).ToArray();
                    Cycle("チュートリアル", Tutorials, TutorialNames, s.Value, v => s.Value = v);
                    // An empty Who is shown as "001" in the picker, but the step keeps its empty
                    // value until a choice is stored.
                    Cycle("自分のキャラ", StoryData.Cast.Skip(1).ToArray(), candNames.Skip(1).ToArray(), string.IsNullOrEmpty(s.Who) ? "001" : s.Who, v => s.Who = v);
                    Cycle("自分のデッキ", new[] { "@player" }.Concat(dn).ToArray(), new[] { "（遊ぶ人が自分のデッキから選ぶ）" }.Concat(decksShown).ToArray(), s.MyDeck, v => s.MyDeck = v);
                    Cycle("相手のキャラ", StoryData.Cast.Skip(1).ToArray(), candNames.Skip(1).ToArray(), s.Opp, v => s.Opp = v);
                    Cycle("相手のデッキ", dn, decksShown, s.OppDeck, v => s.OppDeck = v);
                    //デュエルの強さ（#132）：段位名で選ぶ
                    int alv = StoryStep.AiLevel(s.Ai);
                    s.Ai = alv == 0 ? "" : alv.ToString();
                    Cycle("CPUの強さ", new[] { "", "1", "2", "3", "4", "5" },
                        new[] { "相手のデッキの強さ" }.Concat(Enumerable.Range(1, 5).Select(App.LevelName)).ToArray(), s.Ai, v => s.Ai = v);
                    U.LE(U.Label(editPanel, "デッキは「ストーリー用デッキ構築」で作ります。\nこの後の流れは「勝った時だけ」「負けた時だけ」で分けられます。", 17, Ink, TextAnchor.MiddleLeft).gameObject, -1, 56);
                    break;
                case "end":
                    TextBox("おわりに出す文字", s.Text, v => s.Text = v);
                    break;
            }
            //話すキャラ／立ちキャラの見える表情（読み物向きの絵。顔つきを付けて見せる）
            if ((s.Type == "say" || s.Type == "show") && !string.IsNullOrEmpty(s.Who))
            {
                var pv = U.Rect("preview", editPanel);
                U.LE(pv.gameObject, -1, 220);
                var info = Avatars.Get(s.Who);
                if (info != null)
                {
                    // Gets the sheet texture and face rectangle for the expression, clamped to
                    // 0–4.
                    var (sheet, rect) = Avatars.Face(s.Who, Avatars.Index(info, (Expr)Mathf.Clamp(s.Expr, 0, 4)));
                    var rt = MD.Raw(pv, sheet, Color.white, "face");
                    // Keeps the top 55% of the face cell: UV origin is bottom-left, so starting
                    // 45% up skips the lower part.
                    rt.uvRect = new Rect(rect.x, rect.y + rect.height * 0.45f, rect.width, rect.height * 0.55f);
                    rt.rectTransform.anchorMin = rt.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
                    // Width keeps the pixel aspect of the cropped region at 220 high; Max(1, …)
                    // avoids dividing by zero.
                    rt.rectTransform.sizeDelta = new Vector2(220f * rect.width * sheet.width / Mathf.Max(1, rect.height * 0.55f * sheet.height), 220);
                }
            }
            // Starts the story player from the selected step.
            Btn(editPanel, "ここからテストプレイ", () => TestPlay(stepIdx), 52, new Color(0.95f, 0.6f, 0.2f));
        }

        void TextBox(string caption, string value, Action<string> set)
        {
            U.LE(U.Label(editPanel, caption, 18, Ink).gameObject, -1, 28);
            var f = Field(editPanel, value, 200, multi: true);
            // The value is committed when editing ends. Only the step list is redrawn, so the edit
            // panel and its fields stay in place.
            f.onEndEdit.AddListener(v => { set(v); Changed(); BuildSteps(); });
        }

        InputField Field(Transform parent, string value, float h, bool multi)
        {
            var bgf = U.Panel(parent, new Color(1, 1, 1, 0.98f), "input");
            U.LE(bgf.gameObject, -1, h);
            U.Outline(bgf.gameObject, Edge, 1.5f);
            var t = U.Label(bgf.transform, "", 22, Ink, multi ? TextAnchor.UpperLeft : TextAnchor.MiddleLeft);
            t.font = DeckEditor.FontM;
            // Rich text is off so typed tags appear as plain characters.
            t.supportRichText = false;
            U.Stretch(t.rectTransform, 10, 6, 10, 6);
            var f = bgf.gameObject.AddComponent<InputField>();
            f.textComponent = t;
            f.lineType = multi ? InputField.LineType.MultiLineNewline : InputField.LineType.SingleLine;
            // A null value shows as an empty field.
            f.text = value ?? "";
            return f;
        }

        void Confirm(string q, Action yes)
        {
            var back = U.Panel(root, new Color(0, 0, 0, 0.4f), "confirm");
            U.Stretch(back.rectTransform, 0, 0, 0, 0);
            var box = U.Panel(back.transform, new Color(0.96f, 0.99f, 1f), "box");
            box.rectTransform.sizeDelta = new Vector2(640, 260);
            U.Outline(box.gameObject, Edge, 3);
            var t = U.Label(box.transform, q, 26, Ink, TextAnchor.MiddleCenter);
            U.Anchor(t.rectTransform, 0, 0.4f, 1, 1, 16);
            var row = U.Rect("row", box.transform);
            U.Anchor(row, 0, 0, 1, 0.4f, 16);
            U.HL(row.gameObject, 20, align: TextAnchor.MiddleCenter);
            // The dialog is removed before the action runs, so the action can rebuild the screen
            // freely.
            U.Btn(row, "はい", () => { Destroy(back.gameObject); yes(); }, new Color(0.9f, 0.4f, 0.45f), 22, 200, 60);
            U.Btn(row, "やめる", () => Destroy(back.gameObject), new Color(0.4f, 0.55f, 0.75f), 22, 200, 60);
        }

        /// <summary>今編集している話の、from 番から動かす。「やめる」で戻る</summary>
        void TestPlay(int from)
        {
            // The indices are copied now because Leave may run the move later, from a dialog
            // button.
            int ch = chIdx, st = stepIdx;
            Leave(() =>
            {
                // The data is reloaded after Leave has saved or discarded, so the player gets the
                // chapter as it was then loaded.
                StoryData.Load(false);
                var c = StoryData.Chapters[Mathf.Clamp(ch, 0, StoryData.Chapters.Count - 1)];
                // Returning from the player reopens the editor at the same chapter and step
                // through the copied indices.
                app.ShowStoryPlayer(c, from, null, () => app.ShowStoryEditor(ch, st));
            });
        }
    }
}
