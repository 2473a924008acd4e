/*
 * Lets a person answer game requests by passing them between two threads that share the game's
 * Sync lock. The game thread calls Decide, which publishes the request in Pending and waits until
 * the main thread's Answer stores a response and pulses the lock. A tutorial director, when set,
 * can reject an answer, and the wait then continues. After a pick, block or attack, the chosen
 * object is exposed through LastPick and PickSeq, and the game thread pauses about half a second.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Melranex;

namespace EvlaRix
{
    /// <summary>人間の対戦者。ゲームスレッドは Decide() で待ち、
    /// メインスレッドが Answer() で応答を渡す。</summary>
    public class HumanAgent : IAgent
    {
        public Game G;
        public volatile Request Pending;
        private Response resp;
        public IAgent AutoPilot;
        public event System.Action<string> OnReject;

        /// <summary>直前にプレイヤーが選んだ対象。メインスレッドが選択の演出に使う。</summary>
        public volatile object LastPick;
        /// <summary>LastPickを更新した回数。メインスレッドが変化を検出する。</summary>
        public volatile int PickSeq;
        /// <summary>チュートリアルの進行役。設定されているとき、応答を検査してから受け付ける。</summary>
        public TutorialDirector Tut;

        public float PendingSince;
        public bool AutoPass = true;

        /// <summary>ゲームスレッドから呼ばれ、プレイヤーの応答が来るまで待って返す。
        /// 選択や攻撃の後は、選んだ対象を見せるために少しだけ待つ。</summary>
        public Response Decide(Game g, Request r)
        {
            // 行動できることが何もないときは自動でパスする。
            if (r.Kind == ReqKind.Main && AutoPass && r.Actions.Count == 0) return new Response { Action = GameAction.Pass };

            // 候補がひとつしかない必須の選択は待たずにそれを選ぶ。
            Response res;
            if (r.Kind == ReqKind.Choose && r.Tag != "reveal" && !r.Cancelable
                && r.Candidates.Count == 1 && r.Min >= 1)
                res = new Response { Picks = new List<object> { r.Candidates[0] } };
            else
            {
            Tut?.Before(g);
            resp = null;
            Pending = r;
            g.Version++;
            while (resp == null)
            {
                if (g.Aborted) throw new GameAbortException();
                g.WaitAt = "Human";
                // Monitor.Wait requires the caller to hold g.Sync and releases it so Answer can
                // enter; the 200 ms timeout lets an abort be noticed even without a pulse.
                Monitor.Wait(g.Sync, 200);
            }
            Pending = null;
            // resp is cleared after it is taken so that the old response cannot satisfy the next
            // request.
            res = resp;
            resp = null;
            }

            // 選択・ブロック・攻撃の後は、選んだ対象を公開して少し待つ。
            if (r.Kind == ReqKind.Choose && r.Tag != "reveal" && res.Picks?.Count > 0
                || r.Kind == ReqKind.Block && res.Picks?.Count > 0
                || r.Kind == ReqKind.Main && res.Action?.Kind == ActionKind.Attack)
            {
                LastPick = r.Kind == ReqKind.Main ? res.Action.Target : res.Picks[res.Picks.Count - 1];
                PickSeq++;
                g.Version++;
                var sw = Stopwatch.StartNew();
                // ロックを手放しながら待ち、中断されたら抜ける。
                while (sw.ElapsedMilliseconds < 500 && !g.Aborted)
                    Monitor.Wait(g.Sync, System.Math.Max(1, 500 - (int)sw.ElapsedMilliseconds));
            }
            g.Version++;
            return res;
        }

        public void Answer(Response r)
        {
            lock (G.Sync)
            {
                // This is checked under the lock, so an answer that arrives after Decide has taken
                // a response is dropped.
                if (Pending == null) return; // 決定待ちでなければ捨てる
                if (Tut != null)
                {
                    var why = Tut.Check(Pending, r);
                    // A rejected answer leaves resp unset, so Decide keeps waiting for another
                    // answer.
                    if (why != null) { OnReject?.Invoke(why); return; }
                }
                resp = r;
                Monitor.PulseAll(G.Sync);
            }
        }
    }
}
