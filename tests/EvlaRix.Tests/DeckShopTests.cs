/*
 * Runs the player program through Harness.Player on a fresh game folder with a script of typed
 * commands, then checks the printed screens and the JSON files left in the save folder. Game
 * builds each test's save on top of a folder from Harness.GameWithProgress: settings, a collection
 * and, optionally, decks. The files must be written before Player starts the process. Saved reads
 * a save file back once the process has quit.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

namespace EvlaRix.Tests
{
    /// <summary>Deck building (deck list, deck editor) and the shop, driven through their screens by typed commands.
    /// Cards: 1001 氷の小妖精, 1012 火の粉の妖精, 1052 湖上の氷精「チルノ」 (creatures), 1019 火炎弾 (an action).</summary>
    public class DeckShopTests
    {
        /// <summary>A save with chapter 1 cleared plus the given settings, and collection.json / decks.json as the game writes them.</summary>
        static string Game(string collection, string decks = null, string settings = "")
        {
            var game = Harness.GameWithProgress();
            var save = Path.Combine(game, "save");
            // This overwrites the settings.json that GameWithProgress wrote, so the chapter 1 flag
            // is written again here. The settings argument must be empty or start with a comma:
            // ",\"tut_deckedit\":1" gives {"story_clear_ch1_marisa":1,"tut_deckedit":1}.
            File.WriteAllText(Path.Combine(save, "settings.json"), "{\"story_clear_ch1_marisa\":1" + settings + "}");
            File.WriteAllText(Path.Combine(save, "collection.json"), collection);
            // With decks null, no decks.json is written at all.
            if (decks != null) File.WriteAllText(Path.Combine(save, "decks.json"), decks);
            return game;
        }

        static string Saved(string game, string file) => File.ReadAllText(Path.Combine(game, "save", file));

        /// <summary>
        /// This opening is shared by the editor tests. It goes from the title through デッキ構築 to an
        /// empty new deck, with waits between the screens.
        /// </summary>
        const string OpenNewDeck = "click つづきから\nclick デッキ構築\nwait 1\nclick 新しいデッキ\nwait 2\n";

        [Fact]
        public void EditorMakesADeckFromOwnedCardsAndSavesItShowingItsWarning()
        {
            // Owning four copies each of 1001 and 1012 lets the script add cards freely; the
            // single 1052 is never added.
            var game = Game("{\"money\":0,\"cards\":{\"1001\":4,\"1012\":4,\"1052\":1}}");
            var r = Harness.Player(game, OpenNewDeck +
                "click 説明を飛ばす\nwait 1\n" +
                "click 名前・本文・種族で検索\ntype 氷の小妖精\nclick #card\nclick #card\n" +
                "click 氷の小妖精\ntype 火の粉の妖精\nclick #card\n" +
                "click 新しいデッキ\ntype 氷と炎\nclick 保存\nscreen");
            Assert.Equal(0, r.Exit);
            Assert.DoesNotContain("Exception", r.Err);
            // Two clicks on the searched 氷の小妖精 plus one on 火の粉の妖精 make 2 + 1 = 3 cards. The save
            // still goes through, with the 40-card warning.
            Assert.Contains("メインデッキ 3/40", r.Out);
            Assert.Contains("保存しました（注意：デッキはちょうど40枚にしてください（現在3枚））", r.Out);
            var deck = JsonDocument.Parse(Saved(game, "decks.json")).RootElement.EnumerateArray().Single();
            Assert.Equal("氷と炎", deck.GetProperty("name").GetString());
            // The saved card list keeps the order in which the cards were added.
            Assert.Equal(new[] { 1001, 1001, 1012 }, deck.GetProperty("cards").EnumerateArray().Select(c => c.GetInt32()).ToArray());
        }

        [Fact]
        public void DeckListCopiesTheSelectedDeckAndDeletesTheOneConfirmed()
        {
            var game = Game("{\"money\":0,\"cards\":{\"1001\":4,\"1012\":4}}",
                "[{\"name\":\"赤デッキ\",\"cards\":[1012,1012],\"master\":1012},{\"name\":\"青デッキ\",\"cards\":[1001,1001,1001],\"master\":1001}]");
            // the first deck starts selected: a click on 青デッキ selects it, コピー puts the copy beside it and selects the copy;
            // then the original is selected again and deleted
            var r = Harness.Player(game, "click つづきから\nclick デッキ構築\nwait 1\nclick 青デッキ\nclick コピー\nscreen\n" +
                "click 青デッキ\nclick 削除\nclick 削除する\nscreen");
            Assert.Equal(0, r.Exit);
            Assert.DoesNotContain("Exception", r.Err);
            Assert.Contains("「青デッキ」をコピーしました", r.Out);
            Assert.Contains("「青デッキ」を削除しました", r.Out);
            var decks = JsonDocument.Parse(Saved(game, "decks.json")).RootElement.EnumerateArray().ToList();
            // The copy survives at index 1 with the original's three 1001 cards, and 赤デッキ is
            // untouched.
            Assert.Equal(new[] { "赤デッキ", "青デッキ（コピー）" }, decks.Select(d => d.GetProperty("name").GetString()).ToArray());
            Assert.Equal(new[] { 1001, 1001, 1001 }, decks[1].GetProperty("cards").EnumerateArray().Select(c => c.GetInt32()).ToArray());
        }

        [Fact]
        public void ShopSellsAPackForItsPriceAndRefusesWhenMoneyIsShort()
        {
            // The chapter 3 flag is added to the settings; the collection starts empty.
            var game = Game("{\"money\":400,\"cards\":{}}", null, ",\"story_clear_ch3_kourindou\":1");
            // 400 pays for one pack of 300; the second try, with 100 left, is refused
            var r = Harness.Player(game, "click つづきから\nclick パック購入\nwait 1\nclick 1パック\nwait 1\nclick すべて開ける\nwait 3\nscreen\n" +
                "click 閉じる\nclick 1パック\nwait 1\nscreen");
            Assert.Equal(0, r.Exit);
            Assert.DoesNotContain("Exception", r.Err);
            // Splitting on the result header leaves one extra piece per occurrence, so a single
            // piece after Skip(1) means exactly one pack was opened.
            Assert.Single(r.Out.Split("開封結果（5枚）").Skip(1));
            // The text after the last 香霖堂 is the shop screen of the refused second try.
            var refused = r.Out.Substring(r.Out.LastIndexOf("香霖堂"));
            Assert.Contains("所持金　100 円", refused);
            Assert.True(refused.Contains("お金が足りないね") || refused.Contains("稼いでからおいで"), refused);
            var saved = JsonDocument.Parse(Saved(game, "collection.json")).RootElement;
            Assert.Equal(100, saved.GetProperty("money").GetInt32());
            // Since the collection started empty, the counts must sum to exactly the five cards of
            // the one pack.
            Assert.Equal(5, saved.GetProperty("cards").EnumerateObject().Sum(c => c.Value.GetInt32()));
        }

        [Fact]
        public void EditorKeepsTheMasterUntilItsLastCopyLeavesAndRefusesAFifthCopyAndUnownedCards()
        {
            // Five owned 1001 let a fifth click test the four-copy limit. Unlike the first test,
            // this script has no 説明を飛ばす click.
            var game = Game("{\"money\":0,\"cards\":{\"1001\":5,\"1052\":2}}", null, ",\"tut_deckedit\":1");
            var r = Harness.Player(game, OpenNewDeck +
                "click 名前・本文・種族で検索\ntype チルノ\nclick #card\nclick #card\n" +
                "rclick MASTER\nscreen\nrclick MASTER\nscreen\n" +
                "click チルノ\ntype 氷の小妖精\nclick #card\nclick #card\nclick #card\nclick #card\nclick #card\nscreen\n" +
                "click 未入手：非表示\nclick 氷の小妖精\ntype 火炎弾\nclick 未入手\nscreen");
            Assert.Equal(0, r.Exit);
            Assert.DoesNotContain("Exception", r.Err);
            // The script has four screen commands, and the split expects one [操作説明] piece for
            // each, s[0] to s[3] in order.
            var s = r.Out.Split("[操作説明]").Skip(1).ToArray();
            Assert.Equal(4, s.Length);
            // one of two copies removed: the master stays; the last one removed: no master is left
            Assert.Contains("★マスター：湖上の氷精「チルノ」", s[0]);
            Assert.Contains("メインデッキ 1/40", s[0]);
            Assert.Contains("デッキはちょうど40枚にしてください（現在1枚）", s[0]);
            Assert.Contains("メインデッキ 0/40", s[1]);
            Assert.Contains("マスター：ブレイカーを入れると決まります", s[1]);
            Assert.DoesNotContain("MASTER", s[1]);
            // five owned, four taken
            Assert.Contains("メインデッキ 4/40", s[2]);
            Assert.Contains("同じカードは4枚までです", s[2]);
            // The deck holds four copies even though five were clicked.
            Assert.Contains("デッキ4", s[2]);
            // an unowned card, shown in the pool, is refused
            Assert.Contains("まだ持っていないカードです（デッキには入れられません）", s[3]);
            Assert.Contains("メインデッキ 4/40", s[3]);
        }
    }
}
