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
        string line;
        while (!StandIn.HasQuit && (line = Console.ReadLine()) != null)
        {
            var output = StandIn.Command(line);
            if (output.Length > 0) Console.WriteLine(output);
        }
        if (!StandIn.HasQuit) StandIn.Quit();
        return 0;
    }
}
