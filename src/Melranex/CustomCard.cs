/*
 * Data holders for user-defined cards: triggered abilities, continuous static abilities, the
 * CustomSpec that bundles them with flags, alternative costs and text options, and descriptor
 * records pairing a key with a label, text and numeric range. The logic they carry is the two
 * Clone methods, the two StaticAbility flag properties and EffectInfo.Format.
 */
using System;
using System.Collections.Generic;

namespace Melranex
{
    public class CustomAbility
    {
        public string Trigger = "enter";    // フックキー
        public string Effect = "draw";      // 効果キー（EffectInfo）
        public int N;
        /// <summary>
        /// Returns a new object holding the same three values, so edits to the copy leave the
        /// source unchanged.
        /// </summary>
        public CustomAbility Clone() => new CustomAbility { Trigger = Trigger, Effect = Effect, N = N };
    }

    // 片側または両側に永続して効く効果。
    public class StaticAbility
    {
        /// <summary>
        /// Self starts true while OppAll and MyAll start false.
        /// </summary>
        public bool Self = true, OppAll, MyAll;
        public string Player = "";                   // me / opp / both
        public string FType = "any", Civ = "", Race = "", Kw = "", Tap = "", ExName = "";
        public int PowerMax, CostMax;
        public bool KwNot, CivNot, RaceNot, NotSameName;
        public string NameHas = "", Effect = "power";
        public bool ExSelf;
        public int ExCost;
        public int N = 1000;
        public bool Itself;
        public string Cond = "";
        public int CondX = 2;
        public Sel CondSel = new Sel { Mode = "all", Owner = "me" };
        public string Per = "";
        public int PerX = 1;
        public Sel PerSel = new Sel { Mode = "all", Owner = "me" };

        /// <summary>
        /// True only for the three listed values; the empty default gives false.
        /// </summary>
        public bool IsPlayer => Player == "me" || Player == "opp" || Player == "both";
        public bool AnyAll => OppAll || MyAll;

        public StaticAbility Clone()
        {
            // MemberwiseClone copies the value and string fields but would share the two Sel
            // objects, so they are replaced by their own clones; a null selector is first replaced
            // by a default "all"/"me" one, so the copy never has a null CondSel or PerSel.
            var c = (StaticAbility)MemberwiseClone();
            c.CondSel = (CondSel ?? new Sel { Mode = "all", Owner = "me" }).Clone();
            c.PerSel = (PerSel ?? new Sel { Mode = "all", Owner = "me" }).Clone();
            return c;
        }
    }

    public class StaticEffectInfo
    {
        public string Key, Label;
        public bool HasN, ForPlayer;
        public int Def, Min, Max, Step;
        public double Ai;
        public Func<string, string, StaticAbility, string> PText;
        public Func<string, int, string> Text;
    }

    public class CustomSpec
    {
        public string Sub = "", Main = "", No = "";
        public List<string> Flags = new List<string>();
        public List<CustomAbility> Abilities = new List<CustomAbility>();
        public List<StaticAbility> Statics = new List<StaticAbility>();
        public List<AutoAbility> Autos = new List<AutoAbility>();
        public string Flavor = "";
        public string EvoKind = "race", EvoValue = "";
        public string TextOverride = "";
        public string BombName = "";
        public int Series = 1;
        public int PowerAttacker;
        public bool TextMode;
        public bool AutoPower;
        public bool Illegal;
        public bool ManaGainOk;
        public int Endure;
        public string AltCond = "";
        public int AltCondX = 2;
        /// <summary>
        /// Starts with the same default selector as the StaticAbility conditions.
        /// </summary>
        public Sel AltCondSel = new Sel { Mode = "all", Owner = "me" };
        public string Finish = "";
        public List<AutoCost> AltCosts = new List<AutoCost>();
    }

    public class TriggerInfo
    {
        public string Key, Label, Prefix;
    }

    public class EffectInfo
    {
        public string Key, Label, Text, Group;
        public bool HasN;
        /// <summary>
        /// Without other values, the range is 1 to 5 in steps of 1, starting at 1.
        /// </summary>
        public int Def = 1, Min = 1, Max = 5, Step = 1;
        public Action<Ctx, int> Run;
        public Func<Ctx, int, double> Ai;
        public double Bonus;
        /// <summary>
        /// Replaces every "{N}" with the number: Text "draw {N}" and n 2 give "draw 2"; a null Text
        /// throws.
        /// </summary>
        public string Format(int n) => Text.Replace("{N}", n.ToString());
    }

    public class FlagInfo
    {
        public string Key, Label, Text;
        public Action<CardScript> Apply;
        public double Ai;
    }
}
