/*
 * Feeds the game the opponent's decisions received over a NetSession. Incoming "c" messages are
 * filed by history index, and Decide waits until the entry for the current index arrives. It then
 * compares that entry's hashed signature with the local one and turns the choice into a Response.
 * On a mismatch or an unusable choice, Repair either aborts so the game is rebuilt from the local
 * history prefix, or sends "fix" and waits for the peer's answer; CheckFix answers the peer's own
 * "fix". Repairs are capped by NetMatch.MaxRepairs, and each failure path ends in
 * GameAbortException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Melranex;

namespace EvlaRix
{
    /// <summary>
    /// 2人プレイの意思決定を相手の端末から受け取る <see cref="IAgent"/>。<para/>
    /// 相手の選択は番号ごとに控えておき、ゲームで起きた順に当てはめる。<para/>
    /// 食い違いが起きたときは、自分の手と相手から届いた選択の印（シグネチャ）を見て、
    /// 同じ場面に戻して取り直すよう相手に頼む（3回まで）。直せないなら切る。
    /// </summary>
    public class NetRecvAgent : IAgent
    {
        readonly NetSession s; readonly NetMatch match;
        /// <summary>
        /// Received choices keyed by the history index they apply to; a later message with the same
        /// index replaces the earlier one.
        /// </summary>
        readonly Dictionary<int, Dictionary<string, object>> got;
        /// <summary>
        /// Volatile, so a thread other than the one running Decide sees the latest text without
        /// taking a lock.
        /// </summary>
        public volatile string Problem, Detail;
        public volatile List<Choice> RebuildWith;      // ご破算のひな型（ここまでの行動列。通信役が控えに残して取りなおす）
        public Dictionary<int, Dictionary<string, object>> PendingOut; // ご破算へ持ち越すまだ当てていない選択
        /// <summary>
        /// Counts fix requests sent by Repair; nothing here resets it.
        /// </summary>
        public volatile int AskedFix = 0;
        const string GiveUp = "2人の対戦の状態がずれて、直せませんでした（カードのデータやバージョンが違うかもしれません）";

        public NetRecvAgent(NetSession s, NetMatch match = null)
        {
            this.s = s; this.match = match;
            // Starts from a copy of choices carried over by an earlier rebuild, so removing
            // entries here leaves match.Pending untouched.
            got = match?.Pending != null ? new Dictionary<int, Dictionary<string, object>>(match.Pending)
                                          : new Dictionary<int, Dictionary<string, object>>();
        }

        /// <summary>
        /// Numbers arrive as double; a missing key or any other type reads as 0, so an absent "sig"
        /// counts as hash 0.
        /// </summary>
        static int I(Dictionary<string, object> d, string k) =>
            d.TryGetValue(k, out var v) && v is double x ? (int)x : 0;
        /// <summary>
        /// True only for a stored bool true; missing keys and other types give false.
        /// </summary>
        static bool B(Dictionary<string, object> d, string k) =>
            d.TryGetValue(k, out var v) && v is bool x && x;
        static string T(Dictionary<string, object> d) => d.TryGetValue("t", out var v) ? v as string : null;

        /// <summary>
        /// Without a match no repair is allowed at all.
        /// </summary>
        bool CanRepair => match != null && match.Repairs < NetMatch.MaxRepairs;

        void Fail(string why) { Problem = why; throw new GameAbortException(); }

        void Drain()
        {
            // Takes only the run of "c" messages at the head of the inbox, so any other message
            // stops the drain and keeps its place for CheckFix or the bye check.
            while (s.Inbox.TryPeek(out var m) && T(m) == "c")
            { s.Inbox.TryDequeue(out m); got[I(m, "i")] = m; }
        }

        // ここまでの自分の行動列を控えに残し、作り直すためにゲームを止める。
        void Rebuild(Game g, int upto)
        {
            // Snapshots the choices not yet applied before aborting, so the rebuilt game can
            // continue with them.
            PendingOut = new Dictionary<int, Dictionary<string, object>>(got);
            RebuildWith = g.History.Take(upto).ToList();
            UnityEngine.Debug.LogWarning($"net repair: rebuild from history ({upto} choices)");
            throw new GameAbortException();
        }

        /// <summary>相手からの「取り直して」。1回ぶんの用（状態同期と入力待ちの間で見る）。</summary>
        public void CheckFix(Game g)
        {
            if (!s.Inbox.TryPeek(out var m) || T(m) != "fix") return;
            s.Inbox.TryDequeue(out m);
            int i = I(m, "i");
            // 取り直す前に同じ内容か確かめる。食い違うならしない
            string mine = i <= g.History.Count ? g.ReplaySignature(i) : null;
            if (mine != null && NetSession.Hash(mine) == I(m, "sig") && CanRepair)
            {
                s.Send(new Dictionary<string, object> { ["t"] = "fixok", ["i"] = i });   // 先に約束してから取り消す
                // The peer will redo every choice from i onward, so all received ones are dropped.
                // Rebuild always throws, so "fixng" below is sent only when the check fails.
                got.Clear();
                Rebuild(g, i);
            }
            s.Send(new Dictionary<string, object> { ["t"] = "fixng" });
            Fail(GiveUp);
        }

        // 食い違いを場面ごとに直す。直せれば、同じ場面に戻して選び直す経路に出す
        void Repair(Game g, int idx, int mySig, int theirs, bool sameSig)
        {
            if (!CanRepair) Fail(GiveUp);
            string sig = g.ReplaySignature(idx);
            int mine = sig == null ? 0 : NetSession.Hash(sig);
            // 記録から戻した場面の印が相手と合うなら、同じ場面で2度目でない限り自分の行動列から作り直す
            if (sig != null && mine == theirs)
            {
                // Skipped when this index already failed with matching signatures, since a second
                // rebuild would repeat the same result; the peer is asked to fix instead.
                if (!(sameSig && match.FailIdx == idx))
                { match.FailIdx = idx; Rebuild(g, idx); }
            }
            // Reached when no rebuild happened; a fix request is sent only if the replayed scene
            // matches the local signature.
            if (sig == null || mine != mySig) Fail(GiveUp);
            // Choices from idx onward will be resent after the peer retakes them, so the stale
            // ones are removed.
            foreach (int k in got.Keys.Where(k => k >= idx).ToList()) got.Remove(k);
            match.Repairs++; AskedFix++;
            UnityEngine.Debug.LogWarning($"net repair: asked the other side to fix (index {idx})");
            s.Send(new Dictionary<string, object> { ["t"] = "fix", ["i"] = idx, ["sig"] = mySig });
            while (true)
            {
                if (g.Aborted) throw new GameAbortException();
                while (s.Inbox.TryPeek(out var m))
                {
                    string t = T(m);
                    if (t == "c") { s.Inbox.TryDequeue(out m); continue; }   // 古い選択は捨てる
                    if (t == "fixok") { s.Inbox.TryDequeue(out m); return; }      // 相手が取り直しを受けた
                    if (t == "fixng") Fail(GiveUp);
                    if (t == "bye") Fail("相手が対戦をやめました");
                    // With a "fix" at the head, CheckFix never returns: it either rebuilds or
                    // fails, and both throw.
                    if (t == "fix") CheckFix(g);                                   // 向こうも直しに来た
                    else s.Inbox.TryDequeue(out m);
                }
                if (s.Closed) Fail(s.Error ?? "相手との接続が切れました");
                // Monitor.Wait requires the caller to hold g.Sync; it releases the lock for up to
                // 50 ms so this thread can be woken early.
                Monitor.Wait(g.Sync, 50);
            }
        }

        public Response Decide(Game g, Request r)
        {
            // The expected choice is the one at the current history length.
            int idx = g.History.Count;
            string sig = g.Signature(); int mySig = NetSession.Hash(sig);
            while (true)
            {
                if (g.Aborted) throw new GameAbortException();
                Drain(); CheckFix(g);
                // A "bye" is noticed only when it sits at the head of the inbox.
                if (s.Inbox.TryPeek(out var bye) && T(bye) == "bye") Fail("相手が対戦をやめました");
                if (got.TryGetValue(idx, out var m))
                {
                    got.Remove(idx);
                    int their = I(m, "sig");
                    var ch = new Choice
                    {
                        P = I(m, "p"), Kind = (ReqKind)I(m, "k"), N = I(m, "n"), Act = I(m, "a"),
                        Yes = B(m, "y"), Cancel = B(m, "x"), NoTarget = B(m, "nt"),
                        Picks = m.TryGetValue("pk", out var pk) && pk is List<object> lst && lst.Count > 0
                            ? lst.OfType<double>().Select(x => (int)x).ToArray() : null
                    };
                    if (their == mySig)
                    {
                        try { return Game.FromChoice(ch, r); }
                        catch (Exception) { }   // 中身が通らない。相手の記録に応じて直す
                    }
                    // 印が食い違うか中身が通らない。様子を残してから直しに行く
                    Detail = $"index={idx} kind={r.Kind} tag={r.Tag} theirAct={ch.Act} theirN={ch.N}\nmine  ={sig}\ntheirs={m.GetValueOrDefault("ss")} theirTag={m.GetValueOrDefault("rk")}\nlog:\n" + string.Join("\n", g.LogLines.Skip(Math.Max(0, g.LogLines.Count - 30)));
                    UnityEngine.Debug.LogWarning($"net desync: {Detail}");
                    // Put back so that, if Repair rebuilds, PendingOut still holds this choice.
                    got[idx] = m;
                    // A true sameSig means the signatures agreed but FromChoice rejected the
                    // content.
                    Repair(g, idx, mySig, their, their == mySig);     // 通らないときは Fail で止まる
                }
                else
                {
                    if (s.Closed) Fail(s.Error ?? "相手との接続が切れました");
                    Monitor.Wait(g.Sync, 50);
                }
            }
        }
    }
}
