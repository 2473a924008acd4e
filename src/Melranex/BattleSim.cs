/*
 * Plays out one sampled line of a game. SimAgent answers every request from the recorded game Real
 * until Prefix history entries exist. At the branch point it forces the Pick-th option for player
 * Me and reshuffles hidden cards. Later requests go to the Roll agents until the turn horizon
 * passes. SimDiverged and SimStop are thrown to abort the run when the replay no longer matches or
 * the horizon is reached.
 */
using System;
using System.Collections.Generic;

namespace Melranex
{
    class SimStop : Exception { }
    class SimDiverged : Exception { }

    public class Choice
    {
        public int P, N;
        public ReqKind Kind;
        public int[] Picks;
        public bool Yes, Cancel, NoTarget;
        public int Act = -1;
    }
    class SimAgent : IAgent
    {
        public Game Real;                 // 記録の主
        public int Prefix;                // ここまでは記録を写す
        public int Me;                    // 答えさせる側
        public int ShuffleSeed;
        public int StopTurn;              // 見たい番を過ぎたらここで止める
        public int Pick;                  // その局面で選ばせる手の順
        public string Sig;
        public IAgent[] Roll;             // 先へはおみくじで進む

        bool branched;                    // 仕立てはその局面で一度だけ

        public Response Decide(Game g, Request r)
        {
            int at = g.History.Count;
            if (at < Prefix) return Game.FromChoice(Real.History[at], r);
            if (!branched)
            {
                branched = true;
                // The branch request must belong to Me and the game must hash to the same
                // signature as the position being studied, otherwise the sample is not the
                // intended position.
                if (r.Player.Index != Me || g.Signature() != Sig) throw new SimDiverged();
                g.Determinize(g.Players[Me], ShuffleSeed);   // 仕立てた先の山はここで繰り直す
                // StopTurn is relative to the branch; e.g. StopTurn 2 set on turn 5 becomes 7, so
                // the run stops when turn 8 asks for a decision.
                StopTurn += g.Turn;
                if (r.Kind == ReqKind.Main)
                    return new Response { Action = Pick >= 0 && Pick < r.Actions.Count ? r.Actions[Pick] : GameAction.Pass };
                return new Response { Picks = Pick >= 0 && Pick < r.Candidates.Count ? new List<object> { r.Candidates[Pick] } : new List<object>() };
            }
            if (g.Turn > StopTurn) throw new SimStop();
            return Roll[r.Player.Index].Decide(g, r);
        }
    }
}
