/*
 * Wraps another agent and holds each decision back for a set time before passing the request on.
 * The wait is skipped for a main-phase request that has no actions.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace Melranex
{
    /// CPU の思考演出として、判断の前に指定時間だけ待つ。
    /// Wait は Sync を解放するので寝ている間に相手の応答を受け付けてよい。
    public class DelayAgent : IAgent
    {
        private readonly IAgent inner;
        private readonly Func<int> ms;
        public DelayAgent(IAgent inner, Func<int> ms) { this.inner = inner; this.ms = ms; }
        public Response Decide(Game g, Request r)
        {
            if (r.Kind != ReqKind.Main || r.Actions.Count > 0)
            {
                var sw = Stopwatch.StartNew();
                // The delay is read afresh for every decision, so it can change while the game
                // runs.
                int target = ms();
                // Monitor.Wait needs the lock and gives it up while waiting. The loop waits again
                // after early wakeups until the time has passed or the game is aborted; Max(1, …)
                // keeps the timeout positive.
                lock (g.Sync)
                    while (sw.ElapsedMilliseconds < target && !g.Aborted)
                    { g.WaitAt = "CpuDelay"; Monitor.Wait(g.Sync, Math.Max(1, target - (int)sw.ElapsedMilliseconds)); }
            }
            // Runs outside the lock, and also runs after an abort.
            return inner.Decide(g, r);
        }
    }
}
