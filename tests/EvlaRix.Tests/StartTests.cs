/*
 * Checks the title screen and its quit button through the player on a new game folder, then loads
 * the game in this process through InGame.App to check the shipped data and the card face cache.
 * The last test counts FaceCache hits and misses around three CardFace calls to tell apart a fresh
 * build, an in-memory reuse and a reload from the cache folder.
 */
using System.IO;
using System.Linq;
using Melranex;
using Xunit;

namespace EvlaRix.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartScreenShowsItsButtonsAndQuitEndsTheProgram()
        {
            var game = Harness.NewGameDir();
            var r = Harness.Player(game, "screen\nclick 終了\nscreen");
            Assert.Equal(0, r.Exit);
            Assert.Contains("はじめから", r.Out);
            Assert.Contains("つづきから", r.Out);
            Assert.Contains("終了", r.Out);
            // the second `screen` never ran: the click quit the player
            Assert.Equal(1, r.Out.Split('\n').Count(l => l.Contains("はじめから")));
        }

        [Fact]
        public void ShippedDataLoadsAtStartAndEveryStoryDeckIsLegal()
        {
            Assert.NotNull(InGame.App());
            // At least 40 shipped cards must have ids from CustomCards.FirstId up.
            Assert.True(CardDB.All.Keys.Count(k => k >= CustomCards.FirstId) >= 40);
            Assert.NotEmpty(Characters.All);
            foreach (var d in StoryDeckDefaults.All())
                Assert.True(d.Validate() == null, d.Name + ": " + d.Validate());
            var t = TutorialScript.Get("tutorial1");
            Assert.Empty(t.Missing());
            Assert.Null(new DeckList { Cards = t.GiftDeck, Master = t.GiftMaster }.Validate());
            Assert.Null(new DeckList { Cards = t.MyDeck }.Validate());
            Assert.Null(new DeckList { Cards = t.CpuDeck }.Validate());
            // the start-up renumbering has nothing to do: the shipped numbers are AssignNo's own
            Assert.All(CustomCards.All, d => Assert.False(CustomCards.AssignNo(d)));
        }

        [Fact]
        public void CardFaceIsMadeOnceThenCachedAndRemadeAfterInvalidate()
        {
            Assert.NotNull(InGame.App());
            var d = CardDB.All.Values.First(x => x.Id >= CustomCards.FirstId && x.Rarity == "C");
            Assets3D.Invalidate(d.Id);
            Directory.CreateDirectory(FaceCache.Dir);
            foreach (var f in Directory.GetFiles(FaceCache.Dir, d.Id + "_*")) File.Delete(f);
            int h0 = FaceCache.Hits, m0 = FaceCache.Misses;
            var t1 = Assets3D.CardFace(d);
            // Called before the file checks below, since the cache file is counted on disk.
            FaceCache.WaitWrites();
            Assert.NotNull(t1);
            Assert.Equal(m0 + 1, FaceCache.Misses);
            Assert.True(Assets3D.FaceCached(d.Id));
            Assert.Single(Directory.GetFiles(FaceCache.Dir, d.Id + "_*"));
            Assert.Same(t1, Assets3D.CardFace(d));
            Assets3D.Invalidate(d.Id);
            Assert.False(Assets3D.FaceCached(d.Id));
            var t3 = Assets3D.CardFace(d);
            Assert.NotSame(t1, t3);
            // The third face came from the file on disk: one more hit, the misses still at m0 + 1,
            // and a new object for the same card.
            Assert.Equal(h0 + 1, FaceCache.Hits);
            Assert.Equal(m0 + 1, FaceCache.Misses);
        }
    }
}
