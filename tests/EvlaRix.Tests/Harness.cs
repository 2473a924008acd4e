using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvlaRix.Tests
{
    /// <summary>Runs the game as a user does: the player program with typed commands on standard input,
    /// on a fresh copy of the shipped data (so nothing is written into the repo).</summary>
    public static class Harness
    {
        static string Out => AppContext.BaseDirectory;

        /// <summary>A new game folder: GameDir/EvlaRix_Data holds a copy of the shipped data; saves go to GameDir/save.</summary>
        public static string NewGameDir()
        {
            string game = Path.Combine(Path.GetTempPath(), "evlarix-test-" + Guid.NewGuid().ToString("N"));
            Copy(Path.Combine(Out, "EvlaRix_Data"), Path.Combine(game, "EvlaRix_Data"));
            return game;
        }

        /// <summary>A game folder whose save already has chapter 1 cleared (as the story saves it), so つづきから opens the title.</summary>
        public static string GameWithProgress()
        {
            string game = NewGameDir();
            Directory.CreateDirectory(Path.Combine(game, "save"));
            File.WriteAllText(Path.Combine(game, "save", "settings.json"), "{\"story_clear_ch1_marisa\":1}");
            return game;
        }

        static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (var f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
            foreach (var d in Directory.GetDirectories(from)) Copy(d, Path.Combine(to, Path.GetFileName(d)));
        }

        public record Run(int Exit, string Out, string Err);

        /// <summary>Starts the player on that game folder with the flags, feeds the commands, waits for it to quit.</summary>
        public static Run Player(string game, string commands, params string[] flags)
        {
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            psi.ArgumentList.Add(Path.Combine(Out, "EvlaRix.dll"));
            foreach (var f in flags) psi.ArgumentList.Add(f);
            psi.Environment["UNITY_DATA_PATH"] = Path.Combine(game, "EvlaRix_Data");
            psi.Environment["UNITY_PERSISTENT_DATA_PATH"] = Path.Combine(game, "persistent");
            psi.StandardInputEncoding = System.Text.Encoding.UTF8;
            psi.StandardOutputEncoding = System.Text.Encoding.UTF8;
            using var p = Process.Start(psi);
            var err = p.StandardError.ReadToEndAsync();
            var stdout = p.StandardOutput.ReadToEndAsync();
            p.StandardInput.Write(commands.Replace("\r", "") + "\n");
            p.StandardInput.Close();
            if (!p.WaitForExit(600_000)) { p.Kill(true); throw new TimeoutException("player did not quit:\n" + stdout.Result + err.Result); }
            return new Run(p.ExitCode, stdout.Result, err.Result);
        }
    }

    /// <summary>The player with typed commands, one reply at a time, for a job whose pace follows the duel's own
    /// thread (real time): like a person, it reads the screen and clicks on until the prompt it waits for shows.</summary>
    public sealed class Live : IDisposable
    {
        const string End = "wait needs seconds, e.g. wait 2";   // the reply to "wait -": marks the end of a reply
        readonly Process p;
        readonly System.Threading.Tasks.Task<string> err;
        public readonly StringBuilder Seen = new StringBuilder();

        public Live(string game)
        {
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "EvlaRix.dll"));
            psi.Environment["UNITY_DATA_PATH"] = Path.Combine(game, "EvlaRix_Data");
            psi.Environment["UNITY_PERSISTENT_DATA_PATH"] = Path.Combine(game, "persistent");
            psi.StandardInputEncoding = Encoding.UTF8;
            psi.StandardOutputEncoding = Encoding.UTF8;
            p = Process.Start(psi);
            err = p.StandardError.ReadToEndAsync();
        }

        public string Do(string commands)
        {
            p.StandardInput.Write(commands + "\nwait -\n");
            p.StandardInput.Flush();
            var sb = new StringBuilder();
            string l;
            while ((l = p.StandardOutput.ReadLine()) != null && l != End) sb.Append(l).Append('\n');
            Seen.Append(sb);
            return sb.ToString();
        }

        /// <summary>Looks at the screen, and while it doesn't show what is awaited, does step.</summary>
        public string Until(Func<string, bool> shows, string step, int tries = 60)
        {
            string s = "";
            for (int i = 0; i < tries; i++)
            {
                s = Do("screen");
                if (shows(s)) return s;
                Do(step);
            }
            throw new Xunit.Sdk.XunitException("never showed what was awaited; last screen:\n" + s + "\n" + Err());
        }

        public string Err()
        {
            if (!p.HasExited) { p.StandardInput.Close(); p.WaitForExit(60_000); }
            return err.Result;
        }

        public void Dispose() { if (!p.HasExited) p.Kill(true); p.Dispose(); }
    }
}
