// Stand-in of the Unity player (the host's part): starts the game as the engine would, by calling the
// [RuntimeInitializeOnLoadMethod] methods of Assembly-CSharp, runs the frame loop, and takes the typed commands
// (screen, click, rclick, drag, type, key, wait, quit) from standard input, one a line. At the end of input the
// player quits. The game reads its flags through Environment.GetCommandLineArgs().
using System;
using System.Reflection;
using System.Text;
using UnityEngine;

static class Program
{
    /// <summary>Game time run after loading, so the first screen is up before the first command.</summary>
    const float StartSeconds = 1f;

    static int Main(string[] args)
    {
        Console.OutputEncoding = Encoding.UTF8;
        Console.InputEncoding = Encoding.UTF8;
        StandIn.Load(Assembly.Load(new AssemblyName("Assembly-CSharp")));
        StandIn.RunSeconds(StartSeconds);
        if (Console.IsInputRedirected)
        {
            string line;
            while (!StandIn.HasQuit && (line = Console.ReadLine()) != null) Run(line);
        }
        else
        {
            // Typed at a terminal: the game keeps running in real time between the lines a person types.
            var lines = new System.Collections.Concurrent.BlockingCollection<string>();
            new System.Threading.Thread(() => { string l; while ((l = Console.ReadLine()) != null) lines.Add(l); lines.CompleteAdding(); }) { IsBackground = true }.Start();
            while (!StandIn.HasQuit && !lines.IsCompleted)
            {
                if (lines.TryTake(out var line, 16)) Run(line);
                else StandIn.RunFrames(1);
            }
        }
        if (!StandIn.HasQuit) StandIn.Quit();
        return 0;
    }

    static void Run(string line)
    {
        var output = StandIn.Command(line);
        if (output.Length > 0) Console.WriteLine(output);
    }
}
