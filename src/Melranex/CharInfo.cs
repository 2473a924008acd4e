/*
 * Loads a character catalogue from JSON into two static lists and works out which character a
 * search query or a card refers to. Load clears and refills All and Works, so every other lookup
 * sees only what the last Load left and must run after it. Search and Of both remove ruby markup
 * with Ruby.Strip and drop spaces and separator marks with Norm before comparing names. Of tries
 * full names and then names without a family-name prefix against the card's character name, bomb
 * name and card name, and falls back to the portrait id.
 */
using System.Collections.Generic;
using System.Linq;

namespace Melranex
{
    // characters.json が定義するキャラ。（Prefix は作品番号+キャラ番号。）
    public class CharInfo
    {
        public int Work, Num;
        public string Portrait = "", Name = "", Kana = "", Ability = "", Ruby = "";
        public List<string> Titles = new List<string>();
        /// <summary>
        /// With no Ruby set, builds ruby markup from Name and Kana, e.g. "魔理沙" and "まりさ" give
        /// "魔理沙《まりさ》", which Ruby.Parse reads back as one annotated run.
        /// </summary>
        public string NameWithRuby => string.IsNullOrEmpty(Ruby) ? Name + "《" + Kana + "》" : Ruby;
        /// <summary>
        /// Pads each number to two digits: Work 3, Num 12 gives "0312".
        /// </summary>
        public string Prefix => string.Format("{0:00}{1:00}", Work, Num);
    }

    public static class Characters
    {
        public static readonly List<CharInfo> All = new List<CharInfo>();
        public static readonly List<string> Works = new List<string>();

        // {"works":["作品名",…],"characters":[{portrait,work,num,name,kana,ability,ruby,titles},…]}
        public static void Load(string json)
        {
            All.Clear(); Works.Clear();
            // A missing "works" or "characters" key, or a value of another shape, throws after All
            // and Works have already been emptied.
            var o = (Dictionary<string, object>)Json.Parse(json);
            foreach (object w in (List<object>)o["works"]) Works.Add(w as string ?? "");
            foreach (Dictionary<string, object> m in (List<object>)o["characters"])
                All.Add(new CharInfo {
                    Portrait = m["portrait"] as string ?? "",
                    Name = m["name"] as string ?? "",
                    Kana = m["kana"] as string ?? "",
                    Work = (int)(double)m["work"], Num = (int)(double)m["num"],
                    Ability = m.TryGetValue("ability", out object a) ? a as string ?? "" : "",
                    Ruby = m.TryGetValue("ruby", out object ru) ? ru as string ?? "" : "",
                    Titles = (m.TryGetValue("titles", out object t) && t is List<object> tl)
                        ? new List<string>(tl.OfType<string>()) : new List<string>(),
                });
        }

        /// <summary>
        /// An index outside Works falls back to a numbered label: 7 gives "作品07".
        /// </summary>
        public static string WorkName(int w) =>
            w >= 0 && w < Works.Count ? Works[w] : string.Format("作品{0:00}", w);

        // 空白・間隔記号を落とす（「西行寺幽々子」対「西行寺　幽々子」）。
        public static string Norm(string s) =>
            new string((s ?? "").Where(ch => !" 　・･=＝".Contains(ch)).ToArray());

        /// <summary>
        /// Returns the first character with that portrait id, or null.
        /// </summary>
        public static CharInfo ByPortrait(string id) =>
            All.FirstOrDefault(c => c.Portrait == id);

        // 名前かかなで引く。
        public static List<CharInfo> Search(string q)
        {
            // A query that is empty after stripping ruby and separators matches nothing.
            string n = Norm(Ruby.Strip(q));
            if (n.Length == 0) return new List<CharInfo>();
            // Ranks by score, then by lower Work; the sort is stable, so ties keep catalogue
            // order.
            return All.Select(c => (c, s: Score(c)))
                .Where(x => x.s > 0).OrderByDescending(x => x.s).ThenBy(x => x.c.Work)
                .Select(x => x.c).ToList();

            int Score(CharInfo c)
            {
                string name = Norm(c.Name), kana = Norm(c.Kana);
                // Query "幽々子" against "西行寺幽々子" scores 60+3=63, and query "西行寺幽々子さん" scores
                // 40+6=46, so longer partial matches rank higher within each tier.
                if (name == n || kana == n) return 100;
                if (name.Contains(n) || kana.Contains(n)) return 60 + n.Length;
                if (n.Contains(name)) return 40 + name.Length;  // 検索語にフルネームが入る
                return 0;
            }
        }

        // カードが誰か。キャラ名、BombName、カード名の順に、そこに出る名前で決める。
        public static CharInfo Of(CardDef d)
        {
            // A null Custom or name becomes an empty string through Ruby.Strip and Norm and is
            // skipped.
            List<string> sources = new List<string> { d.CharName, d.Custom?.BombName, d.Name };
            foreach (string src in sources)
            {
                string n = Norm(Ruby.Strip(src));
                if (n.Length == 0) continue;
                // 長い名前から当てる。「博麗霊夢」が「霊夢」を奪わない。
                CharInfo hit = All.Where(c => n.Contains(Norm(c.Name)))
                    .OrderByDescending(c => c.Name.Length).FirstOrDefault();
                if (hit != null) return hit;
                // 苗字を落とした名で。
                // 二字未満の名だけでは当てない（「雨」「文」は単なる語）。
                hit = All.Where(c => GivenName(c).Length >= 2 && n.Contains(GivenName(c)))
                    .OrderByDescending(c => GivenName(c).Length).FirstOrDefault();
                // A full-name hit in an earlier source wins over a given-name hit in it, and any
                // hit in an earlier source wins over later sources.
                if (hit != null) return hit;
            }
            // 名前で当たらなければ立ち絵番号で引く。
            return ByPortrait(d.Portrait);
        }

        // 苗字を落とした名。「霧雨魔理沙」→「魔理沙」、「西行寺幽々子」→「幽々子」。
        static string GivenName(CharInfo c)
        {
            // For a name with "・" only the part before the first dot is used.
            if (c.Name.Contains("・")) return c.Name.Split('・')[0];  // 「・」を含む名は先頭だけ
            string[] family = { "博麗", "霧雨", "十六夜", "魂魄", "西行寺", "八雲", "伊吹", "上白沢",
                "因幡", "八意", "蓬莱山", "藤原", "射命丸", "小野塚", "秋", "鍵山", "河城", "犬走",
                "東風谷", "八坂", "洩矢", "永江", "比那名居", "黒谷", "水橋", "星熊", "古明地",
                "火焔猫", "霊烏路", "多々良", "雲居", "村紗", "寅丸", "聖", "封獣", "姫海棠",
                "幽谷", "宮古", "霍", "蘇我", "物部", "豊聡耳", "二ッ岩", "秦", "今泉", "九十九",
                "鬼人", "少名", "堀川", "宇佐見", "茨木", "稀神", "紅", "風見", "森近", "稗田",
                "綿月", "本居", "北白河", "岡崎", "朝倉" };
            // The first prefix in list order that leaves at least one character is removed:
            // "霧雨魔理沙" gives "魔理沙", and a name equal to a prefix stays whole.
            foreach (string f in family)
                if (c.Name.StartsWith(f) && c.Name.Length > f.Length) return c.Name.Substring(f.Length);
            return c.Name;
        }
    }
}
