/*
 * Drives the custom card creation screen: a left column lists the user's own cards with sorting,
 * series tabs, search and filters, the middle shows the preview and status, and the right holds
 * the edit form and action buttons. Init stores the App, builds the whole layout once, and then
 * opens a card through Edit or starts an empty one with NewCard. Edit puts a clone of the chosen
 * card into cur, clears the dirty flag, reloads the illustration, redraws the list and rebuilds
 * the form, so the list entry is not touched while editing. Actions that leave the current card go
 * through Confirm first. Sort mode and series count are kept in SavePrefs, while the filter fields
 * are static, so they last while the program runs.
 */
namespace EvlaRix
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using UnityEngine;
	using UnityEngine.UI;
	using Melranex;

	// 自作カードの制作。一覧から選んで直す・複製する・消す・新しく作る。
	public partial class CardCreator : MonoBehaviour
	{
		/// <summary>
		/// Set by Init; the bottom buttons and GoMaker use it to switch screens.
		/// </summary>
		App app;

		// 編集中のカード
		CardDef cur;
		/// <summary>
		/// Set when the card has unsaved changes; Edit clears it, so Duplicate sets it again
		/// afterwards.
		/// </summary>
		bool dirty = false;
		/// <summary>
		/// True while cur has not been saved yet; GoMaker then passes 0 instead of the card's id.
		/// </summary>
		bool isNew = false;

		/// <summary>
		/// The illustration is destroyed in OnDestroy, while the placeholder is handed back through
		/// CardArt.ReleasePlaceholder instead of being destroyed here.
		/// </summary>
		Texture2D illust = null;
		Texture2D placeholder = null;
		Texture2D previewTex = null;
		RectTransform listContent, previewHolder, formContent, overlay;
		ScrollRect formScroll;
		Text statusText, titleText;

		/// <summary>
		/// MaxRaces caps how many races SetRaces keeps.
		/// </summary>
		const int MaxAbilities = 4;
		const int MaxStatics = 3;
		const int MaxRaces = 3;

		// 置き場を切り替える（未設定なら本来の場所）
		public static string FileOverride = null;

		RectTransform sortRow;
		RectTransform seriesRow;
		InputField searchField;
		Button filterBtn;
		Text rarityText;
		bool aiBusy;
		string popupTitle;
		ScrollRect popupScroll;
		string nameQuery;
		bool testGuess;
		static List<string> portraitIds;

		// 種族を「／」でつないで入れる（空は除き、重なりなしで最大3つ）
		static void SetRaces(CardDef d, IEnumerable<string> races)
		{
			// Each race is trimmed, blanks and duplicates are dropped, and at most three are
			// joined; for example " 竜 ", "", "竜", "獣", "鬼", "魔" gives three distinct races, and 竜
			// appears only once.
			d.Race = string.Join("／", races.Select(r => r.Trim()).Where(r => r.Length > 0).Distinct().Take(MaxRaces));
		}

		public static string FilePath
		{
			// When FileOverride is non-null it wins; otherwise the file lives in the platform's
			// JSON folder.
			get { return FileOverride ?? Path.Combine(Plat.JsonDir, "custom_cards.json"); }
		}

		public void Init(App app, int cardId = 0)
		{
			this.app = app;
			CardArt.EnsureDirs();
			// A cardId of 0 means no card was requested, and an id with no matching custom card
			// also gives null.
			CardDef start = cardId != 0
				? CustomCards.All.FirstOrDefault(d => d.Id == cardId) : null;
			// This only happens when a single series is open; in the all-series view (0) the list
			// already shows the card.
			if (start != null && CurSeries > 0 && start.Custom.Series != CurSeries)
				CurSeries = start.Custom.Series;   // 別の弾のカードを直していた時は、その弾を開く
			// Build has to come before Edit, because Edit fills listContent and the form that
			// Build creates.
			Build();
			// Falls back to the first custom card, or to a new blank card when there are none.
			CardDef pick = start ?? CustomCards.All.FirstOrDefault();
			if (pick != null) Edit(pick, false);
			else NewCard();
		}

		// いま開いているカードのID（制作画面へ持っていく印）
		public int CurId
		{
			// 0 when no card is open.
			get { return cur == null ? 0 : cur.Id; }
		}

		/// <summary>
		/// Exposes the private SortMode, so writing it also saves the choice to SavePrefs.
		/// </summary>
		public static int TestSortMode
		{
			get { return SortMode; }
			set { SortMode = value; }
		}

		void GoMaker()
		{
			Confirm(() =>
			{
				// An unsaved card, or one that CardDB does not know, opens the maker with 0.
				int start = !isNew && cur != null && CardDB.All.ContainsKey(cur.Id) ? cur.Id : 0;
				app.ShowCardMaker(start);
			});
		}

		void OnDestroy()
		{
			if (illust != null) Destroy(illust);
			CardArt.ReleasePlaceholder(placeholder);
		}

		// ========== 画面 ==========

		void Build()
		{
			// Columns split the width at 0.19 and 0.52. The left column stacks from the top:
			// title, buttons, sort row, series row, search bar, rarity counts, and the list below
			// 0.7.
			RectTransform root = (RectTransform)transform;
			// Build adds components to this object, so it runs once per instance, from Init.
			gameObject.AddComponent<Image>().color = BG;

			// 左：カードの一覧
			Image left = U.Panel(root, new Color(0.13f, 0.13f, 0.19f), "left");
			U.Anchor(left.rectTransform, 0f, 0f, 0.19f, 1f, 4f);
			U.Anchor(U.Label(left.transform, "<b>オリジナルカード</b>", 24, new Color(1f, 0.9f, 0.6f), TextAnchor.MiddleCenter).rectTransform,
				0f, 0.94f, 1f, 1f, 4f);
			RectTransform lbtns = U.Rect("lbtns", left.transform);
			U.Anchor(lbtns, 0f, 0.87f, 1f, 0.94f, 2f);
			U.HL(lbtns.gameObject, 6f, 2, TextAnchor.MiddleCenter);
			U.Btn(lbtns, "＋ 新規作成", () =>
			{
				Confirm(() => NewCard());
			}, new Color(0.2f, 0.45f, 0.3f), 18, 170f, 52f);
			U.Btn(lbtns, "複製", () =>
			{
				Confirm(() => Duplicate());
			}, null, 18, 150f, 52f);
			// 並び方
			RectTransform srow = U.Rect("sort", left.transform);
			U.Anchor(srow, 0f, 0.825f, 1f, 0.87f, 2f);
			U.HL(srow.gameObject, 3f, 2, TextAnchor.MiddleCenter);
			sortRow = srow;
			BuildSortButtons();

			// 自分の弾（シリーズ）の切り替え
			seriesRow = U.Rect("series", left.transform);
			U.Anchor(seriesRow, 0f, 0.78f, 1f, 0.825f, 2f);
			U.HL(seriesRow.gameObject, 3f, 2, TextAnchor.MiddleCenter);
			BuildSeriesTabs();

			// 探す・しぼり込む
			RectTransform bar = U.Rect("find", left.transform);
			U.Anchor(bar, 0f, 0.735f, 1f, 0.78f, 2f);
			U.HL(bar.gameObject, 4f, 2, TextAnchor.MiddleCenter);
			searchField = Input(bar, search, 190f);
			searchField.textComponent.fontSize = 16;
			Text hint = U.Label(searchField.transform, "名前・本文・種族で検索", 14,
				new Color(0.5f, 0.5f, 0.55f), TextAnchor.MiddleLeft);
			U.Stretch(hint.rectTransform, 8f, 2f, 8f, 2f);
			hint.fontStyle = FontStyle.Italic;
			searchField.placeholder = hint;
			// Each keystroke stores the text in search and rebuilds the list right away.
			searchField.onValueChanged.AddListener(v => { search = v; RefreshList(); });
			filterBtn = U.Btn(bar, "絞り込み", () => BuildFilterPopup(), null, 15, 110f, 46f);

			rarityText = U.Label(left.transform, "", 14, new Color(0.85f, 0.88f, 0.95f),
				TextAnchor.MiddleCenter, true, 9);
			U.Anchor(rarityText.rectTransform, 0f, 0.7f, 1f, 0.735f, 2f);
			U.Anchor(U.Scroll(left.transform, true, out listContent, new Color(0f, 0f, 0f, 0.2f)).GetComponent<RectTransform>(),
				0f, 0f, 1f, 0.7f, 4f);
			U.VL(listContent.gameObject, 3f, 4);

			// 中：画面
			RectTransform mid = U.Rect("mid", root);
			U.Anchor(mid, 0.19f, 0f, 0.52f, 1f, 6f);
			titleText = U.Label(mid, "", 22, new Color(1f, 0.92f, 0.65f), TextAnchor.MiddleCenter, true, 12);
			U.Anchor(titleText.rectTransform, 0f, 0.94f, 1f, 1f);
			previewHolder = U.Rect("preview", mid);
			U.Anchor(previewHolder, 0f, 0.1f, 1f, 0.94f);
			statusText = U.Label(mid, "", 18, new Color(0.7f, 1f, 0.75f),
				TextAnchor.MiddleCenter, true, 11);
			U.Anchor(statusText.rectTransform, 0f, 0f, 1f, 0.1f, 4f);

			// 右：書く欄
			Image right = U.Panel(root, new Color(0.13f, 0.14f, 0.2f), "right");
			U.Anchor(right.rectTransform, 0.52f, 0f, 1f, 1f, 4f);
			formScroll = U.Scroll(right.transform, true, out formContent, new Color(0, 0, 0, 0));
			U.Anchor(formScroll.GetComponent<RectTransform>(), 0f, 0.09f, 1f, 1f, 4f);
			U.VL(formContent.gameObject, 4f, 10, TextAnchor.UpperLeft);

			RectTransform bot = U.Rect("bottom", right.transform);
			U.Anchor(bot, 0f, 0f, 1f, 0.09f, 4f);
			U.HL(bot.gameObject, 10f, 4, TextAnchor.MiddleCenter);
			U.Btn(bot, "保存", () =>
			{
				// 続けて作れるように、保存したら新規にする
				if (!Save()) return;
				string was = statusText.text;
				NewCard();
				Status(was + "\n新しいカードを開きました");
			}, new Color(0.6f, 0.4f, 0.12f), 24, 180f, 64f);
			U.Btn(bot, "削除", () =>
			{
				Ask("「" + cur.Name + "」を削除しますか？", new[]
				{
					("削除する", new Color(0.55f, 0.2f, 0.2f), (Action)Delete)
				});
			}, new Color(0.45f, 0.22f, 0.22f), 20, 120f, 64f);
			U.Btn(bot, "カード画像へ", () => GoMaker(), new Color(0.25f, 0.5f, 0.35f), 20, 180f, 64f);
			U.Btn(bot, "デッキ編集へ", () => Confirm(() => app.ShowDeckList(null)), new Color(0.25f, 0.3f, 0.5f), 20, 180f, 64f);
			U.Btn(bot, "戻る", () => Confirm(app.ShowDebug), null, 20, 140f, 64f);

			// The overlay is created last and stretched over the whole root, so it draws above the
			// three columns.
			overlay = U.Rect("overlay", root);
			U.Stretch(overlay, 0, 0, 0, 0);
		}

		void Status(string s)
		{
			statusText.text = s;
		}

		// 並び方（覚えておくので、行ったり来たりしても戻る）
		static int SortMode
		{
			// Stored under "creatorSort" with a default of 0. The setter saves at once, so the
			// choice survives leaving the screen.
			get { return SavePrefs.GetInt("creatorSort", 0); }
			set { SavePrefs.SetInt("creatorSort", value); SavePrefs.Save(); }
		}

		// 自分の弾の数（持っているカードに続く数）。自動テストの画面は本人のを使わない
		static int testSeriesCount = 1;
		static int SeriesCount
		{
			get
			{
				// Under AutoTest the static testSeriesCount replaces the user's saved count.
				int own = App.I != null && App.I.AutoTest ? testSeriesCount : SavePrefs.GetInt("creatorSeriesCount", 1);
				// The count never drops below the highest series in use. For example, a saved
				// count of 2 with cards up to series 4 gives 4; with no cards and no saved value
				// it gives 1.
				int have = CustomCards.All.Any() ? CustomCards.All.Max(d => d.Custom.Series) : 1;
				return Math.Max(1, Math.Max(own, have));
			}
		}

		// 弾を増やす（自動テストでは本人のデータを触らない）
		static void SetSeriesCount(int n)
		{
			if (App.I != null && App.I.AutoTest) testSeriesCount = n;
			else { SavePrefs.SetInt("creatorSeriesCount", n); SavePrefs.Save(); }
		}

		// 弾の名前
		public static string SeriesName(int n) { return string.Format("第{0}弾", n); }

		// 「弾」。全部/第1弾/第2弾…。自分の弾は＋で増やせる
		void BuildSeriesTabs()
		{
			U.Clear(seriesRow);
			int n = SeriesCount;
			// If the open series is higher than the count, the last series is opened instead.
			if (CurSeries > n) CurSeries = n;   // 弾がなくなったら最後の弾にする
			// Tab width shares about 300 units among the series tabs plus two more slots, clamped
			// to 44–74. For n=3 it is 300/5=60, for n=1 it is 100 and becomes 74, and for n=10 it
			// is 30 and becomes 44.
			float bw = Mathf.Clamp(300f / (n + 2), 44f, 74f);
			Tog(seriesRow, "全弾", CurSeries == 0, () =>
			{
				CurSeries = 0; BuildSeriesTabs(); RefreshList();
			}, bw, null, 13);
			for (int i = 1; i <= n; i++)
			{
				// k copies the loop variable, so each tab's handler keeps its own series number.
				int k = i;
				Tog(seriesRow, string.Format("{0}弾", i), CurSeries == k, () =>
				{
					CurSeries = k; BuildSeriesTabs(); RefreshList();
				}, bw, null, 13);
			}
			U.Btn(seriesRow, "＋", () =>
			{
				// n is captured when the tabs are built; after the series is added the tabs are
				// rebuilt, so the next press sees the new count.
				Ask(SeriesName(n + 1) + "を作りますか？\n（新しく作るカードは、選んでいる弾に入ります。カードの弾は右の「弾」で変えられます）", new[]
				{
					("作る", new Color(0.2f, 0.45f, 0.3f), (Action)(() =>
					{
						SetSeriesCount(n + 1);
						CurSeries = n + 1; BuildSeriesTabs(); RefreshList();
						Status(SeriesName(n + 1) + "を作りました");
					}))
				});
			}, new Color(0.2f, 0.45f, 0.3f), 16, 40f, 46f);
		}

		// 並び方に従って並べる
		public static IEnumerable<CardDef> Sorted(IEnumerable<CardDef> all)
		{
			// Five tie-breaking keys. Rarity is negated, so later entries in CustomCards.Rarities
			// sort first.
			var keys = new List<Func<CardDef, int>>
			{
				d => -Array.IndexOf(CustomCards.Rarities, CustomCards.FixRarity(d.Rarity)),
				d => d.ColorOrder,
				d => d.Cost,
				d => TypeOrder(d),
				d => CardArt.NoKey(d),
			};
			// 選んだ並び方の鍵を先に
			int first = new[] { 4, 0, 1, 2, 3 }[Mathf.Clamp(SortMode, 0, 4)];
			var order = new List<int> { first };
			order.AddRange(new[] { 0, 1, 2, 3, 4 }.Where(i => i != first));
			var q = all.OrderBy(keys[order[0]]);
			// The other keys follow in their fixed order through ThenBy, so they only break ties.
			foreach (int k in order.Skip(1)) q = q.ThenBy(keys[k]);
			return q;
		}
		void BuildSortButtons()
		{
			U.Clear(sortRow);
			// The button index is the value stored as SortMode, so SortNames has to follow the
			// same order as the map in Sorted.
			for (int i = 0; i < SortNames.Length; i++)
			{
				int k = i;
				Tog(sortRow, SortNames[i], SortMode == i, () =>
				{
					SortMode = k; BuildSortButtons(); RefreshList();
				}, 64f, null, 13);
			}
		}

		// 種別の順（ブレイカー／EXブレイカー／アクション）
		static int TypeOrder(CardDef d)
		{
			// Any type other than Creature or Evolution counts as 2.
			return d.Type == CardType.Creature ? 0 : (d.Type == CardType.Evolution ? 1 : 2);
		}
		static string TypeName(int t)
		{
			return t == 0 ? "ブレイカー" : (t == 1 ? "EXブレイカー" : "アクション");
		}

		// 絞り込み（全部の条件がそろったときだけ表示する）
		static int fCostMin, fCostMax, fPowerMin, fPowerMax;
		static bool FilterOn
		{
			get
			{
				// Only the popup conditions count here; search text and the series tab do not.
				return fRarity.Count > 0 || fCiv.Count > 0 || fType.Count > 0
					|| fCostMin > 0 || fCostMax > 0 || fPowerMin > 0 || fPowerMax > 0
					|| fKw.Count > 0 || fRace.Count > 0;
			}
		}

		// 弾で絞る（0なら全部）
		static bool InSeries(CardDef d) { return CurSeries == 0 || d.Custom.Series == CurSeries; }

		// ひらがなをカタカナに（打ちやすいひらがなで、カタカナの名前がいつでも探せるように）
		static string Kana(string s)
		{
			char[] cs = s.ToCharArray();
			for (int i = 0; i < cs.Length; i++)
				if (cs[i] >= 'ぁ' && cs[i] <= 'ゖ') cs[i] = (char)(cs[i] + 0x60);
			return new string(cs);
		}

		void BuildFilterPopup()
		{
			// Every toggle in the popup calls BuildFilterPopup again, so the whole body is rebuilt
			// to show the new states, and the list is refreshed at the same time.
			Popup("絞り込み", 1100f, 900f, out RectTransform body);
			RectTransform Row()
			{
				RectTransform r = U.Rect("row", body);
				U.HL(r.gameObject, 6f, 0, TextAnchor.MiddleLeft);
				U.LE(r.gameObject, -1f, 50f);
				return r;
			}
			U.VL(body.gameObject, 6f, 12);
			U.FillLabel(body, "レアリティ（複数可・選ばなければ全部）", 18, new Color(0.8f, 0.82f, 0.9f), TextAnchor.MiddleLeft);
			RectTransform rr = Row();
			// Rarities are listed in reverse order, matching the counts line above the list.
			foreach (string ra in CustomCards.Rarities.Reverse())
			{
				string rlab = ra;
				Tog(rr, rlab, fRarity.Contains(rlab), () =>
				{
					if (fRarity.Contains(rlab)) fRarity.Remove(rlab); else fRarity.Add(rlab);
					BuildFilterPopup(); RefreshList();
				}, 120f, null, 18);
			}
			U.FillLabel(body, "色（複数可）", 18, new Color(0.8f, 0.82f, 0.9f), TextAnchor.MiddleLeft);
			RectTransform rc = Row();
			foreach (Civ cc in new[] { Civ.Light, Civ.Water, Civ.Darkness, Civ.Fire, Civ.Nature })
			{
				Civ c = cc;
				Tog(rc, Names.Civ(c), fCiv.Contains(c), () =>
				{
					if (fCiv.Contains(c)) fCiv.Remove(c); else fCiv.Add(c);
					BuildFilterPopup(); RefreshList();
				}, 110f, Color.Lerp(CardArt.CivColor(c), Color.black, 0.35f), 18);
			}
			U.FillLabel(body, "カード種別（複数可）", 18, new Color(0.8f, 0.82f, 0.9f), TextAnchor.MiddleLeft);
			RectTransform rt = Row();
			for (int t = 0; t < 3; t++)
			{
				int tt = t;
				Tog(rt, TypeName(t), fType.Contains(tt), () =>
				{
					if (fType.Contains(tt)) fType.Remove(tt); else fType.Add(tt);
					BuildFilterPopup(); RefreshList();
				}, 160f, null, 18);
			}
			// コストとパワー＝下限から上限まで
			U.FillLabel(body, "コスト", 18, new Color(0.8f, 0.82f, 0.9f));
			RectTransform rco = Row();
			Lbl(rco, "　下限", 90f, 19);
			U.Btn(rco, "－", () => { fCostMin = Range(fCostMin, false); BuildFilterPopup(); RefreshList(); }, null, 22, 50f, 44f);
			Lbl(rco, fCostMin > 0 ? string.Format("<b>{0}</b>", fCostMin) : "なし", 70f, 20, TextAnchor.MiddleCenter);
			U.Btn(rco, "＋", () => { fCostMin = Range(fCostMin, true); BuildFilterPopup(); RefreshList(); }, null, 22, 50f, 44f);
			Lbl(rco, "　上限", 90f, 19);
			U.Btn(rco, "－", () => { fCostMax = Range(fCostMax, false); BuildFilterPopup(); RefreshList(); }, null, 22, 50f, 44f);
			Lbl(rco, fCostMax > 0 ? string.Format("<b>{0}</b>", fCostMax) : "なし", 70f, 20, TextAnchor.MiddleCenter);
			U.Btn(rco, "＋", () => { fCostMax = Range(fCostMax, true); BuildFilterPopup(); RefreshList(); }, null, 22, 50f, 44f);

			U.FillLabel(body, "パワー（ブレイカーだけ）", 18, new Color(0.8f, 0.82f, 0.9f));
			RectTransform rp = Row();
			Lbl(rp, "　下限", 90f, 19);
			U.Btn(rp, "－", () => { fPowerMin = Range(fPowerMin, false, 1000); BuildFilterPopup(); RefreshList(); }, null, 22, 50f, 44f);
			Lbl(rp, fPowerMin > 0 ? string.Format("<b>{0}</b>", fPowerMin) : "なし", 90f, 20, TextAnchor.MiddleCenter);
			U.Btn(rp, "＋", () => { fPowerMin = Range(fPowerMin, true, 1000); BuildFilterPopup(); RefreshList(); }, null, 22, 50f, 44f);
			Lbl(rp, "　上限", 90f, 19);
			U.Btn(rp, "－", () => { fPowerMax = Range(fPowerMax, false, 1000); BuildFilterPopup(); RefreshList(); }, null, 22, 50f, 44f);
			Lbl(rp, fPowerMax > 0 ? string.Format("<b>{0}</b>", fPowerMax) : "なし", 90f, 20, TextAnchor.MiddleCenter);
			U.Btn(rp, "＋", () => { fPowerMax = Range(fPowerMax, true, 1000); BuildFilterPopup(); RefreshList(); }, null, 22, 50f, 44f);

			U.FillLabel(body, "キーワード能力（複数可・どれかを持つ）", 18, new Color(0.8f, 0.82f, 0.9f));
			RectTransform rk = U.Rect("kw", body);
			// Six cells per row, each 44 high with 6 of spacing, so 50 per row; for example 14
			// keywords need 3 rows, 154 in height.
			U.LE(rk.gameObject, -1f, (CustomCards.KeywordList.Length + 5) / 6 * 50 + 4);
			GridLayoutGroup kg = rk.gameObject.AddComponent<GridLayoutGroup>();
			kg.cellSize = new Vector2(165f, 44f); kg.spacing = new Vector2(6f, 6f);
			foreach (string k in CustomCards.KeywordList)
			{
				string kk = k;
				Tog(rk, k, fKw.Contains(kk), () =>
				{
					if (fKw.Contains(kk)) fKw.Remove(kk); else fKw.Add(kk);
					BuildFilterPopup(); RefreshList();
				}, 165f, null, 16);
			}

			U.FillLabel(body, "種族（複数可・どれかを持つ。多い順）", 18, new Color(0.8f, 0.82f, 0.9f));
			// 今ある種族（多い順）＋いま選んでいるのは必ず出す
			var races = CustomCards.All
				.SelectMany(d => d.Races).GroupBy(x => x)
				.OrderByDescending(gp => gp.Count()).ThenBy(gp => gp.Key)
				.Select(gp => gp.Key).Take(30).ToList();
			// Selected races that fell outside the top 30 are added, so they can still be switched
			// off.
			foreach (string x in fRace) if (!races.Contains(x)) races.Add(x);
			RectTransform rrace = U.Rect("race", body);
			U.LE(rrace.gameObject, -1f, (races.Count + 5) / 6 * 50 + 4);
			GridLayoutGroup rg = rrace.gameObject.AddComponent<GridLayoutGroup>();
			rg.cellSize = new Vector2(165f, 44f); rg.spacing = new Vector2(6f, 6f);
			foreach (string ra in races)
			{
				string rackey = ra;
				Tog(rrace, ra, fRace.Contains(ra), () =>
				{
					if (fRace.Contains(rackey)) fRace.Remove(rackey); else fRace.Add(rackey);
					BuildFilterPopup(); RefreshList();
				}, 165f, null, 15);
			}

			RectTransform rfoot = Row();
			U.Btn(rfoot, "すべて解除", () =>
			{
				fRarity.Clear(); fCiv.Clear(); fType.Clear(); fCostMin = fCostMax = 0; fPowerMin = fPowerMax = 0; fKw.Clear(); fRace.Clear();
				BuildFilterPopup(); RefreshList();
			}, new Color(0.45f, 0.22f, 0.22f), 18, 200f, 50f);
			int n = CustomCards.All.Count(Pass);
			Lbl(rfoot, string.Format("　表示されるカード：<b>{0}</b>枚（{1}）", n, CurSeries == 0 ? "全弾" : SeriesName(CurSeries)), 520f, 20);
		}

		void RefreshList()
		{
			U.Clear(listContent);
			// The series count is taken before filtering, because it is the denominator in the
			// counts line.
			var inSeries = CustomCards.All.Where(InSeries).ToList();   // 今開いている弾の全枚数
			var all = Sorted(inSeries.Where(Pass)).ToList();
			// Narrowed means the filter or search is active, or the counts differ.
			bool narrowed = all.Count != inSeries.Count || FilterOn || !string.IsNullOrWhiteSpace(search);

			// 全カード枚数と、レアリティ別（しぼり込んでいるときは「いま出ている」分）
			if (rarityText != null)
			{
				var rs = CustomCards.Rarities.Reverse()
					.Select(ra => string.Format("{0} <b>{1}</b>", ra,
						all.Count(d => CustomCards.FixRarity(d.Rarity) == ra)));
				// When narrowed, the shown and total counts appear together; for example 5 of 12
				// cards in series 2 read "第2弾 5/12枚".
				string head = narrowed ? string.Format("{0} <color=#ffd27a>{1}</color>/{2}枚　",
					CurSeries == 0 ? "全弾" : SeriesName(CurSeries), all.Count, inSeries.Count)
					: string.Format("{0} {1}枚　", CurSeries == 0 ? "全弾" : SeriesName(CurSeries), all.Count);
				rarityText.text = head + string.Join("　", rs);
			}
			if (filterBtn != null)
			{
				Text bl = filterBtn.GetComponentInChildren<Text>();
				if (bl != null) bl.text = FilterOn ? "絞り込み中" : "絞り込み";
				filterBtn.GetComponent<Image>().color = FilterOn
					? new Color(0.75f, 0.55f, 0.15f) : new Color(0.25f, 0.28f, 0.38f);
			}
			// An empty series gets a message on how to add cards; cards that are all filtered out
			// get a different message.
			if (inSeries.Count == 0)
			{
				var e = U.Label(listContent, (CurSeries > 0 ? SeriesName(CurSeries) + "のカードは、" : "")
					+ "まだありません。\n右の欄を埋めて「保存」すると、ここに並びます。", 16,
					new Color(0.75f, 0.75f, 0.8f), TextAnchor.UpperLeft);
				U.LE(e.gameObject, -1f, 80f);
			}
			else if (all.Count == 0)
			{
				var e = U.Label(listContent, "条件に合うカードがありません。\n検索の言葉や絞り込みを変えてください。", 16,
					new Color(0.75f, 0.75f, 0.8f), TextAnchor.UpperLeft);
				U.LE(e.gameObject, -1f, 80f);
			}
			foreach (CardDef d in all)
			{
				CardDef dd = d;
				// The open card's row is painted gold; other rows use their colour frame.
				bool on = cur != null && d.Id == cur.Id;
				Image line = U.Panel(listContent, on ? new Color(0.95f, 0.8f, 0.4f) : CardView.Frame(d.Civ), "row");
				U.LE(line.gameObject, -1f, 40f);
				// 選んでいない行は色を分けて塗る
				if (!on) CardView.FrameSplit(line, d);
				U.FillLabel(line.transform,
					(CurSeries == 0 ? string.Format("<b>{0}弾</b> ", d.Custom.Series) : "")
					+ string.Format("{0} [{1}] {2} {3}",
						CardArt.CardNo(d), d.Cost, d.Rarity, d.Name),
					15, CardView.Dark, TextAnchor.MiddleLeft, 5f, true);
				Hover.On(line.gameObject).OnLeft = () =>
				{
					// The row already open is ignored; any other row goes through Confirm before
					// Edit.
					if (cur == null || dd.Id != cur.Id) Confirm(() => Edit(dd, false));
				};
			}
		}

		// ========== 操作 ==========

		// 空の1枚から作り始める（保存したら、続けて別のカードを作れるように）
		void NewCard()
		{
			int id = CustomCards.NextId();
			CardDef d = CustomCards.NewDef(id);
			// The card goes into the open series, or into the last series when all series are
			// shown.
			d.Custom.Series = CurSeries > 0 ? CurSeries : SeriesCount;   // 今開いている弾に入れる
			Edit(d, true);
			Status("新しいカードです。設定して「保存」を押してください");
		}

		void Duplicate()
		{
			// Copies cur, including unsaved edits, and gives the copy a fresh id and a "（コピー）"
			// suffix on Main.
			CardDef d = CustomCards.Clone(cur);
			d.Id = CustomCards.NextId();
			d.Custom.Main += "（コピー）";
			Edit(d, true);
			dirty = true;
			Status("複製しました。保存すると新しいカードになります");
		}

		void Edit(CardDef d, bool fresh)
		{
			// Editing works on a clone, so the stored card stays unchanged until it is saved.
			cur = CustomCards.Clone(d);
			isNew = fresh;
			dirty = false;
			ReloadIllust();
			RefreshList();
			BuildForm(true);
			Status("");
		}
	}
}
