/*
 * Gives CPU heuristics a rough score for cards and for effects. Of scores one card, and the Ctx
 * functions build on it to score tap, attack, bounce and removal effects. They return a negative
 * value when the effect would do nothing useful now.
 */
using System;
using System.Linq;

namespace Melranex
{
    /// CPU が使うカードと効果の見込み価値。
    public static class AiValue
    {
        /// <summary>
        /// Null scores 0 and a spell scores 1.5 + 0.4 × cost. A creature scores live power when in
        /// battle, otherwise printed power, divided by 1000, plus keyword bonuses and penalties,
        /// with a floor of 0.5. Example: a plain 3000-power creature scores 3.0 plus its AiBonus.
        /// </summary>
        public static double Of(Game g, Card c)
        {
            if (c == null) return 0;
            var d = c.Def;
            if (d.Type == CardType.Spell) return 1.5 + d.Cost * 0.4;
            double v = (c.InBattle && g != null ? g.Power(c, false) : d.Power) / 1000.0
                     + (d.Has("２Hitブレイク") ? 1.5 : 0)
                     + (c.HasKw("防御結界") ? 1 : 0)
                     + d.PowerAttacker / 2000.0;
            var sc = c.Script;
            if (sc.Unblockable != null) v += 1.2;
            if (sc.CantAttack) v -= 1.0;
            if (sc.CantAttackPlayer) v -= 0.5;
            if (c.HasKw("死への誘い")) v += 1.5;
            if (d.Has("３Hitブレイク")) v += 2.5;
            if (d.Type == CardType.Evolution) v += 1;
            return Math.Max(0.5, v + sc.AiBonus);
        }
        /// 自分の攻撃可能なクリーチャー数。
        private static int Ready(Ctx x) => x.Me.Battle.Count(c => !c.Tapped && !x.G.HasSickness(c) && !c.Script.CantAttack && !x.G.HasStatic(c, "cantAttack"));
        /// 相手クリーチャー n 体ぶんの rest 効果の見込み価値。
        public static double TapValue(Ctx x, int n)
        {
            // Useless off my turn or with no creature ready to attack. Otherwise it sums the n
            // best untapped opponent creatures: scores 6, 4 and 2 with n = 2 give 3.5.
            if (x.G.Active != x.Me || Ready(x) == 0) return -1;
            return x.Opp.Battle.Where(c => !c.Tapped).Select(c => Of(x.G, c)).OrderByDescending(v => v).Take(n).Sum() * 0.35;
        }
        /// 攻撃呪文の見込み価値（攻撃可能なクリーチャー数が上限）。
        public static double AttackSpellValue(Ctx x, int n)
        {
            if (x.G.Active != x.Me) return -1;
            int r = Ready(x);
            // Capped by the ready attackers: n = 3 with 2 ready gives 2 × 1.3 − 0.8 = 1.8.
            return r == 0 ? -1 : Math.Min(n, r) * 1.3 - 0.8;
        }
        /// バウンス見込み価値。
        public static double BounceValue(Ctx x, int n)
            => x.Opp.Battle.Select(c => Of(x.G, c) * 0.6 + (c.Def.Type == CardType.Evolution ? 1 : 0))
                .OrderByDescending(v => v).Take(n).DefaultIfEmpty(-1).Sum();
        /// 自分の攻撃可能なクリーチャーの最大パワー未満の相手クリーチャーを倒す見込み価値。
        public static double ChaosStrikeValue(Ctx x)
        {
            // Highest attacking power among my untapped creatures without summoning sickness, or 0
            // if there are none.
            int mine = x.Me.Battle.Where(c => !c.Tapped && !x.G.HasSickness(c)).Select(c => x.G.Power(c, true)).DefaultIfEmpty(0).Max();
            // Best score among untapped opponents weaker than that. With no target this is −1 −
            // 0.5 = −1.5.
            return x.Opp.Battle.Where(c => !c.Tapped && x.G.Power(c, false) < mine).Select(c => Of(x.G, c)).DefaultIfEmpty(-1).Max() - 0.5;
        }
    }
}
