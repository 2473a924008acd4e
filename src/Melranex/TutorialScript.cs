using System.Collections.Generic;
using System.Linq;

namespace Melranex
{
    /// <summary>
    /// チュートリアル台本の編集の単位：ターンの区切り（turn）・操作（op）・会話（talk）。
    /// </summary>
    public class TutItem
    {
        public string Kind;     // "turn" / "op" / "talk"
        public int Turn;        // turn の時のターン番号
        public int Orig = -1;   // 元の台本の何歩目か（足した会話は -1）
        public int Op;          // op の時、元の台本で何番目の操作か
        public TutStep S;

        public TutItem Clone()
        {
            var c = (TutItem)MemberwiseClone();
            c.S = S?.Clone();
            return c;
        }

        /// <summary>台本を区切り・操作・会話に分ける（ステップは写しにする）</summary>
        public static List<TutItem> From(TutorialScript t)
        {
            var l = new List<TutItem>();
            int turn = 0, op = 0;
            for (int i = 0; i < t.Steps.Count; i++)
            {
                var s = t.Steps[i];
                // ターンが進んだら、その間の区切りを全部入れる
                while (turn < s.Turn) l.Add(new TutItem { Kind = "turn", Turn = ++turn });
                if (s.Act == null) l.Add(new TutItem { Kind = "talk", Orig = i, S = s.Clone() });
                else l.Add(new TutItem { Kind = "op", Orig = i, Op = op++, S = s.Clone() });
            }
            return l;
        }

        /// <summary>骨子（区切りと操作の並び）。会話は入らない</summary>
        public static string Signature(List<TutItem> items)
            => string.Join(";", items.Where(x => x.Kind != "talk").Select(x => x.Kind == "turn" ? "T" + x.Turn
                : $"{x.Op}:{(x.S.Cpu ? "cpu:" : "")}{x.S.Act}:{x.S.Card}:{x.S.Target}{(x.S.Master ? ":m" : "")}"));

        /// <summary>並びを台本のステップに戻す。会話はすぐ上の区切りのターンに出す</summary>
        public static List<TutStep> ToSteps(List<TutItem> items)
        {
            var l = new List<TutStep>();
            int turn = 0;
            foreach (var it in items)
            {
                if (it.Kind == "turn") { turn = it.Turn; continue; }
                if (it.Kind == "talk") it.S.Turn = turn;
                l.Add(it.S);
            }
            return l;
        }
    }

    /// <summary>
    /// チュートリアル1戦の台本：デッキ・先攻・マスター・シールドと、進め方（Steps）。
    /// 終わったらもらえるデッキ（Gift*）も持つ。
    /// </summary>
    public class TutorialScript
    {
        public string Id, Name;
        public List<int> MyDeck = new List<int>(), CpuDeck = new List<int>();   // 先頭が山札の上
        public int First;                                 // 先攻（0＝プレイヤー）
        public int[] Masters = new int[2];                // マスターの id（両方 0 ならマスター無し）
        public int[] Shields = { Rules.StartShields, Rules.StartShields };
        public List<TutStep> Steps = new List<TutStep>();
        public string GiftName;
        public List<int> GiftDeck = new List<int>();
        public int GiftMaster;

        public static readonly string[] Ids = { "tutorial1" };

        /// <summary>編集前の台本（無い id は null）</summary>
        public static TutorialScript Original(string id)
        {
            switch (id)
            {
                case "tutorial1": return Tutorial1();
                default: return null;
            }
        }

        /// <summary>遊ぶ台本：tutorial_text.json の編集を当てたもの（無い id は null）</summary>
        public static TutorialScript Get(string id)
        {
            var t = Original(id);
            if (t != null) TutorialTexts.Apply(t);
            return t;
        }

        /// <summary>カードの一覧に無いカード</summary>
        public List<int> Missing()
            => MyDeck.Concat(CpuDeck).Concat(GiftDeck).Concat(Masters).Append(GiftMaster)
                .Concat(Steps.SelectMany(s => new[] { s.Card, s.Target }))
                .Where(id => id > 0 && !CardDB.All.ContainsKey(id)).Distinct().ToList();

        // ---- 台本を書くための道具 ----
        static TutStep Talk(int turn, int expr, string text, string focus = null)
            => new TutStep { Turn = turn, Expr = expr, Text = text, Focus = focus };
        static TutStep Do(int turn, string act, int card, string hint, int target = 0)
            => new TutStep { Turn = turn, Act = act, Card = card, Target = target, Hint = hint };
        static TutStep Cpu(int turn, string act, int card, int target = 0)
            => new TutStep { Turn = turn, Act = act, Card = card, Target = target, Cpu = true };
        static List<int> Cards(params (int id, int n)[] l) => l.SelectMany(x => Enumerable.Repeat(x.id, x.n)).ToList();

        // ---- 第1話：アリスのチュートリアル ----
        static TutorialScript Tutorial1()
        {
            return new TutorialScript
            {
                Id = "tutorial1",
                Name = "アリスのチュートリアル",
            };
        }
    }
}
