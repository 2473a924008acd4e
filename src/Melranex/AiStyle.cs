/*
 * Holds the numeric tuning that steers the CPU player. ForLevel builds a fresh instance for a
 * level, and WithType then overwrites a set of fields in place for the deck's personality. That
 * order matters because WithType reads Search and only raises CrackBack and ThreatKill. Get, Set
 * and Keys expose the double fields by name through reflection for the tuning editor.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melranex
{
    /// CPU の「戦い方の好み」を数値にしたもの。
    /// 既定値に、デッキ性格と5段階レベルの調整を足して使う。
    public class AiStyle
    {
        public double ChargeKeepPlayable, ChargeKeepValue = 0.55, ChargeKeepBomb = -0.25;
        public double ChargePerCost;
        public double ChargeUntil = 6;
        public double ChargeHand = 4, ChargeNewCiv = 3, ChargeTooHeavy = 2, ChargeDup = 1;
        public double PlayThreshold = 0.9, PlayCost = -0.05, CreatureBonus = 1;
        public double EvoBaseLoss = 0.6, EvoTempo = 1.2, EvoNoGain = 1.5, EvoStackLoss = 0.3, EvoUselessEnter = 0.8;
        public double BombTapLoss = 0.6;
        public double AttackThreshold = 0.3, FaceBase = 1, FacePerBreak = 0.8, FaceIntoBlocker = 0.8;
        public double GuardShields = 2, GuardLoss = 1.5, KillBonus = 0.5;
        public double MayDrawDeck = 6;
        public double ChumpValue = 3;
        /// <summary>
        /// All of these start at 0; WithType and ForLevel switch them on.
        /// </summary>
        public double HoldBack, BlockMargin, AttackCommit, CrackBack, RaceAware, ThreatKill;
        public double Mistake;
        public double ControlMode, ControlPenalty = 2.5, FullAttack = 1;
        public double EvalOppShield = 1;
        public double EvalBoard = 1.1;
        // 先読み探索
        public int Search;
        /// <summary>
        /// Search is 0 for levels 1–3, 1 at Lv4 and 2 at Lv5, and ForLevel sets these companions to
        /// match.
        /// </summary>
        public int SearchRollouts = 6, SearchTurns = 3, SearchCands = 8, SearchMs = 1200;
        public double SearchPrior = 0.4;
        public double UsePlan, PlanCharge = 1;
        public double RampValue = 1.5, RampFirstOrbs = 3;
        public bool NoWaste = true;
        public double LethalBreaks;
        public int ProtectId;
        public bool NoDirect, NoFace;
        public int FinisherId;

        /// <summary>
        /// Matches ForLevel's cases 1–5 and LevelNames, whose index 0 is blank.
        /// </summary>
        public const int Levels = 5;

        /// <summary>
        /// Every field is a value type, so this shallow copy is fully independent.
        /// </summary>
        public AiStyle Clone() => (AiStyle)MemberwiseClone();

        /// <summary>
        /// A single shared, mutable instance: passing it to WithType or Set changes it for every
        /// later reader, and Clone gives a private copy.
        /// </summary>
        public static AiStyle Default = new AiStyle();
        /// <summary>
        /// Builds a new instance on each access.
        /// </summary>
        public static AiStyle Legacy => new AiStyle { ChargeKeepValue = 0.25, ChargeKeepPlayable = 2, ChargeKeepBomb = 0.5, RampFirstOrbs = 0, RampValue = 0 };
        public static AiStyle Strongest => ForLevel(5);
        /// UI の tune フォームの「種別」欄
        public static readonly string[] Types = { "", "aggro", "control" };
        public static readonly string[] TypeNames = { "バランス型", "攻撃型", "防御型" };
        public static readonly string[] LevelNames = { "", "Lv1 よわい", "Lv2 やや弱い", "Lv3 ふつう", "Lv4 強い", "Lv5 最強" };
        /// <summary>
        /// A null or unknown type falls back to the balanced name.
        /// </summary>
        public static string TypeName(string t) { int i = System.Array.IndexOf(Types, t ?? ""); return TypeNames[i < 0 ? 0 : i]; }
        /// 攻撃型／防御型／バランス型は、レベルで変わる調整に被さるデッキの性格。
        public static AiStyle WithType(AiStyle s, string type)
        {
            // WithType changes and returns the instance it is given; a null one is replaced with
            // fresh defaults.
            s = s ?? new AiStyle();
            switch (type ?? "")
            {
                case "aggro":
                    s.FaceBase = 1.4; s.FacePerBreak = 1; s.FaceIntoBlocker = 0.8; s.AttackThreshold = 0.1;
                    s.GuardShields = 0; s.GuardLoss = 0.3; s.KillBonus = 0.5;
                    s.HoldBack = 0;
                    s.CrackBack = Math.Max(s.CrackBack, 0.5);
                    // When searching, the aggressive style aims at the face a little less hard.
                    if (s.Search > 0) { s.FaceBase = 1.15; s.FacePerBreak = 0.9; s.ChargeUntil = 6; s.PlayCost = -0.05; }
                    s.ChumpValue = 4.5; s.AttackCommit = 1; s.PlayCost = -0.15; s.CreatureBonus = 1.4; s.ChargeUntil = 5; s.RaceAware = 0;
                    s.EvalOppShield = 1.2; s.EvalBoard = 1.05;
                    break;
                case "control":
                    // Control style lowers ControlPenalty to 1.2 when Search is on.
                    s.ControlMode = 1; s.RaceAware = 1; s.FullAttack = 0; s.ControlPenalty = s.Search > 0 ? 1.2 : 2.5;
                    if (s.Search > 0) { s.ChumpValue = 3; s.BlockMargin = 0; }
                    s.FaceBase = 0.8; s.KillBonus = 1.6; s.FaceIntoBlocker = 1.4;
                    s.GuardShields = 3; s.GuardLoss = 2.5; s.ChumpValue = 2; s.BlockMargin = 1;
                    // Math.Max keeps a higher value that is already set; from the defaults this
                    // gives CrackBack 0.6 and ThreatKill 1.
                    s.CrackBack = Math.Max(s.CrackBack, 0.6); s.ThreatKill = Math.Max(s.ThreatKill, 1);
                    s.PlayCost = 0.05;
                    s.EvalOppShield = 1.2; s.EvalBoard = 1.2;
                    break;
                default:
                    s.RaceAware = 1;
                    s.CrackBack = Math.Max(s.CrackBack, 0.3);
                    s.EvalOppShield = 1.2;
                    break;
            }
            return s;
        }

        /// レベル(1〜5)ごとの調整。Lv3 は既定値。
        public static AiStyle ForLevel(int lv)
        {
            switch (lv)
            {
                // Levels 1 and 2 differ only in Mistake; 3 and any number outside 1–5 fall through
                // to the defaults.
                case 1: return new AiStyle { Mistake = 0.45 };
                case 2: return new AiStyle { Mistake = 0.2 };
                case 4:
                    return new AiStyle { LethalBreaks = 1, Search = 1, SearchRollouts = 3, SearchTurns = 2, SearchCands = 6, SearchMs = 500 };
                case 5:
                    return new AiStyle { LethalBreaks = 1, Search = 2, SearchRollouts = 8, SearchTurns = 3, SearchCands = 10, SearchMs = 1500 };
                default: return new AiStyle();
            }
        }

        // エディタ(UI)で値を編集できるよう、全項目の名前を拾う
        public double Get(string k) => (double)typeof(AiStyle).GetField(k).GetValue(this);
        /// <summary>
        /// An unknown name makes GetField return null and throws. Keys lists exactly the double
        /// fields that Get and Set accept.
        /// </summary>
        public void Set(string k, double v) => typeof(AiStyle).GetField(k).SetValue(this, v);
        /// <summary>
        /// Computed once for the type. Static fields are excluded because none of them is a double.
        /// </summary>
        public static readonly string[] Keys = typeof(AiStyle).GetFields().Where(f => f.FieldType == typeof(double)).Select(f => f.Name).ToArray();
    }
}
