/*
 * Turns card text into card setting dictionaries and writes them onto a CardDef. Schema and
 * SystemPrompt describe the AI's output shape and rules, and both draw their allowed keys from the
 * same CustomCards tables. Lines splits text into sentences. QuickLine tries to read one sentence
 * directly by pattern, and FixLine prefers that reading over the AI's reading. Merge joins the
 * per-line dictionaries, and Apply copies the result onto the card through a JSON round trip.
 * Numeric values in these dictionaries are stored as double, and Merge only accepts a double for
 * powerAttacker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Melranex
{
    /// <summary>
    /// カードテキスト→カード設定（CustomSpec）の変換。
    /// AI に渡すJSONスキーマとプロンプト、文面どおりの読み取り、結果のカードへの適用を受け持つ。
    /// </summary>
    public static partial class CardAI
    {
        // ===== スキーマ（AI の出力の形）=====

        private static readonly object Int = new Dictionary<string, object>{ { "type", "integer" } };
        /// <summary>
        /// Bool and Str, like Int, are single shared instances that the schema embeds by reference
        /// in many properties, so changing one would change every property that uses it.
        /// </summary>
        private static readonly object Bool = new Dictionary<string, object>{ { "type", "boolean" } };
        private static readonly object Str = new Dictionary<string, object>{ { "type", "string" } };
        /// <summary>
        /// Builds a string type limited to the given values; casting to object gives the
        /// List&lt;object&gt; shape the rest of the schema uses. An empty string in the values is
        /// an allowed choice.
        /// </summary>
        private static object Enum(IEnumerable<string> values)
        {
            return new Dictionary<string, object> { { "type", "string" }, { "enum", values.Cast<object>().ToList() } };
        }
        /// <summary>
        /// Only the names in required must appear; other properties such as civ or race may be left
        /// out by the AI.
        /// </summary>
        private static object Obj(Dictionary<string, object> props, params string[] required)
        {
            return new Dictionary<string, object>
            {
                { "type", "object" }, { "properties", props }, { "required", required.Cast<object>().ToList() }
            };
        }
        /// <summary>
        /// maxItems defaults to 4; the callers here pass 3 or 2.
        /// </summary>
        private static object Arr(object item, int max = 4)
        {
            return new Dictionary<string, object> { { "type", "array" }, { "items", item }, { "maxItems", max } };
        }

        /// <summary>
        /// Returns the top-level output shape. keywords, powerAttacker, flags, statics and autos
        /// are required, while evoKind and evoValue are optional.
        /// </summary>
        public static object Schema()
        {
            // Hidden flags are left out here, and SystemPrompt applies the same filter. Keep the
            // two in step so the prompt never offers a flag the schema rejects.
            IEnumerable<string> flags = CustomCards.FlagList.Where(f => !CustomCards.HiddenFlags.Contains(f.Key)).Select(f => f.Key);

            // 永続能力の型
            object T = Obj(new Dictionary<string, object>
            {
                { "self", Bool },                      // このキャラ
                { "oppAll", Bool },                    // 相手のキャラすべて
                { "myAll", Bool },                     // 自分のキャラすべて
                { "player", Enum(new[] { "", "me", "opp", "both" }) },
                { "fType", Enum(new[] { "any", "creature", "spell" }) },
                { "powerMax", Int },
                { "costMax", Int },
                { "civ", Str },
                { "civNot", Bool },
                { "race", Str },
                { "raceNot", Bool },
                { "effect", Enum(CustomCards.StaticEffects.Select(e => e.Key)) },
                { "n", Int }
            }, "self", "oppAll", "myAll", "effect", "n");

            // Target selector used as sel inside each auto ability; mode, owner and count are
            // required.
            object F = Obj(new Dictionary<string, object>
            {
                { "mode", Enum(new[] { "self", "subject", "choose", "all" }) },
                { "owner", Enum(new[] { "me", "opp", "both" }) },
                { "count", Int },
                { "powerMax", Int },
                { "costMax", Int },
                { "civ", Str },
                { "civNot", Bool },
                { "race", Str },
                { "raceNot", Bool },
                { "type", Enum(new[] { "any", "creature", "spell" }) },
                { "tap", Enum(new[] { "", "untapped", "tapped", "timestop", "canAttackPlayer" }) }
            }, "mode", "owner", "count");

            // Auto ability. event adds "spell" to the AutoEvents keys for action cards. effect is
            // de-duplicated because AutoEffects can hold the same key more than once. staticKind
            // only offers non-player static effects.
            object A = Obj(new Dictionary<string, object>
            {
                { "who", Enum(new[] { "self", "mine", "opp" }) },
                { "wPowerMax", Int },
                { "wCostMax", Int },
                { "wCiv", Str },
                { "wCivNot", Bool },
                { "wRace", Str },
                { "wRaceNot", Bool },
                { "event", Enum(CustomCards.AutoEvents.Select(e => e.Key).Append("spell")) },
                { "effect", Enum(CustomCards.AutoEffects.Select(e => e.Key).Distinct()) },
                { "x", Int },
                { "staticKind", Enum(CustomCards.StaticEffects.Where(e => !e.ForPlayer).Select(e => e.Key)) },
                { "staticN", Int },
                { "player", Enum(new[] { "me", "opp", "both" }) },
                { "sel", F },
                { "costs", Arr(Obj(new Dictionary<string, object>
                {
                    { "kind", Enum(new[] { "mana", "destroy", "discard", "mill" }) },
                    { "x", Int },
                    { "civ", Str },
                    { "race", Str },
                    { "type", Enum(new[] { "any", "creature", "spell" }) }
                }, "kind", "x"), 3) }
            }, "who", "event", "effect", "x", "sel");

            // Every array is capped: keywords, autos and costs at 3, flags and statics at 2.
            return Obj(new Dictionary<string, object>
            {
                { "keywords", Arr(Enum(CustomCards.KeywordList), 3) },
                { "powerAttacker", Int },       // 0 か +N
                { "flags", Arr(Enum(flags), 2) },
                { "statics", Arr(T, 2) },
                { "autos", Arr(A, 3) },
                { "evoKind", Enum(new[] { "race", "name" }) },
                { "evoValue", Str }
            }, "keywords", "powerAttacker", "flags", "statics", "autos");
        }

        // ===== システムプロンプト（AI への指示）=====
        public static string SystemPrompt(bool spell)
        {
            // Every list in the prompt is generated from the same CustomCards tables as Schema, so
            // a new entry there shows up in both. The spell argument only changes the third line.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("あなたはカードゲームのカードテキストを、決められたJSONの設定に変換する係です。");
            sb.AppendLine("書かれていない能力は作らないこと。読み取れない文は無視してよい。JSONだけを出力する。");
            sb.AppendLine(spell
                ? "このカードはアクション。効果はすべて autos に入れ、event は \"spell\"、who は \"self\" にする。sel.mode は choose か all。"
                : "このカードはブレイカー。");
            // The color words listed here map the same way as the CivWord table. CleanCivRace
            // later corrects statics whose colors were put under race.
            sb.AppendLine("色は 白=Light 青=Water 黒=Darkness 赤=Fire 緑=Nature の5つだけ（「赤色」のように「色」が付くこともある。古い言い方の 光・水・闇・火・自然 も同じ）。複数は「,」区切り（例 \"Fire,Nature\"）。「〜以外」なら civNot=true（例：白色以外 → civ=\"Light\", civNot=true）。");
            sb.AppendLine("この5つ以外の言葉（天狗、河童、鬼、妖精、魔法使い など）は色ではなく種族。種族は race に入れる。");
            sb.AppendLine("種族は「／」区切りで複数（例 \"天狗／河童\"）。「〜以外」なら raceNot=true。条件がなければ空文字、数値の条件がなければ 0。");
            sb.AppendLine();

            sb.AppendLine("■ keywords（キーワード能力）：" + string.Join("、", CustomCards.KeywordList));
            sb.AppendLine("「パワーアタッカー+N」は powerAttacker=N（なければ0）。");

            sb.AppendLine("■ flags（その他の常在能力）：");
            foreach (FlagInfo f in CustomCards.FlagList.Where(f => !CustomCards.HiddenFlags.Contains(f.Key)))
            {
                sb.AppendLine("- " + f.Key + ": " + f.Text);
            }

            sb.AppendLine("■ statics（永続能力：いつも働く。対象は self=このブレイカー, myAll=自分のブレイカーすべて, oppAll=相手のブレイカーすべて。複数true可）：");
            foreach (StaticEffectInfo info in CustomCards.StaticEffects.Where(e => !e.ForPlayer))
            {
                sb.AppendLine("- effect=" + info.Key + ": " + info.Label + (info.HasN ? "（n に数値。下げる時はマイナス）" : "（n=1）"));
            }

            sb.AppendLine("statics のうちプレイヤーが対象のもの（self/oppAll/myAll は false、player に me=自分 / opp=相手 / both=お互い、F の条件は civ/race/powerMax/costMax）：");
            foreach (StaticEffectInfo info in CustomCards.StaticEffects.Where(e => e.ForPlayer))
            {
                // Each player effect is rendered through PText with a sample ability (N=1, FType
                // any) just to produce a readable label for the prompt.
                sb.AppendLine("- effect=" + info.Key + ": " + info.PText("相手", "", new StaticAbility { Effect = info.Key, N = 1, FType = "any" }) + (info.HasN ? "（n に数値。fType=any/creature/spell）" : ""));
            }

            sb.AppendLine("■ autos（自動能力：〜した時、〜のはじめに 等）");
            sb.AppendLine("who: self=このブレイカーが, mine=自分のブレイカーが, opp=相手のブレイカーが（フェイズ開始の時は self=自分のターン, opp=相手のターン）");
            foreach (AutoEventInfo info in CustomCards.AutoEvents)
            {
                sb.AppendLine("- event=" + info.Key + ": " + info.Label + "（" + info.Text + "）");
            }
            sb.AppendLine("effect（x は枚数・体数・パワー値など。sel は対象カードの選び方 F）：");
            // Keeps the first entry for each key, matching the Distinct used for the effect enum
            // in Schema.
            foreach (AutoEffectInfo info in CustomCards.AutoEffects.GroupBy(e => e.Key).Select(g => g.First()))
            {
                sb.AppendLine("- effect=" + info.Key + ": " + info.Label
                    + (info.HasX ? "（x に数値）" : "")
                    + (info.Target == "field" ? "（sel: mode self=このキャラ/subject=能力を起こしたキャラ/choose=count体まで選ぶ/all=すべて, owner=誰のキャラ）" :
                       info.Target == "zone" ? "（sel: count=枚数, type=any/creature/spell, 条件）" : ""));
            }
            sb.AppendLine("grant（このターン、永続能力を得る）は staticKind と staticN を使う。spellLock・mill は player（me/opp/both）を使う。");

            sb.AppendLine("ゾーンから選ぶ効果で「ブレイカーを」とあれば sel.type=\"creature\"、「アクションを」とあれば sel.type=\"spell\"、「カードを」なら \"any\"。");
            sb.AppendLine("「速攻」「防御結界に阻まれない」「相手プレイヤーを攻撃できない」「活動状態のブレイカーを攻撃できる」「攻撃されない」はキーワードではなく statics。このブレイカー自身なら self=true（effect はそれぞれ speed / unblockable / cantAttackPlayer / attackUntapped / cantBeAttacked）。");
            sb.AppendLine("statics の対象が「このブレイカー」なら self=true。「攻撃できない」（プレイヤーだけでなく一切攻撃できない）は flags の cantAttack。");

            sb.AppendLine("アクションで「その後、〜」と続く時は、効果を順番に autos に並べる。");
            sb.AppendLine("どのゾーンの効果かは文の言葉で決める：「墓地から〜手札に戻す」=graveToHand、「墓地から〜出す」=graveSummon、「墓地から〜使う」=graveCast、「相手の墓地から〜プレイする」=oppGravePlay、「手札から〜出す」=handSummon、「手札から〜使う」=handCast、「山札を見て〜手札に加える」=searchHand、「山札を見て〜霊力ゾーンに置く」=searchMana、「山札から〜出す」=deckSummon、「霊力ゾーンから〜出す」=manaSummon、「相手の霊力ゾーンから〜墓地に置く」=manaToGrave、「山札の上から〜霊力ゾーンに置く」=ramp、「山札の上から〜墓地に置く」=mill。");
            sb.AppendLine("keywords には、文中にその言葉がそのまま書かれているものだけを入れる。");
            sb.AppendLine("「出た時、」「攻撃する時、」のように主語がない時は、このブレイカー自身（who=self）。「このブレイカーの登場時」「登場時」は event=enter, who=self。");
            sb.AppendLine("用語：ブレイカー＝キャラ＝クリーチャー、EXブレイカー＝EXキャラクター、場＝バトルゾーン、霊力ゾーン＝エネルギーゾーン＝マナゾーン、休息状態にする＝タップ、活動状態にする＝アンタップ、速攻＝スピードアタッカー、食らいボム＝S・トリガー、ラストワード＝オーバードライブ＝進化、２Hitブレイク＝W・ブレイカー、３Hitブレイク＝T・ブレイカー、死への誘い＝スレイヤー。");
            sb.AppendLine("「自分の（条件）ブレイカーが〜した時」は who=mine、「相手の（条件）ブレイカーが〜した時」は who=opp。その条件（色・種族・パワー）は wCiv / wRace / wPowerMax に入れる。");
            sb.AppendLine("「〜してもよい。そうしたら、〜」の前半はコスト（autos の costs）。kind：mana=自分の霊力をx枚使う（civ に色）, destroy=自分のブレイカーをx体破壊する, discard=手札からx枚捨てる（type）, mill=山札の上からx枚を墓地に置く。コストがなければ costs は空。");
            sb.AppendLine("場のブレイカーを「手札に戻す」のは bounce（墓地からなら graveToHand）。");
            sb.AppendLine("EXブレイカーで「ラストワード－自分の○○1体の上に置く」があれば evoKind=race, evoValue=○○。「」付きの名前なら evoKind=name。");
            sb.AppendLine();
            sb.AppendLine("例1：「防御結界」「このブレイカーの登場時、カードを2枚引く。」");
            // The examples include sel even for draw, because sel is required on every auto
            // ability in the schema.
            sb.AppendLine("→ {\"keywords\":[\"防御結界\"],\"powerAttacker\":0,\"flags\":[],\"statics\":[],\"autos\":[{\"who\":\"self\",\"event\":\"enter\",\"effect\":\"draw\",\"x\":2,\"sel\":{\"mode\":\"choose\",\"owner\":\"opp\",\"count\":1}}]}");
            sb.AppendLine("例2：「自分の火のブレイカーすべてのパワーは+1000される。」「相手のブレイカーが攻撃する時、そのブレイカーを破壊する。」");
            sb.AppendLine("→ {\"keywords\":[],\"powerAttacker\":0,\"flags\":[],\"statics\":[{\"self\":false,\"oppAll\":false,\"myAll\":true,\"civ\":\"Fire\",\"effect\":\"power\",\"n\":1000}],\"autos\":[{\"who\":\"opp\",\"event\":\"attack\",\"effect\":\"destroy\",\"x\":1,\"sel\":{\"mode\":\"subject\",\"owner\":\"opp\",\"count\":1}}]}");
            sb.AppendLine("例3：「相手の光以外のパワー3000以下のブレイカーを1体選び、スキマ送りにする。」（アクション）");
            sb.AppendLine("→ {\"keywords\":[],\"powerAttacker\":0,\"flags\":[],\"statics\":[],\"autos\":[{\"who\":\"self\",\"event\":\"spell\",\"effect\":\"exile\",\"x\":1,\"sel\":{\"mode\":\"choose\",\"owner\":\"opp\",\"count\":1,\"powerMax\":3000,\"civ\":\"Light\",\"civNot\":true}}]}");
            sb.AppendLine("例4：「自分の天狗のブレイカーすべてのパワーは+2000される。」「このブレイカーは相手プレイヤーを攻撃できない。」「速攻」");
            sb.AppendLine("→ {\"keywords\":[],\"powerAttacker\":0,\"flags\":[],\"statics\":[{\"self\":false,\"oppAll\":false,\"myAll\":true,\"race\":\"天狗\",\"effect\":\"power\",\"n\":2000},{\"self\":true,\"oppAll\":false,\"myAll\":false,\"effect\":\"cantAttackPlayer\",\"n\":1},{\"self\":true,\"oppAll\":false,\"myAll\":false,\"effect\":\"speed\",\"n\":1}],\"autos\":[]}");
            sb.AppendLine("例5：「このブレイカーが破壊された時、自分の墓地からブレイカーを1体選び、手札に戻す。」");
            sb.AppendLine("→ {\"keywords\":[],\"powerAttacker\":0,\"flags\":[],\"statics\":[],\"autos\":[{\"who\":\"self\",\"event\":\"destroyed\",\"effect\":\"graveToHand\",\"x\":1,\"sel\":{\"mode\":\"choose\",\"owner\":\"me\",\"count\":1,\"type\":\"creature\"}}]}");
            sb.AppendLine("例6：「出た時、相手のブレイカー1体を手札に戻す。」");
            sb.AppendLine("→ {\"keywords\":[],\"powerAttacker\":0,\"flags\":[],\"statics\":[],\"autos\":[{\"who\":\"self\",\"event\":\"enter\",\"effect\":\"bounce\",\"x\":1,\"sel\":{\"mode\":\"choose\",\"owner\":\"opp\",\"count\":1}}]}");
            sb.AppendLine("例7：「自分の水か闇のブレイカーが破壊された時、カードを1枚引く。」");
            sb.AppendLine("→ {\"keywords\":[],\"powerAttacker\":0,\"flags\":[],\"statics\":[],\"autos\":[{\"who\":\"mine\",\"wCiv\":\"Water,Darkness\",\"event\":\"destroyed\",\"effect\":\"draw\",\"x\":1,\"sel\":{\"mode\":\"choose\",\"owner\":\"opp\",\"count\":1}}]}");
            return sb.ToString();
        }

        // ===== 文を1文ずつに分ける（表記ゆれを整えてから）=====
        public static List<string> Lines(string text)
        {
            // Terms.Fix runs before splitting, and carriage returns are dropped so CRLF and LF
            // text split alike. Blank lines are removed and null text yields an empty list.
            return Terms.Fix(text ?? "")
                .Replace("\r", "").Split('\n')
                .Select(l => l.Trim())
                .Where(l => l.Length > 0).ToList();
        }

        // ===== 1文だけを、文面どおりに辞書へ直す =====
        // 戻り値はカード全体の設定（Merge にそのまま渡せる形）。読めない文では null。
        public static Dictionary<string, object> QuickLine(string line)
        {
            // TrimEnd removes every trailing 。, so a sentence matches with or without its final
            // period.
            string s = Terms.Fix(line).Trim().TrimEnd('。');
            // A factory gives each result its own empty lists. powerAttacker starts as 0.0 because
            // Merge only reads a double.
            Func<Dictionary<string, object>> newCard = () => new Dictionary<string, object>
            {
                { "keywords", new List<object>() }, { "powerAttacker", 0.0 }, { "flags", new List<object>() },
                { "statics", new List<object>() }, { "autos", new List<object>() }
            };
            // body drops one trailing full-width parenthesized note, such as reminder text. Only
            // the keyword and bomb-name checks use body; the other checks use s.
            string body = Regex.Replace(s, "（[^（）]*）$", "").Trim();

            // キーワード能力
            if (CustomCards.KeywordList.Contains(body))
            {
                Dictionary<string, object> nk = newCard();
                ((List<object>)nk["keywords"]).Add(body);
                return nk;
            }
            // For example, "パワーアタッカー+3000" gives powerAttacker 3000.0. Either a half-width or
            // full-width plus sign is accepted.
            Match pam = Regex.Match(s, @"^パワーアタッカー\s*[+＋](\d+)$");
            if (pam.Success)
            {
                Dictionary<string, object> nk = newCard();
                nk["powerAttacker"] = double.Parse(pam.Groups[1].Value);
                return nk;
            }
            string spOne;
            // Only 速攻 is handled here, as a self static with the effect speed and n 1.
            if (new Dictionary<string, string> { { "速攻", "speed" } }.TryGetValue(s, out spOne))
            {
                Dictionary<string, object> nk = newCard();
                ((List<object>)nk["statics"]).Add(new Dictionary<string, object>
                {
                    { "self", true }, { "oppAll", false }, { "myAll", false }, { "effect", spOne }, { "n", 1.0 }
                });
                return nk;
            }

            // Flag texts are compared after Norm, so punctuation and spacing differences do not
            // prevent a match.
            string n = Norm(s);
            foreach (FlagInfo f in CustomCards.FlagList)
            {
                if (Norm(f.Text) == n)
                {
                    // A hidden flag whose key is also a static effect key is emitted as a self
                    // static. Any other matching flag goes into flags.
                    if (CustomCards.HiddenFlags.Contains(f.Key) && CustomCards.StaticEffects.Any(e => e.Key == f.Key))
                    {
                        Dictionary<string, object> nk = newCard();
                        ((List<object>)nk["statics"]).Add(new Dictionary<string, object>
                        {
                            { "self", true }, { "oppAll", false }, { "myAll", false }, { "effect", f.Key }, { "n", 1.0 }
                        });
                        return nk;
                    }
                    Dictionary<string, object> fk = newCard();
                    ((List<object>)fk["flags"]).Add(f.Key);
                    return fk;
                }
            }
            // Only static effects without a number and not aimed at a player are tried. Each one's
            // text is rendered with このブレイカー as subject and 1 as value, then compared after Norm.
            foreach (StaticEffectInfo info in CustomCards.StaticEffects.Where(e => !e.HasN && !e.ForPlayer))
            {
                if (Norm(info.Text("このブレイカー", 1)) == n)
                {
                    Dictionary<string, object> sk = newCard();
                    ((List<object>)sk["statics"]).Add(new Dictionary<string, object>
                    {
                        { "self", true }, { "oppAll", false }, { "myAll", false }, { "effect", info.Key }, { "n", 1.0 }
                    });
                    return sk;
                }
            }

            // ボム名
            Match bn = Regex.Match(body, @"^(?:スペカ宣言|ボム)\s*[－\-ー]\s*「(.+)」$");
            // bombName is not part of the AI schema; Merge carries it and Apply uses it only for
            // spell cards.
            if (bn.Success)
            {
                Dictionary<string, object> bk = newCard();
                bk["bombName"] = bn.Groups[1].Value.Trim();
                return bk;
            }

            // プレイヤーステータス（使用不可・召喚不可・攻撃不可）／コスト補正
            Dictionary<string, object> pl = PlayerLockLine(s) ?? CostLine(s) ?? SummonCostLine(s);
            if (pl != null)
            {
                Dictionary<string, object> pk = newCard();
                ((List<object>)pk["statics"]).Add(pl);
                return pk;
            }

            // 進化（ラストワード）－自分の〇〇1体の上に置く
            Match ev = Regex.Match(s, @"^ラストワード\s*[－\-ー]\s*自分の(.+?)1体の上に置く$");
            // The captured text is everything between 自分の and 1体の上に置く.
            if (ev.Success)
            {
                Dictionary<string, object> ek = newCard();
                string ev2 = ev.Groups[1].Value.Trim();
                // A value wrapped in 「」 is a card name and has its brackets removed; anything else
                // is read as a race.
                bool quoted = ev2.StartsWith("「") && ev2.EndsWith("」");
                ek["evoKind"] = quoted ? "name" : "race";
                ek["evoValue"] = quoted ? ev2.Substring(1, ev2.Length - 2) : ev2;
                return ek;
            }

            // null tells FixLine to keep the AI's reading for this line.
            return null;
        }

        // コスト補正文（自分／相手／お互いのプレイヤーの ブレイカー／アクション のコスト）
        public static Dictionary<string, object> CostLine(string line)
        {
            // 、 and both kinds of spaces are removed before matching. The groups are player,
            // condition, card kind, amount and direction. The pattern is not anchored at the end,
            // so text after the direction word is ignored.
            Match mm = Regex.Match(line.Trim().Replace("、", "").Replace(" ", "").Replace("　", ""),
                @"^(自分|あなた|相手|お互いのプレイヤー|お互い|両プレイヤー)(?:が|の)(.*?)(ブレイカー|キャラ|アクション|カード)を(?:プレイ|召喚|使用)する(?:ための)?コストは(\d+)(少なく|多く|下が|上が)");
            if (!mm.Success) return null;
            string p = mm.Groups[1].Value;
            string t = mm.Groups[3].Value;
            // 少なく and 下が give a positive n, and 多く and 上が give a negative n. For example,
            // "コストは2多く" gives n = -2 with the effect costDown.
            int delta = int.Parse(mm.Groups[4].Value) * (mm.Groups[5].Value == "少なく" || mm.Groups[5].Value == "下が" ? 1 : -1);
            Dictionary<string, object> st = new Dictionary<string, object>
            {
                { "self", false }, { "oppAll", false }, { "myAll", false },
                { "player", p == "自分" || p == "あなた" ? "me" : (p == "相手" ? "opp" : "both") },
                { "effect", "costDown" }, { "n", (double)delta }, { "powerMax", 0.0 }, { "costMax", 0.0 },
                { "fType", t == "アクション" ? "spell" : (t == "カード" ? "any" : "creature") }
            };
            // ReadFilter fills in civ, race, power, cost and keyword conditions from the text
            // between the player and the card kind.
            ReadFilter(mm.Groups[2].Value, st);
            return st;
        }

        // ブレイカー召喚コスト補正文（…の召喚する ブレイカー／キャラ のコストを +-N する。自分・相手・お互いのプレイヤー）
        public static Dictionary<string, object> SummonCostLine(string line)
        {
            // Only 少なく and 多く are recognized here. The result has the effect summonCostDown and no
            // fType.
            Match mm = Regex.Match(line.Trim().Replace("、", "").Replace(" ", "").Replace("　", ""),
                @"^(あなた|自分|相手|お互いのプレイヤー|お互い)(?:の|が)召喚する(.*?)(?:ブレイカー|キャラ)のコストを(\d+)(少なく|多く)する");
            if (!mm.Success) return null;
            string p = mm.Groups[1].Value;
            Dictionary<string, object> st = new Dictionary<string, object>
            {
                { "self", false }, { "oppAll", false }, { "myAll", false },
                { "player", p == "自分" || p == "あなた" ? "me" : (p == "相手" ? "opp" : "both") },
                { "effect", "summonCostDown" },
                { "n", (double)(int.Parse(mm.Groups[3].Value) * (mm.Groups[4].Value == "少なく" ? 1 : -1)) },
                { "powerMax", 0.0 }, { "costMax", 0.0 }
            };
            string f = mm.Groups[2].Value;
            if (f.EndsWith("の")) f = f.Substring(0, f.Length - 1);
            ReadFilter(f, st);
            return st;
        }

        // プレイヤーステータス（使用不可・召喚不可・攻撃不可。条件はコスト補正と同じ ReadFilter）
        // noSpell=アクションを使えない ／ noSummon=ブレイカーを召喚できない ／ noEnter=場に出せない ／ noAttack=攻撃できない
        public static Dictionary<string, object> PlayerLockLine(string line)
        {
            // 事 and 出来 are rewritten to こと and でき so kanji and kana spellings match one pattern,
            // which is anchored at both ends.
            Match mm = Regex.Match(line.Trim().TrimEnd('。').Replace("、", "").Replace(" ", "").Replace("　", "")
                .Replace("事", "こと").Replace("出来", "でき"),
                @"^(自分|あなた|相手|お互いのプレイヤー|お互い|両プレイヤー|両方のプレイヤー|すべてのプレイヤー)は(.*?)(ブレイカー|キャラ|アクション)(を召喚(?:することは)?できない|を召喚できず|を使う(?:ことは)?できない|を使えない|で攻撃(?:することは)?できない|を場に出せない|を場に出すことはできない)$");
            if (!mm.Success) return null;
            string p = mm.Groups[1].Value, f = mm.Groups[2].Value, kind = mm.Groups[3].Value, verb = mm.Groups[4].Value;
            // 召喚 is checked before 使, so each verb phrase maps to exactly one effect.
            string eff = verb.Contains("召喚") ? "noSummon" : (verb.Contains("場に出") ? "noEnter" : (verb.Contains("使") ? "noSpell" : "noAttack"));
            // Rejects combinations whose card kind does not fit the verb. For example,
            // アクションで攻撃できない gives noAttack with kind アクション and returns null, and so does
            // ブレイカーを使えない.
            if ((eff == "noSpell") != (kind == "アクション")) return null;
            Dictionary<string, object> st = new Dictionary<string, object>
            {
                { "self", false }, { "oppAll", false }, { "myAll", false },
                { "player", p == "自分" || p == "あなた" ? "me" : (p == "相手" ? "opp" : "both") },
                { "effect", eff }, { "n", 1.0 }, { "powerMax", 0.0 }, { "costMax", 0.0 }
            };
            ReadFilter(f, st);
            return st;
        }

        // 表記ゆれを吸収（比べる時だけに使う。区切り記号と空白を除く）
        private static string Norm(string t)
        {
            // Drops commas, 。 and whitespace, then removes a fixed parenthetical note, so texts
            // with or without that note compare equal. Null counts as empty.
            return new string((t ?? "").Where(ch => ch != '、' && ch != '，' && ch != ',' && ch != '。' && !char.IsWhiteSpace(ch)).ToArray())
                .Replace("（出たターンから攻撃できる）", "");
        }
        /// <summary>
        /// Accepts old kanji names, color names and the English keys themselves, so normalizing an
        /// already normalized value leaves it unchanged.
        /// </summary>
        private static readonly Dictionary<string, string> CivWord = new Dictionary<string, string>
        {
            { "光", "Light" }, { "水", "Water" }, { "闇", "Darkness" }, { "火", "Fire" }, { "自然", "Nature" },
            { "白", "Light" }, { "青", "Water" }, { "黒", "Darkness" }, { "赤", "Fire" }, { "緑", "Nature" },
            { "Light", "Light" }, { "Water", "Water" }, { "Darkness", "Darkness" }, { "Fire", "Fire" }, { "Nature", "Nature" }
        };
        // 対象の条件文（Filt の書き方: 「K」を持つ／色／種族／パワーN以下／コストN以下 を「で」でつなぎ「の」で終わる）を辞書へ
        private static void ReadFilter(string f, Dictionary<string, object> st)
        {
            // A trailing の is removed first, so a caller may pass the condition with or without
            // it.
            f = (f ?? "").Trim();
            if (f.EndsWith("の")) f = f.Substring(0, f.Length - 1);
            // A leading keyword condition is one or more 「…」 joined by か, followed by を持つ or
            // を持たない. For example, 「A」か「B」を持つ gives kw "A／B" and kwNot false.
            Match kw = Regex.Match(f, @"^((?:「[^」]+」か?)+)を(持つ|持たない)");
            if (kw.Success)
            {
                st["kw"] = string.Join("／", Regex.Matches(kw.Groups[1].Value, "「([^」]+)」").Cast<Match>().Select(m => m.Groups[1].Value));
                st["kwNot"] = kw.Groups[2].Value == "持たない";
                // The rest of the condition, after the keyword clause, is parsed as で-separated
                // parts.
                f = f.Substring(kw.Length);
            }
            List<string> civs = new List<string>(), races = new List<string>();
            bool civNot = false, raceNot = false;
            foreach (string part in f.Split(new[] { 'で' }, StringSplitOptions.RemoveEmptyEntries))
            {
                Match pm = Regex.Match(part, @"^(パワー|コスト)(\d+)以下$");
                if (pm.Success) st[pm.Groups[1].Value == "パワー" ? "powerMax" : "costMax"] = double.Parse(pm.Groups[2].Value);
                else if (part == "コストが最大霊力以下") st["costMax"] = (double)CustomCards.CostUpToMana;
                else
                {
                    // A trailing 以外 negates its part. Because each part sets the flag, the last
                    // color part and the last race part decide civNot and raceNot.
                    bool not = part.EndsWith("以外");
                    string body = not ? part.Substring(0, part.Length - 2) : part;
                    // A part ending in 色 is a color list split on 色か; for example, 赤色か青色 gives 赤
                    // and 青色, and CleanCivRace strips the remaining 色. Any other part is split on
                    // か as races.
                    if (body.EndsWith("色")) { civs.AddRange(body.Split(new[] { "色か" }, StringSplitOptions.RemoveEmptyEntries)); civNot = not; }
                    else { races.AddRange(body.Split(new[] { 'か' }, StringSplitOptions.RemoveEmptyEntries)); raceNot = not; }
                }
            }
            // CleanCivRace then maps color words to keys and moves colors that were written as
            // races.
            st["civ"] = string.Join(",", civs); st["civNot"] = civNot;
            st["race"] = string.Join("／", races); st["raceNot"] = raceNot;
            CleanCivRace(st, "civ", "civNot", "race", "raceNot");
        }
        // AI が読んだ 1 行を整える。文面どおりに読める文はその読みを採り、それ以外は AI の永続能力の色・種族を正規化する
        public static Dictionary<string, object> FixLine(string line, Dictionary<string, object> ai)
        {
            // A direct reading replaces the AI's result for this line entirely.
            Dictionary<string, object> quick = QuickLine(line);
            if (quick != null) return quick;
            // Only statics are normalized here; the AI's autos and their wCiv and wRace values
            // pass through unchanged.
            if (ai != null && ai.TryGetValue("statics", out object sv) && sv is List<object> sts)
                foreach (Dictionary<string, object> o in sts.OfType<Dictionary<string, object>>())
                    CleanCivRace(o, "civ", "civNot", "race", "raceNot");
            return ai;
        }
        private static void CleanCivRace(Dictionary<string, object> o, string civKey, string notKey, string raceKey, string raceNotKey)
        {
            Dictionary<string, string> civMap = CivWord;
            // Each civ word loses 色 and is mapped through CivWord; words not in the table are
            // dropped.
            List<string> civs = CustomCards.CivList(o.TryGetValue(civKey, out object cv) ? cv as string : "")
                .Select(x => x.Replace("色", "").Trim()).Select(w => civMap.TryGetValue(w, out string cn) ? cn : null).Where(x => x != null).ToList();
            // Race entries are further split on , and 、, and empty pieces are discarded.
            List<string> races = CustomCards.RaceList(o.TryGetValue(raceKey, out object rv) ? rv as string : "")
                .SelectMany(x => x.Split(new[] { ',', '、' })).Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
            // Race entries that are really color words, with or without 色, are moved to the civ
            // list.
            List<string> coloRace = races.Where(x => civMap.ContainsKey(x.Replace("色", ""))).ToList();
            bool civN = o.TryGetValue(notKey, out object nv) && nv is bool && (bool)nv;
            bool raceN = o.TryGetValue(raceNotKey, out object mv) && mv is bool && (bool)mv;
            foreach (string w in coloRace) { civs.Add(civMap[w.Replace("色", "")]); races.Remove(w); }
            // 種族に色の言葉だけが書かれて否定されていたなら、否定を色の側に移す
            if (coloRace.Count > 0 && raceN && races.Count == 0) { civN = true; raceN = false; }
            // A negation with an empty list is cleared. For example, race "赤色" with raceNot true
            // becomes civ "Fire", civNot true, race "" and raceNot false.
            if (civs.Count == 0) civN = false;
            if (races.Count == 0) raceN = false;
            // Distinct removes repeats, so civ Fire plus race 赤 gives civ "Fire" only once.
            o[civKey] = string.Join(",", civs.Distinct()); o[notKey] = civN;
            o[raceKey] = string.Join("／", races.Distinct()); o[raceNotKey] = raceN;
        }
        public static Dictionary<string, object> Merge(IEnumerable<Dictionary<string, object>> parts)
        {
            // Starts from an empty card skeleton; null parts, such as unreadable lines, are
            // skipped.
            Dictionary<string, object> merged = new Dictionary<string, object>
            {
                { "keywords", new List<object>() }, { "powerAttacker", 0.0 }, { "flags", new List<object>() },
                { "statics", new List<object>() }, { "autos", new List<object>() }
            };
            foreach (Dictionary<string, object> o in parts)
            {
                if (o == null) continue;
                foreach (string key in new[] { "keywords", "flags", "statics", "autos" })
                {
                    // List entries are appended in input order.
                    if (o.TryGetValue(key, out object v) && v is List<object> lst)
                    {
                        ((List<object>)merged[key]).AddRange(lst);
                    }
                }
                // The largest powerAttacker wins, and a value stored as anything but double is
                // ignored.
                if (o.TryGetValue("powerAttacker", out object p) && p is double pd && pd > (double)merged["powerAttacker"])
                    merged["powerAttacker"] = pd;
                if (o.TryGetValue("bombName", out object bn) && bn is string bns && bns.Length > 0)
                    merged["bombName"] = bns;
                // The last non-empty bombName and evoValue win. evoKind comes from the same part
                // and defaults to race when that part has none.
                if (o.TryGetValue("evoValue", out object esv) && esv is string es && es.Length > 0)
                {
                    merged["evoValue"] = es;
                    merged["evoKind"] = o.TryGetValue("evoKind", out object ekv) ? ekv : "race";
                }
            }
            // Only keywords and flags are de-duplicated. Repeated statics or autos stay repeated,
            // so duplicate lines give duplicate abilities.
            foreach (string key in new[] { "keywords", "flags" })
                merged[key] = ((List<object>)merged[key]).Distinct().ToList();
            return merged;
        }

        // ===== 設定をカードに適用する =====
        // sourceText を渡すと、キーワードとパワーアタッカーは文中に書かれているものだけを採る
        public static void Apply(CardDef cur, Dictionary<string, object> r, string sourceText = null)
        {
            // The source text gets the same Terms.Fix normalization as the lines, so the Contains
            // checks below compare like with like.
            sourceText = sourceText == null ? null : Terms.Fix(sourceText);
            // Only keys that are present and non-null in r overwrite the card's current JSON.
            // Writing and parsing that JSON, then FromJson, builds typed objects in a separate
            // CardDef whose parts are copied back.
            Dictionary<string, object> gm = CustomCards.ToJson(cur);
            foreach (string key in new[] { "keywords", "powerAttacker", "flags", "statics", "autos", "evoKind", "evoValue" })
            {
                if (r.TryGetValue(key, out object v) && v != null) gm[key] = v;
            }
            CardDef gClone = CustomCards.FromJson((Dictionary<string, object>)Json.Parse(Json.Write(gm)));
            CustomSpec c = cur.Custom;
            CustomSpec g = gClone.Custom;
            // 対象の無い永続能力は、プレイヤーが対象でなければ self にする
            foreach (StaticAbility z in g.Statics) if (!z.Self && !z.MyAll && !z.OppAll && !z.IsPlayer) z.Self = true;
            // Keywords must be known names and, when source text is given, must appear literally
            // in it, so an invented keyword is dropped.
            cur.Keywords = gClone.Keywords.Where(k => CustomCards.KeywordList.Contains(k) && (sourceText == null || sourceText.Contains(k))).ToList();
            c.PowerAttacker = (sourceText == null || sourceText.Contains("パワーアタッカー")) ? g.PowerAttacker : 0;
            c.Flags = g.Flags;
            c.Statics = g.Statics;
            c.Autos = g.Autos;
            // The Abilities list is emptied every time, whatever r contains.
            c.Abilities.Clear();
            // bombName is read straight from r because it is not among the copied keys, and it
            // applies to spell cards only.
            if (cur.Type == CardType.Spell && r.TryGetValue("bombName", out object bnv) && bnv is string bn && bn.Length > 0) c.BombName = bn;
            // The evolution target is set only on Evolution cards with a non-blank value;
            // otherwise the card keeps its existing one.
            if (cur.Type == CardType.Evolution && !string.IsNullOrWhiteSpace(g.EvoValue))
            {
                c.EvoKind = g.EvoKind;
                c.EvoValue = g.EvoValue;
            }
        }
    }
}
