/*
 * Builds the game's menu screens for the partial App class: the start screen, the main title menu,
 * the options screen, a developer menu, and short launchers for editor and viewer screens. Each
 * Show method calls NewScreen and lays widgets out on the parent it returns, using the U, MD,
 * MenuDeco and DeckEditor helpers. Buttons are wired to other Show methods, so moving between
 * menus means one screen replacing another. Apart from test overrides, whether free duel, the shop
 * and story chapters are open is worked out from StoryData's cleared-chapter records. NewGame
 * backs up the deck file and resets the collection before wiping save keys, and it stops early if
 * either of those steps fails.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.IO;
using System.Linq;
using Melranex;

namespace EvlaRix {
	public partial class App : MonoBehaviour {
		/// <summary>
		/// Start screen: a layered sky background, the logo or a text title in the upper half,
		/// Start and Continue buttons in a glass panel at the lower right, a quit button at the
		/// lower left and a credit line.
		/// </summary>
		public void ShowStart() {
			var p = NewScreen("start", true);
			// 背景：ステージ選択と同じ星空（staticに置くので、いったん離れても残る）
			var bg = MD.Raw(p, null, Color.white, "bg");
			U.Stretch(bg.rectTransform, 0, 0, 0, 0);
			bg.raycastTarget = false;
			// The title textures are kept in fields after the first load, and the foreground is
			// only tried once the sky has loaded; a null result is tried again on the next visit.
			if (titleSkyTex == null) {
				titleSkyTex = CardArt.LoadBgImage("title_sky.jpg", true);
			}
			if (titleFgTex == null && titleSkyTex != null) {
				titleFgTex = CardArt.LoadBgImage("title_fg.png", true);
			}
			var sky = titleSkyTex;
			var fg = titleFgTex;
			// The drifting two-layer look needs both textures; with either one missing, the single
			// "title" story background is used instead.
			if (sky != null && fg != null) {
				// 下段：空の画像を流し、前景を上に重ねる
				bg.texture = sky;
				var fgBg = MD.Raw(p, null, Color.white, "fg");
				U.Stretch(fgBg.rectTransform, 0, 0, 0, 0);
				fgBg.raycastTarget = false;
				StoryBg.Cover(fgBg, fg, 16f / 9f);
				// TitleSkyDrift is given the foreground's UV rect as Cover left it, plus the
				// foreground texture's width.
				bg.gameObject.AddComponent<TitleSkyDrift>().Init(fgBg.uvRect, fg.width);
			} else {
				StoryBg.Cover(bg, StoryBg.Get("title"));
			}
			// スペルカードブレイカーズ：パーティクルと光
			MenuDeco.Sparkles(p, 40, new Color(1, .99f, .9f), 7);
			var logoBox = U.Rect("logoBox", p);
			// ボタンの列と重ならないよう、ロゴは上半分
			U.Anchor(logoBox, .5f, .60f, .97f, .96f);
			// With no logo texture, a gold outlined text title fills the same box.
			Texture2D logoTex = LogoTex;
			if (logoTex != null) {
				var ri = MD.Raw(logoBox, logoTex, Color.white, "logo");
				ri.raycastTarget = false;
				var arf = ri.gameObject.AddComponent<AspectRatioFitter>();
				arf.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
				arf.aspectRatio = (float)logoTex.width / logoTex.height;
				// ロゴの後ろに、光のたまりを置く
				var glow = MD.Raw(logoBox, MD.Radial, new Color(1, 1, 1, .5f), "logoGlow");
				// Negative insets let the glow spread 120 and 90 units past the logo box, and
				// moving it to the first sibling draws it behind the logo.
				U.Stretch(glow.rectTransform, -120, -90, -120, -90);
				glow.transform.SetAsFirstSibling();
				MenuDeco.Logo(ri);
				MenuDeco.Enter(logoBox, .05f, .9f, .5f);
			} else {
				var tt = U.Label(logoBox, "<b>スペルカードブレイカーズ</b>", 80, MD.Gold);
				U.Stretch(tt.rectTransform, 0, 0, 0, 0);
				U.Outline(tt.gameObject, new Color(.15f, .05f, .02f, .9f));
			}
			bool cont = HasProgress(); // 進行は「クリアした章の記録」から導出（消すと自動でゲーム開始からになる）
			// メニュー：半透明のガラス板に、帯ボタン
			var panel = DeckEditor.GlassPanel(p, "menu");
			U.Anchor(panel.rectTransform, .58f, .05f, .97f, .46f);
			var col = U.Rect("col", panel.transform);
			U.Stretch(col, 16, 16, 16, 16);
			var gv = U.VL(col.gameObject, 12, 0, TextAnchor.MiddleCenter, true);
			gv.childForceExpandHeight = true; gv.childControlHeight = true;
			MenuButton(col, "はじめから", "START", null, NewGame, new Color(.98f, .50f, .66f), 66, 40);
			// Continue opens the title menu; with no progress it is greyed and made
			// non-interactable, though it still takes its place in the layout.
			var cb = MenuButton(col, "つづきから", "CONTINUE", null, ShowTitle, cont ? new Color(.30f, .62f, .98f) : new Color(.62f, .66f, .70f), 66, 40);
			if (!cont) { cb.interactable = false; }
			// 終了：左下
			var qb = DeckEditor.SkyBtn(p, "終了", () => Application.Quit(), 130, 46, 20, new Color(.50f, .62f, .75f));
			var qr = qb.GetComponent<RectTransform>();
			// Pinning the anchors and pivot to the bottom-left corner makes the position an offset
			// of 16 right and 14 up from that corner.
			qr.anchorMin = new Vector2(0, 0); qr.anchorMax = new Vector2(0, 0);
			qr.pivot = new Vector2(0, 0); qr.anchoredPosition = new Vector2(16, 14);
			// クレジット：右下
			var credit = U.Label(p, "東方Projectの二次創作のファンメイド作品です。　音楽：ユーフルカ・魔王魂　効果音：効果音ラボ　ver 0.9", 14, new Color(1, 1, 1, .85f), TextAnchor.MiddleRight);
			credit.raycastTarget = false;
			U.Outline(credit.gameObject, new Color(.05f, .10f, .25f, .6f), 1.5f);
			// The credit spans from 30% of the width to the right edge, is 22 tall, and with a
			// bottom-right pivot it sits 20 units in from the right and 4 up.
			credit.rectTransform.anchorMin = new Vector2(.30f, 0); credit.rectTransform.anchorMax = new Vector2(1, 0);
			credit.rectTransform.pivot = new Vector2(1, 0);
			credit.rectTransform.sizeDelta = new Vector2(0, 22);
			credit.rectTransform.anchoredPosition = new Vector2(-20, 4);
		}
		// はじめから：確認を出してから、セーブを消して始める（進行・デッキ・報酬カードがすべて消える）
		void NewGame() {
			// すでにセーブが何もないとき（ゲーム初回起動直後）は確認をスキップ
			if (!HasProgress() && Saved.Count == 0) {
				// First-run branch: with no progress and no saved decks, it clears the
				// per-opponent free duel keys and the story deck, save_started and tut_deckedit
				// keys, then starts at once without asking.
				foreach (string o in Avatars.Opponents) { SavePrefs.DeleteKey("freeduel_" + o); }
				SavePrefs.DeleteKey("storyDeck");
				SavePrefs.DeleteKey("save_started");
				SavePrefs.DeleteKey("tut_deckedit");
				SavePrefs.Save();
				StartFirstChapter();
				return;
			}
			// The confirm callback runs the backup first and then the collection reset, and
			// returns before touching anything if either fails. Saved is emptied and written only
			// after the backup has copied the old deck file.
			NewGameConfirm = GameScreen3D.DuelStyleConfirm((RectTransform)current.transform, "完全にセーブデータを削除して最初から始めます。\nよろしいですか？", "全てのデッキを初期化して始めます。", "はじめから", () => {
				if (!BackupDecks()) { return; }
				if (Collection.ResetForNewGame() == null) { return; }
				Saved.Clear();
				SaveDecks();
				// Removing every chapter's story_clear_ key resets the cleared records that
				// progress and unlocks are read from.
				foreach(var ch in StoryData.Chapters){ SavePrefs.DeleteKey("story_clear_" + ch.Id); }
				foreach (string o in Avatars.Opponents) { SavePrefs.DeleteKey("freeduel_" + o); }
				SavePrefs.DeleteKey("storyDeck");
				SavePrefs.DeleteKey("tut_deckedit");
				SavePrefs.Save();
				StartFirstChapter();
			}, null, 1);
		}
		// 現在のデッキファイルを、日時付きでバックアップする（全消去の前に、手作りデッキを守る安全網）
		bool BackupDecks() {
			// In read-only mode nothing is written, so the call reports success without copying.
			if (SaveData.ReadOnly) { return true; }
			try {
				// A missing deck file also counts as success, because there is nothing to protect.
				if (File.Exists(DeckPath)) {
					// The name is stamped to the second and overwrite is false, so a second backup
					// within the same second throws; the catch logs it and returns false, which
					// stops NewGame.
					File.Copy(DeckPath, Path.Combine(Path.GetDirectoryName(DeckPath), "decks_backup_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".json"), false);
				}
				return true;
			} catch (Exception e) { Debug.LogWarning(e); return false; }
		}

		public void ShowTitle() {
			var p = NewScreen("title", true);
			// A null chapter means no story context: the default background is used, no sparkles
			// are added and no chapter-specific lines are tried.
			var lastCh = TestMenuChapter ?? LastStoryChapter(); // 進行中なら今のキャラ（ストーリー中はデュエルを経ても残す）
			string team = ChapterBg(lastCh);
			if (team != null) {
				// 章の背景に、薄い白のベールを重ねる
				var tbg = MD.Raw(p, null, Color.white, "bg");
				U.Stretch(tbg.rectTransform, 0, 0, 0, 0);
				tbg.raycastTarget = false;
				StoryBg.Cover(tbg, StoryBg.Get(team));
				var veil = U.Panel(p, new Color(1, 1, 1, .12f), "veil");
				U.Stretch(veil.rectTransform, 0, 0, 0, 0);
				veil.raycastTarget = false;
			} else {
				DeckEditor.Background(p);
			}
			if (team != null) { MenuDeco.Sparkles(p, 36, new Color(1, .99f, .92f)); }
			Avatars.Load();
			SpeechBubble menuBubble = null;
			// キャラの後ろの円形の光
			var s = MD.Raw(p, MD.Radial, new Color(1, 1, 1, .55f), "halo");
			s.rectTransform.anchorMin = s.rectTransform.anchorMax = new Vector2(.24f, .50f);
			s.rectTransform.sizeDelta = new Vector2(1300, 1300);
			// キャラの全身は、足もとを画面の下端に合わせる
			try {
				// If loading or placing the character throws, the warning is logged and the screen
				// carries on without it; the speech bubble is still created.
				var (fTex, fRect) = Avatars.Face("002", 0);
				var fi = MD.Raw(p, fTex, Color.white, "chara");
				fi.uvRect = fRect;
				var ri = fi.rectTransform;
				ri.anchorMin = ri.anchorMax = new Vector2(.24f, 0f);
				ri.pivot = new Vector2(.5f, 0f);
				ri.sizeDelta = Avatars.Size(fTex, fRect, 1040);
				ri.anchoredPosition = new Vector2(0, 10);
				fi.gameObject.AddComponent<MDFloat>();
				// The character is made clickable through a Button with no transition, so a tap
				// only triggers a menu line.
				fi.raycastTarget = true;
				var hb = fi.gameObject.AddComponent<UnityEngine.UI.Button>();
				hb.transition = UnityEngine.UI.Selectable.Transition.None;
				hb.onClick.AddListener(ClickMenuHero);
			} catch (Exception e) { Debug.LogWarning(e); }
			// しゃべり吹き出し：キャラの手前。横長のまま出して、長い挨拶は折り返さず横に広げる
			menuBubble = SpeechBubble.Create(p, new Vector2(.24f, 0), new Vector2(150, 800), 330, true);
			menuBubble.Horizontal = true;
			menuBubble.MaxWidth = 460;
			menuBubble.NoWrap = true;  // 挨拶は改行しない
			MenuSay(menuBubble, "menuEnter", ChapterKey("menuEnter"));
			// 右：半透明ガラスの縦長パネルにボタン
			var panel = DeckEditor.GlassPanel(p, "menu");
			U.Anchor(panel.rectTransform, .48f, .035f, .985f, .965f);
			var col = U.Rect("col", panel.transform);
			U.Stretch(col, 18, 18, 18, 18);
			var gv = U.VL(col.gameObject, 14, 0, TextAnchor.MiddleCenter, true);
			gv.childForceExpandHeight = true; gv.childControlHeight = true;
			// notice is declared before the MenuItem calls so the ShowNotice closures can capture
			// it; it is assigned further down, before any click can happen.
			Text notice = null;
			// A locked entry is still shown, greyed and given the "error" sound name, and pressing
			// it writes the unlock hint into the notice label.
			if (FreeDuelUnlocked())
				MenuItem("フリーデュエル", "FREE DUEL", "CPU と自由に対戦する", ShowDeckSelect, new Color(.30f, .62f, .98f));
			else
				MenuItem("フリーデュエル", "FREE DUEL", "ストーリーの第1話か第2話をクリアすると遊べます", () => ShowNotice("ストーリーの第1話か第2話をクリアすると遊べます（第1話はマリサ・レイマ戦、第2話はアリス・アリス２戦）。「つづきから」で物語から始められます。"), new Color(.62f, .66f, .70f), "error");
			MenuItem("ストーリー", "STORY", "幻想郷の物語をデュエルで進める", ShowStory, new Color(.98f, .50f, .66f));
			MenuItem("デッキ構築", "DECK", "デッキを組む・編集する", () => ShowDeckList(), new Color(1f, .68f, .22f));
			if (ShopOpen)
				MenuItem("パック購入", "SHOP", "香霖堂でパックを買ってカードを集める", ShowShop, new Color(.38f, .80f, .50f));
			else
				MenuItem("パック購入", "SHOP", "ストーリーの第2話をクリアすると入れます", () => ShowNotice("香霖堂は、ストーリーの第2話をクリアすると入れます（第2話はアリス・アリス２戦）。デッキ作りはその前から「デッキ構築」で。「つづきから」で物語から始められます。"), new Color(.62f, .66f, .70f), "error");
			MenuItem("対人戦", "VERSUS", "ほかのプレイヤーと対戦する", ShowVersus, new Color(.62f, .55f, .95f));
			MenuItem("オプション", "OPTION", "音量・CPUの速さ・ルール説明など", ShowOptions, new Color(.50f, .62f, .75f));
			notice = U.Label(p, "", 22, DeckEditor.Ink);
			notice.font = DeckEditor.FontDB;
			notice.raycastTarget = false;
			U.Anchor(notice.rectTransform, .02f, .02f, .46f, .07f);
			// クレジット・バージョン（右下／左下）
			var credit = U.Label(p, "東方Projectの二次創作のファンメイド作品です。", 14, new Color(.30f, .42f, .58f), TextAnchor.MiddleRight);
			credit.rectTransform.anchorMin = new Vector2(.40f, 0); credit.rectTransform.anchorMax = new Vector2(1, 0);
			credit.rectTransform.pivot = new Vector2(1, 0);
			credit.rectTransform.sizeDelta = new Vector2(0, 24);
			credit.rectTransform.anchoredPosition = new Vector2(-20, 6);
			var ver = U.Label(p, "ver 0.9 体験版", 13, new Color(.30f, .42f, .58f, .6f), TextAnchor.MiddleLeft);
			ver.rectTransform.anchorMin = new Vector2(0, 0); ver.rectTransform.anchorMax = new Vector2(0, 0);
			ver.rectTransform.pivot = new Vector2(0, 0);
			ver.rectTransform.sizeDelta = new Vector2(150, 22);
			ver.rectTransform.anchoredPosition = new Vector2(12, 6);
			// The version label doubles as a hidden button to the developer menu.
			ver.raycastTarget = true; // エフェクト確認への入口（タップしたときだけ反応させる）
			var cb = ver.gameObject.AddComponent<UnityEngine.UI.Button>();
			cb.transition = UnityEngine.UI.Selectable.Transition.None;
			cb.onClick.AddListener(ShowDebug);
			// Moving the bubble to the last sibling draws it above the panel and everything else
			// created after it.
			menuBubble.transform.SetAsLastSibling();

			// For example, key "menuEnter" with chapter Id "ch1_marisa" gives
			// "menuEnter:ch1_marisa"; a null chapter gives null, so MenuSay skips the
			// chapter-specific pick.
			string ChapterKey(string key) { return lastCh == null ? null : key + ":" + lastCh.Id; }
			void ClickMenuHero() { MenuSay(menuBubble, "menuClick", ChapterKey("menuClick")); }
			void MenuItem(string title, string en, string sub, Action act, Color acc, string se = null) { MenuButton(col, title, en, sub, act, acc, se: se); }
			void ShowNotice(string text) { if (notice != null) { notice.text = text; } }
		}
		/// <summary>
		/// Builds one band button: rich-text title with an optional size-22 subtitle, a faint large
		/// English word behind it, two small diamonds and a coloured stripe on the left, plus a
		/// staggered entrance and sheen.
		/// </summary>
		public static UnityEngine.UI.Button MenuButton(Transform col, string title, string en, string sub, Action act, Color acc, int titleSize = 54, int enSize = 64, string se = null) {
			// タイトルは大きめ、サブ文はそれより小さく
			var b = DeckEditor.SkyBtn(col, string.IsNullOrEmpty(sub)
				? "<size=" + titleSize + ">" + title + "</size>"
				: "<size=" + titleSize + ">" + title + "</size>\n<size=22>" + sub + "</size>", act, 900, 170, titleSize, acc, se);
			// 縦長パネルでは縦に等分に広げて、行の間が空かないように
			var le = b.GetComponent<LayoutElement>();
			// A preferred size of -1 with flexible values of 1 lets the caller's vertical layout
			// split the column height evenly between the buttons.
			le.preferredHeight = -1;
			le.flexibleHeight = 1; le.preferredWidth = -1; le.flexibleWidth = 1;
			var lab = b.GetComponentInChildren<Text>();
			lab.supportRichText = true;
			lab.alignment = TextAnchor.MiddleLeft;
			lab.rectTransform.offsetMin = new Vector2(46, 2);
			lab.lineSpacing = 0.95f;
			lab.resizeTextForBestFit = false;
			lab.font = CardArt.Mincho;
			lab.fontStyle = FontStyle.Bold;
			// 背景の大きな英字：意匠（文字として読ませるものではない）
			var bigEn = U.Label(b.transform, en, enSize, new Color(1, 1, 1, .28f), TextAnchor.MiddleRight);
			bigEn.fontStyle = FontStyle.BoldAndItalic;
			bigEn.raycastTarget = false;
			bigEn.font = CardArt.Mincho;
			// The two diamonds sit at 14% and 86% of the height, the same span the stripe covers.
			foreach (float yf in new float[] { .14f, .86f }) {
				var gem = U.Panel(b.transform, Color.Lerp(MD.WaGold, Color.white, .3f), "gem");
				gem.raycastTarget = false;
				var gr = gem.rectTransform;
				gr.anchorMin = gr.anchorMax = new Vector2(0, yf);
				gr.pivot = new Vector2(.5f, .5f);
				gr.sizeDelta = new Vector2(13, 13);
				gr.anchoredPosition = new Vector2(23, 0);
				gr.localRotation = Quaternion.Euler(0, 0, 45);
			}
			bigEn.horizontalOverflow = HorizontalWrapMode.Overflow;
			U.Stretch(bigEn.rectTransform, 0, 0, 28, 0);
			bigEn.transform.SetSiblingIndex(1); // 本文ラベルの後ろ
			// 左の細い色ラインで、役割を色で分ける
			var stripe = U.Panel(b.transform, Color.Lerp(acc, Color.white, .6f), "stripe");
			stripe.raycastTarget = false;
			var sr = stripe.rectTransform;
			sr.anchorMin = new Vector2(0, .14f); sr.anchorMax = new Vector2(0, .86f);
			sr.pivot = new Vector2(0, .5f);
			sr.sizeDelta = new Vector2(10, 0);
			sr.anchoredPosition = new Vector2(18, 0);
			// The new button is the column's last child, so i is its index. The third button, with
			// i=2, gets .20 for the Enter timing and 1.84 for the Sheen timing, so the buttons
			// animate one after another.
			int i = col.childCount - 1;
			MenuDeco.Enter(b, .08f + .06f * i, .94f, .3f);
			MenuDeco.Sheen(b, 1.4f + .22f * i, 6f);
			return b;
		}
		// 開幕メニュー：章ごとの台詞を、ランダムに出す
		static void MenuSay(SpeechBubble b, string key, string chapterKey) {
			// The chapter-specific line is tried first and the generic key is the fallback; if
			// neither finds a line, or the bubble is null, nothing is said.
			string s = chapterKey == null ? null : Dialogue.Pick("menu_002", chapterKey);
			if (s == null) { s = Dialogue.Pick("menu_002", key); }
			if (b != null && s != null) { b.Say(s, 99, 3.2f, false); }
		}
		public void ShowOptions() {
			if (optSnap == null) { optSnap = TakeOpt(); } // 再呼び出しでは最初に開いたときのを残す
			var p = NewScreen("options", true);
			DeckEditor.Background(p);
			DeckEditor.TopBand(p, "オプション", ShowTitle);
			// 白い透明枠に、スライダー
			var panel = DeckEditor.GlassPanel(p, "options");
			U.Anchor(panel.rectTransform, .20f, .20f, .80f, .90f);
			var col = U.Rect("col", panel.transform);
			U.Stretch(col, 30, 26, 30, 26);
			U.VL(col.gameObject, 14, 0, TextAnchor.UpperCenter, true);
			// The slider runs from 0 to 100 while the stored level runs from 0 to 10: 73 rounds to
			// level 7, and the getter shows it again as 70.
			Slider("BGMの音量", () => BgmLevel * 10, v => { BgmLevel = Mathf.RoundToInt(v / 10f); ApplyVolumes(false); });
			Slider("効果音の音量", () => SeLevel * 10, v => { SeLevel = Mathf.RoundToInt(v / 10f); ApplyVolumes(false); });
			Pick("画面の大きさ", ScreenSizeName, () => CycleScreenSize());
			// Toggles between two speeds: any value above 450 becomes 450, anything else becomes
			// 900.
			Pick("CPUの速さ", SpeedName, () => Speed = Speed > 450 ? 450 : 900);
			Pick("対戦の演出", () => AnimOn ? "ON" : "OFF", () => AnimOn = !AnimOn);
			Pick("場のキャラの立ち絵", () => ShowUnits ? "表示する" : "表示しない", () => ShowUnits = !ShowUnits);
			// Steps to the next shield mode and wraps back to 0 after the last name.
			Pick("ブレイクするシールド", () => ShieldPickNames[ShieldPickMode], () => ShieldPickMode = (ShieldPickMode + 1) % ShieldPickNames.Length);
			U.LE(U.Rect("space", col).gameObject, -1, 20);
			var row2 = U.Rect("row2", col);
			U.LE(row2.gameObject, -1, 76);
			U.HL(row2.gameObject, 16, 0, TextAnchor.MiddleCenter);
			DeckEditor.SkyBtn(row2, "ルール説明", ShowRules, 220, 70, 26);
			DeckEditor.SkyBtn(row2, "クレジット", ShowCredits, 220, 70, 26);
			// SaveOptions is called from this button; the top band's back action calls ShowTitle
			// directly.
			DeckEditor.SkyBtn(row2, "保存して戻る", () => {
				SaveOptions();
				ShowTitle();
			}, 220, 70, 26, new Color(1f, .7f, .2f));
			DeckEditor.SkyBtn(row2, "ゲーム終了", () => Application.Quit(), 220, 70, 26, new Color(.95f, .45f, .5f));

			// 1行：見出しとスライダー
			void Slider(string label, Func<int> get, Action<int> set) {
				var row = U.Rect("row", col);
				U.LE(row.gameObject, -1, 56);
				U.HL(row.gameObject, 16, 0, TextAnchor.MiddleCenter);
				var lab = U.Label(row, label, 26, DeckEditor.Ink);
				U.LE(lab.gameObject, 320, 56);
				// The slider is built from the built-in defaults with an empty resource set, then
				// placed in the row without keeping world position.
				var go = DefaultControls.CreateSlider(new DefaultControls.Resources());
				go.transform.SetParent(row, false);
				U.LE(go, 420, 30);
				var sl = go.GetComponent<UnityEngine.UI.Slider>();
				sl.minValue = 0; sl.maxValue = 100; sl.wholeNumbers = true;
				// The start value is set before the listener is added, so opening the screen does
				// not call set.
				sl.value = get();
				sl.onValueChanged.AddListener(v => set((int)v));
			}
			// 1行：見出しと、押すたびに次の値へ切り替わるボタン
			void Pick(string label, Func<string> get, Action next) {
				var row = U.Rect("row", col);
				U.LE(row.gameObject, -1, 56);
				U.HL(row.gameObject, 16, 0, TextAnchor.MiddleCenter);
				var lab = U.Label(row, label, 26, DeckEditor.Ink);
				U.LE(lab.gameObject, 320, 56);
				// val is filled in only after SkyBtn returns, so the click handler checks it for
				// null; after next() runs, the label is refreshed from get().
				Text val = null;
				var btn = DeckEditor.SkyBtn(row, get(), () => { next(); if (val != null) { val.text = get(); } }, 420, 56, 24);
				val = btn.GetComponentInChildren<Text>();
			}
		}
		// 演出確認のデュエルを通常モードで始める
		void StartFxCheck() { StartFxCheck("normal"); }
		// 演出確認：A＝光・水、B＝火・闇のデッキで対戦する。"night" では輝夜をマスターにする
		void StartFxCheck(string mode) {
			var p1 = Decks.Auto("演出確認A", new[] { Civ.Light, Civ.Water }, 1, null);
			var p2 = Decks.Auto("演出確認B", new[] { Civ.Fire, Civ.Darkness }, 2, null);
			if (mode == "night") {
				// 出すマスターを『輝夜』に固定し、呼び出し中の演出を見られるようにする
				var sakuyaMaster = CardDB.All.Values.Where(d => d.IsCreature && d.Custom != null
					&& d.Custom.Autos.Any(a => a.Event == "gameStartMaster" && a.Effect == "setClock"))
					.OrderByDescending(d => d.Cost == 9).ThenByDescending(d => d.Name.Contains("輝夜")).FirstOrDefault();
				// If no such card exists, the night mode falls back to a normal check.
				if (sakuyaMaster == null) {
					Debug.LogWarning("演出確認：輝夜のカードが見つかりません");
					mode = "normal";
				} else {
					bool alreadyHas = p1.Cards.Contains(sakuyaMaster.Id);
					if (!alreadyHas) {
						// A deck already holding 40 cards loses its last card before the master is
						// put at the front, which keeps it at 40 or fewer.
						if (p1.Cards.Count >= 40) { p1.Cards.RemoveAt(p1.Cards.Count - 1); }
						p1.Cards.Insert(0, sakuyaMaster.Id);
					}
				}
				if (sakuyaMaster != null) { p1.Master = sakuyaMaster.Id; }
			}
			// The static flags are set just before StartGame so that the next game screen can read
			// the check mode.
			GameScreen3D.FxCheckNext = true;
			GameScreen3D.FxCheckModeNext = mode;
			StartGame(p1, p2, "002", "039");
		}
		// 開発メニュー（タイトルのバージョン表示から）：各デバッグ画面へ
		public void ShowDebug() {
			var p = NewScreen("debug", true);
			DeckEditor.Background(p);
			DeckEditor.TopBand(p, "開発メニュー", ShowTitle);
			var panel = DeckEditor.GlassPanel(p, "debug");
			U.Anchor(panel.rectTransform, .25f, .04f, .75f, .90f);
			var col = U.Rect("col", panel.transform);
			U.Stretch(col, 30, 16, 30, 16);
			U.VL(col.gameObject, 6, 0, TextAnchor.UpperCenter, true);
			Item("演出確認", () => StartFxCheck("normal"));
			Item("演出確認（夜）", () => StartFxCheck("night"));
			Item("演出確認（カットイン）", () => StartFxCheck("cutin"));
			Item("カード作成", () => ShowCardCreator());
			Item("カード画像作成", () => ShowCardMaker());
			Item("ストーリー編集", () => ShowStoryEditor());
			Item("ストーリーのデッキ編集", ShowStoryDeckEditor);
			Item("デュエル中のセリフ編集", ShowDialogueEditor);
			Item("チュートリアルのセリフ編集", () => ShowTutorialEditor());
			Item("アドバイス編集", () => ShowAdviceEditor());
			Item("パック編集", ShowPackEditor);
			Item("CPUのプレイング調整", ShowAiTuneViewer);
			Item("カードの評価値", ShowEvalViewer);
			Item("タイトルへ戻る", ShowTitle);
			// Every entry is a SkyBtn with its layout height fixed at 50.
			void Item(string label, Action act) { U.LE(DeckEditor.SkyBtn(col, label, act, 520, 50, 22).gameObject, -1, 50); }
		}
		public void ShowAiTuneViewer() { NewScreen("aiTuneViewer", true).gameObject.AddComponent<AiTuneViewer>().Init(this); }
		public void ShowEvalViewer() { NewScreen("evalViewer", true).gameObject.AddComponent<EvalViewer>().Init(this); }
		public void ShowPackEditor() { NewScreen("packEditor", true).gameObject.AddComponent<PackEditor>().Init(this); }
		// ショップは、ch3_kourindou を終えた時点でゲーム全体で解放（章が存在しないときは常に解放扱い）
		public static bool ShopOpen { get { if (TestShopLocked) { return false; } StoryData.Load(); var kourindou = StoryData.Chapters.FirstOrDefault(c => c.Id == "ch3_kourindou"); return kourindou == null || StoryData.Cleared(kourindou); } }
		public bool FreeDuelUnlocked() { if (AutoTest) { return true; } StoryData.Load(); return FreeDuelRule(StoryData.Cleared); } // 解放条件：第1話か第2話をクリアしていれば遊べる
		// フリーデュエル解放の本体：章 ch1_marisa か、それより後のどれかがクリア済みなら解放
		public static bool FreeDuelRule(Func<StoryChapter,bool> cleared) { var scarletSompleted = StoryData.Chapters.FirstOrDefault(c => c.Id == "ch1_marisa") ?? StoryData.Chapters.FirstOrDefault(); // ch1_marisa が見つからないときは最初の章
			if (scarletSompleted == null || cleared(scarletSompleted)) { return true; } var scarletIndex = StoryData.Chapters.IndexOf(scarletSompleted); return StoryData.Chapters.Skip(scarletIndex + 1).Any(cleared); }
		// ショップが解放されていなければタイトルへ戻る
		public void ShowShop() { if (!ShopOpen && !AutoTest) { ShowTitle(); return; } NewScreen("shop", true).gameObject.AddComponent<ShopScreen>().Init(this); }
		// ストーリーのデッキ編集
		public void ShowStoryDeckEditor() {
			StoryData.Load();
			NewScreen("storyDecks", true).gameObject.AddComponent<DeckEditor>().Init(this, StoryData.Decks.FirstOrDefault(), true);
		}
		public void ShowStoryEditor(int chapter = 0, int step = 0) { NewScreen("storyEditor", true).gameObject.AddComponent<StoryEditor>().Init(this, chapter, step); }
		public void ShowDialogueEditor() { NewScreen("dialogueEditor", true).gameObject.AddComponent<DialogueEditor>().Init(this); }
		public TutorialEditor ShowTutorialEditor(int tutorial = 0, int step = 0) { var t = NewScreen("tutorialEditor", true).gameObject.AddComponent<TutorialEditor>(); t.Init(this, tutorial, step); return t; }
		// 遊べる章の数（ex 章を飛ばした直前の章がクリア済みなら、次の章も開く）
		public static int StoryOpenCount() { var cs = StoryData.Chapters; int n = 0; for (int i = 0; i < cs.Count; i++) { var prev = i - 1;
			// prev moves back past any chapters whose Id starts with "ex", to the nearest ordinary
			// chapter.
			while (prev >= 0 && cs[prev].Id.StartsWith("ex")) { prev--; }
			// The first two chapters are always open. A later chapter opens if it is cleared
			// itself or that nearest earlier chapter is cleared, and the count stops at the first
			// chapter that fails. Example: with [c0, c1, ex1, c2] and only c1 cleared, ex1 and c2
			// both look back to c1, so the result is 4.
			if (i >= 2 && !StoryData.Cleared(cs[i]) && (prev < 0 || !StoryData.Cleared(cs[prev]))) { break; } n = i + 1; } return n; }
	}
}
