using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melranex
{
    public static partial class CustomCards
    {
        // Cards whose every ability does nothing in the current situation are useless (AI only): evaluators
        // return -1 and the castle AI prefers spells that actually change the board (or none at all)
        static bool AbilitiesUseless(Game g, Player me, Card c, bool enter)
        {
            var d = c.Def; if (d.Custom == null) return false;
            var x = new Ctx(g, me, c); var subs = new List<bool>();
            // The flag is saved and restored in the finally block, so a call made while it is
            // already set leaves it set on return.
            var wasAi = AiNoWaste; AiNoWaste = true; // the evaluators below check for wasted casts
            try
            {
                // An ability counts as useless when its evaluator scores it below zero under
                // no-waste mode.
                foreach (var a in d.Custom.Abilities) if (!enter || a.Trigger == "enter") subs.Add(Effect(a.Effect).Ai(x, a.N) < 0);
                foreach (var a in d.Custom.Autos) if (!enter || a.Event == "enter" && a.Who == "self") { var fx = AutoEffect(a.Effect); var lm = a.Sel;
                    // Own cards count as targets even when untargetable; enemy cards only when the
                    // source may target them.
                    if (fx.Target == "field") subs.Add(!g.AllBattle.Any(t => t != c && FieldOk(g, lm, c, t) && (t.Owner == me || !g.Untargetable(t, c)))); // nothing there is a valid target
                    else if (fx.Target == "zone") // nothing matching exists to summon / take / drop straight away
                    {
                        // The continue keeps this ability to a single entry in subs.
                        if (fx.Key == "manaToGrave") { subs.Add(lm.Owner != "me" && x.Opp.Mana.Count == 0); continue; } // nothing in their mana zone to drop
                        if (fx.Zone == "deck" || fx.Zone == "shield") { subs.Add(false); continue; } // filling the deck or shield stack is never useless
                        // The hand excludes the card itself, and deckTopSummon looks only at the
                        // top max(1, X) cards.
                        var zone = fx.Key == "oppGravePlay" ? x.Opp.Grave : fx.Zone == "grave" ? me.Grave
                            : fx.Zone == "hand" ? me.Hand.Where(h => h != c).ToList() : fx.Key == "deckTopSummon" ? me.Deck.Take(Math.Max(1, a.X)).ToList()
                            : fx.Zone == "deck" ? me.Deck : me.Mana;
                        subs.Add(!zone.Any(t => CardOk(lm, fx.FixedType ?? lm.Type, t, c)));
                    }
                    else if (fx.Key == "discard" || fx.Key == "chooseDiscard") subs.Add(a.Player != "me" && x.Opp.Hand.Count == 0); // nothing to make them drop
                    else if (fx.Key == "peekDiscard") subs.Add(x.Opp.Hand.Count == 0);
                    else subs.Add(false); // this effect can always do something
                }
            }
            catch { return false; } finally { AiNoWaste = wasAi; } // AI evaluation must never crash the game
            // With no abilities checked, the card is not useless; otherwise every one of them must
            // be.
            return subs.Count > 0 && subs.All(u => u);
        }

        // evaluate one trigger: "field" abilities compare your side against theirs, others use the effect's own score
        static double AiNow(Ctx x, AutoAbility a)
        {
            // an effect aimed at the opponent is valued from their side, negated
            if (a.ForOpp && CanForOpp(AutoEffect(a.Effect))) { var o = a.Clone(); o.ForOpp = false; return -AiNow(new Ctx(x.G, x.Opp, x.Src) { Target = x.Target }, o); }
            var g = x.G; var fx = AutoEffect(a.Effect); var s = a.Sel;
            if (fx.Target == "field")
            {
                var pool = g.AllBattle.Where(c => FieldOk(g, s, x.Src, c)).ToList(); // whole stage; targets are counted per side
                // These effects need at least one own card in the pool; without one the score is
                // -1.
                if (fx.Key == "powerUp" || fx.Key == "grant" || fx.Key == "untap" || fx.Key == "rushAttack")
                { if (!pool.Any(c => c.Owner == x.Me)) return -1; return AiValue.AttackSpellValue(x, 1) + 0.3; } // a boost on an empty stage would be revealed for nothing — never cast
                if (RemovalKeys.Contains(fx.Key) && pool.Any(c => c.Owner != x.Me))
                    return RemovalAi(x, fx, s, pool); // dedicated removal assessment
                if (AiNoWaste) // no-waste mode: tapping and freezing get stricter checks
                {
                    if (fx.Key == "tap") return TapAi(x, s, pool);
                    // Own cards stay in the pool whether frozen or not.
                    if (fx.Key == "freeze" || fx.Key == "timestop") pool = pool.Where(c => c.Owner == x.Me || c.Frozen == "").ToList(); // already frozen enemies are no gain
                }
                // enemy value minus own value for the same slot count, weighted by the effect kind (the casting card discounted: -0.5)
                double funcEnemy() => pool.Where(c => c.Owner != x.Me).Select(c => AiValue.Of(g, c)).OrderByDescending(v => v).Take(s.Mode == "all" ? EndureForever : s.Count).Sum();
                // Allies fill only the slots enemies leave: Count 3 with 2 enemies takes the 1
                // weakest ally.
                double funcAlly() => pool.Where(c => c.Owner == x.Me).Select(c => AiValue.Of(g, c)).OrderBy(v => v).Take(s.Mode == "all" ? EndureForever : Math.Max(0, s.Count - pool.Count(c => c.Owner != x.Me))).Sum();
                Func<double> f = funcEnemy, f2 = funcAlly;
                double k = fx.Key == "tap" ? 0.35 : fx.Key == "powerDown" ? 0.5 : 1;
                // Tap on enemies worth 4 and 2 against an ally worth 1: (6 - 1) * 0.35 - 0.5 =
                // 1.25.
                return (f() - f2()) * k - 0.5;
            }
            if (fx.Target == "zone")
            {
                if (fx.Key == "manaToGrave") return x.Opp.Mana.Count > 0 && s.Owner != "me" ? 1.4 * Math.Min(s.Count, x.Opp.Mana.Count) : -1;
                if (fx.Key == "deckTopSummon") // probabilistic estimate of hitting a summonable creature in the top X cards
                { var n = x.Me.Deck.Count; var hit = x.Me.Deck.Count(c => CardOk(s, "creature", c, x.Src) && c.Def.Type != CardType.Evolution);
                    // With 3 hits in 30 cards and X = 5: p = 1 - 0.9^5 ≈ 0.41. An X of zero or
                    // less counts as 1.
                    if (n == 0 || hit == 0) return -1; double p = 1 - Math.Pow(1 - (double)hit / n, Math.Max(1, a.X)); return fx.Ai * p; }
                var z = fx.Key == "oppGravePlay" ? x.Opp.Grave : fx.Zone == "grave" ? x.Me.Grave : fx.Zone == "hand" ? x.Me.Hand : fx.Zone == "deck" ? x.Me.Deck : x.Me.Mana;
                var want = fx.FixedType ?? s.Type;
                int k = z.Count(c => CardOk(s, want, c, x.Src) && (fx.Key != "oppGravePlay" || c.Def.Type != CardType.Evolution)); // evolutions aren't summonable this way
                // The count is capped at the selection count, so extra matches add nothing.
                return k > 0 ? fx.Ai * Math.Min(k, s.Count) : -1;
            }
            switch (fx.Key)
            {
                case "peekHand": return x.Opp.Hand.Count > 0 ? 0.3 : 0; // a cast that could never peek is nothing
                case "peekDiscard": return x.Opp.Hand.Count > 0 ? 1.6 * Math.Min(a.X, x.Opp.Hand.Count) : -1;
                case "discard": case "chooseDiscard":
                    double w = fx.Key == "discard" ? 1.4 : 1.1;
                    double v = (a.Player != "me" ? w * Math.Min(a.X, x.Opp.Hand.Count) : 0) - (a.Player != "opp" ? w * Math.Min(a.X, x.Me.Hand.Count - 1) : 0);
                    return a.Player != "me" && x.Opp.Hand.Count == 0 ? -1 : v;
                // The deck must hold more than X + 4 cards: drawing 2 needs at least 7.
                case "draw": return x.Me.Deck.Count > a.X + 4 ? 1.2 * a.X : -3; // keep a safe deck margin
                // The X cheapest own battle cards are taken as the loss.
                case "sacrifice": return -x.Me.Battle.Select(c => AiValue.Of(g, c)).OrderBy(v => v).Take(a.X).Sum();
                case "ramp": return x.Me.Mana.Count < 8 && x.Me.Deck.Count > a.X + 4 ? a.X : 0; // no point at the mana cap or with a thin deck
                case "mill": return a.Player == "opp" ? 0.3 * a.X : -0.3 * a.X;
                case "spellLock": return a.Player == "opp" ? 0.5 : -0.5;
                case "extraTurn": return 4 * a.X;
                case "winGame": return 50;
                case "cancelBattle": return 0.8;
                case "addCounter": return 0.3;
                case "topDeckToShield": return x.Me.Deck.Count > a.X + 4 ? 1.6 * a.X : -1;
                case "setClock": return x.Me.Clock < 0 ? 0.3 : -0.2;
                case "advanceClock": return x.Me.Clock >= 0 && x.Me.Clock < 360 ? 0.3 : 0;
                default: return 0.5;
            }
        }
        // the same abilities as a permanent `Autos` grant, valued on board instead of as an immediate cast
        static double AiStatic(AutoAbility a)
        {
            var fx = AutoEffect(a.Effect);
            // X scales every X effect except power up and down.
            double v = fx.Ai * (fx.HasX && fx.Key != "powerUp" && fx.Key != "powerDown" ? a.X : 1); // X doesn't multiply stat changes
            // Granted to the opponent, the value flips sign and keeps 80% of its size.
            if (a.ForOpp && CanForOpp(fx)) v = -v * 0.8; // their turn instead of yours: swing-for-swing value of the same wiring
            if (fx.Target == "field")
            {
                bool enemy = fx.Harmful ? a.Sel.Owner == "opp" : a.Sel.Owner == "me" || a.Sel.Mode == "self";
                // Hitting every card on both sides keeps 20% of the value; otherwise the sign
                // follows who gains.
                if (a.Sel.Owner == "both" && a.Sel.Mode == "all") v *= 0.2; else if (!enemy) v = -v;
            }
            // Mill and spell lock replace the value outright; only the event weight below still
            // applies.
            if (fx.Key == "mill") v = a.Player == "opp" ? 0.3 : -0.3;
            if (fx.Key == "spellLock") v = a.Player == "opp" ? 0.4 : -0.4;
            var trg = AutoEvent(a.Event); // own enter > phase triggers > other events > destroyed
            // Own enter weighs 1.0, phase triggers 0.8, destroyed 0.5 and other events 0.6.
            double w = a.Event == "enter" && a.Who == "self" ? 1.0 : trg.Phase ? 0.8 : a.Event == "destroyed" ? 0.5 : 0.6;
            return v * w;
        }

        // attach the custom autos: a non-durable spell runs its chains on cast and adds their immediate value to its AI score;
        // anything else gets one AutoGrant per chain plus a static AI bonus
        static void BuildAutos(CardDef d, CardScript sc)
        {
            // Without autos the script is left exactly as it was.
            var autos = d.Custom.Autos; if (autos.Count == 0) return;
            bool durable = IsDurable(d);
            if (d.Type == CardType.Spell && !durable)
            {
                var list = autos.Select(a => a.Clone()).ToList();
                var chains = Chains(list);
                var prev = sc.OnSpell;
                // The earlier spell effect runs first, then each chain in order.
                sc.OnSpell = x => { prev?.Invoke(x); foreach (var ch in chains) RunChain(x, ch); };
                var prevAi = sc.Ai;
                // The earlier AI score counts only when the card has designed abilities. Autos
                // whose costs cannot be paid add nothing.
                sc.Ai = x => (prevAi != null && d.Custom.Abilities.Count > 0 ? prevAi(x) : 0) + list.Sum(a => a.Costs.Count > 0 && !CanPayCosts(x, a) ? 0 : AiNow(x, a) - CostAi(a));
                return;
            }
            // This replaces any autos list already on the script.
            sc.Autos = new List<AutoGrant>();
            foreach (var group in Chains(autos))
            {
                var ch = group.Select(a0 => a0.Clone()).ToList();
                // The first ability of a chain supplies the event, the who-filter and the match
                // for the whole grant.
                var a = ch[0];
                sc.Autos.Add(new AutoGrant
                {
                    Event = a.Event, SelfOnly = a.Who == "self", Label = durable ? AsSpellText(ChainText(ch, false)) : ChainText(ch, false),
                    Match = (g, src, subj) => WhoOk(g, a, src, subj), Run = x => RunChain(x, ch), Ready = x => ChainReady(x, ch)
                });
                // A permanent grant charges its costs at 30% of their cast-time weight.
                foreach (var i in ch) sc.AiBonus += AiStatic(i) - CostAi(i) * 0.3;
            }
        }
    }
}
