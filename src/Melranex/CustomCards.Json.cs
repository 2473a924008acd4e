/*
 * Turns an editor-made card spec into runnable behaviour, and moves those specs to and from the
 * loose dictionary form of a JSON file. BuildScript reads the spec's flags, statics, triggered
 * abilities and autos and fills one CardScript, adding up an AI score along the way. ToJson and
 * FromJson are meant as a pair: each key written by one is read back by the other, with a fallback
 * for every missing field. Load pushes parsed cards into CardDB.All, and All and AssignNo then
 * read that same table to give each custom card a six-character number that no other custom card
 * uses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Melranex
{
    // ---- カスタムカードの構造化スペック ----
    public static partial class CustomCards
    {
        /// <summary>
        /// Builds the script in a fixed order: flags, then statics, then trigger abilities, then
        /// BuildAutos, and last the durable wrapper. The wrapper has to come last because it
        /// captures s.Ai and s.AiBonus as they stand at that point.
        /// </summary>
        public static CardScript BuildScript(CardDef d)
        {
            var s = new CardScript();
            var c = d.Custom;

            // A flag name that Flag does not resolve is skipped without error, so an unknown name
            // in the saved file costs nothing.
            foreach (var f in c.Flags)
            {
                var fi = Flag(f);
                if (fi == null) continue;
                fi.Apply(s);
                s.AiBonus += fi.Ai;
            }

            if (c.Statics.Count > 0)
            {
                s.Statics = new List<StaticGrant>();
                foreach (var sa in c.Statics)
                {
                    // Works on a clone, so the subDestroy rewrite below and the captured lambdas
                    // never touch the CardDef's own spec, and ToJson still writes what the user
                    // set.
                    var a = sa.Clone();
                    var ski = StaticEffect(a.Effect);
                    // A subDestroy grant aimed only at the card itself, with no other target flag
                    // set, is widened to every creature on its owner's side.
                    if (ski.Key == "subDestroy" && a.Self && !a.MyAll && !a.OppAll && !a.Itself)
                    { a.Self = false; a.MyAll = true; }
                    s.Statics.Add(new StaticGrant
                    {
                        Kind = ski.Key,
                        N = ski.HasN ? a.N : 1,
                        Applies = (g, src, t) => StaticCondOk(g, a, src) && Matches(a, src, t),
                        Mult = string.IsNullOrEmpty(a.Per) ? null : (Func<Game, Card, int>)((g, src) => StaticPer(g, a, src)),
                    });
                    s.AiBonus += StaticAi(a);
                }
            }

            // GroupBy keeps triggers in order of first appearance, and each group keeps its
            // abilities in list order. Every handler therefore runs its effects in the order the
            // spec lists them, for example two "enter" draws then a discard.
            foreach (var grp in c.Abilities.GroupBy(a => a.Trigger))
            {
                var list = grp.ToList();
                // The closure captures list, and Effect is looked up again each time the trigger
                // fires.
                Action<Ctx> run = x => { foreach (var a in list) Effect(a.Effect).Run(x, a.N); };
                // A trigger key not listed here gets no handler. Its Bonus is still added on the
                // next line, because that line only leaves out "spell".
                switch (grp.Key)
                {
                    case "enter": s.OnEnter = run; break;
                    case "attack": s.OnAttack = run; break;
                    case "destroyed": s.OnDestroyed = run; break;
                    case "endturn": s.OnEndOfMyTurn = run; break;
                    case "spell":
                        s.OnSpell = run;
                        // Only spells get an AI callback from their abilities: the sum of each
                        // effect's Ai for its N.
                        s.Ai = x => list.Sum(a => Effect(a.Effect).Ai(x, a.N));
                        break;
                }
                // Enter effects count in full and other triggers at 0.6. For example, enter
                // bonuses 2 and 1 add 3, while an attack bonus of 2 adds 1.2.
                if (grp.Key != "spell") s.AiBonus += list.Sum(a => Effect(a.Effect).Bonus) * (grp.Key == "enter" ? 1 : 0.6);
            }

            BuildAutos(d, s);

            if (IsDurable(d))
            {
                // Copied into locals so the new lambda uses the values from before the wrap and
                // does not call itself.
                var baseAi = s.Ai;
                double bonus = s.AiBonus;
                // A forever duration is scored as 7 turns. Worked example: no base AI, bonus 5,
                // Endure 3 gives 0 + 0.8 + 3 + 0.75 = 4.55. A negative bonus adds nothing.
                int turns = c.Endure == EndureForever ? 7 : c.Endure;
                s.Ai = x => (baseAi?.Invoke(x) ?? 0) + 0.8 + Math.Max(0, bonus) * 0.6 + turns * 0.25;
            }

            // A spell with no AI callback at all is scored −1.
            if (d.Type == CardType.Spell && s.Ai == null) s.Ai = x => -1;
            return s;
        }

        // ============================================================  JSON I/O ===
        public static Dictionary<string, object> ToJson(CardDef d)
        {
            // Every text field is written as "" instead of null, so every key is present. Civ2 is
            // "" for single-civ cards, and FromJson's Enum.TryParse on "" then gives null again.
            var o = new Dictionary<string, object>
            {
                ["id"] = d.Id,
                ["no"] = d.Custom.No ?? "",
                ["sub"] = d.Custom.Sub,
                ["main"] = d.Custom.Main,
                ["civ"] = d.Civ.ToString(),
                ["civ2"] = d.IsMulti ? d.Civ2.Value.ToString() : "",
                ["type"] = d.Type.ToString(),
                ["cost"] = d.Cost,
                ["power"] = d.Power,
                ["race"] = d.Race ?? "",
                ["portrait"] = d.Portrait ?? "",
                ["rarity"] = d.Rarity,
                ["keywords"] = d.Keywords.Where(k => KeywordList.Contains(k)).Cast<object>().ToList(),
                ["powerAttacker"] = d.Custom.PowerAttacker,
                ["flags"] = d.Custom.Flags.Cast<object>().ToList(),
                ["flavor"] = d.Custom.Flavor ?? "",
                ["evoKind"] = d.Custom.EvoKind ?? "race",
                ["evoValue"] = d.Custom.EvoValue ?? "",
                ["textMode"] = d.Custom.TextMode,
                ["textOverride"] = d.Custom.TextOverride ?? "",
                ["bombName"] = d.Custom.BombName ?? "",
                ["autoPower"] = d.Custom.AutoPower,
                ["series"] = d.Custom.Series,
                ["illegal"] = d.Custom.Illegal,
                ["finish"] = d.Custom.Finish ?? "",
                ["manaGainOk"] = d.Custom.ManaGainOk,
                ["endure"] = d.Custom.Endure,
                ["autos"] = d.Custom.Autos.Select(a => (object)new Dictionary<string, object>
                {
                    // An auto's "sel" block carries Mode, Owner, Count and Type, which condSel
                    // does not. FromJson's Sel reader fills those four for sel only.
                    ["who"] = a.Who,
                    ["wPowerMax"] = a.WPowerMax, ["wCostMax"] = a.WCostMax,
                    ["wCiv"] = a.WCiv ?? "", ["wRace"] = a.WRace ?? "",
                    ["wCivNot"] = a.WCivNot, ["wRaceNot"] = a.WRaceNot,
                    ["wTap"] = a.WTap ?? "", ["wNotSame"] = a.WNotSameName,
                    ["wKw"] = a.WKw ?? "", ["wKwNot"] = a.WKwNot,
                    ["event"] = a.Event, ["effect"] = a.Effect, ["x"] = a.X, ["staticKind"] = a.StaticKind, ["staticN"] = a.StaticN, ["player"] = a.Player,
                    ["cond"] = a.Cond ?? "", ["condX"] = a.CondX,
                    ["linked"] = a.Linked,
                    ["delayed"] = a.Delayed,
                    ["per"] = a.Per ?? "", ["perX"] = a.PerX, ["perSel"] = PerSelJson(a.PerSel),
                    ["counter"] = a.Counter ?? "", ["turnLimit"] = a.TurnLimit,
                    ["forOpp"] = a.ForOpp,
                    ["condSel"] = new Dictionary<string, object>
                    {
                        ["powerMax"] = a.CondSel.PowerMax, ["costMax"] = a.CondSel.CostMax,
                        ["civ"] = a.CondSel.Civ ?? "", ["race"] = a.CondSel.Race ?? "",
                        ["kw"] = a.CondSel.Kw ?? "", ["kwNot"] = a.CondSel.KwNot,
                        ["civNot"] = a.CondSel.CivNot, ["raceNot"] = a.CondSel.RaceNot,
                        ["tap"] = a.CondSel.Tap ?? "",
                        ["notSame"] = a.CondSel.NotSameName, ["exSelf"] = a.CondSel.ExSelf,
                        ["exCost"] = a.CondSel.ExCost, ["exName"] = a.CondSel.ExName ?? "",
                        ["nameHas"] = a.CondSel.NameHas ?? "",
                        ["itself"] = a.CondSel.Itself,
                    },
                    ["sel"] = new Dictionary<string, object>
                    {
                        ["mode"] = a.Sel.Mode, ["owner"] = a.Sel.Owner, ["count"] = a.Sel.Count,
                        ["powerMax"] = a.Sel.PowerMax, ["costMax"] = a.Sel.CostMax,
                        ["civ"] = a.Sel.Civ ?? "", ["race"] = a.Sel.Race ?? "",
                        ["kw"] = a.Sel.Kw ?? "", ["kwNot"] = a.Sel.KwNot,
                        ["type"] = a.Sel.Type, ["civNot"] = a.Sel.CivNot, ["raceNot"] = a.Sel.RaceNot,
                        ["tap"] = a.Sel.Tap ?? "",
                        ["notSame"] = a.Sel.NotSameName, ["exSelf"] = a.Sel.ExSelf,
                        ["exCost"] = a.Sel.ExCost, ["exName"] = a.Sel.ExName ?? "",
                        ["nameHas"] = a.Sel.NameHas ?? "",
                        ["itself"] = a.Sel.Itself,
                        ["counter"] = a.Sel.Counter ?? "", ["counterMin"] = a.Sel.CounterMin,
                    },
                    ["costs"] = a.Costs.Select(c => (object)CostJson(c)).ToList(),
                }).ToList(),
                ["altCosts"] = d.Custom.AltCosts.Select(c => (object)CostJson(c)).ToList(),
                ["altCond"] = d.Custom.AltCond ?? "",
                ["altCondX"] = d.Custom.AltCondX,
                ["altCondSel"] = CondSelJson(d.Custom.AltCondSel ?? new Sel { Mode = "all", Owner = "me" }),
                ["statics"] = d.Custom.Statics.Select(a => (object)new Dictionary<string, object>
                {
                    // Statics are written from the stored spec, not from the rewritten clones made
                    // in BuildScript.
                    ["self"] = a.Self, ["oppAll"] = a.OppAll, ["myAll"] = a.MyAll, ["player"] = a.Player ?? "",
                    ["fType"] = a.FType ?? "any",
                    ["powerMax"] = a.PowerMax, ["costMax"] = a.CostMax, ["civ"] = a.Civ ?? "", ["race"] = a.Race ?? "",
                    ["civNot"] = a.CivNot, ["raceNot"] = a.RaceNot,
                    ["kw"] = a.Kw ?? "", ["kwNot"] = a.KwNot,
                    ["tap"] = a.Tap ?? "",
                    ["notSame"] = a.NotSameName, ["exSelf"] = a.ExSelf,
                    ["exCost"] = a.ExCost, ["exName"] = a.ExName ?? "",
                    ["nameHas"] = a.NameHas ?? "",
                    ["itself"] = a.Itself,
                    ["effect"] = a.Effect, ["n"] = a.N,
                    ["cond"] = a.Cond ?? "", ["condX"] = a.CondX,
                    ["condSel"] = CondSelJson(a.CondSel),
                    ["per"] = a.Per ?? "", ["perX"] = a.PerX, ["perSel"] = PerSelJson(a.PerSel),
                }).ToList(),
                ["abilities"] = d.Custom.Abilities.Select(a => (object)new Dictionary<string, object>
                {
                    // Abilities keep only trigger, effect and n; FromJson falls back to "enter",
                    // "draw" and 1.
                    ["trigger"] = a.Trigger,
                    ["effect"] = a.Effect,
                    ["n"] = a.N,
                }).ToList(),
            };
            return o;
        }

        /// <summary>
        /// Inverse of CostFrom. Key names must match that method exactly, or the field falls back
        /// to its default on load.
        /// </summary>
        static Dictionary<string, object> CostJson(AutoCost c) => new Dictionary<string, object>
        {
            ["kind"] = c.Kind, ["x"] = c.X,
            ["powerMax"] = c.PowerMax, ["costMax"] = c.CostMax,
            ["civ"] = c.Civ ?? "", ["race"] = c.Race ?? "",
            ["civNot"] = c.CivNot, ["raceNot"] = c.RaceNot,
            ["kw"] = c.Kw ?? "", ["kwNot"] = c.KwNot,
            ["type"] = c.Type, ["tap"] = c.Tap ?? "", ["counter"] = c.Counter ?? "",
            ["counterMin"] = c.CounterMin,
        };

        /// <summary>
        /// A missing kind is read as "mana" with X = 1, and a missing type as "any".
        /// </summary>
        static AutoCost CostFrom(Dictionary<string, object> c) => new AutoCost
        {
            Kind = Str(c, "kind", "mana"), X = Int(c, "x", 1),
            PowerMax = Int(c, "powerMax"), CostMax = Int(c, "costMax"),
            Civ = Str(c, "civ"), Race = Str(c, "race"),
            CivNot = Bool(c, "civNot"), RaceNot = Bool(c, "raceNot"),
            Type = Str(c, "type", "any"), Tap = Str(c, "tap"),
            Kw = Str(c, "kw"), KwNot = Bool(c, "kwNot"),
            Counter = Str(c, "counter"), CounterMin = Int(c, "counterMin"),
        };

        /// <summary>
        /// Writes only filter fields. Mode, Owner and Type are left out, because CondSelFrom always
        /// sets Mode "all" and Owner "me" itself.
        /// </summary>
        static Dictionary<string, object> CondSelJson(Sel s) => new Dictionary<string, object>
        {
            ["powerMax"] = s.PowerMax, ["costMax"] = s.CostMax,
            ["civ"] = s.Civ ?? "", ["race"] = s.Race ?? "",
            ["kw"] = s.Kw ?? "", ["kwNot"] = s.KwNot,
            ["civNot"] = s.CivNot, ["raceNot"] = s.RaceNot,
            ["tap"] = s.Tap ?? "",
            ["notSame"] = s.NotSameName, ["exSelf"] = s.ExSelf,
            ["exCost"] = s.ExCost, ["exName"] = s.ExName ?? "",
            ["nameHas"] = s.NameHas ?? "",
            ["itself"] = s.Itself,
        };

        /// <summary>
        /// Adds owner and type on top of the condition fields. A null selector is written as owner
        /// "me", type "any" with default filters.
        /// </summary>
        static Dictionary<string, object> PerSelJson(Sel s)
        {
            var o = CondSelJson(s ?? new Sel { Mode = "all", Owner = "me" });
            o["owner"] = s?.Owner ?? "me";
            o["type"] = s?.Type ?? "any";
            return o;
        }

        /// <summary>
        /// Reads the "perSel" object twice: once through CondSelFrom for the filters, and once here
        /// for owner and type, which CondSelFrom does not read.
        /// </summary>
        static Sel PerSelFrom(Dictionary<string, object> a)
        {
            // A missing or non-object "perSel" value becomes an empty dictionary, so every field
            // takes its default.
            var p = a.TryGetValue("perSel", out var v) && v is Dictionary<string, object> d ? d : new Dictionary<string, object>();
            var s = CondSelFrom(a, "perSel");
            s.Owner = Str(p, "owner", "me");
            s.Type = Str(p, "type", "any");
            return s;
        }

        static Sel CondSelFrom(Dictionary<string, object> a, string key = "condSel")
        {
            // Same fallback: without a dictionary under key, the result is an all/me selector with
            // no filters.
            var c = a.TryGetValue(key, out var v) && v is Dictionary<string, object> d ? d : new Dictionary<string, object>();
            return new Sel
            {
                Mode = "all",
                Owner = "me",
                PowerMax = Int(c, "powerMax"), CostMax = Int(c, "costMax"),
                Civ = Str(c, "civ"), Race = Str(c, "race"),
                CivNot = Bool(c, "civNot"), RaceNot = Bool(c, "raceNot"),
                Tap = Str(c, "tap"),
                NotSameName = Bool(c, "notSame"), ExSelf = Bool(c, "exSelf"),
                ExCost = Int(c, "exCost"), ExName = Str(c, "exName"), NameHas = Str(c, "nameHas"),
                Itself = Bool(c, "itself"),
                Kw = Str(c, "kw"), KwNot = Bool(c, "kwNot"),
            };
        }

        /// <summary>
        /// Str, Int, Bool and Arr return the default when the key is missing or holds another type.
        /// Int accepts only a boxed double and truncates it, so 2.9 becomes 2. A boxed int, as
        /// ToJson puts in its dictionaries, is not accepted and falls back to the default.
        /// </summary>
        static string Str(Dictionary<string, object> d, string k, string def = "") => d.TryGetValue(k, out var v) && v is string s ? s : def;
        static int Int(Dictionary<string, object> d, string k, int def = 0) => d.TryGetValue(k, out var v) && v is double dbl ? (int)dbl : def;
        static bool Bool(Dictionary<string, object> d, string k, bool def = false) => d.TryGetValue(k, out var v) && v is bool b ? b : def;
        static List<object> Arr(Dictionary<string, object> d, string k) => d.TryGetValue(k, out var v) && v is List<object> l ? l : new List<object>();

        /// <summary>
        /// Every missing field falls back to a default, so an empty object still gives a valid
        /// creature: Light, cost 1, power 1000, named "名無し". The result goes through Refresh before
        /// it is returned.
        /// </summary>
        public static CardDef FromJson(Dictionary<string, object> j)
        {
            var d = new CardDef
            {
                Id = Int(j, "id", FirstId),
                Set = "OR",
                Civ = Enum.TryParse(Str(j, "civ"), out Civ c) ? c : Civ.Light,
                Civ2 = Enum.TryParse(Str(j, "civ2"), out Civ c2) ? (Civ?)c2 : null,
                Type = Enum.TryParse(Str(j, "type"), out CardType t) ? t : CardType.Creature,
                Cost = Int(j, "cost", 1),
                Power = Int(j, "power", 1000),
                Rarity = FixRarity(Str(j, "rarity", "C")),
                Race = Str(j, "race"),
                Portrait = Str(j, "portrait"),
                Keywords = Arr(j, "keywords").OfType<string>().Select(Terms.Fix).ToList(),
                Custom = new CustomSpec
                {
                    Sub = Str(j, "sub"),
                    Main = Str(j, "main", "名無し"),
                    No = Str(j, "no"),
                    PowerAttacker = Int(j, "powerAttacker"),
                    Flavor = Str(j, "flavor"),
                    EvoKind = Str(j, "evoKind", "race"),
                    EvoValue = Str(j, "evoValue"),
                    TextMode = Bool(j, "textMode"),
                    TextOverride = Terms.Fix(Str(j, "textOverride")),
                    BombName = Str(j, "bombName"),
                    AutoPower = Bool(j, "autoPower"),
                    Series = Math.Max(1, Int(j, "series", 1)),
                    Illegal = Bool(j, "illegal"),
                    Finish = Str(j, "finish"),
                    ManaGainOk = Bool(j, "manaGainOk"),
                    Endure = ClampEndure(Int(j, "endure")),
                    Flags = Arr(j, "flags").OfType<string>().ToList(),
                    Abilities = Arr(j, "abilities").OfType<Dictionary<string, object>>().Select(a => new CustomAbility
                    {
                        Trigger = Str(a, "trigger", "enter"),
                        Effect = Str(a, "effect", "draw"),
                        N = Int(a, "n", 1),
                    }).Where(a => Effects.Any(e => e.Key == a.Effect)).ToList(),
                    Statics = Arr(j, "statics").OfType<Dictionary<string, object>>().Select(a => new StaticAbility
                    {
                        Self = Bool(a, "self", true), OppAll = Bool(a, "oppAll"), MyAll = Bool(a, "myAll"),
                        Player = Str(a, "player"),
                        FType = Str(a, "fType", "any"),
                        PowerMax = Int(a, "powerMax"), CostMax = Int(a, "costMax"),
                        Civ = Str(a, "civ"), Race = Str(a, "race"),
                        CivNot = Bool(a, "civNot"), RaceNot = Bool(a, "raceNot"),
                        Tap = Str(a, "tap"),
                        NotSameName = Bool(a, "notSame"), ExSelf = Bool(a, "exSelf"),
                        ExCost = Int(a, "exCost"), ExName = Str(a, "exName"), NameHas = Str(a, "nameHas"),
                        Itself = Bool(a, "itself"),
                        Effect = Str(a, "effect", "power"), N = Int(a, "n", 1),
                        Cond = Str(a, "cond"), CondX = Int(a, "condX", 2),
                        CondSel = CondSelFrom(a),
                        Kw = Str(a, "kw"), KwNot = Bool(a, "kwNot"),
                        Per = Str(a, "per"), PerX = Math.Max(1, Int(a, "perX", 1)), PerSel = PerSelFrom(a),
                    }).Where(a => StaticEffects.Any(e => e.Key == a.Effect)).ToList(),
                    Autos = Arr(j, "autos").OfType<Dictionary<string, object>>().Select(a =>
                    {
                        // The auto's "sel" object falls back to an empty dictionary, which gives a
                        // one-target "choose" against "opp".
                        var s = a.TryGetValue("sel", out var v) && v is Dictionary<string, object> sd ? sd : new Dictionary<string, object>();
                        return new AutoAbility
                        {
                        Who = Str(a, "who", "self"),
                        WPowerMax = Int(a, "wPowerMax"), WCostMax = Int(a, "wCostMax"),
                        WCiv = Str(a, "wCiv"), WRace = Str(a, "wRace"),
                        WCivNot = Bool(a, "wCivNot"), WRaceNot = Bool(a, "wRaceNot"),
                        WTap = Str(a, "wTap"), WNotSameName = Bool(a, "wNotSame"),
                        WKw = Str(a, "wKw"), WKwNot = Bool(a, "wKwNot"),
                        Event = Str(a, "event", "enter"), Effect = Str(a, "effect", "draw"),
                        X = Int(a, "x", 1), StaticKind = Str(a, "staticKind", "blocker"), StaticN = Int(a, "staticN", 1000), Player = Str(a, "player", "opp"),
                        Cond = Str(a, "cond"), CondX = Int(a, "condX", 2),
                        Linked = Bool(a, "linked"),
                        Delayed = Bool(a, "delayed"),
                        CondSel = CondSelFrom(a),
                        Per = Str(a, "per"), PerX = Math.Max(1, Int(a, "perX", 1)), PerSel = PerSelFrom(a),
                        Counter = Str(a, "counter", CounterKinds[0].Name), TurnLimit = Math.Max(0, Int(a, "turnLimit")),
                        ForOpp = Bool(a, "forOpp"),
                        Sel = new Sel
                        {
                            Mode = Str(s, "mode", "choose"), Owner = Str(s, "owner", "opp"),
                            Count = Int(s, "count", 1),
                            PowerMax = Int(s, "powerMax"), CostMax = Int(s, "costMax"),
                            Civ = Str(s, "civ"), Race = Str(s, "race"),
                            Type = Str(s, "type", "any"),
                            CivNot = Bool(s, "civNot"), RaceNot = Bool(s, "raceNot"),
                            Tap = Str(s, "tap"),
                            NotSameName = Bool(s, "notSame"), ExSelf = Bool(s, "exSelf"),
                            ExCost = Int(s, "exCost"), ExName = Str(s, "exName"), NameHas = Str(s, "nameHas"),
                            Itself = Bool(s, "itself"),
                            Kw = Str(s, "kw"), KwNot = Bool(s, "kwNot"),
                            Counter = Str(s, "counter"), CounterMin = Int(s, "counterMin"),
                        },
                        Costs = Arr(a, "costs").OfType<Dictionary<string, object>>().Select(CostFrom).ToList(),
                        };
                    }).Where(a => AutoEffects.Any(e => e.Key == a.Effect)).ToList(),
                    AltCosts = Arr(j, "altCosts").OfType<Dictionary<string, object>>().Select(CostFrom).ToList(),
                    AltCond = Str(j, "altCond"), AltCondX = Int(j, "altCondX", 2),
                    AltCondSel = CondSelFrom(j, "altCondSel"),
                },
            };
            // ToJson writes a missing portrait as "", and this turns "" back into null.
            if (string.IsNullOrEmpty(d.Portrait)) d.Portrait = null;
            return Refresh(d);
        }

        /// <summary>
        /// Recomputed on every access, so it reflects CardDB.All as it is at that moment. Every
        /// entry has a non-null Custom.
        /// </summary>
        public static IEnumerable<CardDef> All => CardDB.All.Values.Where(d => d.Custom != null).OrderBy(d => d.Id);

        // 読み込んだエディタカードを DB へ。ゲーム同梱分（FirstId 未満）は触らない。
        public static string Load(string path)
        {
            // Returns null both for a missing file and for success; only a thrown exception's
            // message comes back as text.
            if (!File.Exists(path)) return null;
            try
            {
                // A top level that is not an array, or an element that is not an object, throws a
                // cast exception, which is reported as the message. Cards stored before that
                // element stay in CardDB.
                var arr = (List<object>)Json.Parse(File.ReadAllText(path));
                foreach (var o in arr)
                {
                    var d = FromJson((Dictionary<string, object>)o);
                    if (d.Id < FirstId) continue;
                    // A later entry with the same Id overwrites an earlier one.
                    d.NormalizeCivs();
                    CardDB.All[d.Id] = d;
                }
                return null;
            }
            catch (Exception e) { return e.Message; }
        }

        /// <summary>
        /// Returns true only when the number changed. With force false, a current number that is
        /// six characters, starts with the prefix and is used by no other custom card is kept as
        /// is.
        /// </summary>
        public static bool AssignNo(CardDef d, bool force = false)
        {
            if (d.Custom == null) return false;
            // Without a character entry the prefix is "0000".
            var pre = Characters.Of(d)?.Prefix ?? "0000";
            string cur = d.Custom.No ?? "";
            if (!force && cur.Length == 6 && cur.StartsWith(pre) && !All.Any(o => o.Id != d.Id && o.Custom.No == cur)) return false;
            // Takes the highest two-digit suffix among other custom cards with the same prefix; a
            // suffix that is not a number counts as 0, and no such card gives 0. Example: prefix
            // "0123" and existing numbers "012301" and "012305" give n = 5 and the new number
            // "012306".
            int n = All.Where(o => o.Id != d.Id && (o.Custom.No ?? "").Length == 6 && o.Custom.No.StartsWith(pre))
                       .Select(o => int.TryParse(o.Custom.No.Substring(4), out int v) ? v : 0).DefaultIfEmpty(0).Max();
            // The next number is capped at EndureForever and padded to at least two digits.
            d.Custom.No = pre + Math.Min(EndureForever, n + 1).ToString("00");
            return d.Custom.No != cur;
        }
    }
}
