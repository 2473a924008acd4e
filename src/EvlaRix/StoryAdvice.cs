/*
 * Holds the defeat advice table and chooses one line after a loss. The table starts from built-in
 * defaults, each with a fixed key, and Load overlays text, weight and on/off from advice.json by
 * matching keys; Save writes every entry back. Pick takes the condition keys the caller found true
 * and keeps enabled, non-blank entries whose key is in that set or begins with "always". It
 * returns one of the two heaviest at random, reading the static list, so unsaved in-memory edits
 * already affect it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace EvlaRix
{
    public class DuelStats
    {
        public bool Won;                 // 自分が勝った
        public int MyTurns;
        public int Summons;              // 自分が出したブレイカー
        public int Kills;                // 倒した相手ブレイカー
        public int MyShields;
        public int Bombs;                // 食らいボムが発動した数
        public int Spells;               // 使った魔法
        public bool MasterPlayed;        // マスターを出した
        public bool FinishedByEx;
        public int OppBombs;             // 相手のデッキの食らいボムの枚数
        public int MyShieldsBroken;
        public int HandAtEnd;            // 終了時の手札
        public bool BigSummon;
        public bool ExSummon;
        public bool DeclaredSpell;
        public bool OppMasterPlayed;     // 相手がマスターを出した
    }
    /// <summary>
    /// 負けた時にワンポイントアドバイスを出す共通の仕組み。
    /// アドバイスは文ごとに「出す条件」と「重み」を持ち、デバッグ画面で編集できる。
    /// 当てはまる物のうち、重みの高い 2 つから 1 つを出す。
    /// </summary>
    public static class StoryAdvice
    {
        public class Entry
        {
            /// <summary>
            /// Compared with Pick's matched keys and with the file's "key" field; a key starting
            /// with "always" makes the entry a candidate every time.
            /// </summary>
            public string Key;      // 編集で変わらない目印
            public string Label;    // 出す条件
            public string Text;     // アドバイスの文（平文で書く）
            public double Weight;   // 重み（出やすさ）
            public bool On = true;  // 使うかどうか
        }
        /// <summary>
        /// Shared and mutated in place by the editor; Pick reads it directly.
        /// </summary>
        public static readonly List<Entry> All = new List<Entry>();

        // 初めの条件一覧。advice.json で書き換えなければこれが使われる。
        public static List<Entry> Defaults() => new List<Entry>
        {
            E("lowMana", "霊力のチャージが少なかった（5ターン以上で、霊力がターン数より少ない）", 3.0,
              "霊力のチャージが少なかったようです。序盤は毎ターン1枚チャージして、霊力を増やしましょう。"),
            E("rushed", "早いうちにシールドを削られた（12ターン以内にシールドが0枚）", 2.6,
              "早いうちにシールドを削られました。「防御結界」を持つブレイカーで、相手の攻撃をブロックしましょう。"),
            E("handLeft", "手札がたくさん残った（6枚以上）", 2.4,
              "手札が多く残っていました。霊力が足りる時は、ブレイカーを場に出して相手より先に盤面を作りましょう。"),
            E("oppMoreMana", "相手の方が霊力が多かった（3枚以上の差）", 2.2,
              "相手の方が霊力が多く、大きなブレイカーを先に出されました。チャージを忘れずに、霊力で負けないようにしましょう。"),
            E("oppWide", "相手の場のブレイカーが多かった（2体以上の差）", 2.1,
              "相手の場のブレイカーが多くなっていました。休息状態の相手のブレイカーを攻撃して倒し、数を減らしましょう。"),
            E("oppBig", "相手にパワーの高いブレイカーがいた（6000以上）", 2.0,
              "相手のパワーの高いブレイカーに押されました。除去のアクションや、休息状態の時を狙ったバトルで倒しましょう。"),
            E("keepBlocker", "防御結界のブレイカーが場にいないまま、シールドが1枚以下になった", 1.8,
              "防御結界のブレイカーは攻撃に出さず、守りに残しておくと、とどめを防げます。"),
            E("noMaster", "マスターをプレイしなかった（6ターン以上）", 1.7,
              "マスターをプレイしませんでした。霊力がたまったら、マスターを場に出すと一気に有利になります。"),
            E("noBlockerDeck", "デッキに防御結界のブレイカーが無い", 1.6,
              "デッキに「防御結界」を持つブレイカーがありません。何枚か入れると、相手の攻撃を止めやすくなります。"),
            E("vsControl", "相手のデッキが防御型", 1.5,
              "この相手は守りが堅く、場を固めてから攻めてきます。２Hitブレイクや「防御結界に阻まれない」ブレイカーで、守りを抜けましょう。"),
            E("vsAggro", "相手のデッキが攻撃型", 1.5,
              "この相手はどんどんシールドを狙ってきます。序盤から軽いブレイカーを出して、防御結界で守りながら戦いましょう。"),
            E("fewBombs", "デッキの食らいボムが2枚以下", 1.0,
              "食らいボムのカードを入れておくと、シールドをブレイクされた時に逆転のチャンスが生まれます。"),
            E("always1", "いつも（当てはまる物が少ない時）", 0.5,
              "パック購入でカードを集めて、デッキ構築でデッキを強くしてから、もう一度挑戦してみましょう。"),
            E("always2", "いつも（当てはまる物が少ない時）", 0.4,
              "カードにマウスを乗せると詳細が見られます。相手のブレイカーの能力を確かめてから攻撃しましょう。"),
        };
        static Entry E(string k, string l, double w, string t) => new Entry { Key = k, Label = l, Weight = w, Text = t };

        static string FilePath => Path.Combine(Plat.JsonDir, "advice.json");
        /// <summary>
        /// Set before the file is read, so a failed parse is not retried unless force is passed.
        /// </summary>
        static bool loaded;

        public static void Load(bool force = false)
        {
            if (loaded && !force) return;
            loaded = true;
            // Starting from defaults means entries missing from the file keep their built-in
            // values, and the file can never add new entries.
            All.Clear();
            All.AddRange(Defaults());
            try
            {
                if (!File.Exists(FilePath)) return;
                // Expects a JSON array of objects; any other shape throws, is caught below, and
                // leaves defaults plus whatever entries were already applied.
                foreach (Dictionary<string, object> k in (List<object>)Melranex.Json.Parse(File.ReadAllText(FilePath)))
                {
                    string key = k.TryGetValue("key", out var v) ? v as string : null;
                    var e = All.FirstOrDefault(x => x.Key == key);
                    if (e == null) continue;
                    // Each field is applied only when its value has the expected type; other
                    // values are ignored one by one.
                    if (k.TryGetValue("text", out v) && v is string s) e.Text = s;
                    if (k.TryGetValue("weight", out v) && v is double d) e.Weight = d;
                    if (k.TryGetValue("on", out v) && v is bool b) e.On = b;
                }
            }
            catch (Exception ex) { Debug.LogWarning("advice.json: " + ex); }
        }

        /// <summary>
        /// Writes every entry, including unchanged defaults, as key/text/weight/on objects.
        /// </summary>
        public static void Save()
        {
            try
            {
                File.WriteAllText(FilePath,
                    Melranex.Json.Write(All.Select(e => (object)new Dictionary<string, object>
                    {
                        { "key", e.Key }, { "text", e.Text }, { "weight", e.Weight }, { "on", e.On },
                    }).ToList()));
            }
            catch (Exception ex) { Debug.LogWarning(ex); }
        }

        // 当てはまった条件から、重みの高い 2 つの中からランダムに 1 文選ぶ
        public static string Pick(ICollection<string> matched)
        {
            Load();
            // Example: matched {lowMana, oppBig} gives candidates weighted 3.0, 2.0, 0.5 and 0.4,
            // so lowMana or oppBig is shown, each half the time; with nothing matched, only the
            // two always entries remain.
            var list = All
                .Where(e => e.On && !string.IsNullOrWhiteSpace(e.Text) &&
                            (matched.Contains(e.Key) || e.Key.StartsWith("always")))
                .OrderByDescending(e => e.Weight)
                .Take(2)
                .ToList();
            // Reached when every candidate is switched off or blank.
            if (list.Count == 0)
                return "もう一度挑戦してみましょう。";
            // The int overload of Random.Range excludes its upper bound, so the index is 0 or 1.
            return list[UnityEngine.Random.Range(0, list.Count)].Text;
        }
    }
}
