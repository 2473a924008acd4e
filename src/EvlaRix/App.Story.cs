/*
 * Builds the story screen: a scrolling list of chapters on the left, and the selected chapter's
 * title, cleared state, missions and start button on the right. Chapter data is loaded first, and
 * the selection in storySel is kept between rebuilds, because choosing a chapter rebuilds the
 * whole screen through ShowStory(false). Starting a chapter goes through PlayChapter, which may
 * ask once about skipping the tutorial. Advice left in PendingAdvice, and a back action left in
 * AdvicePreviewBack, are each used once and then cleared.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Melranex;

namespace EvlaRix
{
    public partial class App : MonoBehaviour
    {
        // ストーリー：章の一覧（左）と、選んだ章の中身・ミッションの星（右）
        public void ShowStory(bool fade)
        {
            StoryData.Load(false);
            var root = NewScreen("story", fade);
            DeckEditor.Background(root);
            DeckEditor.TopBand(root, "ストーリー", () =>
            {
                // アドバイスの見本から来た時は、編集画面へ戻る
                var back = AdvicePreviewBack;
                // The back action is cleared before it runs, so a later press of the top band's
                // back returns to the title instead of repeating the old action.
                AdvicePreviewBack = null;
                if (back != null) back(); else ShowTitle();
            });
            var cs = StoryData.Chapters;
            int open = StoryOpenCount();
            // 選んでいなければ、遊べる章のうちまだクリアしていない最初の章
            if (storySel < 0 || storySel >= open)
            {
                // Example: with open = 3, chapters 0 and 1 cleared and chapter 2 not, the
                // selection becomes 2. If all three are cleared, the fallback open - 1 also gives
                // 2.
                storySel = Enumerable.Range(0, open).FirstOrDefault(i => !StoryData.Cleared(cs[i]), open - 1);
                // When no chapter is open, Range is empty and the fallback is -1, so the selection
                // drops to 0.
                if (storySel < 0) storySel = 0;
            }

            // 左：章の一覧
            var left = DeckEditor.GlassPanel(root, "chapters");
            U.Anchor(left.rectTransform, .03f, .04f, .52f, .88f);
            var sr = U.Scroll(left.transform, true, out var content, new Color(1, 1, 1, 0));
            U.Stretch(sr.GetComponent<RectTransform>(), 16, 16, 16, 16);
            DeckEditor.AddScrollbar(sr);
            U.VL(content.gameObject, 10, 6, TextAnchor.UpperCenter, false);
            for (int i = 0; i < cs.Count; i++)
            {
                // The loop index is copied so that each button's closure keeps its own chapter
                // number.
                int k = i;
                var c = cs[i];
                // Chapters at or past the open count are listed as disabled placeholders, so their
                // titles stay hidden.
                if (i >= open)
                {
                    var lb = DeckEditor.SkyBtn(content, "？？？（前の話をクリアすると遊べます）", null, 820, 80, 24, new Color(.62f, .66f, .70f));
                    lb.interactable = false;
                    continue;
                }
                bool cleared = StoryData.Cleared(c);
                // The selected chapter is orange and marked with an arrow. Chapters whose Id
                // starts with "ex" are violet, and all others are blue.
                DeckEditor.SkyBtn(content, (i == storySel ? "▶ " : "") + c.Title + (cleared ? "　<color=#fff2a0>クリア</color>" : ""),
                    () => { storySel = k; ShowStory(false); }, 820, 80, 26,
                    i == storySel ? new Color(1f, .7f, .2f) : c.Id.StartsWith("ex") ? new Color(.62f, .55f, .95f) : new Color(.30f, .62f, .98f));
            }

            // 右：選んだ章
            if (cs.Count == 0) return;
            // storySel was clamped above to 0..open-1, so this index is in range whenever open
            // does not exceed the chapter count.
            var ch = cs[storySel];
            var right = DeckEditor.GlassPanel(root, "chapter");
            U.Anchor(right.rectTransform, .55f, .04f, .97f, .88f);
            var col = U.Rect("col", right.transform);
            U.Stretch(col, 24, 20, 24, 20);
            U.VL(col.gameObject, 12, 0, TextAnchor.UpperCenter, true);
            var title = U.Label(col, ch.Title, 34, DeckEditor.Ink, TextAnchor.MiddleLeft, true, 16);
            title.font = DeckEditor.FontDB;
            U.LE(title.gameObject, -1, 70);
            var state = U.Label(col, StoryData.Cleared(ch) ? "<color=#c07000>★ クリア済み</color>" : "まだクリアしていません", 24, DeckEditor.Ink, TextAnchor.MiddleLeft);
            U.LE(state.gameObject, -1, 40);
            var missions = StoryMissions.For(ch, storySel);
            // With no missions, tutorial chapters and mission-free chapters get different notes.
            // Otherwise each mission is listed with a filled star if StoryMissions.Done is true
            // for that chapter and index.
            string mtext = missions.Count == 0
                ? (StoryData.IsTutorial(ch) ? "チュートリアルの話です。アリスが遊び方を教えてくれます。" : "この話にミッションはありません。")
                : "<b>ミッション</b>\n" + string.Join("\n", missions.Select((m, j) => (StoryMissions.Done(ch.Id, j) ? "<color=#d08a00>★</color> " : "☆ ") + m.Label));
            var mt = U.Label(col, mtext, 24, DeckEditor.Ink, TextAnchor.UpperLeft);
            mt.font = DeckEditor.FontM;
            mt.horizontalOverflow = HorizontalWrapMode.Wrap;
            U.LE(mt.gameObject, -1, 260);
            DeckEditor.SkyBtn(col, "この話を始める", () => PlayChapter(root, ch), 460, 86, 32, new Color(.98f, .50f, .66f));

            // 負けて戻ってきた時のアドバイス
            if (PendingAdvice != null) StoryAdvicePanel(root, PendingAdvice);
            // The advice is cleared after one display, so rebuilding the screen does not show it
            // again.
            PendingAdvice = null;
        }

        // 章を始める。第1話（チュートリアル）をクリアせずに先の話を始める時は、一度だけ確かめる
        void PlayChapter(RectTransform root, StoryChapter ch)
        {
            var tut = StoryData.Chapters.FirstOrDefault(StoryData.IsTutorial);
            // The question appears only if a tutorial chapter exists, a different chapter was
            // chosen, the tutorial is not cleared, and SkipTutorialAsked is false.
            if (tut != null && ch != tut && !StoryData.Cleared(tut) && !SkipTutorialAsked)
            {
                AskSkipTutorial(root, () =>
                {
                    // 第1話でもらうデッキは、このままもらう
                    var gift = tut.Steps.FirstOrDefault(s => s.Type == "gift");
                    // Skipping the tutorial still hands out the deck from its first "gift" step,
                    // so the player does not lose it.
                    if (gift != null) StoryScreen.GiftDeck(this, gift.Value);
                    ShowStoryPlayer(ch, 0, null, ShowStory);
                });
                return;
            }
            ShowStoryPlayer(ch, 0, null, ShowStory);
        }

        /// <summary>
        /// Shows a tip as a modal box over a half-transparent dark layer that covers the whole
        /// screen. The text fills the top 70% of the box and the close button sits in the bottom
        /// 30%.
        /// </summary>
        void StoryAdvicePanel(RectTransform root, string tip)
        {
            var back = U.Panel(root, new Color(0, 0, 0, .45f), "advice");
            U.Stretch(back.rectTransform, 0, 0, 0, 0);
            var box = U.Panel(back.transform, new Color(1f, 0.96f, 0.82f, 0.98f), "box");
            box.sprite = DeckEditor.RoundSprite;
            box.type = Image.Type.Sliced;
            var br = box.rectTransform;
            br.anchorMin = br.anchorMax = new Vector2(0.5f, 0.5f); br.sizeDelta = new Vector2(980, 420);
            U.Outline(box.gameObject, new Color(0.9f, 0.65f, 0.2f), 3);
            var t = U.Label(box.transform, "<b><color=#c07000>ワンポイントアドバイス</color></b>\n" + tip, 28, DeckEditor.Ink, TextAnchor.MiddleLeft, true, 14);
            t.font = DeckEditor.FontM;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            U.Anchor(t.rectTransform, 0, 0.3f, 1, 1, 0);
            t.rectTransform.offsetMin = new Vector2(40, 0); t.rectTransform.offsetMax = new Vector2(-40, -20);
            var row = U.Rect("row", box.transform);
            U.Anchor(row, 0, 0, 1, 0.3f, 0);
            U.HL(row.gameObject, 30, 0, TextAnchor.MiddleCenter);
            // Destroying the dark layer also removes the box, because the box is its child.
            DeckEditor.SkyBtn(row, "閉じる", () => Destroy(back.gameObject), 260, 76, 28, new Color(1f, 0.7f, 0.2f));
        }
    }
}
