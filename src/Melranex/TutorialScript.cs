/*
 * Describes one scripted tutorial battle: both decks, who goes first, masters, shield counts, an
 * ordered list of TutStep entries, and the deck given as a reward. Tutorial1 builds the first
 * script in code with the Talk, Do, Cpu and Cards helpers. Get rebuilds it through Original and
 * then lets TutorialTexts.Apply change it. For editing, TutItem.From flattens the steps into turn
 * markers, operations and talks. Signature reduces that list to its markers and operations so two
 * lists can be compared while ignoring talk. ToSteps turns the list back into steps.
 */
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
        /// <summary>
        /// Op counts only the op items, from 0, in the order they appear in the script.
        /// </summary>
        public int Op;          // op の時、元の台本で何番目の操作か
        public TutStep S;

        public TutItem Clone()
        {
            // MemberwiseClone copies every field. S is then replaced with S.Clone() (null stays
            // null), so the copy does not share the same TutStep reference.
            var c = (TutItem)MemberwiseClone();
            c.S = S?.Clone();
            return c;
        }

        /// <summary>台本を区切り・操作・会話に分ける（ステップは写しにする）</summary>
        public static List<TutItem> From(TutorialScript t)
        {
            var l = new List<TutItem>();
            // turn starts at 0, so steps at Turn 0 come before any marker. Example: steps at turns
            // 0, 1, 3 give talk, T1, step, T2, T3, step. T2 appears even though no step belongs to
            // turn 2. A step whose Turn is lower than an earlier step's gets no marker and lands
            // under the higher one.
            int turn = 0, op = 0;
            for (int i = 0; i < t.Steps.Count; i++)
            {
                var s = t.Steps[i];
                // ターンが進んだら、その間の区切りを全部入れる
                while (turn < s.Turn) l.Add(new TutItem { Kind = "turn", Turn = ++turn });
                // Any non-null Act, including an empty string, makes the step an op rather than a
                // talk.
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
            // Markers are dropped. Each talk takes the turn of the nearest marker above it, or 0
            // if there is none. Ops keep their own Turn.
            var l = new List<TutStep>();
            int turn = 0;
            foreach (var it in items)
            {
                if (it.Kind == "turn") { turn = it.Turn; continue; }
                // The item's own TutStep is changed in place and added without copying, so the
                // items and the returned list share the same step objects.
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
        /// <summary>
        /// Each deck is laid out from the top: cards for the shields first, then the opening hand,
        /// then the draws. Tutorial1 relies on this order.
        /// </summary>
        public List<int> MyDeck = new List<int>(), CpuDeck = new List<int>();   // 先頭が山札の上
        public int First;                                 // 先攻（0＝プレイヤー）
        public int[] Masters = new int[2];                // マスターの id（両方 0 ならマスター無し）
        /// <summary>
        /// Both players start with Rules.StartShields unless a script sets other counts, as
        /// Tutorial1 does.
        /// </summary>
        public int[] Shields = { Rules.StartShields, Rules.StartShields };
        public List<TutStep> Steps = new List<TutStep>();
        public string GiftName;
        public List<int> GiftDeck = new List<int>();
        public int GiftMaster;

        /// <summary>
        /// These are the ids Original can build.
        /// </summary>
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
            // Original builds a new script on every call, so Apply only changes that copy. An
            // unknown id skips Apply and returns null.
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
        /// <summary>
        /// A step made here has an Act, so From treats it as an op. Only Talk leaves Act null.
        /// </summary>
        static TutStep Do(int turn, string act, int card, string hint, string focus = null, int target = 0)
            => new TutStep { Turn = turn, Act = act, Card = card, Target = target, Hint = hint, Focus = focus };
        static TutStep Cpu(int turn, string act, int card, int target = 0)
            => new TutStep { Turn = turn, Act = act, Card = card, Target = target, Cpu = true };
        /// <summary>
        /// Example: Cards((1008, 2), (1018, 1)) gives [1008, 1008, 1018]. The order of the pairs is
        /// kept, so the first pair is the top of the deck.
        /// </summary>
        static List<int> Cards(params (int id, int n)[] l) => l.SelectMany(x => Enumerable.Repeat(x.id, x.n)).ToList();

        // ---- 第1話：アリスのチュートリアル ----
        // 魔理沙が先攻。マスターは無し、シールドは魔理沙5枚・アリス2枚。
        // 1ターン目：チャージして1コストのブレイカーを召喚。3ターン目：チャージして召喚し、
        // 前のターンのブレイカーでシールドをブレイク。5ターン目：残りのシールドをブレイクしてとどめ。
        static TutorialScript Tutorial1()
        {
            // 魔理沙：氷の小妖精（青1）、炎の見習い（赤2）、チャージする湖の霧妖精（青）と溶岩の巨人（赤）
            const int WaterOne = 1001, FireTwo = 1013, WaterMana = 1002, FireMana = 1018;
            // アリス：チャージする光の小妖精と神社の狛犬、シールドは小さな操り人形（食らいボムは入れない）
            const int CpuMana1 = 1032, CpuMana2 = 1035, CpuShield = 1060;
            // Names are read from CardDB.All when the script is built. If a card is not loaded
            // yet, its number shows up as text in the talk and hint lines.
            string W1 = CardName(WaterOne), F2 = CardName(FireTwo);
            // Shields are { 5, 2 }, so the top 5 cards of MyDeck and the top 2 of CpuDeck match
            // the shield counts. Each deck adds up to 40 cards. The player's steps fall on the odd
            // turns 1, 3 and 5, and the opening talks sit at turn 0. Attacks aimed at the player
            // use Target -1.
            return new TutorialScript
            {
                Id = "tutorial1",
                Name = "アリスのチュートリアル",
                First = 0,
                Shields = new[] { 5, 2 },
                // 山札の上から：シールド、手札5枚、引くカードの順
                MyDeck = Cards((1008, 2), (1018, 2), (1006, 1),                                  // シールド
                    (WaterOne, 1), (FireTwo, 1), (WaterMana, 1), (FireMana, 1), (1057, 1),          // 手札
                    (1006, 1), (1015, 1),                                                           // 3・5ターン目に引く
                    (1004, 1), (1016, 1), (1002, 1), (1014, 1), (1005, 1), (1019, 1), (1012, 1), (1017, 1),
                    (1003, 4), (1007, 4), (1009, 4), (1010, 4), (1011, 4)),                         // 残り（40枚にする）
                CpuDeck = Cards((CpuShield, 2),
                    (CpuMana1, 1), (1059, 1), (CpuMana2, 1), (CpuShield, 1), (1033, 1),
                    (1034, 1), (1036, 1), (1032, 1), (1033, 1), (1034, 1), (1035, 1), (1036, 1), (1037, 1), (1060, 1), (1032, 1),
                    (1035, 1), (1034, 1), (1036, 1), (1033, 1), (1037, 1),
                    (1038, 4), (1039, 4), (1040, 4), (1041, 4), (1063, 2)),
                Steps = new List<TutStep>
                {
                    Talk(0, 3, "それじゃあ、始めましょう。\nまずは、盤面の見方からね。"),
                    Talk(0, 0, "手前に並んでいるのが、あなたのシールド。\n相手のブレイカーに攻撃されると、1枚ずつブレイクされていくわ。", "myShield"),
                    Talk(0, 0, "向こうにあるのが、私のシールド。今日は練習だから、2枚だけにしておいたわ。\nシールドが無くなった後にもう一度攻撃されたら、負けよ。", "oppShield"),
                    Talk(0, 0, "下に並んでいるのが、あなたの手札。\nカードを使うには『霊力』が要るの。", "hand"),
                    Talk(1, 0, "まずは、霊力のチャージ。\n手札のカードを、1ターンに1枚だけ霊力にできるわ。", "hand|pool"),
                    Do(1, "charge", WaterMana, $"手札の「{CardName(WaterMana)}」を、霊力にチャージしてみて。", "card:" + WaterMana),
                    Talk(1, 3, "霊力が1つたまったわね。\nチャージしたカードの色が、その霊力の色になるの。青の霊力ね。", "pool"),
                    Talk(1, 0, $"次は召喚よ。霊力を使って、ブレイカーを場に出すの。\n「{W1}」は、青の霊力1つで出せるわ。", "card:" + WaterOne),
                    Do(1, "play", WaterOne, $"「{W1}」を召喚して、場に出してみて。", "card:" + WaterOne),
                    Talk(1, 0, "出したばかりのブレイカーは、そのターンには攻撃できないの。\n霊力も使い切ったから、このターンはこれでおしまい。", "myField"),
                    Talk(2, 0, "今度は私のターン。\n私も、霊力をチャージするわね。", "oppField"),
                    Cpu(2, "charge", CpuMana1),
                    Talk(3, 0, "あなたのターンよ。ターンの始めに、山札から1枚引いたわね。\n（先攻の最初のターンだけは、引かないの）", "deck"),
                    Talk(3, 0, $"今度は、赤の霊力を増やしましょう。\n「{CardName(FireMana)}」をチャージして。", "card:" + FireMana),
                    Do(3, "charge", FireMana, $"手札の「{CardName(FireMana)}」を、霊力にチャージして。", "card:" + FireMana),
                    Talk(3, 3, $"霊力が2つになったわ。\n「{F2}」は、赤を含む霊力2つで出せるの。召喚しましょう。", "pool|card:" + FireTwo),
                    Do(3, "play", FireTwo, $"「{F2}」を召喚して。", "card:" + FireTwo),
                    Talk(3, 1, $"いよいよ攻撃よ。\n前のターンに出した「{W1}」は、もう攻撃できるわ。", "card:" + WaterOne),
                    Talk(3, 0, "相手のプレイヤーを攻撃すると、シールドを1枚ブレイクできるの。\n私を攻撃してみて。", "oppShield"),
                    Do(3, "attack", WaterOne, $"「{W1}」で、私（相手のプレイヤー）を攻撃して。", "card:" + WaterOne, -1),
                    Do(3, "pick", 0, "ブレイクするシールドを、1枚選んで。", "oppShield"),
                    Talk(3, 2, "……ブレイクされたシールドは、持ち主の手札に入るの。\nだから、割られた方も手札は増えるのよ。", "oppShield"),
                    Talk(3, 0, "攻撃したブレイカーは休息状態になって、次の自分のターンまで攻撃できないわ。\nこれで、あなたのターンは終わりね。", "myField"),
                    Talk(4, 0, "私のターン。チャージして……\n今日は、これでおしまいにしておくわ。"),
                    Cpu(4, "charge", CpuMana2),
                    Talk(5, 0, "あなたのターン。私のシールドは、あと1枚よ。", "oppShield"),
                    Talk(5, 0, "今度はチャージも召喚もしないで、すぐに攻撃しましょう。\n右下の「アタックへ」を押すと、攻撃に進めるわ。", "mainBtn"),
                    Do(5, "pass", 0, "右下の「アタックへ」を押して。", "mainBtn"),
                    Do(5, "attack", WaterOne, $"「{W1}」で攻撃して、最後のシールドをブレイクして。", "card:" + WaterOne, -1),
                    Talk(5, 4, "シールドが無くなったわ！\nシールドの無いプレイヤーを攻撃すれば、あなたの勝ちよ。", "oppShield"),
                    Do(5, "attack", FireTwo, $"「{F2}」で、私にとどめを刺して！", "card:" + FireTwo, -1),
                },
                GiftName = "アリスにもらったデッキ",
                // 青と赤の、魔法使いのデッキ（40枚）。マスターは霧雨魔理沙
                GiftDeck = Cards((1001, 4), (1002, 3), (1003, 2), (1004, 2), (1005, 2), (1006, 1), (1007, 1), (1009, 2), (1010, 2), (1055, 1),
                    (1012, 3), (1013, 4), (1014, 2), (1015, 2), (1016, 2), (1017, 1), (1019, 2), (1020, 2), (1057, 2)),
                GiftMaster = 1057,
            };
        }

        /// <summary>台本に書くカードの名前（カードが無ければ番号）</summary>
        static string CardName(int id) => CardDB.All.TryGetValue(id, out var d) ? d.Custom?.Main ?? d.Name : id.ToString();
    }
}
