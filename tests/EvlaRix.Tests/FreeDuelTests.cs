using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Melranex;
using Xunit;

namespace EvlaRix.Tests
{
    public class FreeDuelTests
    {
        static List<int> Four(params int[] ids) => ids.SelectMany(id => Enumerable.Repeat(id, 4)).ToList();

        /// <summary>A save with chapter 1 cleared (free duel open) and the duel effects off, one deck of owned cards,
        /// and Cirno's story deck (the story deck editor's file) as the CPU's only deck.</summary>
        static string Game(List<int> mine, int master, DeckList cpu)
        {
            var game = Harness.NewGameDir();
            var save = Path.Combine(game, "save");
            Directory.CreateDirectory(save);
            File.WriteAllText(Path.Combine(save, "settings.json"), "{\"anim\":0,\"story_clear_ch1_marisa\":1}");
            File.WriteAllText(Path.Combine(save, "decks.json"), Json.Write(new List<object> { new DeckList { Name = "わたしのデッキ", Cards = mine, Master = master }.ToJson() }));
            File.WriteAllText(Path.Combine(save, "collection.json"), Json.Write(new Dictionary<string, object> {
                ["money"] = 1000.0, ["cards"] = mine.Distinct().ToDictionary(id => id.ToString(), id => (object)4.0) }));
            cpu.Name = "チルノのデッキ";
            File.WriteAllText(Path.Combine(game, "EvlaRix_Data", "json", "story_decks.json"), Json.Write(new List<object> { cpu.ToJson() }));
            return game;
        }

        /// <summary>From the title to the duel: Cirno and her deck on the left, my deck on the right, デュエル開始,
        /// the opening talk skipped.</summary>
        static void Start(Live live)
        {
            live.Do("click つづきから\nwait 1\nclick フリーデュエル\nwait 1\nclick #cpuNext\nclick チルノのデッキ\nclick わたしのデッキ");
            var select = live.Do("screen");
            Assert.Contains("[▶ チルノのデッキ　Lv3 ふつう", select);
            Assert.Contains("[▶ わたしのデッキ（自作）　40枚]", select);
            live.Do("click デュエル開始\nwait 3\nkey Space");
        }

        static int Pool(string screen) => int.Parse(Regex.Match(screen, @"あなた 山札 \d+ 霊力 (\d+) /").Groups[1].Value);
        static int Grave(string screen, string side) => int.Parse(Regex.Match(screen, side + @"の墓地\u3000(\d+)").Groups[1].Value);
        static bool Missing(string reply, string name) => reply.StartsWith($"nothing to click named \"{name}\"");

        /// <summary>My main phase as a simple player: one card charged, then each hand card (from the right, so a
        /// summon doesn't move the ones still to try) dropped on the table, played when the pool pays for it.</summary>
        static void MainPhase(Live live) =>
            live.Do("drag #hand1 #myPlate\n" + string.Join("\n", Enumerable.Range(1, 6).Reverse().Select(k => $"drag #hand{k} #TableHit")) + "\nclick アタックへ");

        [Fact]
        public void AFreeDuelPickedOnTheDeckSelectScreenIsWonByTypedCommandsAndItsPrizeIsPaid()
        {
            // my deck of cheap plain creatures (red, with green and blue ones to charge) against a deck that costs 5 and
            // more (nothing to play for turns); none of mine asks anything when played or breaks more than one shield
            var game = Game(Four(1012, 1013, 1014, 1015, 1017, 1057, 1042, 1043, 1045, 1002), 1057,
                new DeckList { Cards = Four(1008, 1018, 1028, 1038, 1048, 1064, 1066, 1047, 1031, 1011), Master = 1048 });
            using var live = new Live(game);
            Start(live);
            // each turn: charge, play, then every creature at the shields (one at a time, a break chosen by #shield1)
            int next = 1;
            string s = "";
            for (var end = DateTime.Now.AddMinutes(2); DateTime.Now < end;)
            {
                s = live.Do("screen");
                if (s.Contains("[タイトルへ]")) break;
                if (s.Contains("[ブレイク！]")) live.Do("click #shield1\nclick ブレイク！");
                else if (s.Contains("[アタックへ]")) { next = 1; MainPhase(live); }
                else if (s.Contains("[ターン終了]"))
                {
                    if (Missing(live.Do($"click #myBattle{next}\nclick #oppShieldZone\nclick アタック"), $"#myBattle{next++}")) live.Do("click ターン終了");
                }
                else live.Do("wait 0.3");
            }
            Assert.Contains("あなたの勝利！", s);
            Assert.Contains("[もう一度]", s);
            var prize = Regex.Match(s, @"賞金 ＋([\d,]+)円（所持金 ([\d,]+)円）");
            Assert.True(prize.Success, s);
            Assert.Contains("・勝利\u3000500円", s);
            Assert.Contains("・CPU Lv3\u3000300円", s);
            int paid = int.Parse(prize.Groups[1].Value.Replace(",", ""));
            var saved = (Dictionary<string, object>)Json.Parse(File.ReadAllText(Path.Combine(game, "save", "collection.json")));
            Assert.Equal(1000 + paid, Convert.ToInt32(saved["money"]));
            Assert.Equal(prize.Groups[2].Value.Replace(",", ""), (1000 + paid).ToString());
            Assert.DoesNotContain("Exception", live.Err());
        }

