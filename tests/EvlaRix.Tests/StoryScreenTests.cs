/*
 * Plays the story screens through the player: a new game's first chapter with its scripted
 * tutorial duel, the story editors saving one change each and a second run reading it back,
 * editors leaving an unreadable line file untouched, and the story money paid once over two test
 * plays. The first test keeps one running player in Live, feeding commands with Do and repeating
 * them with Until until the returned dump meets a condition. The others run the player once per
 * script with Harness.Player and read the save and json files afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace EvlaRix.Tests
{
    public class StoryScreenTests
    {
        [Fact]
        public void NewGamePlaysChapterOneWithTheTutorialDuelGivesTheGiftDeckAndOpensChapterTwo()
        {
            var game = Harness.NewGameDir();
            using var live = new Live(game);
            live.Do("click はじめから\nwait 1");
            // the talk (a click a line), then the duel: a click skips its opening words
            live.Until(s => s.Contains("[#veil]"), "click #hit\nclick #TableHit");
            // each of Alice's prompts, once her lines (closed by a click on the veil) are done
            void Act(string prompt, string commands)
            {
                // Waits for the prompt's text with the veil gone, clicking the veil meanwhile, so
                // the commands land only once Alice asks for them.
                live.Until(s => s.Contains("アリス：" + prompt) && !s.Contains("[#veil]"), "click #veil");
                live.Do(commands);
            }
            Act("手札の「湖の霧妖精」を、霊力にチャージ", "drag #hand3 #myPlate");
            Act("「氷の小妖精」を召喚して", "drag #hand1 #TableHit");
            Act("手札の「溶岩の巨人」を、霊力にチャージ", "drag #hand2 #myPlate");
            Act("「炎の見習い」を召喚して", "drag #hand1 #TableHit");
            Act("「氷の小妖精」で、私（相手のプレイヤー）を攻撃して", "click #myBattle1\nclick #oppShieldZone\nclick アタック");
            Act("ブレイクするシールドを、1枚選んで", "click #shield1\nclick ブレイク！");
            Act("右下の「アタックへ」を押して", "click アタックへ");
            Act("「氷の小妖精」で攻撃して、最後のシールド", "click #myBattle1\nclick #oppShieldZone\nclick アタック");
            Act("「炎の見習い」で、私にとどめ", "click #myBattle2\nclick #oppShieldZone\nclick アタック");
            // Until returns the dump that met its condition, so the win message is looked for in
            // it.
            Assert.Contains("あなたの勝利！", live.Until(s => s.Contains("[ストーリーへ]"), "wait 1"));
            live.Do("click ストーリーへ\nwait 1");
            live.Until(s => s.Contains("[第1話　おわり]"), "click #hit");
            // Seen is searched rather than the last dump, since the gift line went by during the
            // clicks.
            Assert.Contains("「アリスにもらったデッキ」を手に入れた！", live.Seen.ToString());
            // back on the title; the chapter map shows chapter 1 cleared and chapter 2 open
            live.Do("click 第1話　おわり\nwait 1\nclick 幻想郷の物語\nwait 1");
            var map = live.Do("screen");
            Assert.Contains("[第1話　なくした記憶と人形使い　クリア]", map);
            Assert.Contains("[▶ 第2話　香霖堂の賞金勝負]\n", map);
            // Six chapters stay locked, shown as ？？？ on disabled buttons.
            Assert.Equal(6, map.Split('\n').Count(l => l.Contains("？？？") && l.EndsWith("(disabled)")));
            Assert.Contains("魔法の森の入り口にある古道具屋、香霖堂。", live.Do("click この話を始める\nwait 1\nscreen"));
            var err = live.Err();
            Assert.DoesNotContain("Exception", err);
            // The error output must not report the tutorial going off its script.
            Assert.DoesNotContain("チュートリアルが台本とずれた", err);

            var save = Path.Combine(game, "save");
            // Melranex.Json.Parse gives lists and string-keyed dictionaries, so the deck and
            // collection are cast to those.
            var decks = (System.Collections.IList)Melranex.Json.Parse(File.ReadAllText(Path.Combine(save, "decks.json")));
            var gift = decks.Cast<System.Collections.Generic.Dictionary<string, object>>().Single(d => (string)d["name"] == "アリスにもらったデッキ");
            var cards = ((System.Collections.IList)gift["cards"]).Cast<object>().Select(Convert.ToInt32).ToList();
            Assert.Equal(40, cards.Count);
            Assert.Equal(1057, Convert.ToInt32(gift["master"]));
            var owned = (System.Collections.Generic.Dictionary<string, object>)((System.Collections.Generic.Dictionary<string, object>)
                Melranex.Json.Parse(File.ReadAllText(Path.Combine(save, "collection.json"))))["cards"];
            // Cards are grouped by id so the count owned in collection.json covers every copy in
            // the gift deck; three copies of one card need an owned count of at least 3.
            Assert.All(cards.GroupBy(c => c), g => Assert.True(Convert.ToInt32(owned[g.Key.ToString()]) >= g.Count(), g.Key + " not owned"));
        }

        [Fact]
        public void EachEditorSavesOneChangeAndTheNextRunReadsItBack()
        {
            var game = Harness.GameWithProgress();
            var r1 = Harness.Player(game, @"click つづきから
wait 1
click ver 0.9
wait 1
click ストーリー編集
wait 1
click 第1話　なくした記憶と人形使い
type 第1話　題名を変えた
click 保存する
click ◀
wait 1
click ストーリーのデッキ編集
wait 1
click CPUの強さ
click 保存
click ◀
wait 1
click デュエル中のセリフ編集
wait 1
click #input
type 新しい始めのセリフだぜ！
click ◀
wait 1
click チュートリアルのセリフ編集
wait 1
click #input
type 新しいチュートリアルの挨拶よ。
click ◀
wait 1
click アドバイス編集
wait 1
click ＋ 0.1
click 保存する
click ◀");
            Assert.Equal(0, r1.Exit);
            Assert.DoesNotContain("Exception", r1.Err);
            var json = Path.Combine(game, "EvlaRix_Data", "json");
            Assert.Contains("\"title\":\"第1話　題名を変えた\"", File.ReadAllText(Path.Combine(json, "story.json")));
            // [^}]* keeps the match inside one deck object, so the aiLevel of 1 is 霖之助のデッキ's own,
            // and the comma rules out 10 or more.
            Assert.Matches("\"name\":\"霖之助のデッキ\"[^}]*\"aiLevel\":1,", File.ReadAllText(Path.Combine(json, "story_decks.json")));
            Assert.Contains("新しい始めのセリフだぜ！", File.ReadAllText(Path.Combine(json, "dialogue_lines.json")));
            Assert.Contains("新しいチュートリアルの挨拶よ。", File.ReadAllText(Path.Combine(json, "tutorial_text.json")));
            // One click on ＋ 0.1 must give a weight of 3.1.
            Assert.Contains("\"weight\":3.1", File.ReadAllText(Path.Combine(json, "advice.json")));

            var r2 = Harness.Player(game, @"click つづきから
wait 1
click 幻想郷の物語
wait 1
screen
click ◀
wait 1
click ver 0.9
wait 1
click ストーリーのデッキ編集
wait 1
screen
click ◀
wait 1
click デュエル中のセリフ編集
wait 1
screen
click ◀
wait 1
click チュートリアルのセリフ編集
wait 1
screen
click ◀
wait 1
click アドバイス編集
wait 1
screen");
            Assert.Contains("[第1話　題名を変えた　クリア]", r2.Out);       // the chapter map, from story.json
            Assert.Contains("[CPUの強さ：Lv1 よわい]", r2.Out);
            Assert.Contains("[[変更]対戦の始め：新しい始めのセリフだぜ！]", r2.Out);
            Assert.Contains("[1. [変更]アリス（笑う）：新しいチュートリアルの挨拶よ。", r2.Out);
            Assert.Contains("[重み3.1　霊力のチャージが少なかった", r2.Out);
        }

        [Fact]
        public void EditorsLeaveALineFileTheyCouldNotReadAsItWas()
        {
            var game = Harness.GameWithProgress();
            var json = Path.Combine(game, "EvlaRix_Data", "json");
            // Both files are cut off mid-object, so neither parses as JSON.
            string lines = "{\"001\": {\"start\": [\"前のセリフ\"]},\n", tut = "{\"scripts\": {}, \"steps\": {\n";
            File.WriteAllText(Path.Combine(json, "dialogue_lines.json"), lines);
            File.WriteAllText(Path.Combine(json, "tutorial_text.json"), tut);
            var r = Harness.Player(game, @"click つづきから
wait 1
click ver 0.9
wait 1
click デュエル中のセリフ編集
wait 1
click #input
type 新しい始めのセリフだぜ！
click ◀
wait 1
click チュートリアルのセリフ編集
wait 1
click #input
type 新しいチュートリアルの挨拶よ。
click ◀");
            Assert.Equal(0, r.Exit);
            // Compared whole, so any rewrite, even of the same data, fails the test.
            Assert.Equal(lines, File.ReadAllText(Path.Combine(json, "dialogue_lines.json")));
            Assert.Equal(tut, File.ReadAllText(Path.Combine(json, "tutorial_text.json")));
        }

        [Fact]
        public void StoryMoneyAndTheFirstClearBonusArePaidOnceWhenTheChapterIsPlayedAgain()
        {
            // the story editor's test play from a step: chapter 2's prize after its duel, and chapter 3's end
            var game = Harness.GameWithProgress();
            var round = "click 第2話　香霖堂の賞金勝負\nclick ￥ お金をもらう\nclick ここからテストプレイ\nwait 1\nscreen\n"
                + string.Concat(Enumerable.Repeat("click #hit\nwait 0.2\n", 12)) + "click 第2話　おわり\nwait 1\n"
                + "click 第3話　霧の湖の氷精\nclick ● 第3話　おわり\nclick ここからテストプレイ\nwait 1\nscreen\nclick 第3話　おわり\nwait 1\n";
            // The round runs twice, so a prize or bonus paid on the second play as well would show
            // twice in the output.
            var r = Harness.Player(game, "click つづきから\nwait 1\nclick ver 0.9\nwait 1\nclick ストーリー編集\nwait 1\n" + round + round);
            Assert.Equal(0, r.Exit);
            Assert.DoesNotContain("Exception", r.Err);
            Assert.Equal(1, r.Out.Split("賞金 1500円を手に入れた！").Length - 1);
            Assert.Equal(1, r.Out.Split("初回クリアボーナス　＋500円").Length - 1);
            Assert.Equal(2, r.Out.Split("[第3話　おわり").Length - 1);   // both plays reached the end
            var collection = File.ReadAllText(Path.Combine(game, "save", "collection.json"));
            // Matches the 1500 prize plus the 500 first-clear bonus, each paid once.
            Assert.Contains("\"money\":2000,", collection);
        }
    }
}
