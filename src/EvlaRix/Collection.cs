/*
 * Keeps the player's card counts, money, tickets, once-only payment keys, reward flag,
 * first-received order and unseen cards in static state, filled from collection.json on first use
 * and written back after each change. Every public member that reads or changes state calls Load
 * first, so the file is read at most once per run. Save writes nothing while SaveData.ReadOnly is
 * set. Cards arrive through Give, AddCard, UseTicket and Buy, all of which go through Inc, which
 * records the first-receipt order and marks new cards NEW until TakeNew drains them.
 */
using Melranex;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace EvlaRix
{
    /// <summary>所持状況（カード・お金・チケット）を保存する。</summary>
    public static class Collection
    {
        public const bool DebugAll = false;
        /// <summary>
        /// Upper bound used by AddMoney and PayOnce, which clamp into 0..MaxMoney; for example
        /// 9999000 plus 5000 stays at 9999999.
        /// </summary>
        public const long MaxMoney = 9999999;

        /// <summary>何枚持っているか（カードID→枚数）。</summary>
        private static readonly Dictionary<int, int> counts = new();
        /// <summary>所持しているチケット（id→枚数）。</summary>
        private static readonly Dictionary<string, int> tickets = new();
        private static long money;
        /// <summary>
        /// Set to true before reading, so a missing or failing file is not read again; values
        /// parsed before an exception are kept.
        /// </summary>
        private static bool loaded;

        /// <summary>一度だけ支払ったキー（PayOnce用）。</summary>
        private static readonly HashSet<string> paid = new();
        public const int WinReward = 500, FirstClearReward = 500;
        /// <summary>報酬が有効か。</summary>
        private static bool rewards;

        /// <summary>カードを最初に受け取った順（id→通し番号）。</summary>
        private static readonly Dictionary<int, long> gotAt = new();
        /// <summary>
        /// Last order number handed out; Load restores it as the largest stored order so new cards
        /// continue after existing ones.
        /// </summary>
        private static long gotSeq;
        /// <summary>受け取ったがまだ見ていない札（NEW表示）。TakeNewで消す。</summary>
        private static readonly HashSet<int> unseen = new();

        private static string FilePath => SaveData.PathOf("collection.json");

        public static long Money { get { Load(); return money; } }
        public static bool RewardsOn { get { Load(); return rewards; } }

        /// <summary>
        /// A negative n spends money but never takes it below 0.
        /// </summary>
        public static void AddMoney(long n) { Load(); money = Math.Max(0, Math.Min(MaxMoney, money + n)); Save(); }

        public static void StartRewards() { Load(); rewards = true; Save(); }   // 報酬をオンにする
        /// <summary>保存ファイルがあるか（先に進めるボタンの有無）。</summary>
        public static bool HasSave => File.Exists(FilePath);

        /// <summary>進行（所持・お金）があるか。新規プレイの確認（破棄するか）に使う。</summary>
        public static bool HasProgress { get { Load(); return money > 0 || counts.Values.Any(v => v > 0) || paid.Count > 0 || tickets.Values.Any(v => v > 0); } }

        /// <summary>新しく最初からはじめる直前に呼ぶ。所持・お金・支払済み・報酬をまっさらにして保存する。
        /// 旧ファイルは json/collection_backup_日時.json へ退避する。
        /// 退避したパスを返す。退避しなかったときは空文字、退避に失敗したときは null（何も消さない）。</summary>
        public static string ResetForNewGame()
        {
            Load();
            string backup = null;
            try
            {
                // A backup is made only when the file exists and writes are allowed; otherwise
                // backup stays null and "" is returned.
                if (File.Exists(FilePath) && !SaveData.ReadOnly)
                {
                    backup = Path.Combine(Path.GetDirectoryName(FilePath), $"collection_backup_{DateTime.Now:yyyyMMdd_HHmmss}.json");
                    // Overwrite is false, so an existing backup with the same second-resolution
                    // name makes Copy throw, and the method returns null before anything is
                    // cleared.
                    File.Copy(FilePath, backup, false);
                }
            }
            catch (Exception e) { UnityEngine.Debug.LogWarning(e); return null; }
            // In read-only mode Save does nothing, so only the in-memory state is reset.
            counts.Clear(); paid.Clear(); tickets.Clear(); gotAt.Clear(); unseen.Clear(); gotSeq = 0;
            money = 0; rewards = false;
            Save();
            return backup ?? "";
        }

        /// <summary>キーごとに一度だけお金を足す。足したらtrue。</summary>
        public static bool PayOnce(string key, long n)
        {
            Load();
            // HashSet.Add returns false for a key already paid, so a repeated key leaves money
            // unchanged and skips the save.
            if (!paid.Add(key)) return false;
            money = Math.Max(0, Math.Min(MaxMoney, money + n));
            Save();
            return true;
        }

        /// <summary>実際に持っている枚数。無ければ0。</summary>
        public static int Real(int id) { Load(); return counts.TryGetValue(id, out int n) ? n : 0; }
        /// <summary>持っている枚数（ゲームで使うのはこれ）。一覧画面は<see cref="Real"/>で本物を見る。</summary>
        public static int Owned(CardDef def) => Edition.PlayerCanUse(def) ? Real(def.Id) : 0;
        /// <summary>受け取れる札か（DBにない札、またはプレイヤーが使える札）。</summary>
        private static bool CanGet(int id) => !CardDB.All.TryGetValue(id, out CardDef d) || Edition.PlayerCanUse(d);
        /// <summary>受け取った順（0＝一度も受け取っていない）。</summary>
        public static long GotOrder(int id) { Load(); return gotAt.TryGetValue(id, out long n) ? n : 0; }
        /// <summary>NEWのぶんを取り出して消す。</summary>
        public static HashSet<int> TakeNew()
        {
            Load();
            // The copy is taken before clearing so the caller still gets the cards; Save runs only
            // when something was actually unseen.
            var cur = new HashSet<int>(unseen);
            if (unseen.Count > 0) { unseen.Clear(); Save(); }
            return cur;
        }

        /// <summary>n枚ぶん増やす。最初の1枚のときだけ受け取った順と未チェックに載せる。</summary>
        private static void Inc(int id, int n)
        {
            int before = counts.TryGetValue(id, out int c) ? c : 0;
            // Zero or negative n changes nothing; Give relies on this to skip cards already held
            // at or above the target.
            if (n <= 0) return;
            counts[id] = before + n;
            // A card that already has an order keeps its original number and is not flagged NEW
            // again.
            if (before == 0 && !gotAt.ContainsKey(id)) { gotAt[id] = ++gotSeq; unseen.Add(id); }
        }

        private static void Load()
        {
            if (loaded) return;
            loaded = true;
            try
            {
                // With no file, money is 0 and every collection stays empty.
                if (!File.Exists(FilePath)) { money = 0; return; }  // 初期金額は0
                var root = (Dictionary<string, object>)Melranex.Json.Parse(File.ReadAllText(FilePath));
                // JSON numbers are read as double, which the type checks expect, and are cast back
                // to long or int.
                money = root.TryGetValue("money", out var m) && m is double d ? (long)d : 0;
                rewards = root.TryGetValue("rewards", out var ra) && ra is bool rb && rb;   // 旧ファイルはオフのまま
                if (root.TryGetValue("paid", out var pd) && pd is List<object> pdl) paid.UnionWith(pdl.OfType<string>());
                if (root.TryGetValue("tickets", out var t) && t is Dictionary<string, object> td)
                    foreach (var kv in td) if (kv.Value is double c) tickets[kv.Key] = (int)c;
                if (root.TryGetValue("cards", out var cs) && cs is Dictionary<string, object> cd)
                    foreach (var kv in cd)
                        if (int.TryParse(kv.Key, out int id) && kv.Value is double c) counts[id] = (int)c;
                if (root.TryGetValue("got", out var gi) && gi is Dictionary<string, object> ge)
                    foreach (var kv in ge)
                        if (int.TryParse(kv.Key, out int id) && kv.Value is double c) gotAt[id] = (long)c;
                if (root.TryGetValue("new", out var nw) && nw is List<object> nl)
                    foreach (object o in nl) if (o is double c) unseen.Add((int)c);
                // Keeps the sequence from reusing order numbers already stored.
                gotSeq = gotAt.Count > 0 ? gotAt.Values.Max() : 0;
            }
            catch (Exception e) { UnityEngine.Debug.LogWarning("collection.json: " + e); }
        }

        private static void Save()
        {
            // Changes still apply in memory while read-only, but they are not written.
            if (SaveData.ReadOnly) return;
            try
            {
                // JSON object keys must be strings, so int ids are written as text; Load turns
                // them back with int.TryParse.
                var cs = counts.ToDictionary(kv => kv.Key.ToString(), kv => (object)kv.Value);
                var root = new Dictionary<string, object> { ["money"] = (double)money, ["cards"] = cs, ["rewards"] = rewards,
                    ["paid"] = paid.Cast<object>().ToList(),
                    ["tickets"] = tickets.ToDictionary(kv => kv.Key, kv => (object)(double)kv.Value),
                    ["got"] = gotAt.ToDictionary(kv => kv.Key.ToString(), kv => (object)(double)kv.Value),
                    ["new"] = unseen.Select(x => (object)(double)x).ToList() };
                File.WriteAllText(FilePath, Melranex.Json.Write(root));
            }
            catch (Exception e) { UnityEngine.Debug.LogWarning(e); }
        }

        /// <summary>各カードの枚数を、idsに出てくる回数まで増やす（受け取れない札は除く）。</summary>
        public static void Give(IEnumerable<int> ids)
        {
            Load();
            // Example: ids [5,5,7] with one copy of 5 held gives 5 one more card (2−1) and 7 one
            // card. With three copies of 5 held, 2−3 is −1, which Inc ignores. Ids that fail
            // CanGet are dropped before grouping.
            foreach (var g in ids.Where(CanGet).GroupBy(x => x))
            {
                int have = counts.TryGetValue(g.Key, out int c) ? c : 0;
                Inc(g.Key, g.Count() - have);
            }
            Save();
        }

        /// <summary>チケットの所持枚数。</summary>
        public static int Tickets(string id) { Load(); return tickets.TryGetValue(id, out var n) ? n : 0; }
        /// <summary>チケット枚数を増減する。</summary>
        public static void AddTicket(string id, int n) { Load(); tickets[id] = Math.Max(0, Tickets(id) + n); Save(); }

        /// <summary>チケットをn枚使い、1枚ごとに候補から1枚引いて増やす。引いたカードはopenedに入る。
        /// 残数不足・候補なしはfalse。</summary>
        public static bool UseTicket(TicketDef t, int n, Random rnd, out List<List<CardDef>> opened)
        {
            Load();
            opened = new();
            // All checks run before anything is deducted. A non-empty pool means Draw cannot
            // return null in the loop.
            if (n <= 0 || Tickets(t.Id) < n || t.Pool.Count == 0) return false;
            // The key exists here because Tickets returned at least n, which is at least 1.
            tickets[t.Id] -= n;
            for (int k = 0; k < n; k++)
            { CardDef d = t.Draw(rnd); Inc(d.Id, 1); opened.Add(new List<CardDef>{d}); }
            Save();
            return true;
        }

        public static void AddCard(int id, int n)
        {
            // CanGet only reads CardDB and Edition, so it can run before Load.
            if (!CanGet(id)) return;
            Load();
            Inc(id, n);
            Save();
        }

        /// <summary>パックをpacks個買って開ける。お金が足りなければfalse。</summary>
        public static bool Buy(PackDef p, int packs, Random rnd, out List<List<CardDef>> opened)
        {
            Load();
            opened = new List<List<CardDef>>();
            // Casting to long before multiplying keeps a large price×packs from overflowing int.
            long cost = (long)p.Price * packs;
            // When packs is 0 the cost is 0, so the call succeeds and opens no cards.
            if (money < cost) return false;
            // No clamp is needed because cost is at most money, so the result stays at or above 0.
            money -= cost;
            for (int k = 0; k < packs; k++)
            {
                List<CardDef> pick = p.Open(rnd);
                foreach (CardDef d in pick) Inc(d.Id, 1);
                opened.Add(pick);
            }
            Save();
            return true;
        }
    }
}
