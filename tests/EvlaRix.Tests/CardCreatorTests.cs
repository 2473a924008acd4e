/*
 * Drives the card creator through the player's script and reads the custom_cards.json it writes. A
 * new card is refused without a name, then saved with colour, cost, keyword and one automatic
 * ability and found by a search in the deck editor. A copy is saved, and a delete must also take
 * the card out of a saved deck. The card image maker saves an image and a GIF, and the -regen
 * switch writes one image per card; every test but the regen one starts from the Open commands.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

namespace EvlaRix.Tests
{
    public class CardCreatorTests
    {
        /// <summary>
        /// Shared start of each script: continue, the ver 0.9 button, then the card creator.
        /// </summary>
        const string Open = "click つづきから\nclick ver 0.9\nclick カード作成\nwait 1\n";

        static JsonElement[] Cards(string game) =>
            JsonDocument.Parse(File.ReadAllText(Path.Combine(game, "EvlaRix_Data", "json", "custom_cards.json"))).RootElement.EnumerateArray().ToArray();

        [Fact]
        public void NewCardIsRefusedWithoutANameThenSavedWithItsAbilityAndShowsInTheDeckEditorPool()
        {
            var game = Harness.GameWithProgress();
            var r = Harness.Player(game, Open +
                "click ＋ 新規作成\nwait 1\nclick 新しいカード\ntype\nclick 保存\nwait 1\nscreen\n" +
                // 赤 and ＋ stand twice on the form: the first 赤 is the first colour, the second ＋ the cost's (the first is the list's)
                "type 氷炎の剣士\nclick 赤 @1\nclick ブレイカー\nclick ＋ @2\nclick ＋ @2\nclick 速攻\n" +
                "click ＋ 自動能力を追加\nwait 1\nclick 追加する\nclick 保存\nwait 1\n" +
                "click デッキ編集へ\nwait 1\nclick 新しいデッキ\nwait 2\nclick 説明を飛ばす\nwait 1\nclick 未入手：非表示\nclick 名前・本文・種族で検索\ntype 氷炎の剣士\nwait 1\nscreen");
            Assert.Equal(0, r.Exit);
            Assert.DoesNotContain("Exception", r.Err);
            // The refusal message must appear in a dump taken after the nameless save.
            Assert.Contains("名前を入力してください", r.Out);
            var cards = Cards(game);
            // The nameless first save must have left nothing behind, not even under a placeholder
            // name.
            Assert.DoesNotContain(cards, c => c.GetProperty("main").GetString() == "名無し");
            var card = Assert.Single(cards, c => c.GetProperty("main").GetString() == "氷炎の剣士");
            Assert.Equal("Fire", card.GetProperty("civ").GetString());
            // An empty civ2 means only one colour was picked, the first 赤 on the form giving Fire.
            Assert.Equal("", card.GetProperty("civ2").GetString());
            Assert.Equal("Creature", card.GetProperty("type").GetString());
            // Two clicks on the cost's ＋ must end at 5.
            Assert.Equal(5, card.GetProperty("cost").GetInt32());
            Assert.Equal(new[] { "速攻" }, card.GetProperty("keywords").EnumerateArray().Select(k => k.GetString()));
            var auto = Assert.Single(card.GetProperty("autos").EnumerateArray());
            Assert.Equal("enter", auto.GetProperty("event").GetString());
            Assert.Equal("draw", auto.GetProperty("effect").GetString());
            // the deck editor's pool, searched for the name, holds the new card
            Assert.Matches(@"\n\s*1種\n", r.Out.Substring(r.Out.LastIndexOf("[未入手：表示]")));
        }

        [Fact]
        public void CopyIsSavedAsANewCardAndDeleteTakesTheCardOutOfSavedDecks()
        {
            var game = Harness.GameWithProgress();
            // The deck holds 1001 twice and 1002 once; deleting the card shown as 氷の小妖精 must
            // remove both copies of 1001, leaving [1002].
            File.WriteAllText(Path.Combine(game, "save", "decks.json"),
                "[{\"name\":\"氷のデッキ\",\"cards\":[1001,1001,1002],\"master\":0,\"aiType\":\"\",\"aiLevel\":0,\"owner\":\"\"}]");
            var r = Harness.Player(game, Open +
                "click 000001 [1] C 氷の小妖精\nwait 1\nclick 複製\nwait 1\nclick 保存\nwait 1\n" +
                "click 000001 [1] C 氷の小妖精\nwait 1\nclick 削除\nwait 1\nclick 削除する\nwait 1");
            Assert.Equal(0, r.Exit);
            Assert.DoesNotContain("Exception", r.Err);
            var cards = Cards(game);
            Assert.DoesNotContain(cards, c => c.GetProperty("id").GetInt32() == 1001);
            // The copy keeps the original's colour and cost and gets （コピー） after its name.
            var copy = Assert.Single(cards, c => c.GetProperty("main").GetString() == "氷の小妖精（コピー）");
            Assert.Equal("Water", copy.GetProperty("civ").GetString());
            Assert.Equal(1, copy.GetProperty("cost").GetInt32());
            Assert.Equal("[1002]", JsonDocument.Parse(File.ReadAllText(Path.Combine(game, "save", "decks.json"))).RootElement[0].GetProperty("cards").GetRawText());
        }

        [Fact]
        public void MakerOpenedFromTheCreatorSavesTheCardImageAndAGif()
        {
            var game = Harness.GameWithProgress();
            // a framing entry that lacks its keys stands before a whole one: zooming saves the whole one again
            var settings = Path.Combine(game, "EvlaRix_Data", "cards", "_settings.json");
            Directory.CreateDirectory(Path.GetDirectoryName(settings));
            File.WriteAllText(settings, "{\"1001\":{\"zoom\":1.0},\"1003\":{\"zoom\":2.0,\"ox\":0.0,\"oy\":0.0,\"illustrator\":\"絵師\",\"flavor\":true}}");
            var r = Harness.Player(game, Open +
                "click 000002 [2] C 湖の霧妖精\nwait 1\nclick カード画像へ\nwait 1\nscreen\nclick 拡大 ＋\n" +
                "click この画像を保存\nwait 1\nclick 画像（PNG）\nwait 1\nclick この画像を保存\nwait 1\nclick GIFアニメーション\nwait 1");
            Assert.Equal(0, r.Exit);
            Assert.DoesNotContain("Exception", r.Err);
            Assert.Contains("No.000002　湖の霧妖精", r.Out);
            // Only the leading bytes are checked: SBI for the saved image, GIF89a for the
            // animation.
            Assert.Equal("SBI", File.ReadAllText(Path.Combine(game, "EvlaRix_Data", "cards", "1002.sbi")).Substring(0, 3));
            Assert.StartsWith("GIF89a", File.ReadAllText(Path.Combine(game, "EvlaRix_Data", "card_gif", "1002.gif")));
            // The whole 1003 entry, with its illustrator, must survive the rewrite that zooming
            // 1002 causes.
            Assert.Contains("\"illustrator\":\"絵師\"", File.ReadAllText(settings));
        }

        [Fact]
        public void RegenWritesEveryCardImageAndQuitsByItself()
        {
            var game = Harness.GameWithProgress();
            var r = Harness.Player(game, "wait 10\nscreen", "-regen");
            Assert.Equal(0, r.Exit);
            Assert.Equal("", r.Out.Trim());     // quit before the screen command
            var made = Directory.GetFiles(Path.Combine(game, "EvlaRix_Data", "cards"), "*.sbi").Select(Path.GetFileNameWithoutExtension).OrderBy(x => x);
            // Both sides are ordered as strings, so the set of ids and the set of image file names
            // must match one to one.
            Assert.Equal(Cards(game).Select(c => c.GetProperty("id").GetInt32().ToString()).OrderBy(x => x), made);
        }
    }
}
