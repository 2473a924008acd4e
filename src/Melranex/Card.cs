/*
 * Card tracks one in-game copy of a CardDef: its owner, zone, tap and freeze state, counters, the
 * cards under it, modifiers, and how often each ability has been used this turn. Keyword checks
 * combine the definition's own keywords with static grants looked up through the owner's game.
 * Each instance takes a unique id from one shared counter.
 */
using System.Collections.Generic;
using System.Linq;

namespace Melranex
{
    /// <summary>カードに重ねる修正。</summary>
    public class Mod
    {
        public int Power;
        public int AttackPower;
        public string Flag;
        public int PowerAttacker;
        public int Value;
    }

    /// <summary>場に出たカード。CardDef への参照＋ゲーム中の状態。</summary>
    public class Card
    {
        /// <summary>
        /// The constructor increments this atomically before reading it, so the first card created
        /// gets Uid 2.
        /// </summary>
        static int nextUid = 1;
        public readonly int Uid;
        public readonly CardDef Def;
        public Player Owner;
        public Player TrueOwner;
        public Zone Zone;
        private bool tapped;
        /// <summary>
        /// Reading gives true while frozen even if the stored flag is false; setting changes only
        /// the stored flag.
        /// </summary>
        public bool Tapped { get { return tapped || Frozen == "freeze"; } set { tapped = value; } }
        public bool Attacking;
        public bool Revealed;
        public bool FromMaster;
        public bool IsMaster;
        public bool Fighting;
        public int FrozenTurns;
        public int RegenUsed;
        public bool InMasterZone => IsMaster && Zone == Zone.Mana;
        /// <summary>
        /// A mana card left tapped. Paying raises Player.ManaUsed and taps no mana card.
        /// </summary>
        public bool Spent => Zone == Zone.Mana && Tapped;
        public string Mask = "";
        /// <summary>"freeze" の間はタップ状態として扱い、解除時にタップ状態を残す。</summary>
        private string frozen = "";
        public string Frozen
        {
            get { return frozen; }
            set
            {
                if (frozen == "freeze" && value != "freeze") tapped = true;
                // A null assignment is stored as the empty string, so Frozen never returns null.
                frozen = value ?? "";
            }
        }
        public int SummonTurn = -1;
        public int CharismaUntil = -1;
        public int EndureCount;
        public readonly Dictionary<string, int> Counters = new Dictionary<string, int>();
        public readonly List<Card> Under = new List<Card>();
        public readonly List<Mod> Mods = new List<Mod>();
        /// <summary>ターン単位能力の使用回数: 能力キー → (その回数を数えたターン, 回数)。</summary>
        public readonly Dictionary<object, (int Turn, int N)> AutoUses = new Dictionary<object, (int, int)>();
        public bool Staged;
        public bool AddedShield;
        public int MoveStamp;

        public int CounterCount(string name)
        {
            // A counter that was never set reads as 0.
            int v; return Counters.TryGetValue(name, out v) ? v : 0;
        }

        public int AutoUsesThisTurn(object ability, int turn)
        {
            // An entry recorded in an earlier turn counts as zero, so counts start over each turn
            // without the dictionary being cleared.
            return AutoUses.TryGetValue(ability, out var u) && u.Turn == turn ? u.N : 0;
        }

        public void CountAutoUse(object ability, int turn)
        {
            // Example: an entry (3, 2) called with turn 3 becomes (3, 3); called with turn 4 it
            // becomes (4, 1).
            AutoUses[ability] = (turn, AutoUsesThisTurn(ability, turn) + 1);
        }

        public Card(CardDef d, Player owner)
        {
            Uid = System.Threading.Interlocked.Increment(ref nextUid);
            Def = d;
            Owner = owner;
        }
        public CardScript Script => Scripts.Get(Def.Id);
        public bool InBattle => Zone == Zone.Battle;
        public bool OnSpellField => Zone == Zone.SpellField;
        public bool OnField => Zone == Zone.Battle || Zone == Zone.SpellField;

        public bool HasFlag(string f) { return Mods.Any(m => m.Flag == f); }
        public string DisplayName => Def.Name;

        public bool HasKw(string kw)
        {
            // Keywords from the definition count in every zone; granted ones are looked up under
            // the key StaticKinds.OfKeyword gives.
            if (Def.Has(kw)) return true;
            // バトルゾーンにいる間は静的効果で付与されたキーワードも見る
            if (InBattle && Owner?.Game != null
                && Owner.Game.HasStatic(this, StaticKinds.OfKeyword(kw))) return true;
            return false;
        }
        public override string ToString() { return Def.Name; }
    }
}
