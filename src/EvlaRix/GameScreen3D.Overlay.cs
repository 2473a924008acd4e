/*
 * Builds full-screen panels on the shared overlay: a card list for a zone, a notice that the
 * network match cannot continue, and the game-over box with prizes, mission results, advice and
 * next-step buttons. Each one first sets popupOpen and clears overlay, so only one panel is shown
 * at a time. Closing sets popupOpen false and dirty true so the screen is rebuilt. ShowGameOver
 * picks its rewards and buttons from OnStoryEnd, tut and net: story, tutorial, network, or free
 * duel when all three are null. Advice collects situation keys and lets StoryAdvice.Pick choose
 * the message.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Melranex;
using UnityEngine;
using UnityEngine.UI;
using static EvlaRix.UIKit;

namespace EvlaRix;

public partial class GameScreen3D
{
	/// <summary>墓地などの札の一覧を函で開く。
	/// 右クリック詳細や効果モーダルが前面なら開かない。墓地は逆順（最新が左）で入る。</summary>
	void ShowZone(string title, List<Card> cards)
	{
		// A null list means the contents may not be viewed, and only a toast is shown.
		if (cards == null) { Toast("山札の中身は見られません"); return; }
		// カードの詳細・効果モーダルが前面なら割り込まない。
		// 種族選びなど通知済みのモーダル上で墓地を開けると、通知後に表示したモーダルが
		// 下の配置グループ側に隠れる。モーダルが閉じてから開かせる
		if (spotFocus != null && spotRoot != null && spotRoot.gameObject.activeSelf) return;
		// It also stays closed while the human's pending choice needs a modal that is not hidden.
		if (human.Pending != null && NeedsModal(human.Pending) && !modalHidden) return;
		popupOpen = true;
		U.Clear(overlay);
		// 背板は薄い透過。カーソルが外れたら閉じる
		Image backer = U.Panel(overlay, new Color(0.05f, 0.2f, 0.35f, 0.35f), "zoneBack");
		U.Stretch(backer.rectTransform);
		// Moving the cursor off the backing panel closes the list in the same way as the close
		// button.
		Hover.On(backer.gameObject).OnLeft = () => { popupOpen = false; dirty = true; };
		Image box = U.Panel(overlay, LightBox, "zone");
		// 函は盤面右寄り、横長
		U.Anchor(box.rectTransform, 0.30f, 0.25f, 0.90f, 0.95f);
		U.Outline(box.gameObject, EdgeCol, 2.5f);
		RichBox(box, true);
		// 見出し帯
		U.Anchor(MD.Raw(box.transform, MD.HGrad, new Color(0.36f, 0.78f, 0.98f, SpotDark), "head").rectTransform, 0f, 0.90f, 1f, 1f);
		U.Anchor(U.Label(box.transform, $"{title}（{cards.Count}枚）", 24, Ink, TextAnchor.MiddleLeft, false, 8).rectTransform, 0f, 0.90f, 0.7f, 1f, 10f);
		RectTransform close = LBtn(box.transform, "閉じる", () => { popupOpen = false; dirty = true; }, 2, 18, 140f, 44f).GetComponent<RectTransform>();
		close.anchorMin = close.anchorMax = new Vector2(1, 1);
		close.pivot = new Vector2(1, 1);
		close.anchoredPosition = new Vector2(-10, -10);
		Transform area = U.Scroll(box.transform, true, out RectTransform content, new Color(1f, 1f, 1f, 0.45f)).GetComponent<RectTransform>();
		U.Anchor(area.GetComponent<RectTransform>(), 0, 0, 1, 0.89f, 8f);
		// Six columns of 154×210+4 cells with 10-unit gaps, each holding a 150×210 card view.
		U.Grid(content.gameObject, new Vector2(154, 214), new Vector2(10, 10), 6);
		foreach (Card c in cards.AsEnumerable().Reverse())
		{
			Image view = CardView.Build(content, g, c, null, 150, 210, true);
			// A per-iteration copy for the hover closure, which shows that card's details.
			Card cc = c;
			Hover.On(view.gameObject).OnEnter = () => ShowDetail(cc, null);
		}
	}

	/// <summary>対戦を続けられないことを知らせ、対人戦かタイトルへ戻す。</summary>
	void ShowNetProblem(string why)
	{
		// 自動試験には理由を先に伝える
		if (app.AutoTest) app.OnAutoTestNetProblem(why + "\n" + netRecv?.Detail);
		popupOpen = true;
		U.Clear(overlay);
		Image box = U.Panel(overlay, LightBox, "netProblem");
		U.Anchor(box.rectTransform, 0.36f, 0.38f, 0.84f, 0.62f);
		U.Outline(box.gameObject, EdgeCol, 3f);
		RichBox(box, true, new Color(0.85f, 0.3f, 0.35f));
		U.Anchor(U.Label(box.transform,
			"<size=34><b>対戦を続けられません</b></size>\n\n"
			+ why,
			22, Ink, TextAnchor.MiddleCenter, true, 12).rectTransform, 0, 0.32f, 1, 1f, 12);
		RectTransform bar = U.Rect("bottom", box.transform);
		U.Anchor(bar, 0f, 0f, 1f, 0.32f, 6f);
		U.HL(bar.gameObject, 16, 4, TextAnchor.MiddleCenter);
		// Both buttons close the session before they leave the screen.
		LBtn(bar, "対人戦へ", () => { net.Session.Close(true); app.ShowVersus(); }, 0, 20, 200f, 56f);
		LBtn(bar, "タイトルへ", () => { net.Session.Close(true); app.ShowTitle(); }, 2, 20, 200f, 56f);
	}

	/// <summary>負けたときのひとこと助言。盤面と戦績から当てはまる鍵を集めて選ばせる。</summary>
	string Advice()
	{
		HashSet<string> keys = new();
		// Without Stats, our turn count is estimated as half the game's turn count.
		int turns = Stats != null ? Stats.MyTurns : g.Turn / 2;
		int myMana = me.Mana.Count;
		int oppMana = cpu.Mana.Count;
		// For example, at 8 turns the threshold is min(8,6)-1 = 5, so 4 mana adds lowMana. Before
		// turn 5 the key is never added.
		if (turns >= 5 && myMana < System.Math.Min(turns, 6) - 1) keys.Add("lowMana");
		if (oppMana >= myMana + 3) keys.Add("oppMoreMana");
		if (me.Hand.Count >= 6) keys.Add("handLeft");
		if (g.Turn <= 12 && me.Shields.Count == 0) keys.Add("rushed");
		// noBlockerDeck and keepBlocker exclude each other. keepBlocker is added only when the
		// deck has blockers but none are in play and at most one shield is left.
		if (!myDeck.Cards.Any(id => CardDB.Get(id).Has("防御結界"))) keys.Add("noBlockerDeck");
		else if (!me.Battle.Any(c => c.HasKw("防御結界")) && me.Shields.Count <= 1) keys.Add("keepBlocker");
		if (cpu.Battle.Any(c => g.Power(c, false) >= 6000)) keys.Add("oppBig");
		if (cpu.Battle.Count >= me.Battle.Count + 2) keys.Add("oppWide");
		if (Stats != null && !Stats.MasterPlayed && turns >= 6) keys.Add("noMaster");
		// This also holds when the deck has no bombs at all.
		if (myDeck.Cards.Count(id => CardDB.Get(id).Has("食らいボム")) <= 2) keys.Add("fewBombs");
		if (cpuDeck != null && cpuDeck.AiType == "control") keys.Add("vsControl");
		if (cpuDeck != null && cpuDeck.AiType == "aggro") keys.Add("vsAggro");
		return StoryAdvice.Pick(keys);
	}

	/// <summary>決着の函。勝敗と賞金・ミッションの結果を出し、次へ進むボタンを並べる。</summary>
	void ShowGameOver()
	{
		gameOverShown = true;
		popupOpen = true;
		U.Clear(overlay);
		// Avatar expressions change only when there is a winner.
		if (myAv != null && !g.IsDraw && g.Winner != null)
		{
			Av(g.Winner).SetBase(Expr.Joy);
			Av(g.Winner).Show(Expr.Joy, 3f, true, false, false);
			Av(g.Opp(g.Winner)).SetBase(Expr.Hurt);
			Av(g.Opp(g.Winner)).Show(Expr.Shock, 2f, false, true, false);
		}
		// fx.ResultShown makes the result animation play once, and it is skipped after a thread
		// error.
		if (app.AnimOn && threadError == null && !fx.ResultShown)
		{
			fx.ResultShown = true;
			StartCoroutine(fx.Result(g.Winner == me, g.IsDraw, myAvId, cpuAvId, null));
		}
		Image box = U.Panel(overlay, LightBox, "gameover");
		U.Anchor(box.rectTransform, 0.43f, 0.33f, 0.77f, 0.75f);
		U.Outline(box.gameObject, EdgeCol, 3f);
		// On an error or a draw both flags are false, and the box takes the third colour.
		bool won = threadError == null && !g.IsDraw && g.Winner == me;
		bool lost = threadError == null && !g.IsDraw && g.Winner != me;
		RichBox(box, true, won ? new Color(0.2f, 0.55f, 1f) : lost ? new Color(0.9f, 0.3f, 0.38f) : new Color(0.5f, SpotDark, 0.72f));
		if (won) MenuDeco.Sparkles(box.transform, 18, new Color(1f, 0.85f, 0.35f), 0, true);
		MenuDeco.Sheen(box, 0.5f, 5f);
		string head = threadError != null ? "エラーで中断しました"
			: g.IsDraw ? "引き分け"
			: g.Winner == me ? "<color=#1a6fd0>あなたの勝利！</color>" : "<color=#d02a40>あなたの敗北…</color>";
		string prize = "";
		string detail = "";
		bool illegal = myDeck != null && myDeck.HasIllegal;
		bool free = OnStoryEnd == null && tut == null && net == null;
		if (won && free)
		{
			// フリー対戦の賞金は内訳つき
			Stats.Won = true;
			Stats.MyShields = me.Shields.Count;
			Stats.HandAtEnd = me.Hand.Count;
			int level = App.FreeDuelLevel(cpuDeck);
			List<(string, int)> items = FreeDuelPrize.Items(Stats, level);
			int total = items.Sum(x => x.Item2);
			// The summed items go through GameRules.Prize with the illegal-deck flag, and only the
			// returned amount is added to the money.
			int paid = GameRules.Prize(total, illegal);
			Collection.AddMoney(paid);
			prize = $"\n<color=#a06a00><b>賞金 ＋{paid:#,0}円</b>（所持金 {Collection.Money:#,0}円）</color>";
			if (illegal) prize += "\n<color=#c0302a>違法デッキのため、賞金は " + GameRules.RateText(GameRules.IllegalPrizeRate) + "</color>";
			// The first two items are not listed by name. Fixed lines stand for the win and the
			// CPU level, and at most four extras are named, with the rest summed. For example, 7
			// extras give four named lines plus "その他3個 300円".
			List<string> extras = items.Skip(2).Select(x => x.Item1).ToList();
			List<string> lines = new() { "・勝利\u3000500円", $"・CPU Lv{level}\u3000{100 * level}円" };
			foreach (string name in extras.Take(extras.Count > 4 ? 4 : extras.Count)) lines.Add($"・{name}\u3000100円");
			if (extras.Count > 4) lines.Add($"・その他{extras.Count - 4}個\u3000{100 * (extras.Count - 4)}円");
			detail = "<color=#6a5a30>" + string.Join("\n", lines) + "</color>";
			// Under automated testing, the total, the paid amount and every item are written to
			// freeprize.txt.
			if (app.AutoTest)
				File.WriteAllText(Path.Combine(app.AutoTestDir, "freeprize.txt"),
					$"total={total} paid={paid}\n" + string.Join("\n", items.Select(x => $"{x.Item1} {x.Item2}")));
		}
		else if (won && tut == null && net == null && Collection.RewardsOn)
		{
			// This branch is reached only in a story match, since free is false while tut and net
			// are null. A win there pays a flat 500 through the same rate rule.
			int paid = GameRules.Prize(500, illegal);
			Collection.AddMoney(paid);
			prize = $"\n<color=#a06a00><b>賞金 ＋{paid}円</b>（所持金 {Collection.Money:#,0}円）</color>";
			if (illegal) prize += "\n<color=#c0302a>違法デッキのため、賞金は " + GameRules.RateText(GameRules.IllegalPrizeRate) + "</color>";
		}
		if (OnStoryEnd != null && threadError == null && StoryMissions.CurrentChapter != null && tut == null)
		{
			// ストーリーのミッションを精算して並べる
			Stats.Won = !g.IsDraw && g.Winner == me;
			Stats.MyShields = me.Shields.Count;
			StoryData.Load(false);
			// The chapter index comes from the chapter Id. When no chapter matches, no missions
			// are settled.
			int chapter = StoryData.Chapters.FindIndex(c => c.Id == StoryMissions.CurrentChapter);
			if (chapter >= 0)
				foreach (var (mission, reward, first) in StoryMissions.Settle(StoryMissions.CurrentChapter, chapter, Stats, !app.AutoTest, illegal))
					prize += "\n<color=#a06a00>" + (first ? "★" : "☆") + " " + mission.Label + (reward > 0 ? $"\u3000＋{reward}円" : "") + "</color>";
		}
		Text result = U.Label(box.transform, $"<size=46><b>{head}</b></size>\n\nターン数：{g.Turn}{prize}", 20, Ink, TextAnchor.MiddleCenter, true, 12);
		U.Anchor(result.rectTransform, 0f, 0.3f, 1f, 1f, 10f);
		result.font = DeckEditor.FontDB;
		U.Outline(result.gameObject, new Color(1f, 1f, 1f, 0.9f), 2f);
		result.gameObject.AddComponent<Shadow>().effectColor = new Color(0f, 0.1f, 0.25f, 0.3f);
		// detail is set only by the free-duel win branch, so the box widens only in that case.
		if (detail != "")
		{
			// 内訳があるときは函を広げて下に並べる
			U.Anchor(box.rectTransform, SpotGap, 0.2f, 0.8f, 0.82f);
			U.Anchor(result.rectTransform, 0f, 0.62f, 1f, 1f, 10f);
			Text list = U.Label(box.transform, detail, 19, Ink, TextAnchor.UpperLeft, true, 13);
			list.supportRichText = true;
			list.horizontalOverflow = HorizontalWrapMode.Wrap;
			list.lineSpacing = 1.05f;
			list.resizeTextForBestFit = false;
			list.fontSize = 19;
			list.verticalOverflow = VerticalWrapMode.Overflow;
			U.Anchor(list.rectTransform, 0.2f, 0.22f, 0.95f, 0.62f, 4f);
		}
		RectTransform bar = U.Rect("bottom", box.transform);
		U.Anchor(bar, 0f, 0f, 1f, 0.3f, 6f);
		U.HL(bar.gameObject, 16, 4, TextAnchor.MiddleCenter);
		// Draws count here too, because only a win by us skips the advice.
		bool advise = OnStoryEnd != null && tut == null && threadError == null && g.Winner != me;
		if (advise)
		{
			string tip = Advice();
			// The tip is also saved in App.PendingAdvice.
			App.PendingAdvice = tip;
			Image adv = U.Panel(box.transform, new Color(1f, 0.96f, 0.82f, 0.97f), "advice");
			adv.raycastTarget = false;
			U.Anchor(adv.rectTransform, 0.04f, 0.31f, 0.96f, 0.56f);
			U.Outline(adv.gameObject, new Color(0.9f, 0.65f, 0.2f), 2f);
			Text tipText = U.Label(adv.transform, "<b><color=#c07000>ワンポイントアドバイス</color></b>\n" + tip, 20, Ink, TextAnchor.MiddleLeft, false, 8);
			tipText.supportRichText = true;
			tipText.verticalOverflow = VerticalWrapMode.Overflow;
			tipText.lineSpacing = 1.1f;
			U.Stretch(tipText.rectTransform, 14f, 6f, 14f, 6f);
			// The result text is moved above the advice panel.
			result.rectTransform.anchorMin = new Vector2(0f, 0.56f);
		}
		if (OnStoryEnd != null)
		{
			// OnStoryEnd is copied into a local, so the buttons keep the callback that is set now.
			System.Action<bool> end = OnStoryEnd;
			// After advice, the first button opens the story menu instead of calling end(won).
			if (advise) LBtn(bar, "話の選択へ", () => app.ShowStory(), 0, 20, 200f, 56f);
			else LBtn(bar, "ストーリーへ", () => end(won), 0, 20, 200f, 56f);
			TutorialScript ts = tutScript;
			// Retry is offered only when we did not win. It restarts with the same decks, forced
			// avatars, end callback and tutorial script.
			if (!won) LBtn(bar, "やり直す", () => app.StartGame(myDeck, cpuDeck, ForceMyAv, ForceCpuAv, end, ts), 2, 20, 200f, 56f);
		}
		else if (net != null)
		{
			LBtn(bar, "対人戦へ", () => { net.Session.Close(true); app.ShowVersus(); }, 0, 20, 200f, 56f);
			LBtn(bar, "タイトルへ", () => { net.Session.Close(true); app.ShowTitle(); }, 2, 20, 200f, 56f);
		}
		else
		{
			// A free duel replays with the avatar ids used in this match.
			LBtn(bar, "もう一度", () => app.StartGame(myDeck, cpuDeck, myAvId, cpuAvId, null, null), 0, 20, 200f, 56f);
			LBtn(bar, "タイトルへ", () => app.ShowTitle(), 2, 20, 200f, 56f);
		}
		// The closing dialogue runs only when there is a winner and no error.
		if (myAv != null && !g.IsDraw && g.Winner != null && threadError == null) StartCoroutine(EndTalk(box.gameObject));
		if (app.AutoTest) app.OnAutoTestGameOver(g);
	}
}
