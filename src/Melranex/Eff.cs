/*
 * These types describe effects that cards grant. A StaticGrant is a keyed effect with a base
 * amount, an optional multiplier and an applicability test. An AutoGrant is a triggered effect
 * with an event name, a match test, an action, a readiness check and a label. StaticKinds holds
 * the string keys. Keywords are mapped onto the same keys, so a granted keyword and a static
 * effect share one lookup.
 */
using System;

namespace Melranex
{
    public class StaticGrant
    {
        public string Kind;
        public int N = 1;
        /// <summary>N に掛ける倍率（null なら倍率なし）。</summary>
        public Func<Game, Card, int> Mult;
        public Func<Game, Card, Card, bool> Applies;
        /// <summary>
        /// Example: N = 2 with a multiplier returning 3 gives 6; a multiplier returning 0 gives 0;
        /// without Mult the result is N.
        /// </summary>
        public int NOf(Game g, Card src) { return Mult == null ? N : N * Mult(g, src); }
        /// <summary>倍率が 0 以下なら効果なし。</summary>
        public bool On(Game g, Card src) { return Mult == null || Mult(g, src) > 0; }
    }

    public class AutoGrant
    {
        public string Event;
        public Func<Game, Card, Card, bool> Match;
        public Action<Ctx> Run;
        public Func<Ctx, bool> Ready;
        public bool SelfOnly;
        public string Label;
    }

    /// <summary>付与・静的効果の種類。</summary>
    public static class StaticKinds
    {
        public const string Power = "power";
        public const string Break = "break";
        public const string Blocker = "blocker";
        public const string Slayer = "slayer";
        public const string Speed = "speed";
        public const string AttackUntapped = "attackUntapped";
        public const string CantAttackPlayer = "cantAttackPlayer";
        public const string Unblockable = "unblockable";
        public const string CantBeAttacked = "cantBeAttacked";
        public const string NoSummon = "noSummon";
        public const string NoSpell = "noSpell";
        public const string NoAttack = "noAttack";
        public const string CostDown = "costDown";
        public const string SummonCostDown = "summonCostDown";
        public const string NoEnter = "noEnter";
        public const string NoPlay = "noPlay";
        public const string Regen = "regen";
        public const string WinAll = "winAll";
        public const string Untargetable = "untargetable";
        public const string IgnoreNoAttack = "ignoreNoAttack";
        public const string PowerUpDouble = "powerUpDouble";
        public const string SubDestroy = "subDestroy";
        public const string BreakToGrave = "breakToGrave";

        public const string CantAttack = "cantAttack";
        public const string MustAttack = "mustAttack";
        public const string UntapAfterBlock = "untapAfterBlock";
        public const string DestroyAfterBattle = "destroyAfterBattle";
        public const string DestroyAfterAttackPlayer = "destroyAfterAttackPlayer";
        public const string ToHand = "toHand";
        public const string ToMana = "toMana";

        /// <summary>プレイヤーを対象とする種別か。</summary>
        public static bool IsPlayerKind(string k) =>
            k == NoSummon || k == NoSpell || k == NoAttack || k == CostDown || k == SummonCostDown
            || k == NoEnter || k == NoPlay;

        /// <summary>キーワード名を静的効果キーに写す。</summary>
        public static string OfKeyword(string kw)
        {
            // Three keywords map onto the Blocker, Slayer and Speed keys; any other keyword
            // becomes "kw:" followed by its name.
            switch (kw)
            {
                case "防御結界": return Blocker;
                case "死への誘い": return Slayer;
                case "速攻": return Speed;
                default: return "kw:" + kw;
            }
        }
    }

}
