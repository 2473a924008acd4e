/*
 * Resolves the auto ability of a custom card and scores removal and tap effects for the AI.
 * RunAutoCore looks up the effect's info, then takes one of three paths: battle-field targets,
 * moving cards out of a zone (grave, hand, deck or mana), or a fixed list of whole-game effects
 * such as draw, discard, clocks and extra turns. All three paths act through the shared Game
 * object, which logs and emits events. The AI helpers build a removal score from LethalThreat and
 * BeatableByMine, subtract GiveBack for effects that return the card somewhere, and give tap
 * effects their own score.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melranex
{
    public static partial class CustomCards
    {
        // ============================================================
        //  AU — 自動能力の解決
        // ============================================================
        private static void RunAutoCore(Ctx x, AutoAbility a)
        {
            var g = x.G;
            // Every branch below is chosen by info.Target and info.Key, so the string keys here
            // must match the names the effect table uses.
            var info = AutoEffect(a.Effect);
            var s = a.Sel;
            // Delayed abilities are only scheduled here and do not resolve now.
            if (a.Delayed) { ScheduleDelayed(x, a, info); return; }
            if (info.Target == "field")
            {
                var untapped = new List<Card>();
                // Targets set in advance are used once and then cleared, so a later resolution
                // does not reuse them; with none set, targets come from FieldTargets.
                var targets = presetTargets != null ? presetTargets.ToList() : FieldTargets(x, a, info).ToList();
                presetTargets = null;
                // The cast is committed before any target moves, so the moves below take place
                // after it.
                g.CommitCastNow();
                // Destroy and bounce act on the whole list at once through DestroyMany and
                // BounceMany and return here, so only the other keys reach the per-card switch.
                if (info.Key == "destroy") { g.DestroyMany(targets, x); return; }
                if (info.Key == "bounce") { g.BounceMany(targets); return; }
                // A target that has left the battle zone since it was chosen is skipped.
                foreach (var c in targets) if (c.InBattle) switch (info.Key)
                {
                    case "destroy": g.Destroy(c, x); break;
                    case "hypnoAttack": g.HypnoAttack(x.Me, c); break;
                    case "bounce": g.Bounce(c); break;
                    case "deckTop": g.ToDeck(c, false); break;
                    case "deckBottom": g.ToDeck(c, true); break;
                    case "tap": g.Tap(c); break;
                    case "untap":
                        // Only "freeze" blocks untapping; a "timestop" card can still be untapped.
                        if (c.Frozen == "freeze") g.Log(c.DisplayName + " はフリーズしているので、活動状態にならない");
                        else if (c.Tapped) { c.Tapped = false; g.Log(c.DisplayName + " を活動状態に"); }
                        break;
                    case "toShield":
                        g.Emit(new GameEvent { Kind = Ev.Leave, C = c });
                        g.MoveTo(c, Zone.Shield, false);
                        g.Log(c.DisplayName + " は " + c.Owner.Name + " のシールドになった");
                        break;
                    case "toMana": g.ToMana(c); break;
                    case "exile": g.Exile(c); break;
                    case "freeze":
                    case "timestop":
                        // At least one turn is set, so X = 0 still gives 1 turn. Freeze also taps
                        // the card; timestop leaves it as it is.
                        c.Frozen = info.Key; c.FrozenTurns = Math.Max(1, a.X);
                        if (info.Key == "freeze") c.Tapped = true;
                        g.Log($"{c.DisplayName} は{c.FrozenTurns}ターン{(info.Key == "freeze" ? "フリーズした" : "時間が止まった")}");
                        if (info.Key == "freeze") g.Emit(new GameEvent { Kind = Ev.Activate, C = c, Text = "フリーズした" });
                        else untapped.Add(c);
                        break;
                    case "powerUp":
                        c.Mods.Add(new Mod { Power = a.X });
                        g.Log($"{c.DisplayName} のパワー+{a.X}（このターン）");
                        break;
                    case "powerDown":
                        c.Mods.Add(new Mod { Power = -a.X });
                        g.Log($"{c.DisplayName} のパワー-{a.X}（このターン）");
                        break;
                    case "grant":
                        if (a.StaticKind == "power") c.Mods.Add(new Mod { Power = a.StaticN });
                        else c.Mods.Add(new Mod { Flag = "st:" + a.StaticKind, Value = StaticEffect(a.StaticKind).HasN ? a.StaticN : 1 });
                        g.Log(c.DisplayName + " は「" + PlayerWords(StaticEffect(a.StaticKind).Label, "ブレイカー") + "」を得た（このターン）");
                        break;
                    case "rushAttack":
                        c.Mods.Add(new Mod { Flag = "st:speed", Value = 1 });
                        c.Mods.Add(new Mod { Flag = "st:ignoreNoAttack", Value = 1 });
                        g.Log(c.DisplayName + " は「速攻」を得て、「攻撃できない」場合でもアタックできるようになった（このターン）");
                        break;
                }
                // The event uses the first card as its main card and carries the full list in
                // Cards.
                if (untapped.Count > 0) g.Emit(new GameEvent { Kind = Ev.Activate, C = untapped[0], Cards = untapped, Text = "時間が止まった" });
                // パワー修正で破壊される対象
                if (info.Key == "powerDown" || (info.Key == "grant" && a.StaticKind == "power" && a.StaticN < 0))
                {
                    // After a power cut, every card in battle with power 0 or less is destroyed,
                    // not just the targets, so a card already weakened by other mods can die here
                    // too.
                    var dead = g.AllBattle.Where(c => c.InBattle && g.Power(c, false) <= 0).ToList();
                    foreach (var c in dead) g.Log(c.DisplayName + " はパワーが0以下になった");
                    g.DestroyMany(dead, x);
                }
                return;
            }
            if (info.Key == "deckTopSummon") { DeckTopSummon(x, a, s); return; }
            if (info.Target == "zone")
            {
                // A fixed type from the effect overrides the selector's type.
                var type = info.FixedType ?? s.Type;
                // manaToGrave takes the owner from the selector, oppGravePlay always takes the
                // opponent, and every other key takes the resolving player.
                var ownr = info.Key == "manaToGrave" ? (s.Owner == "me" ? x.Me : x.Opp) : info.Key == "oppGravePlay" ? x.Opp : x.Me;
                // Any zone other than grave, hand or deck falls back to the mana zone.
                var srcZone = info.Zone == "grave" ? ownr.Grave : info.Zone == "hand" ? ownr.Hand : info.Zone == "deck" ? ownr.Deck : ownr.Mana;
                // Summon keys also drop evolution cards and cards that cannot enter, so only
                // playable cards are offered.
                var pool = srcZone.Where(c => !c.InMasterZone && CardOk(s, type, c, x.Src) && (!info.Key.EndsWith("Summon") || (c.Def.Type != CardType.Evolution && !g.CantEnter(c)))).ToList();
                if (info.Key.EndsWith("Cast")) pool = pool.Where(c => !g.SpellLocked(x.Me, c)).ToList();
                if (info.Key == "oppGravePlay") pool = pool.Where(c => c.Def.Type != CardType.Evolution).ToList();
                List<Card> picked;
                // randomHand takes s.Count cards in a random order with no player choice.
                if (info.Key == "randomHand") picked = pool.OrderBy(_ => g.Rng.Next()).Take(s.Count).ToList();
                else if (info.Key == "manaToShield" || info.Key == "handToShield") picked = pool.Count == 0 ? new List<Card>() : Scripts.Pick(x, info.Key == "manaToShield" ? $"シールドにする霊力ゾーンのカードを{Math.Min(s.Count, pool.Count)}枚選んでください" : $"シールドにする手札を{Math.Min(s.Count, pool.Count)}枚選んでください", pool, Math.Min(s.Count, pool.Count), Math.Min(s.Count, pool.Count), info.Key);
                else if (info.Key == "manaToGrave") picked = Scripts.Pick(x, $"墓地に置く{ownr.Name}の霊力を{s.Count}枚選んでください", pool, Math.Min(s.Count, pool.Count), s.Count, ownr == x.Me ? "ownManaToGrave" : "oppManaToGrave");
                else
                {
                    // A deck search must take as many as it can; from the other zones the player
                    // may pick none.
                    int deckMin = info.Zone == "deck" ? Math.Min(s.Count, pool.Count) : 0;
                    picked = pool.Count == 0 ? new List<Card>() : Scripts.Pick(x, ZonePickPrompt(info.Key, type, s.Count), pool, deckMin, s.Count, info.Key == "graveToHand" ? "graveToHand" : "search");
                }
                // Cards returned from the grave are moved in one batch, and picked is then emptied
                // so the switch below does nothing for them.
                if (info.Key == "graveToHand") { g.RevealToHand(x.Me, picked, c => g.Log(c.Def.Name + " を墓地から手札に戻した")); picked = new List<Card>(); }
                foreach (var c in picked) switch (info.Key)
                    {
                        case "searchHand": case "randomHand":
                            g.Emit(new GameEvent { Kind = Ev.RevealCard, P = x.Me, C = c, Text = "公開" });
                            g.MoveTo(c, Zone.Hand, false);
                            g.Log($"{x.Me.Name} は山札から {c.Def.Name} を手札に加えた（公開）");
                            break;
                        case "searchMana":
                            g.Emit(new GameEvent { Kind = Ev.Energy, P = x.Me, C = c, Text = "deck" });
                            g.MoveTo(c, Zone.Mana, false);
                            g.Log($"{c.Def.Name} を山札から霊力へ");
                            break;
                        case "manaToGrave":
                            g.MoveTo(c, Zone.Grave, false);
                            g.Log($"{ownr.Name} の霊力 {c.Def.Name} が墓地へ");
                            break;
                        case "manaToShield":
                        case "handToShield":
                            g.MoveTo(c, Zone.Shield, false);
                            g.Log($"{x.Me.Name} は{(info.Key == "manaToShield" ? "霊力ゾーン" : "手札")}のカードを1枚シールドにした");
                            g.Emit(new GameEvent { Kind = Ev.Shield, P = x.Me, N = 1, Text = "set" });
                            break;
                        case "graveSummon": case "handSummon": case "deckSummon": case "manaSummon":
                            // A card that is already in the battle zone is not summoned again.
                            if (c.Zone == Zone.Battle) break;
                            if (g.CantEnter(c)) { g.Log(c.Def.Name + " は場に出せない"); break; }
                            g.Summon(x.Me, c, null, false);
                            break;
                        case "graveCast": case "handCast": case "deckCast": case "manaCast":
                            if (g.SpellLocked(x.Me, c)) { g.Log(c.Def.Name + " はこのターン使えない"); break; }
                            g.CastSpell(x.Me, c, true, "trigger");
                            break;
                        case "oppGravePlay":
                            if (c.Zone == Zone.Grave)
                            {
                                // Control passes to the resolving player before the check, so
                                // CantEnter and SpellLocked are tested for the new controller, and
                                // it is handed back if the play is not allowed.
                                var prev = c.Owner;
                                g.TakeControl(c, x.Me);
                                if (c.Def.IsCreature ? g.CantEnter(c) : g.SpellLocked(x.Me, c)) { g.TakeControl(c, prev); g.Log(c.Def.Name + " はプレイできない"); break; }
                                g.Log(x.Me.Name + " は " + prev.Name + " の墓地の " + c.Def.Name + " をコストを支払わずにプレイした");
                                // A creature goes to the casting zone before Summon; a spell is
                                // cast straight from the grave.
                                if (c.Def.IsCreature) { g.MoveTo(c, Zone.Casting, false); g.Summon(x.Me, c, null, false); }
                                else g.CastSpell(x.Me, c, true, "trigger");
                            }
                            break;
                    }
                // The "nothing found" message is shown only for a deck search whose pool was
                // empty, and its wording follows the key's suffix.
                if (info.Zone == "deck" && pool.Count == 0)
                    g.NoneFound(x.Me, x.Src, info.Key.EndsWith("Summon") ? "出せるカードがありませんでした" : info.Key.EndsWith("Cast") ? "使えるカードがありませんでした" : info.Key == "searchMana" ? "霊力ゾーンに置けるカードがありませんでした" : "手札に加えられるカードがありませんでした");
                // A deck is shuffled after every deck search, even when nothing was taken.
                if (info.Zone == "deck") g.Shuffle(x.Me.Deck);
                return;
            }
            switch (info.Key)
                {
                    case "mask": ChangeMask(x); break;
                    case "peekHand":
                        g.Log($"{x.Me.Name} は {x.Opp.Name} の手札をすべて見た（{x.Opp.Hand.Count}枚）");
                        // Reveal gets a copy of the opponent's hand, not the hand list itself.
                        g.Reveal(x.Me, $"{x.Opp.Name} の手札（{x.Opp.Hand.Count}枚）。見終わったら「確認終了」を押してください", x.Opp.Hand.ToList(), x.Src);
                        break;
                    case "peekDiscard":
                        var opp = x.Opp;
                        if (opp.Hand.Count == 0) { g.Log(opp.Name + " の手札が無いので、捨てさせるカードは無い"); break; }
                        // At least one and at most the hand size; X = 0 with 3 cards in hand gives
                        // 1, and X = 5 with 2 cards gives 2.
                        var cnt = Math.Min(Math.Max(1, a.X), opp.Hand.Count);
                        g.Log($"{x.Me.Name} は {opp.Name} の手札を見た（{opp.Hand.Count}枚）");
                        var rev = g.Choose(x.Me, $"{opp.Name} の手札（{opp.Hand.Count}枚）から、捨てさせるカードを{cnt}枚選んでください", opp.Hand.Cast<object>(), cnt, cnt, "peekDiscard", x.Src).Cast<Card>().ToList();
                        g.RevealToGrave(opp, rev, c => g.Log($"{opp.Name} は手札の {c.Def.Name} を捨てた"));
                        break;
                    case "discard":
                        // "me" hits only the resolving player, "opp" only the opponent, and any
                        // other value hits both.
                        if (a.Player != "me") g.RandomDiscard(x.Opp, a.X);
                        if (a.Player != "opp") g.RandomDiscard(x.Me, a.X);
                        break;
                    case "chooseDiscard":
                        foreach (var p in new[] { x.Me, x.Opp })
                        {
                            if (a.Player == "me" && p != x.Me) continue;
                            if (a.Player == "opp" && p != x.Opp) continue;
                            // The count is capped by each player's own hand, and a player with no
                            // cards is skipped.
                            var c2 = Math.Min(a.X, p.Hand.Count);
                            if (c2 > 0) g.RevealToGrave(p, g.Choose(p, $"捨てる手札を{c2}枚選んでください", p.Hand.Cast<object>(), c2, c2, "discardOwn", x.Src).Cast<Card>().ToList(), c => g.Log($"{p.Name} は手札の {c.Def.Name} を捨てた"));
                        }
                        break;
                    case "mill":
                        // Same player rule as discard: "opp" affects only the opponent, "me" only
                        // self, and anything else affects both.
                        if (a.Player != "opp") Mill(g, x.Me, a.X);
                        if (a.Player != "me") Mill(g, x.Opp, a.X);
                        break;
                    case "draw": g.Draw(x.Me, a.X); break;
                    case "sacrifice":
                        // When X is larger than the number of the player's battle cards, n is
                        // capped to that number, and the player picks exactly n.
                        var n = Math.Min(a.X, x.Me.Battle.Count);
                        if (n <= 0) { g.Log(x.Me.Name + " の場にブレイカーがいないので、破壊するブレイカーは無い"); break; }
                        foreach (var c in g.Choose(x.Me, $"破壊する自分のブレイカーを{n}体選んでください", x.Me.Battle.Cast<object>(), n, n, "sacOwn", x.Src).Cast<Card>().ToList())
                            if (c.InBattle) g.Destroy(c, x);
                        break;
                    case "ramp": g.TopDeckToMana(x.Me, a.X); break;
                    case "spellLock":
                        // The lock's predicate holds a clone of the selector, so later changes to
                        // s do not change which spells are locked.
                        var sel = s.Clone();
                        foreach (var p in g.Players)
                            if (a.Player == "both" || (a.Player == "me") == (p == x.Me))
                                g.SpellLocks.Add((p, c => CardOk(sel, "spell", c)));
                        g.Log("このターン、" + (a.Player == "both" ? "両方のプレイヤー" : a.Player == "me" ? x.Me.Name : x.Opp.Name) + "は" + Filt(0, sel.CostMax, sel.Civ, sel.CivNot, "", false, sel.Kw, sel.KwNot) + "アクションを使えない");
                        break;
                    // Clock 0 is the value shown as PM11:00 in the log.
                    case "setClock": x.Me.Clock = 0; g.Log(x.Me.Name + " の現在時刻は PM11:00 になった"); g.Emit(new GameEvent { Kind = Ev.Phase, P = x.Me, Text = "時刻 " + x.Me.ClockText }); break;
                    case "advanceClock":
                        // A negative clock means the player has no time, so it does not advance.
                        if (x.Me.Clock < 0) { g.Log("時刻が無いので、時は進まない"); break; }
                        g.AdvanceClock(x.Me, "カードの効果");
                        break;
                    case "cancelBattle":
                        if (!g.InBattleStep) { g.Log("バトル中ではないので、なかった事にするバトルが無い"); break; }
                        // The flag is only set here; it is read wherever the battle step resolves.
                        g.BattleCancelled = true;
                        g.Log("そのバトルはなかった事になる");
                        break;
                    case "winGame":
                        // At a clock of 360 or more, a dawn message and phase event come before
                        // the win.
                        if (x.Me.Clock >= 360) { g.Log("夜明けだ……！"); g.Emit(new GameEvent { Kind = Ev.Phase, P = x.Me, Text = "夜明け" }); }
                        g.Log(x.Me.Name + " は効果でゲームに勝利した！");
                        x.Opp.Lost = true; x.Opp.LoseReason = "相手のカードの効果で敗北した";
                        // The opponent's loss flag is set first, so that CheckLoss then ends the
                        // game.
                        g.CheckLoss();
                        break;
                    case "topDeckToShield":
                        var moved = 0;
                        // Moves up to max(1, X) cards from the top of the deck and stops early
                        // when the deck runs out; with X = 3 and 2 cards in the deck, moved is 2.
                        for (var i = 0; i < Math.Max(1, a.X) && x.Me.Deck.Count > 0; i++) { g.MoveTo(x.Me.Deck[0], Zone.Shield, false); moved++; }
                        if (moved > 0) { g.Log($"{x.Me.Name} は山札の上から{moved}枚をシールドにした"); g.Emit(new GameEvent { Kind = Ev.Shield, P = x.Me, N = moved, Text = "set" }); }
                        else g.Log(x.Me.Name + " の山札にカードが無いので、シールドは増えない");
                        break;
                    case "addCounter":
                        var cc = x.Src;
                        // Counters can only go on the source card while it is in battle or in the
                        // spell field.
                        if (cc == null || (!cc.InBattle && cc.Zone != Zone.SpellField)) { g.Log("このカードが場に無いので、カウンターを置けない"); break; }
                        var ckey = CounterOf(a.Counter).Name;
                        // When the key is missing, cv is 0, so the first placement starts the
                        // count from 0.
                        cc.Counters.TryGetValue(ckey, out var cv);
                        cc.Counters[ckey] = cv + Math.Max(1, a.X);
                        g.Log($"{cc.DisplayName} に{ckey}カウンターを{Math.Max(1, a.X)}つ置いた（{cc.Counters[ckey]}つ）");
                        g.Emit(new GameEvent { Kind = Ev.Activate, C = cc, Text = $"{ckey}カウンター＋{Math.Max(1, a.X)}" });
                        break;
                    case "extraTurn":
                        if (g.InExtraTurn && g.Active == x.Me) { g.Log("追加ターン中なので、追加ターンは得られない"); break; }
                        // Extra turns are never lowered and never go above 3: with 1 stored and X
                        // = 5 the result is 3, and with 2 stored and X = 1 it stays 2. The log
                        // below still prints X.
                        g.ExtraTurns[x.Me.Index] = Math.Min(3, Math.Max(g.ExtraTurns[x.Me.Index], a.X));
                        g.Log($"{x.Me.Name} は追加ターンを{a.X}回得た！");
                        break;
                }
        }

        // ============================================================
        //  AI — 除去・タップ対象の評価
        // ============================================================
        private static bool CanAttackSoon(Game g, Card c) => !c.Script.CantAttack && !g.HasStatic(c, "cantAttack") && c.Frozen == "";
        // 相手のターンに、相手のアタックでとどめを刺されうるか
        public static bool LethalThreat(Game g, Player me)
        {
            // A threat is counted only during the opponent's turn.
            var opp = g.Opp(me);
            if (g.Active != opp) return false;
            // Each untapped attacker that is ready and able to attack adds at least one break.
            var dmg = opp.Battle.Where(c => !c.Tapped && !g.HasSickness(c) && CanAttackSoon(g, c)).Sum(c => Math.Max(1, g.Breaks(c)));
            var guards = me.Battle.Count(c => !c.Tapped && c.HasKw("防御結界"));
            // Lethal when breaks cover every shield plus the final hit plus one for each untapped
            // 防御結界 guard; with 2 shields and 1 guard, attackers breaking 2 and 2 give 4 >= 4, so
            // true.
            return dmg > 0 && dmg >= me.Shields.Count + 1 + guards;
        }
        /// <summary>
        /// True when any of my able attackers has more power than c, with true passed to my card's
        /// power and false to the target's.
        /// </summary>
        private static bool BeatableByMine(Game g, Player me, Card c) => me.Battle.Any(b => CanAttackSoon(g, b) && g.Power(b, true) > g.Power(c, false));

        public static double RemovalPriority(Game g, Player me, Card c)
        {
            // Starts from the card's general value and adds bonuses and penalties; tapping,
            // sickness and freeze status decide which ones apply.
            double v = AiValue.Of(g, c);
            // Under a lethal threat, a card that could attack now gets +100 plus 5 per break, so
            // it always ranks ahead of ordinary targets.
            if (LethalThreat(g, me) && !c.Tapped && !g.HasSickness(c) && CanAttackSoon(g, c)) v += 100 + 5 * Math.Max(1, g.Breaks(c));
            if (!BeatableByMine(g, me, c)) v += 0.5 * Math.Max(0, AiValue.Of(g, c)) + 0.3;
            else v -= 0.3;
            if (CanAttackSoon(g, c)) v += 0.4 * (Math.Max(1, g.Breaks(c)) - 1);
            // A frozen card is worth much less: a value of 10 becomes 10 × 0.3 − 2 = 1.
            if (c.Frozen != "") v = v * 0.3 - 2;
            return v;
        }

        /// <summary>
        /// The amount taken off removal value when the effect only sends the card back somewhere;
        /// bounce costs 0.65 for a card with cost over 3 and 1.0 for cheaper ones.
        /// </summary>
        private static double GiveBack(string key, Card c) => key switch
        {
            "bounce" => 0.4 + (c.Def.Cost > 3 ? 0.25 : 0.6),
            "toMana" => 1.0,
            "toShield" => 2.2,
            "deckTop" => 0.9,
            "deckBottom" => 0.3,
            _ => 0,
        };
        /// <summary>
        /// Scores a removal effect on a candidate set: the best opposing targets minus the cost of
        /// hitting my own cards, minus 0.5. Below 0 means the effect is not worth using.
        /// </summary>
        private static double RemovalAi(Ctx x, AutoEffectInfo e, Sel s, List<Card> cands)
        {
            var g = x.G; var me = x.Me;
            var threat = LethalThreat(g, me);
            // In "all" mode the count is EndureForever; otherwise it is the selector's count.
            int n = s.Mode == "all" ? EndureForever : s.Count;
            var opp = cands.Where(c => c.Owner != me).Select(c =>
            {
                var v = RemovalPriority(g, me, c) - GiveBack(e.Key, c);
                if (GiveBack(e.Key, c) > 0 && !threat && c.Tapped && BeatableByMine(g, me, c)) v -= 0.6 * Math.Max(0, AiValue.Of(g, c)) + 0.5;
                return v;
            }).OrderByDescending(v => v).Take(n).ToList();
            // My own cards fill only the slots the opposing picks leave, cheapest first; with
            // count 3 and 2 opposing picks, one card of mine is counted.
            var mine = cands.Where(c => c.Owner == me).Select(c => AiValue.Of(g, c) + GiveBack(e.Key, c) * 0.5).OrderBy(v => v)
                .Take(s.Mode == "all" ? EndureForever : Math.Max(0, s.Count - opp.Count)).Sum();
            // Outside "all" mode, opposing picks of zero or less are dropped, unless only one pick
            // remains.
            if (s.Mode != "all") opp = opp.Where(v => v > 0 || opp.Count == 1).ToList();
            return opp.Sum() - mine - 0.5;
        }
        /// <summary>
        /// Scores a tap effect from the untapped opposing cards it could hit; −1 means not worth
        /// using.
        /// </summary>
        private static double TapAi(Ctx x, Sel s, List<Card> cands)
        {
            var g = x.G;
            var opp = cands.Where(c => c.Owner != x.Me && !c.Tapped).ToList();
            if (opp.Count == 0) return -1;
            int n = s.Mode == "all" ? EndureForever : s.Count;
            // The flag is true when the resolving player is the active player.
            bool oppIsActive = g.Active == x.Me;
            var stopped = 0.0;
            if (!oppIsActive)
            {
                // When it is not my turn, tapping stops the strongest ready attackers, each worth
                // 0.8 plus 0.6 per break.
                var blocked = opp.Where(c => !g.HasSickness(c) && CanAttackSoon(g, c)).OrderByDescending(c => g.Breaks(c)).Take(n).ToList();
                stopped += blocked.Sum(c => 0.8 + 0.6 * Math.Max(1, g.Breaks(c)));
            }
            // On my turn only my ready, unsick attackers count; otherwise every card of mine that
            // is able to attack counts.
            var attackers = oppIsActive
                ? x.Me.Battle.Count(c => !c.Tapped && !g.HasSickness(c) && !c.Script.CantAttack && !g.HasStatic(c, "cantAttack"))
                : x.Me.Battle.Count(c => !c.Script.CantAttack && !g.HasStatic(c, "cantAttack"));
            if (attackers > 0)
                stopped += opp.Select(c => AiValue.Of(g, c)).OrderByDescending(v => v).Take(Math.Min(n, attackers)).Sum() * 0.35;
            // Written as !(stopped > 0) so that zero and NaN both return −1.
            if (!(stopped > 0)) return -1;
            return stopped - 0.5;
        }

        /// <summary>
        /// Only creatures are tested, with the on-enter flag set to true.
        /// </summary>
        public static bool EnterUseless(Game g, Player me, Card c) => c.Def.IsCreature && AbilitiesUseless(g, me, c, true);
        public static bool SpellUseless(Game g, Player me, Card c) => c.Def.Type == CardType.Spell && AbilitiesUseless(g, me, c, false);
    }
}
