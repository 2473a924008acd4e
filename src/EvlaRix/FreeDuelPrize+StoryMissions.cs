/*
 * Computes the prize breakdown for a won free duel and manages story chapter missions: choosing
 * each chapter's missions, checking them against DuelStats, and paying for them. Settle drives the
 * mission path by calling For to get the list, Achieved to check each mission, and Done to see
 * whether it was already cleared. It then prices the reward through GameRules.Prize and, when
 * asked, records the clear in SavePrefs under a key made from the chapter id and slot index, and
 * adds money through Collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EvlaRix {

public static class FreeDuelPrize {
    public const int Base = 500;
    public const int PerLevel = 100;
    public const int PerBonus = 100;

    /// フリーデュエル用のボーナス条件一覧（GameView のマス用）
    public static List<(string Label, bool Met)> Bonuses(DuelStats st) {
        // Bonuses are checked independently, so one duel can meet both tiers of a pair; three
        // bombs meets both bomb rows and earns two bonuses.
        return new List<(string, bool)> {
            ("自分の9ターン以内に勝利", st.MyTurns <= 9),
            ("コスト7以上のブレイカーを召喚", st.BigSummon),
            ("EXブレイカーを召喚", st.ExSummon),
            ("スペカ詠唱でアクションをプレイ", st.DeclaredSpell),
            ("食らいボムを発動", st.Bombs >= 1),
            ("食らいボムを3回以上発動", st.Bombs >= 3),
            ("食らいボムを発動された", st.OppBombs >= 1),
            ("食らいボムを3回以上発動された", st.OppBombs >= 3),
            ("手札5枚以上で勝利", st.HandAtEnd >= 5),
            ("手札1枚以下で勝利", st.HandAtEnd <= 1),
            ("シールドをブレイクされずに勝利", st.MyShieldsBroken == 0),
            ("シールド0枚で勝利", st.MyShields == 0),
            ("ブレイカーを5体以上召喚", st.Summons >= 5),
            ("相手のブレイカーを3体以上破壊", st.Kills >= 3),
            ("マスターをプレイ", st.MasterPlayed),
            ("マスターをプレイされた", st.OppMasterPlayed),
            ("アクションを2枚以上使った", st.Spells >= 2)
        };
    }

    /// 賞金の内訳。直前デュエルの戦績で達成済みのボーナスを並べる。
    /// 負け・不成立は空。
    public static List<(string Label, int Amount)> Items(
            DuelStats st, int cpuLevel) {
        var list = new List<(string, int)>();
        // A null stats object or a loss yields an empty list, so callers see no prize rows at all.
        if (st == null || !st.Won) return list;
        list.Add(("勝利", Base));
        // This row scales linearly with level; CPU level 3 gives 100 × 3 = 300.
        list.Add(($"CPU Lv{cpuLevel}", PerLevel * cpuLevel));
        // Each met bonus adds a flat PerBonus row. A win at level 2 with two bonuses totals 500 +
        // 200 + 200 = 900.
        foreach (var bonus in Bonuses(st)) {
            var label = bonus.Label;
            if (bonus.Met) list.Add((label, PerBonus));
        }
        return list;
    }
}

// ===================================================================
// ストーリーのミッション（StoryMap 格子の星印）
//   達成で初回 +300、再達成 +100。1〜2章は報酬なし。
//   ミッションは 4 つ。勝利はぜんぶのチャプターに付く（先頭）。
// ===================================================================
public static class StoryMissions {
    // ミッションを置かないチャプター
    private static readonly HashSet<string> NoMissionChapters =
        new HashSet<string> { "ch3_kourindou" };
    /// <summary>
    /// Kind selects the branch in Achieved and the label text in M. N is the threshold for kinds
    /// that take one and is 0 otherwise.
    /// </summary>
    public class Mission {
        public string Kind;
        public int N;
        public string Label;
    }
    public const int FirstReward = 300;
    public const int AgainReward = 100;
    public static string CurrentChapter;
    /// ミッションの種類一覧。
    public static readonly string[] Kinds = {
        "win", "shields", "turns", "summons", "kills",
        "bomb", "master", "noMaster", "spells", "exFinish" };
    /// 設定フォーム: n 欄を持つ検定か
    public static bool HasN(string k) =>
        k == "shields" || k == "turns" || k == "summons" || k == "kills" || k == "spells";
    /// 設定フォーム: n 欄の初期値
    public static int DefaultN(string k) =>
        k == "shields" ? 3 : k == "turns" ? 8 : k == "summons" ? 5 : k == "kills" ? 3 : k == "spells" ? 2 : 0;
    /// showcase の既定表示用
    public static Mission Make(string kind, int n) => M(kind, n);
    /// ミッションを置けるチャプターか
    public static bool HasMissions(StoryChapter ch) =>
        ch == null || (!NoMissionChapters.Contains(ch.Id) && !StoryData.IsTutorial(ch));
    /// そのチャプターのミッション一覧。
    /// チャプター側でミッションが書かれていればデータ優先。
    /// なければ章番号から決まる既定値を使う。常に 4 件。
    public static List<Mission> For(StoryChapter ch, int chapterIndex) {
        // Excluded and tutorial chapters get no missions; a null chapter counts as allowed and
        // falls through to the defaults.
        if (!HasMissions(ch)) return new List<Mission>();
        // The defaults are built first because they also pad a short chapter-defined list.
        var fallback = For(chapterIndex);
        if (ch?.Missions == null) return fallback;
        // チャプター側で書かれた分を先に並べ、足りない分は既定値で埋める
        var result = ch.Missions.Take(4)
            .Select(m => M(m.Item1, m.Item2)).ToList();
        while (result.Count < 4) result.Add(fallback[result.Count]);
        // If a chapter defines two missions, slots 0–1 are those two and slots 2–3 are taken from
        // the default slots 2–3. In that case the default win mission in slot 0 is not included.
        return result;
    }
    /// <summary>
    /// Only counted kinds put n into the label; for the other kinds the label ignores n.
    /// </summary>
    private static Mission M(string kind, int n = 0) => new Mission {
        Kind = kind, N = n,
        Label = kind switch {
            "win"       => "デュエルに勝利する",
            "shields"   => $"自分のシールドを{n}枚以上残して勝利する",
            "turns"     => $"自分の{n}ターン目までに勝利する",
            "summons"   => $"ブレイカーを{n}体以上召喚して勝利する",
            "kills"     => $"相手のブレイカーを{n}体以上破壊して勝利する",
            "bomb"      => "食らいボムを使って勝利する",
            "master"    => "マスターをプレイして勝利する",
            "noMaster"  => "マスターをプレイせずに勝利する",
            "spells"    => $"アクションを{n}回以上使って勝利する",
            "exFinish"  => "EXブレイカーでとどめを刺す",
            // 未知のキーはそのまま表示文
            _           => kind,
        },
    };
    /// 章の位置から既定の4つ組。
    public static List<Mission> For(int chapterIndex) {
        // Each plan holds three missions, and the win mission is added in front of it to make
        // four.
        Mission[][] plans = {
            new[] { M("bomb"),  M("summons", 4),   M("exFinish") },               // ch1
            new[] { M("master"), M("kills", 1),     M("shields", 3) },             // ch2
            new[] { M("shields", 3), M("turns", 8), M("summons", 5) },             // ch3
            new[] { M("kills", 3), M("bomb"),       M("turns", 7) },               // ch4
            new[] { M("master"), M("shields", 4),     M("spells", 2) },             // ch5
            new[] { M("noMaster"), M("kills", 4),   M("turns", 7) },              // ch6
            new[] { M("master"), M("bomb"),         M("shields", 3) },             // ch7
            new[] { M("kills", 3), M("shields", 2), M("turns", 9) },              // ch8
        };
        // A negative index is clamped to 0, and indexes past the table wrap around; index 9 gives
        // 9 % 8 = 1, which is the second plan.
        var p = plans[Mathf.Clamp(chapterIndex, 0, int.MaxValue) % plans.Length];
        return new List<Mission> { M("win"), p[0], p[1], p[2] };
    }
    /// 達成判定
    public static bool Achieved(Mission m, DuelStats st) {
        // A loss fails every kind, including win.
        if (st == null || !st.Won) return false;
        switch (m.Kind) {
            case "win":       return true;
            case "shields":   return st.MyShields >= m.N;
            // Turns is an upper bound, unlike the other counted kinds; a mission with N = 8 passes
            // on turn 8 and fails on turn 9.
            case "turns":     return st.MyTurns <= m.N;
            case "summons":   return st.Summons >= m.N;
            case "kills":     return st.Kills >= m.N;
            case "bomb":      return st.Bombs > 0;
            case "master":    return st.MasterPlayed;
            case "noMaster":  return !st.MasterPlayed;
            case "spells":    return st.Spells >= m.N;
            case "exFinish":  return st.FinishedByEx;
            // Unknown kinds are shown by their raw key but can never be achieved.
            default:          return false;
        }
    }

    /// 1〜2章はミッションの報酬を出さず、リザルトに出すだけの章。
    public static bool NoReward(int chapterIndex) =>
        chapterIndex >= 0 && chapterIndex < 2;

    /// そのチャプターのミッションは達成済みか（初回と再戦で報酬が違う）
    public static bool Done(string chapterId, int i)
        => SavePrefs.GetInt($"mission_{chapterId}_{i}", 0) == 1;
    /// 清算。戻り値＝リザルト画面に出す行（ミッション名, 支払い, 初達成か）。
    /// illegal は支払い額の計算（GameRules.Prize）にそのまま渡す。
    public static List<(Mission M, int Reward, bool First)> Settle(
            string chapterId, int chapterIndex, DuelStats st, bool give,
            bool illegal = false) {
        var lines = new List<(Mission, int, bool)>();
        // An out-of-range index passes a null chapter, which HasMissions allows, so the default
        // plan for that index is used.
        var picks = For(chapterIndex >= 0 && chapterIndex < StoryData.Chapters.Count
            ? StoryData.Chapters[chapterIndex] : null, chapterIndex);
        for (int i = 0; i < picks.Count; i++) {
            if (!Achieved(picks[i], st)) continue;
            // The done flag is stored per chapter id and slot index, so reordering a chapter's
            // missions changes which ones count as already cleared.
            bool first = !Done(chapterId, i);
            // Chapters at index 0 and 1 still return lines for achieved missions, but with a
            // reward of 0.
            int reward = NoReward(chapterIndex) ? 0
                : GameRules.Prize(first ? FirstReward : AgainReward, illegal);
            // With give false nothing is saved or paid, so repeated previews keep reporting the
            // mission as a first clear.
            if (give) {
                if (first)
                    SavePrefs.SetInt($"mission_{chapterId}_{i}", 1);
                if (reward > 0)
                    Collection.AddMoney(reward);
            }
            lines.Add((picks[i], reward, first));
        }
        // Prefs are saved once after the loop, even when no mission was achieved.
        if (give) SavePrefs.Save();
        return lines;
    }
}
}
