/*
 * Player holds one side's card zones, clock, mana bookkeeping and loss state. Paying mana raises
 * ManaUsed instead of tapping cards, so UntappedMana is the usable mana cards minus ManaUsed. A
 * master card in the mana zone counts only while MasterReady is set. ListOf maps a Zone to the
 * matching list.
 */
using System.Collections.Generic;
using System.Linq;

namespace Melranex
{
    /// <summary>1人分のデッキ・ゾーン・リソース（マナ/シールド/クロック）。</summary>
    public class Player
    {
        public int OwnTurns;
        public readonly int Index;
        public string Name;
        public IAgent Agent;
        public Game Game;

        public readonly List<Card> Deck = new List<Card>();
        public readonly List<Card> Hand = new List<Card>();
        public readonly List<Card> Battle = new List<Card>();
        public readonly List<Card> Mana = new List<Card>();
        public readonly List<Card> Shields = new List<Card>();
        public readonly List<Card> Grave = new List<Card>();
        public readonly List<Card> Exile = new List<Card>();
        public readonly List<Card> Spells = new List<Card>();
        /// <summary>自分のバトルゾーンとアクションフィールドのカード。</summary>
        public IEnumerable<Card> AbilitySources => Battle.Concat(Spells);

        /// <summary>クロック（分）。-1=未開始。</summary>
        public int Clock = -1;
        public const int ClockMax = 360;
        public bool MasterReady = true;
        public bool ChargedThisTurn;
        public bool ChooseMana;
        public bool Lost;
        public string LoseReason;
        public Card MasterCard;
        public bool MasterGhost;
        public int ManaUsed;

        public Player(int i, string name) { Index = i; Name = name; }

        /// <summary>クロックの表示（未開始なら空）。</summary>
        public string ClockText => Clock < 0 ? "" : FormatClock(Clock);
        /// <summary>分を AM/PM の 12 時間表記にする（0 は PM11:00 に当たる）。</summary>
        public static string FormatClock(int m)
        {
            // Example: minute 0 maps to 1380 and shows PM11:00; 60 wraps to 0 and shows AM12:00;
            // ClockMax 360 maps to 300 and shows AM5:00.
            int t = (1380 + m) % 1440;
            int h = t / 60, mi = t % 60;
            // Hours 0 and 12 are both shown as 12.
            return (h >= 12 ? "PM" : "AM") + ((h % 12 == 0) ? 12 : h % 12) + ":" + mi.ToString("00");
        }

        /// <summary>使用可能なマナ</summary>
        public IEnumerable<Card> ManaCards => Mana.Where(m => MasterReady || !m.InMasterZone);
        public int ManaMax => Mana.Count;
        /// <summary>
        /// Clamped at zero, e.g. 3 usable cards with ManaUsed 5 give 0.
        /// </summary>
        public int UntappedMana => System.Math.Max(0, ManaCards.Count() - ManaUsed);

        public override string ToString() { return Name; }

        public List<Card> ListOf(Zone z)
        {
            switch (z)
            {
                case Zone.Deck: return Deck;
                case Zone.Hand: return Hand;
                case Zone.Battle: return Battle;
                case Zone.Mana: return Mana;
                case Zone.Shield: return Shields;
                case Zone.Grave: return Grave;
                case Zone.Exile: return Exile;
                case Zone.SpellField: return Spells;
                // Zones not listed here give null.
                default: return null;
            }
        }
    }
}
