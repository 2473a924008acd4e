using System;
using System.IO;
using UnityEngine;

namespace EvlaRix.Tests
{
    /// <summary>The game started once in this test process, through the player's own start (Boot.Init, App.Start),
    /// on a fresh copy of the shipped data.</summary>
    public static class InGame
    {
        public static readonly string Game;

        static InGame()
        {
            Game = Harness.NewGameDir();
            Environment.SetEnvironmentVariable("UNITY_DATA_PATH", Path.Combine(Game, "EvlaRix_Data"));
            Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", Path.Combine(Game, "persistent"));
            StandIn.Reset();
            StandIn.Load(typeof(EvlaRix.App).Assembly);
            StandIn.RunSeconds(1f);
        }

        /// <summary>Makes sure the game has started; returns the running App.</summary>
        public static EvlaRix.App App() => EvlaRix.App.I;
    }
}
