/*
 * Runs the player with its -autotest switch on a copy of a game folder that has progress, after
 * copying custom_cards.json into the autotest folder, and checks what the run leaves there: one
 * result.txt line per section plus each section's own report file. The first test also compares
 * every save file's text before and after the run, so any write to the save folder fails it; the
 * second lets the duel section play a whole free duel with effects on.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace EvlaRix.Tests
{
    public class AutoTestTests
    {
        [Fact]
        public void AutotestRunsTheChosenSectionsWritesTheirResultsAndLeavesTheSaveAlone()
        {
            var game = Harness.GameWithProgress();
            var save = Path.Combine(game, "save");
            // Keyed by path, so an added, removed or changed save file makes the final
            // Assert.Equal fail.
            var before = Directory.GetFiles(save).ToDictionary(f => f, File.ReadAllText);
            var dir = Path.Combine(game, "autotest");
            Directory.CreateDirectory(dir);
            File.Copy(Path.Combine(game, "EvlaRix_Data", "json", "custom_cards.json"), Path.Combine(dir, "custom_cards.json"));
            var r = Harness.Player(game, "wait 3000", "-autotest", dir, "-only", "start,options,rules");
            Assert.Equal(0, r.Exit);
            var result = File.ReadAllLines(Path.Combine(dir, "result.txt"));
            Assert.Contains(result, l => l.StartsWith("OK start"));
            Assert.Contains(result, l => l.StartsWith("OK options"));
            Assert.Contains(result, l => l.StartsWith("OK rules"));
            // The last line must be done, after the lines of every chosen section.
            Assert.Equal("done", result.Last());
            Assert.DoesNotContain(result, l => l.StartsWith("NG"));
            Assert.Contains("OK", File.ReadAllText(Path.Combine(dir, "rules.txt")));
            Assert.Equal(before, Directory.GetFiles(save).ToDictionary(f => f, File.ReadAllText));
        }

        [Fact]
        public void DuelWithEffectsOnPlaysThroughTheScreenToItsEnd()
        {
            var game = Harness.GameWithProgress();
            var dir = Path.Combine(game, "autotest");
            Directory.CreateDirectory(dir);
            File.Copy(Path.Combine(game, "EvlaRix_Data", "json", "custom_cards.json"), Path.Combine(dir, "custom_cards.json"));
            // the duel section starts a free duel by デュエル開始 and plays the human's side through the screen (AutoUi),
            // with the effects on, so every event goes through FX3D.Duration and Update
            var r = Harness.Player(game, "wait 30000", "-autotest", dir, "-only", "duel", "-duelsec", "400");
            Assert.Equal(0, r.Exit);
            var duel = File.ReadAllText(Path.Combine(dir, "duel.txt"));
            Assert.Contains("OK 対戦が最後まで進む", duel);
            Assert.Contains("winner=", File.ReadAllText(Path.Combine(dir, "result.txt")));
            Assert.DoesNotContain("NG", duel);
            Assert.DoesNotContain("Exception", r.Err);
        }
    }
}
