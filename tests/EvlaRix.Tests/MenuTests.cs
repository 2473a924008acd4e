/*
 * Checks the options screen across two runs of the player on the same game folder, and that the
 * debug menu opens each of its editor screens and comes back. The first run saves a moved slider
 * and a speed; the second reads them back, leaves once without saving, and settings.json is read
 * at the end.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace EvlaRix.Tests
{
    public class MenuTests
    {
        [Fact]
        public void OptionsSavedAreKeptAfterARestartAndUnsavedChangesRevert()
        {
            var game = Harness.GameWithProgress();
            // the BGM slider (the first slider's handle) is clicked and moved from 50 to 44 by the arrow key
            var r1 = Harness.Player(game, "click つづきから\nclick オプション\nclick 普通\nclick 選ぶ\nclick #Handle @1\n"
                + string.Concat(Enumerable.Repeat("key LeftArrow\n", 6)) + "screen\nclick 保存して戻る\nquit");
            Assert.Equal(0, r1.Exit);
            Assert.Contains("<slider 44>", r1.Out);
            var r2 = Harness.Player(game, "click つづきから\nclick オプション\nscreen\nclick ゆっくり\nclick ◀\nclick オプション\nscreen");
            // 44 was saved as bgmlv 4 and comes back as 40, so only the tens of the slider are
            // kept.
            Assert.Contains("<slider 40>", r2.Out);
            Assert.Contains("[ゆっくり]", r2.Out);
            Assert.Contains("[相手のシールドが増えてないならランダム]", r2.Out);
            // the second visit, after leaving without saving, shows the saved speed again
            var second = r2.Out.Substring(r2.Out.LastIndexOf("CPUの速さ"));
            Assert.Contains("[ゆっくり]", second);
            Assert.DoesNotContain("[普通]", second);
            var settings = File.ReadAllText(Path.Combine(game, "save", "settings.json"));
            Assert.Contains("\"speed\":900", settings);
            Assert.Contains("\"shieldPick\":1", settings);
            Assert.Contains("\"bgmlv\":4", settings);
        }

        [Fact]
        public void DevMenuOpensEachScreenAndItsBackButtonReturns()
        {
            var game = Harness.GameWithProgress();
            var screens = new (string button, string shows, string back)[]
            {
                ("カード作成", "＋ 新規作成", "戻る"), ("カード画像作成", "この画像を保存", "戻る"),
                ("ストーリー編集", "ストーリー編集（デバッグ）", "◀"), ("ストーリーのデッキ編集", "デッキを開く", "◀"),
                ("デュエル中のセリフ編集", "デュエル中のセリフ編集（デバッグ）", "◀"),
                ("チュートリアルのセリフ編集", "チュートリアルのセリフ編集（デバッグ）", "◀"),
                ("アドバイス編集", "負けた時のアドバイス（デバッグ）", "◀"), ("パック編集", "パック制作（デバッグ）", "◀"),
                ("CPUのプレイング調整", "CPU調整フォルダが見つかりません", "◀"), ("カードの評価値", "カードの評価値（デバッグ）", "◀"),
            };
            var cmds = "click つづきから\nclick ver 0.9\n";
            // Each screen yields two dumps: the opened screen, then the menu after its back
            // button.
            foreach (var (button, _, back) in screens) cmds += $"click {button}\nwait 1\nscreen\nclick {back}\nwait 1\nscreen\n";
            var r = Harness.Player(game, cmds);
            Assert.Equal(0, r.Exit);
            Assert.DoesNotContain("Exception", r.Err);
            var outputs = r.Out.Split("[タイトルへ戻る]");
            // With ten screens the output splits into eleven parts, one menu label per return, and
            // part i holds screen i's dump.
            Assert.Equal(screens.Length + 1, outputs.Length);       // back on the menu after each screen
            for (int i = 0; i < screens.Length; i++) Assert.Contains(screens[i].shows, outputs[i]);
        }
    }
}
