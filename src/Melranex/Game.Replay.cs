/*
 * Turns each answer given to an agent into a Choice of indices into the request's action or
 * candidate list, and turns a recorded Choice back into a Response for a matching request.
 * ReplaySignature builds a fresh game from the starting setup through MakeSim and feeds it the
 * recorded choices through ReplayAgent. It stops at a chosen count and reads the position's
 * Signature. SaveConfig has to run before play so that MakeSim can restore the starting clocks and
 * mana settings. Determinize reshuffles unrevealed cards between hidden zones under a new seed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melranex
{
    public partial class Game
    {
        /// <summary>
        /// Run calls this first. The flag keeps any later call from overwriting the saved clocks
        /// and ChooseMana flags with mid-game values, which MakeSim copies into each simulation.
        /// </summary>
        private void SaveConfig()
        {
            if (configSaved) return;
            configSaved = true;
            for (int i = 0; i < 2; i++)
            {
                initClock[i] = Players[i].Clock;
                initChooseMana[i] = Players[i].ChooseMana;
            }
        }

        // ---------- 選択の記録・再生 ----------
        // すべての質問は Ask を通る。そこで記録し、記録したものを
        // 同じ初期条件のゲームに流せば同じ局面が再現できる。

        private void RecordChoice(Player p, Request r, Response resp)
            => History.Add(ToChoice(p, r, resp));

        /// <summary>
        /// N stores the size of the list the answer indexes into, so FromChoice can tell when a
        /// replay has drifted. A pass or no action leaves Act at its default. The action is looked
        /// up by reference first, then by kind, card and an equal target, then, for a target-less
        /// answer, by kind and card alone.
        /// </summary>
        public static Choice ToChoice(Player p, Request r, Response resp)
        {
            var c = new Choice { P = p.Index, Kind = r.Kind, N = r.Kind == ReqKind.Main ? r.Actions.Count : r.Candidates.Count, Yes = resp.Yes, Cancel = resp.Cancel };
            if (resp.Action != null && resp.Action.Kind != ActionKind.Pass)
            {
                int ai = r.Actions.IndexOf(resp.Action);
                if (ai < 0) ai = r.Actions.FindIndex(x => x.Kind == resp.Action.Kind && x.Card == resp.Action.Card && Equals(x.Target, resp.Action.Target));
                if (ai < 0 && resp.Action.Target == null)
                {                                                  // 対象なしで使われた手は、同じカード・種類の手に当てる
                    // Example: an answer that plays an evolution card with no target matches the
                    // first listed play of that card. NoTarget tells FromChoice to strip the
                    // target again.
                    ai = r.Actions.FindIndex(x => x.Kind == resp.Action.Kind && x.Card == resp.Action.Card);
                    c.NoTarget = ai >= 0;
                }
                // -2 marks an action that matched nothing; FromChoice throws SimDiverged on it.
                c.Act = ai < 0 ? -2 : ai;
            }
            if (resp.Picks != null && resp.Picks.Count > 0)
                c.Picks = resp.Picks.Select(o => r.Candidates.IndexOf(o)).Where(i => i >= 0).ToArray();
            return c;
        }

        /// <summary>記録した答えを戻す。-2 は記録した手が見つからなかったとき</summary>
        public static Response FromChoice(Choice c, Request r)
        {
            int n = r.Kind == ReqKind.Main ? r.Actions.Count : r.Candidates.Count;
            // A different request kind, list size or asking player, or an unmatched action, means
            // the simulated game no longer follows the record.
            if (c.Kind != r.Kind || c.N != n || c.P != r.Player.Index || c.Act == -2) throw new SimDiverged();
            var resp = new Response { Yes = c.Yes, Cancel = c.Cancel,
                Action = c.Act >= 0 ? r.Actions[c.Act] : GameAction.Pass };
            if (c.NoTarget && c.Act >= 0)
                resp.Action = new GameAction { Kind = resp.Action.Kind, Card = resp.Action.Card, Label = resp.Action.Label };
            if (c.Picks != null)
            {
                if (c.Picks.Any(i => i < 0 || i >= r.Candidates.Count)) throw new SimDiverged();
                resp.Picks = c.Picks.Select(i => r.Candidates[i]).ToList();
            }
            return resp;
        }

        /// <summary>記録をここまで再生して止まった局面の署名。再生できなかったら null</summary>
        public string? ReplaySignature(int upto)
        {
            // The stopping point is clamped to the number of recorded choices.
            var a = new ReplayAgent { Real = this, Upto = Math.Min(upto, History.Count) };
            var g = MakeSim(a);
            // SimStop from the agent means the stopping point was reached and Sig holds that
            // position. Any other exception, SimDiverged included, gives null.
            try { g.Run(); }
            catch (SimStop) { return a.Sig; }
            catch (Exception) { return null; }
            var s = a.Sig;
            if (s == null)
            {
                // Run returned without being stopped, so the game ended. The result counts only if
                // exactly Upto choices were replayed: with Upto 10 and a game over after 8, this
                // gives null.
                if (g.History.Count != a.Upto) return null;
                s = g.Signature();
            }
            return s;
        }

        /// <summary>
        /// Answers every request of the simulated game for both players. Ask records each answer
        /// after Decide returns, so g.History.Count is the number already answered and also the
        /// index into the real record.
        /// </summary>
        private sealed class ReplayAgent : IAgent
        {
            public Game Real;
            public int Upto;
            public string? Sig;
            public Response Decide(Game g, Request r)
            {
                int n = g.History.Count;
                // The signature is taken before the Upto-th answer is given, then SimStop unwinds
                // Run.
                if (n >= Upto) { Sig = g.Signature(); throw new SimStop(); }
                return FromChoice(Real.History[n], r);   // 記録と違えば SimDiverged
            }
        }

        // ---------- 確定化 ----------

        internal Game MakeSim(IAgent agent)
        {
            // Same names, deck lists, seed and shuffle flag, so the new Rng shuffles both decks
            // into the same order. Masters, shield counts, UseMasters and ForceFirst are copied
            // from their current values.
            var g = new Game(initNames[0], agent, initDecks[0], initNames[1], agent, initDecks[1], initSeed, shuffled);
            Array.Copy(MasterIds, g.MasterIds, 2);
            Array.Copy(StartShields, g.StartShields, 2);
            g.UseMasters = UseMasters;
            g.ForceFirst = ForceFirst;
            for (int i = 0; i < 2; i++)
            {
                g.Players[i].Clock = initClock[i];
                g.Players[i].ChooseMana = initChooseMana[i];
            }
            return g;
        }

        /// <summary>
        /// Turn, phase number and active index, then for each player the zone counts and ManaUsed,
        /// each battle card's id with t or u for tapped, and the hand ids. Deck and shield order
        /// are left out, so positions differing only there give equal strings.
        /// </summary>
        public string Signature()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(Turn).Append('|').Append((int)Phase).Append('|').Append(Active?.Index ?? -1);
            foreach (var p in Players)
            {
                sb.Append('|').Append(p.Deck.Count).Append(',').Append(p.Hand.Count).Append(',').Append(p.Mana.Count).Append(',').Append(p.Shields.Count).Append(',').Append(p.Grave.Count).Append(',').Append(p.Exile.Count).Append(',').Append(p.ManaUsed);
                foreach (var c in p.Battle) sb.Append(',').Append(c.Def.Id).Append(c.Tapped ? 't' : 'u');
                foreach (var c in p.Hand) sb.Append(';').Append(c.Def.Id);
            }
            return sb.ToString();
        }

        /// <summary>相手の見えない札と、自分の山札・シールドを、同じ構成のまま並べ替える。</summary>
        internal void Determinize(Player viewer, int seed)
        {
            // The new seed drives the shuffle below and any later randomness in this game.
            Rng = new Random(seed);
            var opp = Opp(viewer);
            // 相手の見えない札だけを集めて並べ替える
            Mix(opp.Hand, Zone.Hand, opp.Deck, Zone.Deck, opp.Shields, Zone.Shield);
            // The viewer's own hand is left as is; only their deck and shields mix with each
            // other.
            Mix(viewer.Deck, Zone.Deck, viewer.Shields, Zone.Shield);
        }

        /// <summary>
        /// Records a slot for each unrevealed card and shuffles those cards with a Fisher–Yates
        /// pass over Rng. It then writes them back slot by slot, so each list keeps its length and
        /// revealed cards keep their places.
        /// </summary>
        private void Mix(params (List<Card> L, Zone Z)[] zones)
        {
            var slots = new List<(List<Card> L, int i, Zone Z)>();
            foreach (var (l, z) in zones)
                for (int i = 0; i < l.Count; i++)
                    if (!l[i].Revealed) slots.Add((l, i, z));        // 中身が見えている札は動かさない
            var pool = slots.Select(s => s.L[s.i]).ToList();
            for (int i = pool.Count - 1; i > 0; i--)
            {
                // j runs from 0 to i inclusive, so a card may stay where it is.
                int j = Rng.Next(i + 1);
                (pool[i], pool[j]) = (pool[j], pool[i]);
            }
            for (int i = 0; i < slots.Count; i++)
            {
                var (l, j, z) = slots[i];
                l[j] = pool[i];
                // The card's Zone is set to the zone of the list it now sits in.
                pool[i].Zone = z;
            }
        }

        private void Mix(List<Card> l0, Zone z0, List<Card> l1, Zone z1)
            => Mix(new[] { (l0, z0), (l1, z1) });

        private void Mix(List<Card> l0, Zone z0, List<Card> l1, Zone z1, List<Card> l2, Zone z2)
            => Mix(new[] { (l0, z0), (l1, z1), (l2, z2) });
    }
}
