/*
 * Holds the data shapes for card abilities: selection filters, payment costs, the ability record,
 * and lookup info for events and effects. It also handles saved decks, from rule checks and master
 * choice to JSON conversion and automatic deck building. Story presets call Decks.Auto with fixed
 * seeds, which fills a DeckList in priority order and then picks its master through
 * DeckList.PickMaster. Validate and PickMaster read card data only from CardDB.All.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Melranex
{
    public static partial class CustomCards
    {
        public class CounterKind { public string Name, Icon; }
    }

    public class Sel
    {
        public int PowerMax, CostMax;           // コスト/パワー以下
        public bool CivNot, RaceNot, KwNot;     // 種類/種族/能力を含まないもの
        public bool NotSameName;
        public bool ExSelf;                     // ~を除く
        public int ExCost;
        public bool Itself;                     // ~自身
        public int CounterMin;

        /// <summary>
        /// MemberwiseClone is enough here because every field is a value type or an immutable
        /// string, so the copy can be edited without touching the original.
        /// </summary>
        public Sel Clone() { return (Sel)MemberwiseClone(); }
        public string Mode = "choose";
        public string Owner = "opp";
        public int Count = 1;
        public string Civ = "";
        public string Race = "", Kw = "", Type = "any", Tap = "";
        public string ExName = "";
        public string NameHas = "";
        public string Counter = "";
    }

    public class AutoCost
    {
        public int PowerMax, CostMax;              // コスト/パワー以下
        public bool CivNot, RaceNot, KwNot;        // 種類/種族/能力を含まないもの
        public int CounterMin;

        public AutoCost Clone() { return (AutoCost)MemberwiseClone(); }
        public string Kind = "mana";     // 代償の種類
        public int X = 1;                // 個数
        public string Civ = "";          // 種類の絞り込み
        public string Race = "", Kw = "", Type = "any", Tap = "";        // 種族・能力・タイプ・タップ状態の絞り込み
        public string Counter = "";      // 支払うカウンター
    }

    public class AutoAbility
    {
        public int WPowerMax, WCostMax;
        public bool WCivNot, WRaceNot, WKwNot, WNotSameName;

        public bool Linked;
        public int TurnLimit;
        public bool ForOpp;

        /// <summary>
        /// MemberwiseClone alone would leave both objects sharing the same Sel objects and Costs
        /// list, so each one is replaced with its own copy below.
        /// </summary>
        public AutoAbility Clone()
        {
            var c = (AutoAbility)MemberwiseClone();
            c.Sel = Sel.Clone();
            c.CondSel = CondSel.Clone();
            // A null PerSel is replaced on the copy by the same all/me default that the field
            // starts with.
            c.PerSel = (PerSel ?? new Sel { Mode = "all", Owner = "me" }).Clone();
            // Each cost is cloned one by one, so the new list holds new AutoCost objects, not the
            // original ones.
            c.Costs = Costs.Select(x => x.Clone()).ToList();
            return c;
        }
        public string Who = "self";      // 誰が: self=自分/ each=それぞれ/ opp=相手だけ
        public string WCiv = "";
        public string WRace = "";
        public string WKw = "";
        public string WTap = "";
        public string Event = "enter";   // 誘発するイベント
        public string Effect = "draw";   // 効果のキー
        public Sel Sel = new Sel();      // 指定
        public int X = 1;                // 数
        public string StaticKind = "blocker"; // 常時効果の種類
        public int StaticN = 1000;
        public string Player = "opp";
        public List<AutoCost> Costs = new List<AutoCost>(); // 支払い
        public string Cond = "";         // 条件
        public int CondX = 2;
        public Sel CondSel = new Sel { Mode = "all", Owner = "me" }; // 条件に合う指定
        public string Per = "";
        public int PerX = 1;
        public Sel PerSel = new Sel { Mode = "all", Owner = "me" };
        public string Counter = "飛倉の破片"; // カウンターの名前
        public bool Delayed = false;
    }

    /// <summary>AutoAbility の Event の情報（リファレンス・UI・AI から参照）</summary>
    public class AutoEventInfo
    {
        public string Key;      // AutoAbility.Event の値
        public string Label;    // 短い名前
        public string Text;     // タイミング説明
        public bool Phase;
    }
    
    /// <summary>AutoAbility の Effect の情報（リファレンス・UI・AI から参照）</summary>
    public class AutoEffectInfo
    {
        public string Key;      // AutoAbility.Effect の値
        public string Label;    // 短い名前
        public string Group;    // 表示分類
        public string Zone;
        public string FixedType;
        public string Verb;     // 効果文の結び
        public string Target = "none"; // 指定の既定
        public int XDef = 1;   // 数値の既定
        public int XMin = 1, XMax = 5, XStep = 1; // 数値の最小・最大・刻み幅
        public string DefOwner = "opp"; // "me"/"opp"/""
        public bool Harmful;
        public bool HasX;
        public bool HasStatic;
        public bool HasPlayer;
        public bool OwnerChoice;
        public double Ai = 1;   // AI の価値の重み
    }

    public partial class DeckList
    {
        public string Name;
        public bool Preset;
        public int Master;         // マスターカードの id（0 = 設定なし）
        public string AiType = ""; // AI の「動き方」
        public int AiLevel = 0;    // AI レベル

        /// <summary>
        /// Card ids, with one entry per copy; a card run three times appears three times.
        /// </summary>
        public List<int> Cards = new List<int>();
        public DeckList Clone()
        {
            // Cards is copied into a new list so that editing the copy's deck leaves this deck
            // unchanged.
            return new DeckList { Name = Name, Cards = Cards.ToList(), Master = Master, AiType = AiType, AiLevel = AiLevel, Owner = Owner };
        }
        public string Owner = "";
        public bool HasIllegal
        {
            get
            {
                // Ids missing from CardDB.All are skipped here rather than counted as illegal.
                return Cards.Any(id => CardDB.All.TryGetValue(id, out CardDef cc) && CustomCards.IsIllegal(cc));
            }
        }

        /// <summary>
        /// Returns the first failing rule as a user-facing message, or null when the deck passes;
        /// size is checked first, then copy limits, then the master.
        /// </summary>
        public string Validate()
        {
            if (Cards.Count != Rules.DeckSize) return $"デッキはちょうど{Rules.DeckSize}枚にしてください（現在{Cards.Count}枚）";
            // Groups identical ids and takes the first card whose count is over Rules.MaxCopies,
            // so only one offending card is reported.
            var over = Cards.GroupBy(c => c).FirstOrDefault(gp => gp.Count() > Rules.MaxCopies);
            if (over != null) return $"{CardDB.Get(over.Key).Name} が{Rules.MaxCopies}枚を超えています";
            if (Master != 0)
            {
                // A master must be a card in this deck, be known to CardDB.All, and be a creature;
                // 0 skips the check.
                if (!Cards.Contains(Master) || !(CardDB.All.TryGetValue(Master, out CardDef c) && c.IsCreature))
                    return "マスターはデッキの中のブレイカーにしてください";
            }
            return null;
        }

        /// <summary>
        /// マスターを決める。preferred がデッキの中のブレイカーならそれ、でなければコストの高い（同じならパワーの高い）ブレイカー。無ければ 0。
        /// </summary>
        public static int PickMaster(IEnumerable<int> ids, int preferred = 0)
        {
            // Duplicates and unknown ids are dropped, and only creatures can be chosen.
            var defs = ids.Distinct().Where(id => CardDB.All.ContainsKey(id)).Select(id => CardDB.All[id]).Where(d => d.IsCreature).ToList();
            if (defs.Any(d => d.Id == preferred)) return preferred;
            // For example, two cost-7 creatures with power 5000 and 6000 give the 6000 one; if
            // cost and power are both equal, the lower Id wins.
            var best = defs.OrderByDescending(d => d.Cost).ThenByDescending(d => d.Power).ThenBy(d => d.Id).FirstOrDefault();
            return best != null ? best.Id : 0;
        }

        /// <summary>
        /// Card ids are boxed into a List&lt;object&gt;, and a null AiType or Owner is written as
        /// an empty string.
        /// </summary>
        public Dictionary<string, object> ToJson() => new Dictionary<string, object>
        {
            ["name"] = Name,
            ["cards"] = Cards.Cast<object>().ToList(),
            ["master"] = Master,
            ["aiType"] = AiType ?? "",
            ["aiLevel"] = AiLevel,
            ["owner"] = Owner ?? ""
        };
        /// <summary>
        /// Numbers are read as double and cast to int, matching ToJson's number fields after a JSON
        /// round trip. "name" and "cards" are cast without checks, so they must be present.
        /// </summary>
        public static DeckList FromJson(Dictionary<string, object> d) => new DeckList
        {
            Name = (string)d["name"],
            Cards = ((List<object>)d["cards"]).Select(o => (int)(double)o).ToList(),
            Master = d.TryGetValue("master", out object m) && m is double md ? (int)md : 0, // 旧セーブにはキー無しなので無しの時は 0
            AiType = d.TryGetValue("aiType", out object a) ? (a as string ?? "") : "",
            AiLevel = d.TryGetValue("aiLevel", out object al) && al is double ald ? (int)ald : 0,
            Owner = d.TryGetValue("owner", out object ow) ? (ow as string ?? "") : ""
        };
    }

    /// <summary>既製デッキ（ストーリー用プリセット）。</summary>
    public static class StoryDeckDefaults
    {
        /// <summary>
        /// Builds fresh DeckList objects on each call; the fixed seeds make the result repeat for
        /// the same card data.
        /// </summary>
        public static List<DeckList> All() => new List<DeckList>
        {
            Decks.Auto("霖之助のデッキ", new[]{Civ.Water, Civ.Nature}, 44),
            Decks.Auto("チルノのデッキ", new[]{Civ.Water}, 38, "チルノ"),
            Decks.Auto("美鈴のデッキ", new[]{Civ.Fire, Civ.Nature}, 7, "紅美鈴"),
            Decks.Auto("パチュリーのデッキ", new[]{Civ.Water, Civ.Fire}, 4, "パチュリー"),
            Decks.Auto("レミリアのデッキ", new[]{Civ.Fire, Civ.Darkness}, 152, "レミリア"),
            Decks.Auto("ルーミアのデッキ", new[]{Civ.Darkness}, 37, "ルーミア"),
        };
    }

    public static class Decks
    {
        /// <summary>選んだ文明 1-2 種からデッキを自動構築する。</summary>
        public static DeckList Auto(string name, IList<Civ> civs, int seed, string ace = null)
        {
            // A seeded Random makes the shuffles below repeatable for the same seed and the same
            // CardDB.All order.
            var rnd = new System.Random(seed);
            // Evolution cards are kept out of the general pools; they can only enter through the
            // ace steps.
            var lib = CardDB.All.Values.Where(d => d.Type != CardType.Evolution).ToList();
            // OrderBy on a random key shuffles the cards of the chosen civilizations.
            var pool = lib.Where(d => civs.Contains(d.Civ)).OrderBy(d => rnd.Next()).ToList();
            var rest = lib.Where(d => !civs.Contains(d.Civ)).OrderBy(d => rnd.Next()).ToList();
            var deck = new DeckList { Name = name };
            // エース: 指定名を含むクリーチャーを主軸に
            var aces = string.IsNullOrEmpty(ace) ? new List<CardDef>()
                : CardDB.All.Values.Where(d => d.IsCreature && (d.Name ?? "").Contains(ace)).ToList();
            // Adds cards from cheapest to most expensive, up to the given number of copies each.
            // It stops once the deck is full and caps each id at Rules.MaxCopies across all calls.
            // For example, with a cap of 4, a card already added 3 times gets only one more copy.
            void Add(IEnumerable<CardDef> src, int copies)
            {
                foreach (var d in src.OrderBy(d => d.Cost))
                    for (int c = 0; c < copies && deck.Cards.Count < Rules.DeckSize; c++)
                        if (deck.Cards.Count(x => x == d.Id) < Rules.MaxCopies) deck.Cards.Add(d.Id);
            }
            Add(aces.Where(d => d.Type != CardType.Evolution), 4);
            // Each evolution ace gets 3 copies, plus up to 4 creatures of the race named by its
            // custom race setting, with 2 copies each.
            foreach (var evo in aces.Where(d => d.Type == CardType.Evolution))
            {
                Add(new[] { evo }, 3);
                // エースの種族を持つ進化元を足す
                var race = evo.Custom != null && evo.Custom.EvoKind == "race" ? evo.Custom.EvoValue : null;
                if (!string.IsNullOrEmpty(race))
                    Add(lib.Where(d => d.IsCreature && d.HasRace(race) && !aces.Contains(d))
                        .OrderBy(d => civs.Contains(d.Civ) ? 0 : 1).Take(4), 2);
            }
            // Add stops at Rules.DeckSize, so these steps fill the deck in priority order:
            // non-creatures, core creatures, the rest of the chosen civilizations, then other
            // civilizations. The deck ends short only if the library runs out.
            Add(pool.Where(d => !d.IsCreature).Take(4), 2);              // 呪文・非クリーチャー優先
            Add(pool.Where(d => d.IsCreature).Take(9), 3);               // 主動クリーチャー
            Add(pool, 4);                                                // 残りを拾う（文明内）
            Add(rest.Where(d => d.IsCreature), 2);                       // 文明外で不足分を埋める
            Add(rest, 4);
            deck.Cards.Sort();
            // Prefers the costliest non-evolution ace and falls back to the first ace, which may
            // be an evolution.
            var bestAce = aces.Where(d => d.Type != CardType.Evolution)
                                  .OrderByDescending(d => d.Cost).FirstOrDefault() ?? aces.FirstOrDefault();
            // The ace becomes master only if it made it into the deck; otherwise PickMaster
            // chooses the costliest creature in the deck.
            deck.Master = bestAce != null && deck.Cards.Contains(bestAce.Id) ? bestAce.Id : DeckList.PickMaster(deck.Cards);
            return deck;
        }
    }
}
