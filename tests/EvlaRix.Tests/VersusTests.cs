/*
 * Connects two NetSessions inside one process, either through a relay room code or over loopback
 * TCP, and plays one AI-versus-AI duel across them. Each side builds its own Game from the same
 * seed, with a NetSendAgent for its own seat and a NetRecvAgent for the other, and runs it on a
 * thread that holds that game's Sync lock. Relay sessions progress only when PumpRelay is called,
 * so the waits pump both sessions, while the TCP test passes no pump.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using Melranex;
using Xunit;

namespace EvlaRix.Tests
{
    /// <summary>Versus play: two players in one process, each with its own NetSession, as VersusLobby joins them.</summary>
    public class VersusTests
    {
        static void WaitFor(Func<bool> done, Action pump = null)
        {
            // Polls every 5 ms for up to 20 seconds, pumping each round; done is checked once more
            // after the loop, so a late success still passes and a timeout fails with "timed out".
            var end = DateTime.UtcNow.AddSeconds(20);
            while (!done() && DateTime.UtcNow < end) { pump?.Invoke(); Thread.Sleep(5); }
            Assert.True(done(), "timed out");
        }

        /// <summary>Both sides run the same Game from one seed; each decides for its own seat and receives the other's choices.</summary>
        static void PlayDuel(NetSession h, NetSession j, Action pump)
        {
            var decks = StoryDeckDefaults.All();
            // Both sides take the same two decks, so the two Games start identical.
            List<int> d0 = decks[1].Cards, d1 = decks[2].Cards;
            Game Side(NetSession s, int seat, int ai)
            {
                // Seed 42 here must match the seed passed to Game below.
                var match = new NetMatch { Session = s, MySeat = seat, Seed = 42 };
                var snd = new NetSendAgent(new AiAgent(ai), s);
                var rcv = new NetRecvAgent(s, match);
                snd.Recv = rcv;
                // Seat 0 puts its sender first and its receiver second, and seat 1 swaps them, so
                // both Games list host and guest in the same order with the same decks and seed.
                return seat == 0 ? new Game("host", snd, d0, "guest", rcv, d1, 42, true) { IntroDone = true }
                                 : new Game("host", rcv, d0, "guest", snd, d1, 42, true) { IntroDone = true };
            }
            // The seats use different AI levels, 1 and 2.
            var gh = Side(h, 0, 1);
            var gj = Side(j, 1, 2);
            var th = new Thread(() => { lock (gh.Sync) gh.Run(); });
            var tj = new Thread(() => { lock (gj.Sync) gj.Run(); });
            th.Start(); tj.Start();
            var end = DateTime.UtcNow.AddSeconds(120);
            // Waits up to 120 seconds while either thread is alive, pumping every 2 ms.
            while ((th.IsAlive || tj.IsAlive) && DateTime.UtcNow < end) { pump?.Invoke(); Thread.Sleep(2); }
            Assert.True(gh.Over && gj.Over, "the duel did not end on both sides");
            // Winners are compared by Index because each Game has its own Player objects.
            Assert.Equal(gh.Winner.Index, gj.Winner.Index);
            Assert.True(gh.History.Count > 5);
            // Key flattens a Choice into one string, with null Picks written as empty, so the two
            // histories compare by value.
            static string Key(Choice c) => $"{c.P}/{c.N}/{c.Kind}/{c.Act}/{c.Yes}/{c.Cancel}/{string.Join(",", c.Picks ?? new int[0])}";
            Assert.Equal(gh.History.Select(Key), gj.History.Select(Key));
        }

        [Fact]
        public void RoomCodeJoinsTwoPlayersWhoPlayTheSameDuel()
        {
            Assert.NotNull(InGame.App());
            var h = NetSession.HostRelay();
            Assert.False(string.IsNullOrEmpty(h.RoomCode));
            // Lowercasing the code checks that joining does not depend on letter case.
            var j = NetSession.JoinRelay(h.RoomCode.ToLowerInvariant());
            Action pump = () => { h.PumpRelay(); j.PumpRelay(); };
            WaitFor(() => h.Connected && j.Connected, pump);
            PlayDuel(h, j, pump);
            // One last pump lets the relay sessions act on the Close calls.
            j.Close(true); h.Close(true); pump();
        }

        [Fact]
        public void SameWifiJoinsOverTcp()
        {
            Assert.NotNull(InGame.App());
            var h = NetSession.Host();
            // The guest joins the host over the loopback address.
            var j = NetSession.Join(IPAddress.Loopback.ToString());
            WaitFor(() => h.Connected && j.Connected);
            PlayDuel(h, j, null);
            j.Close(true); h.Close(true);
        }

        [Fact]
        public void UnknownRoomCodeIsRefused()
        {
            Assert.NotNull(InGame.App());
            // An unknown code must end with the session Closed and never Connected, and its Error
            // must start with the expected text.
            var j = NetSession.JoinRelay("QQQQ77");
            WaitFor(() => j.Closed, () => j.PumpRelay());
            Assert.False(j.Connected);
            Assert.StartsWith("その部屋番号の部屋が見つかりません", j.Error);
        }
    }
}
