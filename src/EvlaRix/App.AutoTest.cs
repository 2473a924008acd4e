/*
 * Runs a scripted end-to-end check of the app and then quits. AutoTestRun walks a fixed list of
 * named sections, and each section is a coroutine that drives the real screens, takes screenshots
 * and appends "OK "/"NG " lines to its own report file in the test folder. Section steps each
 * coroutine by hand, including any nested enumerators, so an exception ends only that section; it
 * then turns the report's OK and NG counts into one summary line in result.txt. The save folder is
 * snapshotted before anything runs, and the last section compares it again. The small state
 * structs carry a report path or a game between a section and its helpers by ref.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using Melranex;

namespace EvlaRix
{
    public partial class App : MonoBehaviour
    {
        // State shared by the -autotest sections and their helpers in App.AutoTestHelpers.cs (passed as `ref`).
        struct ManaPayState { public Game game; }
        struct RulesState { public bool rulesPassed; public string rulesReport; public CardDef one; }
        struct StartState { public string startReport; }
        struct VersusState { public string versusReport; }
        struct DecksState { public string decksReport; }
        struct ShopState { public string shopReport; }
        struct SaveCheckState { public string saveReport; }
        struct OptionsState { public string optionsReport; }
        struct StoryState { public List<StoryChapter> chs; public string storyReport; }
        struct FullAttackState { public Game game; public Player me; }
        struct CardTextState { public StringBuilder log; public bool ok; }
        struct CreatorState { public string outTxt; }
        struct AiValueState { public Game game; public Player me; }
        struct MakerState { public string outTxt; }
        struct HandCardState { public Game game; public Player me; }
        struct RulesLogState { public string outTxt; }
        struct BarrierState { public Game game; }
        struct GraveState { public Game game; }
        struct PvState { public int no; }

        /// <summary>
        /// -autotest の本体：名前のついた試験を順に走らせ、結果を試験フォルダに書いて終わる。
        /// どれを走らせるかは Want（-only a,b / -shop / -story）で決まる。
        /// </summary>
        IEnumerator AutoTestRun()
        {
            // Raised before the first section, so it is already in force for every section that
            // builds, copies or deletes decks.
            TestNoDeckSave = true;
            // Taken before any section runs, so the "save" section, which is last in the list,
            // compares against the untouched state and sees everything the other sections did.
            var saveBefore = SaveSnapshot();
            // Appended, never truncated, so result.txt keeps a header and summary lines for every
            // run.
            File.AppendAllText(Path.Combine(autoTestDir, "result.txt"), string.Format("autotest {0:yyyy-MM-dd HH:mm:ss}\n", DateTime.Now));
            yield return null;
            // The list order is the run order. The names are the keys Want matches and also the
            // report file names through SectionFile. Every entry is a method group or lambda, so
            // no coroutine object exists until run() is called.
            var sections = new (string name, Func<IEnumerator> run)[]
            {
                ("start", TestStart), ("options", TestOptions), ("decks", TestDecks),
                ("creator", TestCreator), ("maker", TestMaker), ("duel", TestDuel),
                ("shop", TestShop), ("ticket", TestTicket), ("story", TestStory),
                ("pvphost", () => TestVersus("pvphost")), ("pvpjoin", () => TestVersus("pvpjoin")),
                ("pvproomhost", () => TestVersus("pvproomhost")), ("pvproomjoin", () => TestVersus("pvproomjoin")),
                ("pv", TestPv), ("cardtext", TestCardText), ("rules", TestRules),
                ("save", () => TestSave(saveBefore)),
            };
            foreach (var (name, run) in sections)
            {
                // Skipped sections write no summary line at all, so result.txt lists only what
                // ran.
                if (!Want(name)) continue;
                // run() creates the coroutine only here, so nothing of a skipped section executes,
                // not even its first statement.
                yield return Section(name, run());
                yield return new WaitForSeconds(0.5f);
            }
            // "done" is written only if the loop finished, so its absence in result.txt means the
            // run was cut off.
            AppendResult("done");
            // In a player build this ends the process right after the summary; in the Unity editor
            // Application.Quit does nothing.
            Application.Quit();
        }

        /// <summary>1つの試験を走らせ、例外で止まっても次へ進めるようにする。終わりに result.txt へ OK/NG を1行</summary>
        IEnumerator Section(string name, IEnumerator body)
        {
            // Unity would run a yielded IEnumerator as a child coroutine outside this method's
            // try. Keeping the nested enumerators on this stack means every MoveNext, at any
            // depth, runs inside the catch below.
            var stack = new Stack<IEnumerator>();
            stack.Push(body);
            string err = null;
            while (stack.Count > 0)
            {
                object cur;
                try
                {
                    // A finished enumerator is popped, and its parent resumes in the same frame
                    // without yielding anything to Unity.
                    if (!stack.Peek().MoveNext()) { stack.Pop(); continue; }
                    cur = stack.Peek().Current;
                }
                catch (Exception e) { Debug.LogException(e); err = e.GetType().Name + ": " + e.Message; break; }
                // Nested enumerators such as Shot are stepped on the stack. CustomYieldInstruction
                // also implements IEnumerator, but it is handed to Unity as is so that its wait
                // keeps working; WaitForSeconds is not an IEnumerator and passes through too.
                if (cur is IEnumerator sub && !(cur is CustomYieldInstruction)) { stack.Push(sub); continue; }
                // This yield sits outside the try because C# does not allow yield return inside a
                // try block that has a catch.
                yield return cur;
            }
            string file = Path.Combine(autoTestDir, name + ".txt");
            // The report is read whole, so every OK/NG line in the file is counted.
            var lines = File.Exists(file) ? File.ReadAllLines(file) : new string[0];
            int ok = lines.Count(l => l.StartsWith("OK ")), ng = lines.Count(l => l.StartsWith("NG "));
            // A section passes only with no exception, no NG line and at least one OK line. For
            // example ok=5 ng=0 gives "OK decks ok=5 ng=0", ok=5 ng=1 gives "NG decks ok=5 ng=1",
            // and a section that wrote nothing gives NG with ok=0.
            AppendResult(string.Format("{0} {1} ok={2} ng={3}{4}", err == null && ng == 0 && ok > 0 ? "OK" : "NG", name, ok, ng, err == null ? "" : " " + err));
        }

        /// <summary>
        /// This is the same path Section reads back, so every check a section writes must go to
        /// this file to be counted.
        /// </summary>
        string SectionFile(string name) => Path.Combine(autoTestDir, name + ".txt");

        /// <summary>組み方の決まりに合うデッキ（無ければ自動で組んでメモリ上だけに足す）</summary>
        DeckList TestDeck()
        {
            // Validate returns null when a deck has no problem, so this picks the first saved deck
            // that follows the building rules.
            var d = Saved.FirstOrDefault(x => x.Validate() == null);
            if (d != null) return d;
            // Later calls find this deck at the line above instead of adding another one, as long
            // as it keeps validating. While it stays in Saved it adds one to Saved.Count.
            d = Decks.Auto("自動テスト", new[] { Civ.Water, Civ.Fire }, 1);
            Saved.Add(d);
            return d;
        }

        // ---- start：起動画面とタイトル ----
        IEnumerator TestStart()
        {
            // The struct only carries the report path, for CheckToFile and for ClickStartButton.
            var wt = new StartState { startReport = SectionFile("start") };
            // The local flag is passed through the checks, but the verdict comes from the OK/NG
            // lines in the file.
            bool ok = true;
            ShowStart();
            // The pause lets the new screen build its buttons before the screenshot and the button
            // search.
            yield return new WaitForSeconds(1f);
            yield return Shot("01_start");
            var cont = FindObjectsOfType<Button>().FirstOrDefault(LambdaCache.Instance.IsContinueButton);
            CheckToFile(cont != null, "起動画面に「つづきから」がある", wt.startReport, ref ok);
            // This holds both ways: the button must be pressable with progress and unpressable
            // without it. A missing button fails this line too.
            CheckToFile(cont != null && cont.interactable == HasProgress(), "「つづきから」は進行があるときだけ押せる", wt.startReport, ref ok);
            ShowTitle();
            yield return new WaitForSeconds(1f);
            yield return Shot("02_title");
            foreach (var item in new[] { "フリーデュエル", "ストーリー", "デッキ構築", "パック購入", "対人戦", "オプション" })
                CheckToFile(FindObjectsOfType<Button>().Any(b => b.GetComponentsInChildren<Text>().Any(t => t.text.Contains(item))), "タイトルに「" + item + "」", wt.startReport, ref ok);
            // Tapping the version label must open the debug screen. current.name names the screen
            // now shown and is what the next checks read.
            ClickStartButton("ver 0.9 体験版", ref wt);
            yield return new WaitForSeconds(0.6f);
            yield return Shot("02b_debug");
            CheckToFile(current.name == "debug", "版の表示から開発メニューへ", wt.startReport, ref ok);
            ClickStartButton("タイトルへ戻る", ref wt);
            yield return new WaitForSeconds(0.6f);
            CheckToFile(current.name == "title", "開発メニューからタイトルへ戻る", wt.startReport, ref ok);
        }

        // ---- options：オプションの変更・保存せずに出ると元に戻る・保存して戻る ----
        IEnumerator TestOptions()
        {
            // The speed is kept to check the revert later and to restore it at the end.
            var os = new OptionsState { optionsReport = SectionFile("options") };
            int speed = Speed;
            ShowOptions();
            yield return new WaitForSeconds(0.6f);
            yield return Shot("03_options");
            // Without the button, the null-conditional below does nothing, so the "switches" check
            // fails instead of throwing.
            var sb = FindObjectsOfType<Button>().FirstOrDefault(IsSpeedButton);
            RecordOptionsCheck(sb != null, "「CPUの速さ」のボタンが今の速さを出す", ref os);
            sb?.onClick.Invoke();
            RecordOptionsCheck(Speed != speed, "「CPUの速さ」を押すと切り替わる", ref os);
            RecordOptionsCheck(ClickButton("ルール説明"), "「ルール説明」を押せる", ref os);
            yield return new WaitForSeconds(0.6f);
            yield return Shot("03b_rules");
            RecordOptionsCheck(current.name == "rules", "ルール説明が開く", ref os);
            // Going from rules back to options must keep the unsaved change, while leaving to the
            // title without saving must undo it.
            ShowOptions();
            yield return new WaitForSeconds(0.6f);
            RecordOptionsCheck(Speed != speed, "ルール説明から戻っても変えた値が残る", ref os);
            ShowTitle();
            yield return new WaitForSeconds(0.6f);
            RecordOptionsCheck(Speed == speed, "保存せずに出ると元の値に戻る", ref os);
            ShowOptions();
            yield return new WaitForSeconds(0.6f);
            // The earlier change was reverted, so the speed is toggled again before testing save.
            FindObjectsOfType<Button>().FirstOrDefault(IsSpeedButton)?.onClick.Invoke();
            RecordOptionsCheck(ClickButton("保存して戻る"), "「保存して戻る」を押せる", ref os);
            yield return new WaitForSeconds(0.6f);
            RecordOptionsCheck(current.name == "title" && Speed != speed, "保存して戻ると値が残ってタイトルへ", ref os);
            // Only the in-memory value is put back, so later sections run at the starting CPU
            // speed.
            Speed = speed;
        }

        // ---- decks：デッキ一覧（選ぶ・コピー・削除）とデッキ編集（絞り込み・並び替え・マスター） ----
        IEnumerator TestDecks()
        {
            var dd = new DecksState { decksReport = SectionFile("decks") };
            // The deck file text is compared at the end, to show that copy, delete and editing
            // wrote nothing to disk.
            string fileBefore = ReadDeckFile();
            var deck = TestDeck();
            RecordDecksCheck(deck.Validate() == null, "組み方の決まりに合うデッキがある：" + deck.Name, ref dd);
            ShowDeckList(deck);
            yield return new WaitForSeconds(0.8f);
            yield return Shot("04_decklist");
            var ls = FindObjectOfType<DeckListScreen>();
            RecordDecksCheck(ls != null && ls.Selected == deck, "デッキ一覧が開き、デッキが選ばれている", ref dd);
            // The list shows one tile per saved deck plus one "new deck" tile, for example 3 decks
            // give 4 tiles.
            RecordDecksCheck(ls != null && ls.TileCount == Saved.Count + 1, "並ぶ数はデッキ数＋新しいデッキ", ref dd);
            int n = Saved.Count;
            // ls is used without a null check. If the list did not open, this throws and Section
            // ends the section with NG.
            ls.TestCopy();
            yield return new WaitForSeconds(0.4f);
            RecordDecksCheck(Saved.Count == n + 1 && ls.Selected != deck, "コピーが増えて選ばれる", ref dd);
            // This deletes the copy, which is selected after the copy step, and a confirmation
            // must appear before the count drops back to n.
            ls.TestDelete();
            yield return new WaitForSeconds(0.4f);
            yield return Shot("04b_delete");
            var del = FindButton("削除する");
            RecordDecksCheck(del != null, "削除の確認が出る", ref dd);
            del?.onClick.Invoke();
            yield return new WaitForSeconds(0.4f);
            RecordDecksCheck(Saved.Count == n, "削除するとコピーが消える", ref dd);
            // The first click selects the deck and the second click on the selected deck opens the
            // editor.
            ls.TestClick(deck);
            ls.TestClick(deck);
            yield return new WaitForSeconds(0.8f);
            var de = FindObjectOfType<DeckEditor>();
            RecordDecksCheck(de != null && current.name == "editor", "選んだデッキをもう一度押すと編集へ", ref dd);
            yield return Shot("04c_editor");
            // The unfiltered pool size is the baseline: the filter may only shrink it, and the
            // reset must restore it exactly.
            int all = de.TestPoolCount;
            de.TestFilterAndReset(false);
            yield return new WaitForSeconds(0.3f);
            RecordDecksCheck(de.TestFilterSummary.Length > 0 && de.TestPoolCount <= all, "条件をかけると絞られ、条件が出る：" + de.TestFilterSummary, ref dd);
            yield return Shot("04d_filter");
            de.TestFilterAndReset(true);
            yield return new WaitForSeconds(0.3f);
            RecordDecksCheck(de.TestPoolCount == all, "条件を消すと元の数に戻る", ref dd);
            de.TestSearch();
            yield return new WaitForSeconds(0.3f);
            yield return Shot("04e_search");
            // The filter is cleared before sorting, so the color order is checked on the full
            // pool.
            de.TestFilterAndReset(true);
            de.TestSort();
            yield return new WaitForSeconds(0.3f);
            yield return Shot("04f_sort");
            de.TestSortGot();
            RecordDecksCheck(IsColorOrdered(de.TestColorSorted()), "色の順に並ぶ", ref dd);
            de.TestMaster();
            yield return new WaitForSeconds(0.3f);
            yield return Shot("04g_master");
            de.TestUnowned(true);
            yield return new WaitForSeconds(0.3f);
            yield return Shot("04h_unowned");
            de.TestUnowned(false);
            RecordDecksCheck(ReadDeckFile() == fileBefore, "デッキのファイルは書き換わらない", ref dd);
        }

        // ---- creator：カード作成（プレビュー・絞り込み・名前とルビ） ----
        IEnumerator TestCreator()
        {
            var cr = new CreatorState { outTxt = SectionFile("creator") };
            var log = new StringBuilder();
            bool ok = true;
            var c = ShowCardCreator();
            yield return new WaitForSeconds(1f);
            // The demo takes its own screenshots into the test folder, and the loop below checks
            // them by file name.
            yield return c.DemoForTest(autoTestDir);
            foreach (var f in new[] { "05b_creator", "05b2_creator_later", "05b3_filter" })
                Check(File.Exists(Path.Combine(autoTestDir, f + ".png")), f + ".png を撮った", log, ref ok);
            c.TestSetName("七色の人形使い", "アリス・マーガトロイド");
            c.TestNamePopup("アリス");
            yield return new WaitForSeconds(0.4f);
            yield return Shot("05c_name");
            c.TestRubyPopup(true);
            yield return new WaitForSeconds(0.4f);
            yield return Shot("05d_ruby");
            // The name and ruby popups must not navigate away from the creator screen.
            Check(current.name == "creator", "カード作成の画面のまま", log, ref ok);
            WriteCreatorLog(log.ToString().TrimEnd(), ref cr);
        }

        // ---- maker：カード画像作成（消しゴム・元に戻す・GIF） ----
        IEnumerator TestMaker()
        {
            var mk = new MakerState { outTxt = SectionFile("maker") };
            var log = new StringBuilder();
            bool ok = true;
            var m = ShowCardMaker();
            yield return new WaitForSeconds(1f);
            // This takes the lowest-Id card that has an illustration path and falls back to the
            // lowest-Id card of all; First throws if CardDB is empty.
            var d = CardDB.All.Values.Where(LambdaCache.Instance.HasIllustPath).OrderBy(x => x.Id).FirstOrDefault() ?? CardDB.All.Values.OrderBy(x => x.Id).First();
            m.TestSelect(d);
            yield return new WaitForSeconds(0.5f);
            yield return Shot("06_maker");
            m.TestErase();
            yield return new WaitForSeconds(0.3f);
            yield return Shot("06b_erase");
            m.TestUndo();
            yield return new WaitForSeconds(0.3f);
            yield return Shot("06c_undo");
            // The GIF is saved under the chosen card's Id, which is the name the next check looks
            // for in CardMaker.GifDir.
            yield return m.SaveGifForTest(d.Id);
            Check(File.Exists(Path.Combine(CardMaker.GifDir, d.Id + ".gif")), "GIF を試験フォルダに保存した：" + d.Id, log, ref ok);
            Check(CountImages(CardMaker.GifDir) > 0, "GIF の1コマ目の PNG がある", log, ref ok);
            WriteMakerLog(log.ToString().TrimEnd(), ref mk);
        }

        // ---- duel：フリーデュエルを「デュエル開始」で始め、最後まで自動で進める ----
        IEnumerator TestDuel()
        {
            string outTxt = SectionFile("duel");
            bool ok = true;
            var mine = TestDeck();
            // selMine is the index ShowDeckSelect and StartFreeDuel read, so the test deck is the
            // one "デュエル開始" uses.
            selMine = Saved.IndexOf(mine);
            // "random" makes StartFreeDuel pick an opponent deck at random and set the avatar from
            // it.
            CpuAvatar = "random";
            // The flag is cleared so the wait below only ends when this game is over.
            autoGameOver = false;
            ShowDeckSelect();
            yield return new WaitForSeconds(1f);
            yield return Shot("07_deckselect");
            CheckToFile(ClickDuelButton("デュエル開始"), "「デュエル開始」を押せる", outTxt, ref ok);
            float t0 = Time.time;
            while (FindObjectOfType<GameScreen3D>() == null && Time.time - t0 < 10f) yield return new WaitForSeconds(0.5f);
            // If the start button did not lead to a game within 10 seconds, an NG line is written
            // first, so the section still fails even though a fallback game is started.
            if (FindObjectOfType<GameScreen3D>() == null)
            {
                // ストーリーのデッキが無い（相手がいない）ときは、自動で組んだ相手と始める
                CheckToFile(false, "デッキ選択から対戦が始まる", outTxt, ref ok);
                StartGame(mine, Decks.Auto("自動テストの相手", new[] { Civ.Light, Civ.Darkness }, 2), MyAvatar, FreeDuelStart[0]);
                t0 = Time.time;
                while (FindObjectOfType<GameScreen3D>() == null && Time.time - t0 < 10f) yield return new WaitForSeconds(0.5f);
            }
            CheckToFile(FindObjectOfType<GameScreen3D>() != null, "対戦画面が開く", outTxt, ref ok);
            yield return ShotsAfterWaits("duel", new[] { 2f, 3f, 5f });
            // The time limit comes from -duelsec, default 900 seconds, and is parsed with the
            // invariant culture so a decimal point reads the same on every locale. UtcNow counts
            // real time, whatever the game's time scale.
            var until = DateTime.UtcNow.AddSeconds(float.Parse(Arg("-duelsec", "900"), System.Globalization.CultureInfo.InvariantCulture));
            while (!autoGameOver && DateTime.UtcNow < until) yield return new WaitForSeconds(0.5f);
            CheckToFile(autoGameOver, "対戦が最後まで進む", outTxt, ref ok);
            // UiSteps is a static counter on GameScreen3D, and at least one move must have gone
            // through the screen controls.
            CheckToFile(GameScreen3D.UiSteps > 0, "画面の操作で進めた：" + GameScreen3D.UiSteps + "手（代わりの操作 " + GameScreen3D.UiFallbacks + "）", outTxt, ref ok);
            yield return new WaitForSeconds(2f);
            yield return Shot("07b_result");
            CheckToFile(CountSbi(FaceCache.Dir) > 0, "カードの絵のキャッシュが試験フォルダにできる：" + CountSbi(FaceCache.Dir), outTxt, ref ok);
            ShowTitle();
            yield return new WaitForSeconds(1f);
        }

        // ---- shop：香霖堂（パックの中身・パック購入と開封） ----
        IEnumerator TestShop()
        {
            var sw = new ShopState { shopReport = SectionFile("shop") };
            ShowShop();
            yield return new WaitForSeconds(1f);
            yield return Shot("11_shop");
            var shop = FindObjectOfType<ShopScreen>();
            RecordShopCheck(shop != null && current.name == "shop", "香霖堂が開く", ref sw);
            // Pack data is reloaded before checking that packs exist.
            PackData.Load();
            RecordShopCheck(PackData.Packs.Count > 0, "パックがある：" + string.Join("・", PackData.Packs.Select(LambdaCache.Instance.PackNameForShopTest)), ref sw);
            shop.TestContents();
            yield return new WaitForSeconds(0.5f);
            yield return Shot("11b_shop_contents");
            shop.TestCloseContents();
            yield return new WaitForSeconds(0.3f);
            // The rest needs a first pack, because TestBuy is given index 0.
            if (PackData.Packs.Count == 0) yield break;
            // Money is added first so the purchase cannot fail for lack of funds, and the balance
            // is read after adding it.
            Collection.AddMoney(100000);
            long money = Collection.Money;
            // Total owned copies over all card Ids, taken before buying so the check can see
            // growth.
            int owned = CardDB.All.Keys.Sum(Collection.Real);
            shop.TestBuy(0, 1);
            yield return ShotsAtTimes("shop_open", new[] { 0.5f, 1.5f, 3f, 6f });
            RecordShopCheck(Collection.Money < money, "パックを買うとお金が減る", ref sw);
            RecordShopCheck(CardDB.All.Keys.Sum(Collection.Real) > owned, "買ったパックのカードが増える", ref sw);
        }

        // ---- ticket：チケットをもらって使う ----
        IEnumerator TestTicket()
        {
            var sw = new ShopState { shopReport = SectionFile("ticket") };
            ShowShop();
            yield return new WaitForSeconds(1f);
            var shop = FindObjectOfType<ShopScreen>();
            // The first ticket definition is the one expected to change. TestTicket must add
            // exactly 2, and using must bring the count back to n0.
            var t = TicketDef.All[0];
            int n0 = Collection.Tickets(t.Id);
            shop.TestTicket();
            yield return new WaitForSeconds(0.6f);
            RecordShopCheck(Collection.Tickets(t.Id) == n0 + 2, "チケットが2枚増える：" + t.Name, ref sw);
            shop.TestUseTicket();
            yield return new WaitForSeconds(3f);
            yield return Shot("11f_shop_ticket_open");
            RecordShopCheck(Collection.Tickets(t.Id) == n0, "チケットを2枚使う", ref sw);
        }

        // ---- story：ストーリーの章選び・会話・体験版の解放条件 ----
        IEnumerator TestStory()
        {
            // The story data is loaded first, so the chapter list and the open checks below read
            // current data.
            StoryData.Load(false);
            var tu = new StoryState { chs = StoryData.Chapters, storyReport = SectionFile("story") };
            var none = new string[0];
            RecordStoryCheck(tu.chs.Count > 0, "章がある：" + tu.chs.Count, ref tu);
            // With no chapter cleared, the first free duel opponent must already be open.
            RecordStoryCheck(IsAvatarOpen(FreeDuelStart[0], true, none, ref tu), "最初から戦える相手は開いている", ref tu);
            // Even with every chapter Id cleared, the first trial-locked opponent stays closed.
            RecordStoryCheck(!IsAvatarOpen(TrialLocked[0], true, tu.chs.Select(c => c.Id).ToArray(), ref tu), "体験版で閉じる相手は、章をクリアしても開かない", ref tu);
            // This check runs only when that chapter exists in the data.
            if (tu.chs.Any(c => c.Id == "ex1_flandre"))
                RecordStoryCheck(IsAvatarOpen("001", false, new[] { "ex1_flandre" }, ref tu) && !IsAvatarOpen("001", false, none, ref tu), "ex1_flandre をクリアすると 001 が開く", ref tu);
            ShowStory();
            yield return new WaitForSeconds(1f);
            yield return Shot("08_story");
            RecordStoryCheck(current.name == "story", "章の一覧が開く", ref tu);
            var ch = tu.chs.FirstOrDefault();
            if (ch == null) yield break;
            ShowStoryPlayer(ch, 0, null, ShowStory);
            yield return new WaitForSeconds(2f);
            var sp = FindObjectOfType<StoryScreen>();
            // If the player opens on a question, it is answered so the talk plays.
            if (sp != null && sp.Asking) sp.TestAnswerSkip(false);
            yield return new WaitForSeconds(0.5f);
            RecordStoryCheck(sp != null && sp.ShownText.Length > 0, "会話が出る：" + ch.Id, ref tu);
            yield return Shot("08b_story_talk");
            string first = sp != null ? sp.ShownText : "";
            // At most three advances, 1.5 s apart, stopping early if the chapter ends.
            for (int i = 0; i < 3 && sp != null && !sp.Ended; i++) { sp.TestAdvance(); yield return new WaitForSeconds(1.5f); }
            // "Advanced" passes if the player is gone, ended, a duel screen opened, or the shown
            // text changed from the first line.
            RecordStoryCheck(sp == null || sp.Ended || FindObjectOfType<GameScreen3D>() != null || sp.ShownText != first, "会話が進む", ref tu);
            if (sp != null && !sp.Ended) { sp.TestMenu(); yield return new WaitForSeconds(0.4f); yield return Shot("08c_story_menu"); }
            ShowTitle();
            yield return new WaitForSeconds(1f);
        }

        // ---- pvphost / pvpjoin / pvproomhost / pvproomjoin：対人戦（2つの起動で組む） ----
        IEnumerator TestVersus(string kind)
        {
            // kind names the report file. Two processes run with matching kinds, one hosting and
            // one joining.
            var gz = new VersusState { versusReport = SectionFile(kind) };
            bool ok = true;
            TestDeck();
            autoGameOver = false;
            ShowVersus();
            yield return new WaitForSeconds(1f);
            yield return Shot("12_" + kind);
            var lobby = FindObjectOfType<VersusLobby>();
            CheckToFile(lobby != null, "対人戦の部屋が開く", gz.versusReport, ref ok);
            // pvpjoin connects to the address in -ip. The room joiner instead waits for the host's
            // room code file.
            if (kind == "pvphost") ClickVersusButton("部屋を作る", ref gz);
            else if (kind == "pvpjoin") lobby.TestJoin(Arg("-ip", "127.0.0.1"));
            else if (kind == "pvproomhost") lobby.TestHostRoom();
            else
            {
                // 部屋番号は相手側（-peer に渡した試験フォルダ）が書き出す
                string codeFile = Path.Combine(Arg("-peer", autoTestDir), "room_code.txt");
                var wait = DateTime.UtcNow.AddSeconds(120);
                while (!File.Exists(codeFile) && DateTime.UtcNow < wait) yield return new WaitForSeconds(0.5f);
                CheckToFile(File.Exists(codeFile), "部屋番号が届く", gz.versusReport, ref ok);
                // Without a code there is nothing to join, so the section stops after writing its
                // NG line.
                if (!File.Exists(codeFile)) yield break;
                lobby.TestJoinRoom(File.ReadAllText(codeFile).Trim());
            }
            // Both the connection and the game start must happen within 120 seconds of real time.
            var until = DateTime.UtcNow.AddSeconds(120);
            while (FindObjectOfType<GameScreen3D>() == null && DateTime.UtcNow < until) yield return new WaitForSeconds(0.5f);
            CheckToFile(FindObjectOfType<GameScreen3D>() != null, "相手とつながって対戦が始まる", gz.versusReport, ref ok);
            // On timeout the lobby's disconnect button is pressed before giving up, so the network
            // session is closed.
            if (FindObjectOfType<GameScreen3D>() == null) { ClickVersusButton("やめる（接続を切る）", ref gz); yield break; }
            until = DateTime.UtcNow.AddSeconds(float.Parse(Arg("-duelsec", "900"), System.Globalization.CultureInfo.InvariantCulture));
            while (!autoGameOver && DateTime.UtcNow < until) yield return new WaitForSeconds(0.5f);
            CheckToFile(autoGameOver, "対戦が最後まで進む", gz.versusReport, ref ok);
            yield return Shot("12b_" + kind + "_end");
            ShowTitle();
            yield return new WaitForSeconds(1f);
        }

        // ---- pv：ストーリーの会話と対戦を ffmpeg で動画にする ----
        IEnumerator TestPv()
        {
            StoryData.Load(false);
            // PvMode is on only while the videos are recorded and is switched off after the loop.
            PvMode = true;
            pvDir = Arg("-pvdir", Path.Combine(autoTestDir, "pv"));
            Directory.CreateDirectory(pvDir);
            // The recorder component is added once and reused on later runs.
            if (pvRec == null) pvRec = gameObject.AddComponent<PvRecorder>();
            var no = new PvState { no = 1 };
            // -pvch takes a comma list of chapter Ids and defaults to the first chapter only.
            var ids = Arg("-pvch", null)?.Split(',') ?? StoryData.Chapters.Take(1).Select(c => c.Id).ToArray();
            foreach (var id in ids)
            {
                var ch = StoryData.Chapters.FirstOrDefault(c => c.Id == id);
                // An Id with no chapter still gets a recording attempt, titled with the Id itself.
                yield return PvStory(id, NextPvNumber(ref no), ch != null ? ch.Title : id);
            }
            PvMode = false;
            // Every .mp4 under the folder counts, including subfolders and files already there
            // before this run.
            var made = Directory.GetFiles(pvDir, "*.mp4", SearchOption.AllDirectories);
            File.AppendAllText(SectionFile("pv"), (made.Length > 0 ? "OK " : "NG ") + "動画ができる：" + string.Join("、", made.Select(Path.GetFileName)) + "\n");
            ShowTitle();
            yield return new WaitForSeconds(1f);
        }

        // ---- cardtext：確認用カードの能力から作られる文 ----
        IEnumerator TestCardText()
        {
            var lm = new Lambdas();
            var ct = new CardTextState { log = new StringBuilder(), ok = true };
            // Each case builds a card with a fixed Id and an ability, then checks that one of the
            // generated Text lines matches.
            var d = MakeFireCard(99911, CardType.Creature, "霊夢の味方", lm.AddReimuPowerStatic);
            RecordCardTextCheck(d.Text.Any(lm.MentionsReimuName), "名前に「霊夢」のつくブレイカーを強くする文", ref ct);
            d = MakeWaterCard(99912, CardType.Spell, "霊夢払い", 0, 2, lm.AddDestroyAllReimuOnSpell);
            RecordCardTextCheck(d.Text.Any(lm.IsDestroyAllReimuLine), "名前に「霊夢」のつくブレイカーをすべて破壊する文", ref ct);
            d = MakeLightCardCost7(99913, CardType.Spell, "遅れて破壊", lm.AddDelayedDestroyOpp);
            RecordCardTextCheck(d.Text.Any(lm.IsDelayedDestroyOneLine) && d.Text.Any(lm.MentionsEndPhaseOrChosen), "エンドフェイズに破壊する文", ref ct);
            d = MakeCheapCardA(99914, CardType.Spell, Civ.Water, "遅れて引く", lm.AddDelayedDrawTwo);
            RecordCardTextCheck(d.Text.Any(lm.IsDelayedDrawTwoLine), "エンドフェイズに2枚引く文", ref ct);
            d = MakeCheapCardB(99915, CardType.Spell, Civ.Fire, "速攻を与える", lm.AddRushAttackChoice);
            RecordCardTextCheck(d.Text.Any(lm.IsRushAttackChoiceLine), "速攻と「攻撃できない」でもアタックできる文", ref ct);
            d = MakeFireCreature(99916, "倍の力", 3000, LambdaCache.Instance.AddPowerUpDoubleAll);
            RecordCardTextCheck(d.Text.Any(LambdaCache.Instance.IsPowerUpDoubleAllLine), "場のすべての上昇を２倍にする文", ref ct);
            d = MakeLightCard(99917, CardType.Creature, "確認用", "自分だけ倍", LambdaCache.Instance.AddPowerUpDoubleSelf);
            RecordCardTextCheck(d.Text.Any(LambdaCache.Instance.IsPowerUpDoubleSelfLine), "このブレイカーの上昇を２倍にする文", ref ct);
            d = MakeDarknessCard(99918, CardType.Creature, "霊夢がいれば", LambdaCache.Instance.AddEnterDrawIfReimu);
            RecordCardTextCheck(d.Text.Any(lm.IsReimuOnFieldLine), "場に「霊夢」がいれば引く文", ref ct);
            d = MakeGrazeCreature(99919, "かすり", 2000, true);
            RecordCardTextCheck(d.Has("グレイズ") && d.Text.Any(lm.StartsWithGraze), "グレイズの文", ref ct);
            d = MakeWaterCreature(99920, "守り手", LambdaCache.Instance.AddSelfBlockerStatic);
            RecordCardTextCheck(d.Has("防御結界") || d.Text.Any(l => l.Contains("防御結界")), "防御結界の文", ref ct);
            // The log is written once at the end, so an exception earlier leaves this report empty
            // and the section NG.
            File.AppendAllText(SectionFile("cardtext"), ct.log.ToString());
            yield break;
        }

        // ---- rules：試しの盤面で攻撃・ブロック・全員攻撃の詰み・アクションの対象・AI の値 ----
        IEnumerator TestRules()
        {
            string outTxt = SectionFile("rules");
            // fa.one is the plain creature used as attacker, mana and filler below.
            var fa = new RulesState { rulesPassed = true, rulesReport = outTxt, one = MakeWaterCreature(99901, "試しの一体", LambdaCache.Instance.EmptyPatchForTestCreature) };
            var lg = new RulesLogState { outTxt = outTxt };
            var wallDef = MakeWaterCreature(99902, "試しの壁", d => d.Keywords.Add("防御結界"));
            var spellDef = MakeSpell(99903, Civ.Water, "試しの一撃", "destroy");
            var oppSpell = MakeLightCardCost7(99904, CardType.Spell, "試しの遅い一撃", new Lambdas().AddDelayedDestroyOpp);

            // 全員攻撃で勝てるか（AI の詰みの読み）
            var g = NewFullAttackGame(ref fa);
            var onG = new FullAttackState { game = g, me = g.Players[0] };
            // Two attackers against one shield must be a win for a full attack.
            PlaceAttacker(fa.one, ref onG); PlaceAttacker(fa.one, ref onG);
            AddTestShields(g, g.Players[1], 1, ref fa);
            RecordRulesCheck(AiAgent.CanWinByFullAttack(g, FullAttackRequest(g, onG.me)), "2体でシールド1枚なら全員攻撃で勝てる", ref fa);
            var wf = new BarrierState { game = g };
            var wall = PlaceBarrierCard(wallDef, g.Players[1], Zone.Battle, ref wf);
            RecordRulesCheck(!AiAgent.CanWinByFullAttack(g, FullAttackRequest(g, onG.me)), "防御結界が1体いると勝てない", ref fa);
            // The barrier is moved away, and adding 2 shields to the 1 already there makes 3,
            // which two attackers cannot break through.
            g.MoveTo(wall, Zone.Grave);
            AddTestShields(g, g.Players[1], 2, ref fa);
            RecordRulesCheck(!AiAgent.CanWinByFullAttack(g, FullAttackRequest(g, onG.me)), "シールド3枚なら勝てない", ref fa);

            // 攻撃とブロック（決まった答えをする相手で）
            var tg = NewTestGame(new DeckList { Name = "試し", Cards = Enumerable.Repeat(fa.one.Id, 40).ToList() });
            var a0 = tg.Players[0]; var b0 = tg.Players[1];
            var evs = new List<GameEvent>();
            // Every game event is collected, and the Anim callback always returns 0.
            tg.Anim = e => { evs.Add(e); return 0; };
            var att = PutCard(tg, a0, fa.one.Id, Zone.Battle);
            AddShields(tg, b0, 2);
            RecordRulesCheck(tg.AttackTargets(att).Contains(b0), "相手プレイヤーを攻撃できる", ref fa);
            b0.Agent = new AnswerAgent();
            int hand = b0.Hand.Count;
            tg.TestAttack(a0, att, b0);
            // Two shields drop to one, the broken shield joins the hand, and the attacker is
            // tapped.
            RecordRulesCheck(b0.Shields.Count == 1 && b0.Hand.Count == hand + 1 && att.Tapped, "攻撃でシールドが1枚手札に加わる", ref fa);
            RecordRulesCheck(evs.Any(e => e.Kind == Ev.Attack) && evs.Where(e => e.Kind == Ev.Attack).All(IsCardOwnerEvent), "攻撃の知らせは攻撃した側のもの", ref fa);
            var blocker = PlaceCard(tg, wallDef, b0, Zone.Battle);
            var att2 = PutCard(tg, a0, fa.one.Id, Zone.Battle);
            // The defender picks the first option, so the barrier blocks.
            b0.Agent = new PickFirstAgent();
            tg.TestAttack(a0, att2, b0);
            // Blocker and attacker have the same power, so both leave the battle zone and the
            // shields stay at 1.
            RecordRulesCheck(!att2.InBattle && !blocker.InBattle && b0.Shields.Count == 1, "防御結界がブロックし、同じパワーで両方破壊", ref fa);
            var att3 = PutCard(tg, a0, fa.one.Id, Zone.Battle);
            // The request holds a single attack action against one shield, which must not count as
            // a win.
            var rq = new Request { Kind = ReqKind.Main, Player = a0, Actions = { AttackAction(att3, b0) } };
            RecordRulesCheck(!AiAgent.CanWinByFullAttack(tg, rq), "1体でシールド1枚は勝てない", ref fa);

            // アクションの対象を選ぶ
            var rec = new PromptRecorder(new PickFirstAgent());
            a0.Agent = rec;
            var sp = PutCard(tg, a0, spellDef.Id, Zone.Hand);
            int onField = a0.Battle.Count;
            tg.CastSpell(a0, sp, true);
            // The first pick takes one of a0's own battle creatures, so a0's battle count must
            // drop by exactly one.
            RecordRulesCheck(rec.Prompts.Count > 0 && sp.Zone == Zone.Grave && a0.Battle.Count == onField - 1, "アクションで対象を選んで破壊し、墓地へ", ref fa);
            foreach (var pr in rec.Prompts) WriteRulesLog("問い：" + pr, ref lg);

            // 霊力で払えるか
            var mana = new ManaPayState { game = tg };
            // Three mana cards are enough to pay the 3-cost card placed next.
            for (int i = 0; i < 3; i++) PlaceManaCard(fa.one, a0, Zone.Mana, ref mana);
            var inHand = new HandCardState { game = tg, me = a0 };
            var hc = PlaceMyCard(fa.one, Zone.Hand, ref inHand);
            RecordRulesCheck(tg.CanPay(a0, hc), "霊力3枚で3コストを払える", ref fa);
            var gr = new GraveState { game = tg };
            var dead = PlaceGraveCard(fa.one, b0, Zone.Grave, ref gr);
            RecordRulesCheck(b0.Grave.Contains(dead), "墓地に置いた札は墓地にある", ref fa);

            // AI の値：相手のブレイカーを壊すアクションは、相手がいる方が高い
            var ai = new AiValueState { game = tg, me = a0 };
            var os = PlaceAiTestCard(oppSpell, a0, Zone.Hand, ref ai);
            // The same spell is valued before and after an opposing creature appears, and the
            // second value must be higher.
            double v0 = EvalAiValue(os, ref ai);
            PlaceAiTestCard(fa.one, b0, Zone.Battle, ref ai);
            double v1 = EvalAiValue(os, ref ai);
            WriteRulesLog(string.Format("AI値 相手なし {0:F2} / 相手あり {1:F2}", v0, v1), ref lg);
            RecordRulesCheck(v1 > v0, "相手のブレイカーがいると破壊のアクションの値が上がる", ref fa);
            foreach (var l in tg.LogLines) WriteRulesLog("  " + l, ref lg);
            yield break;
        }

        // ---- save：試験のあいだセーブのフォルダに何も書かれていない ----
        IEnumerator TestSave(Dictionary<string, string> before)
        {
            var sd = new SaveCheckState { saveReport = SectionFile("save") };
            var after = SaveSnapshot();
            RecordSaveCheck(SaveData.ReadOnly, "セーブは読むだけ", ref sd);
            // The union of keys covers files added, removed and changed. TryGetValue leaves null
            // for a missing side, so an added or removed file always differs.
            foreach (var k in before.Keys.Union(after.Keys))
            {
                before.TryGetValue(k, out var b); after.TryGetValue(k, out var a);
                if (a != b) RecordSaveCheck(false, "セーブのファイルが変わった：" + k, ref sd);
            }
            RecordSaveCheck(before.Count == after.Count && before.All(kv => after.TryGetValue(kv.Key, out var v) && v == kv.Value), "セーブのフォルダは変わらない：" + SaveData.Dir, ref sd);
            yield break;
        }

        /// <summary>
        /// Maps each file's full path to "length@last-write-ticks", so any write that changes size
        /// or modification time shows up. A missing folder gives an empty map, and two empty maps
        /// compare equal.
        /// </summary>
        static Dictionary<string, string> SaveSnapshot()
        {
            var d = new Dictionary<string, string>();
            if (!Directory.Exists(SaveData.Dir)) return d;
            foreach (var f in Directory.GetFiles(SaveData.Dir, "*", SearchOption.AllDirectories))
            {
                var fi = new FileInfo(f);
                d[f] = fi.Length + "@" + fi.LastWriteTimeUtc.Ticks;
            }
            return d;
        }
    }
}
