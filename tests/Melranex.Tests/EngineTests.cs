/*
 * Loads a small card set from JSON into CustomCards, then exercises the engine: a full
 * AI-versus-AI game, deck validation, master selection, JSON-defined static and auto abilities,
 * and the text parsers in CardAI. Every test that needs cards calls LoadCards first. LoadCards
 * writes the JSON to a unique temp file, loads it under a shared lock and deletes the file. Decks
 * are built as four copies of each of ten ids, giving forty cards.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Melranex;
using Xunit;

namespace Melranex.Tests
{
    public class EngineTests
    {
        // 10 cards: ids 1001-1010. 1009 has a static (+2000 power), 1010 an auto (draw 1 on entering).
        const string CardsJson = @"[
 {""id"":1001,""main"":""水の妖精"",""civ"":""Water"",""type"":""Creature"",""cost"":1,""power"":1000},
 {""id"":1002,""main"":""氷の妖精"",""civ"":""Water"",""type"":""Creature"",""cost"":2,""power"":2000},
 {""id"":1003,""main"":""河童の技師"",""civ"":""Water"",""type"":""Creature"",""cost"":3,""power"":3000,""keywords"":[""防御結界""]},
 {""id"":1004,""main"":""火の妖精"",""civ"":""Fire"",""type"":""Creature"",""cost"":1,""power"":2000},
 {""id"":1005,""main"":""炎の鴉"",""civ"":""Fire"",""type"":""Creature"",""cost"":3,""power"":4000},
 {""id"":1006,""main"":""火車"",""civ"":""Fire"",""type"":""Creature"",""cost"":4,""power"":5000},
 {""id"":1007,""main"":""大火球"",""civ"":""Fire"",""type"":""Spell"",""cost"":2},
 {""id"":1008,""main"":""鬼"",""civ"":""Fire"",""type"":""Creature"",""cost"":6,""power"":9000},
 {""id"":1009,""main"":""力持ち"",""civ"":""Water"",""type"":""Creature"",""cost"":2,""power"":1000,""statics"":[{""self"":true,""effect"":""power"",""n"":2000}]},
 {""id"":1010,""main"":""物知り"",""civ"":""Water"",""type"":""Creature"",""cost"":2,""power"":1000,""autos"":[{""who"":""self"",""event"":""enter"",""effect"":""draw"",""x"":1}]}
]";

        /// <summary>
        /// A single static lock, so LoadCards calls never overlap.
        /// </summary>
        static readonly object gate = new object();

        static void LoadCards()
        {
            lock (gate)
            {
                // A GUID in the name gives each call its own file.
                string path = Path.Combine(Path.GetTempPath(), "melranex-tests-" + System.Guid.NewGuid().ToString("N") + ".json");
                File.WriteAllText(path, CardsJson);
                // Load is expected to return null, and the finally block deletes the file even
                // when that assertion fails.
                try { Assert.Null(CustomCards.Load(path)); }
                finally { File.Delete(path); }
            }
        }

        /// <summary>
        /// Example: Deck(1001, 1002) gives four 1001s then four 1002s, eight cards in all.
        /// </summary>
        static List<int> Deck(params int[] ids) => ids.SelectMany(id => Enumerable.Repeat(id, 4)).ToList();

        [Fact]
        public void AiVsAiGamePlaysToAWinner()
        {
            LoadCards();
            var d0 = Deck(1001, 1002, 1003, 1004, 1005, 1006, 1007, 1008, 1009, 1010);
            // The second deck holds the same ids in reverse order; only d0 goes through Validate.
            var d1 = Deck(1010, 1009, 1008, 1007, 1006, 1005, 1004, 1003, 1002, 1001);
            Assert.Null(new DeckList { Name = "a", Cards = d0 }.Validate());
            var g = new Game("先手", new AiAgent(1), d0, "後手", new AiAgent(2), d1, 7);
            g.Run();
            Assert.True(g.Over);
            Assert.NotNull(g.Winner);
            // A Turn above 1 shows the game went past its first turn.
            Assert.True(g.Turn > 1);
        }

        [Fact]
        public void ValidateRefusesSizeCopiesAndMaster()
        {
            LoadCards();
            var ok = Deck(1001, 1002, 1003, 1004, 1005, 1006, 1007, 1008, 1009, 1010);
            // Thirty-nine cards are refused, and the message must mention 40.
            Assert.Contains("40", new DeckList { Cards = ok.Take(39).ToList() }.Validate());
            // The first 35 cards already hold four 1001s, so adding five more makes nine copies in
            // a 40-card deck; the message must contain "4枚".
            var five = ok.Take(35).Concat(Enumerable.Repeat(1001, 5)).ToList();
            Assert.Contains("4枚", new DeckList { Cards = five }.Validate());
            Assert.NotNull(new DeckList { Cards = ok, Master = 1007 }.Validate());   // a spell
            Assert.NotNull(new DeckList { Cards = ok, Master = 1011 }.Validate());      // not in the deck
            // 1008 is a creature in the deck, so it is accepted as master.
            Assert.Null(new DeckList { Cards = ok, Master = 1008 }.Validate());
        }

        [Fact]
        public void PickMasterKeepsAPreferredCreatureElseTheStrongest()
        {
            LoadCards();
            var ids = new[] { 1001, 1002, 1005, 1006, 1007 };
            // A preferred creature that is in the list is kept.
            Assert.Equal(1002, DeckList.PickMaster(ids, 1002));
            Assert.Equal(1006, DeckList.PickMaster(ids, 1007));  // a spell can't be master
            Assert.Equal(1006, DeckList.PickMaster(ids, 1008));  // not in the deck
            // With no preference the result is 1006, which has both the highest power (5000) and
            // the highest cost (4) among the creatures.
            Assert.Equal(1006, DeckList.PickMaster(ids));
            // A list holding only a spell yields 0.
            Assert.Equal(0, DeckList.PickMaster(new[] { 1007 }));
        }

        [Fact]
        public void AbilitiesReadFromJsonTakeEffect()
        {
            LoadCards();
            // Seed 3; only player 0's deck is used below.
            var g = new Game("A", new AiAgent(1), Deck(1009, 1010, 1001, 1002, 1003, 1004, 1005, 1006, 1008, 1007),
                             "B", new AiAgent(2), Deck(1001, 1002, 1003, 1004, 1005, 1006, 1007, 1008, 1009, 1010), 3);
            var p = g.Players[0];
            var strong = p.Deck.First(c => c.Def.Id == 1009);
            // Summon is called straight from the deck without running the game.
            g.Summon(p, strong, null, false);
            // Base power 1000 plus the static +2000 gives 3000.
            Assert.Equal(3000, g.Power(strong, false));
            var sage = p.Deck.First(c => c.Def.Id == 1010);
            // The hand size is recorded before the summon, so the enter auto's single draw shows
            // as exactly one more card.
            int hand = p.Hand.Count;
            g.Summon(p, sage, null, false);
            Assert.Equal(hand + 1, p.Hand.Count);
        }

        [Fact]
        public void CostLineReadsItsFilter()
        {
            // CostLine returns a dictionary keyed by field name, with numbers read as doubles:
            // player "me", civ "Fire", costMax 3 and n 1.
            var st = CardAI.CostLine("自分の赤色でコスト3以下のブレイカーを召喚するコストは1少なくなる");
            Assert.Equal("me", st["player"]);
            Assert.Equal("Fire", st["civ"]);
            Assert.Equal(3.0, st["costMax"]);
            Assert.Equal(1.0, st["n"]);
            // PlayerLockLine is expected to give effect "noAttack", the race text, and raceNot set
            // to true.
            var lk = CardAI.PlayerLockLine("相手はドラゴン以外のブレイカーで攻撃できない");
            Assert.Equal("noAttack", lk["effect"]);
            Assert.Equal("ドラゴン", lk["race"]);
            Assert.Equal(true, lk["raceNot"]);
        }
    }
}
