/*
 * Plays the "tutorial1" script through TutorialDirector.Simulate, captures the Game it builds, and
 * checks that seat 0 wins and that empty or unknown script names give null.
 */
using System.Collections.Generic;
using System.Linq;
using Melranex;
using Xunit;

namespace EvlaRix.Tests
{
    public class StoryTests
    {
        [Fact]
        public void TutorialScriptPlaysToItsEndAndMarisaWins()
        {
            Assert.NotNull(InGame.App());
            var s = TutorialScript.Get("tutorial1");
            Game g = null;
            var log = new List<string>();
            // The test expects null from Simulate, and the third argument hands back the Game so
            // its winner can be checked.
            Assert.Null(TutorialDirector.Simulate(s, log.Add, x => g = x));
            Assert.Same(g.Players[0], g.Winner);
            Assert.Null(TutorialScript.Get(""));
            Assert.Null(TutorialScript.Get("nope"));
        }
    }
}