        [Fact]
        public void TheDuelScreenRefusesASecondChargeAndAnAttackOnAnActiveCreatureAttacksARestingOneAndBlocks()
        {
            // my blocker 里の自警団 (2000) is the master, played on the first turn; the rest are cheap light creatures and
            // dear cards of other colours. The CPU only has 山の大猪 (4000), which my blockers can't stop, so it attacks.
            var game = Game(Four(1033, 1032, 1060, 1035, 1036, 1038, 1048, 1066, 1008, 1028), 1033,
                new DeckList { Cards = Enumerable.Repeat(1045, 40).ToList(), Master = 1045, AiType = "aggro" });
            using var live = new Live(game);
            Start(live);
            var s = live.Until(x => x.Contains("[アタックへ]"), "wait 0.3", 100);
            int pool = Pool(s);
            Assert.Equal(pool + 1, Pool(live.Do("drag #hand1 #myPlate\nscreen")));
            s = live.Do("drag #hand1 #myPlate\nscreen");
            Assert.Contains("霊力チャージは1ターンに1枚までです", s);
            Assert.Equal(pool + 1, Pool(s));
            live.Do("click マスターをプレイ");

            bool refused = false, blocked = false, attacked = false;
            for (var end = DateTime.Now.AddMinutes(2); !attacked && DateTime.Now < end;)
            {
                s = live.Do("screen");
                Assert.DoesNotContain("[タイトルへ]", s);
                if (s.Contains("[ブレイク！]")) live.Do("click #shield1\nclick ブレイク！");
                else if (s.Contains("[ブロックしない]"))
                {
                    if (blocked || !refused) { live.Do("click ブロックしない"); continue; }
                    // the first attack on me: my master blocks it (a click on it, then a second one) and loses the battle
                    Assert.Contains("里の自警団 でブロックしますか？", live.Do("click #myBattle1\nscreen"));
                    live.Do("click #myBattle1");
                    live.Until(x => Grave(x, "自分") == Grave(s, "自分") + 1, "wait 0.3");
                    blocked = true;
                }
                else if (s.Contains("[アタックへ]")) MainPhase(live);
                else if (s.Contains("[ターン終了]"))
                {
                    if (!refused)
                    {
                        // before its first attack the boar stands active: my master may not attack it
                        var r = live.Do("click #myBattle1\nclick #oppBattle1\nscreen");
                        refused = r.Contains("活動状態のブレイカーは攻撃できません");
                        Assert.True(refused || Missing(r, "#oppBattle1"), r);
                        Assert.DoesNotContain("[アタック]", r);
                    }
                    else if (blocked)
                    {
                        // after it attacked, the boar rests: one of my creatures that may attack attacks it (a battle)
                        int grave = Grave(s, "自分") + Grave(s, "相手");
                        for (int mine = 1; !attacked; mine++)
                        {
                            var r = live.Do($"click #myBattle{mine}\nscreen");
                            if (Missing(r, $"#myBattle{mine}")) break;
                            if (!r.Contains("：攻撃先")) continue;   // one played this turn
                            for (int opp = 1; !attacked; opp++)
                            {
                                r = live.Do($"click #oppBattle{opp}\nscreen");
                                if (Missing(r, $"#oppBattle{opp}")) break;
                                if (!r.Contains("[アタック]")) { Assert.Contains("活動状態のブレイカーは攻撃できません", r); continue; }
                                live.Do("click アタック");
                                live.Until(x => Grave(x, "自分") + Grave(x, "相手") > grave, "wait 0.3");
                                attacked = true;
                            }
                            live.Do("click キャンセル");
                        }
                    }
                    live.Do("click キャンセル\nclick ターン終了");
                }
                else live.Do("wait 0.3");
            }
            Assert.True(refused && blocked && attacked, $"refused {refused}, blocked {blocked}, attacked {attacked}\n{s}");
            Assert.DoesNotContain("Exception", live.Err());
        }
    }
}
