/*
 * Loads, merges, saves and serves the story-mode chapters and opponent decks, plus lookups for
 * backgrounds, pictures, sound effects, speaker names and colours. Load fills the shared static
 * lists Chapters and Decks from two JSON files in Dir, or falls back to the chapters built in code
 * and StoryDeckDefaults. While merging, it uses the builtin ids stored at the last save, so a
 * chapter the author deleted stays deleted and one added to Builtins later is slotted in. Save and
 * SaveDecks write the lists back, and Snapshot and Restore move Chapters to and from a JSON
 * string. Clear status is kept per chapter id in SavePrefs, apart from the JSON files.
 */
using System.Collections.Generic;
using System.Linq;
using System.IO;
using UnityEngine;
using Melranex;

namespace EvlaRix {

// 【ストーリーモード】
// ストーリーの中身は story.json、相手のデッキは story_decks.json に保存される。
public static class StoryData {
    /// <summary>
    /// Set before any file is read, so even a load that fails and falls back still counts as done.
    /// Later calls skip the work unless force is true.
    /// </summary>
    private static bool loaded;

    /// <summary>
    /// Used as the MyDeck value of story duels built by Duel(), in place of the name of one of the
    /// stored decks.
    /// </summary>
    public const string PlayerDeck = "@player";   // プレイヤーの編集中デッキ

    /// <summary>
    /// Ordered list that Load, Restore and the merge in Load all rebuild in place. Save and
    /// Snapshot write chapters in this order, so list position is the play order that gets
    /// persisted.
    /// </summary>
    public static readonly List<StoryChapter> Chapters = new List<StoryChapter>();
    /// <summary>
    /// Opponent decks, found by name through Deck(). Load never leaves this empty when
    /// StoryDeckDefaults.All() returns at least one deck.
    /// </summary>
    public static readonly List<DeckList> Decks = new List<DeckList>();
    /// <summary>
    /// Ids of built-in chapters that existed at the last Save. A built-in id in this set but
    /// missing from Chapters means the author removed that chapter, so Load does not add it back.
    /// </summary>
    static readonly HashSet<string> known = new HashSet<string>();

    // カード番号から表示用の名前（番号・名前・レアリティ）
    public static string CardLabel(string v)
    {
        // Returns the placeholder label when the value is not an integer (for example "abc") or
        // when CardDB has no card with that id, so the caller can pass any string safely.
        if (!int.TryParse(v, out int id) || !CardDB.All.TryGetValue(id, out CardDef def)) return "（カードを選んでください）";
        return string.Format("{0}\u3000{1}（{2}）", id, def.Name, def.Rarity);
    }

    // 組み込みの章
    static IEnumerable<StoryChapter> Builtins()
    {
        // The order here decides where Load inserts missing built-in chapters, and every id
        // yielded here is added to the builtins list on each Save.
        yield return FirstChapter();
        yield return Chapter3();
        yield return Chapter4();
        yield return Chapter5();
        yield return Chapter6();
        yield return Chapter7();
        yield return ChapterEx1();
        yield return Chapter8Alice();
    }

    /// <summary>
    /// Both story files move to the automated-test directory only when App.I exists, AutoTest is on
    /// and AutoTestDir is set. The tutorial text path set in Load always uses Plat.JsonDir instead.
    /// </summary>
    private static string Dir => (App.I != null && App.I.AutoTest && App.I.AutoTestDir != null) ? App.I.AutoTestDir : Plat.JsonDir;
    static string StoryPath => Path.Combine(Dir, "story.json");
    static string DecksPath => Path.Combine(Dir, "story_decks.json");

    // ---- 話の題材 ----
    public static readonly string[] Cast = { "", "001", "002", "031", "058", "039", "040", "042", "043", "044", "045" };
    /// <summary>
    /// Five expression names. The built-in Say and Show steps in this file use Expr values 0
    /// through 4 only.
    /// </summary>
    public static readonly string[] ExprNames = { "ふつう", "戦う", "困る", "笑う", "驚く" };
    // Bgs は背景のキー、BgNames は作者に見える名前
    public static readonly string[] Bgs = { "kirisame", "forest", "alice_house", "kourindou", "lake", "scarlet_gate", "library", "shrine", "sky", "night" };
    /// <summary>
    /// Parallel to Bgs by index, with ten entries each, so a new background needs an entry in both
    /// arrays at the same position.
    /// </summary>
    public static readonly string[] BgNames = { "霧雨魔法店", "魔法の森", "アリスの家", "香霖堂", "霧の湖", "紅魔館の門", "紅魔館の大図書館", "博麗神社", "青空", "夜" };
    /// <summary>
    /// Looks the key up in Bgs and returns the matching display name; an unknown key is returned
    /// unchanged. For example, "sky" is at index 8, which gives "青空", while "cave" comes back as
    /// "cave".
    /// </summary>
    public static string BgName(string v) { int i = System.Array.IndexOf(Bgs, v); return i >= 0 ? BgNames[i] : v; }

    // StreamingDir/pics の画像
    public static string PicsDir => Path.Combine(Plat.StreamingDir, "pics");
    /// <summary>
    /// Returns an empty array when the folder is missing. Otherwise it lists base names of .png and
    /// .jpg files, case-insensitively.
    /// </summary>
    public static string[] Pics()
    {
        if (!Directory.Exists(PicsDir)) return new string[0];
        // Extensions are stripped before Distinct, so a.png and a.jpg together yield a single "a".
        // The result is sorted with the default string comparer.
        return Directory.GetFiles(PicsDir).Where(f => f.EndsWith(".png", System.StringComparison.OrdinalIgnoreCase) || f.EndsWith(".jpg", System.StringComparison.OrdinalIgnoreCase))
            .Select(Path.GetFileNameWithoutExtension).Distinct().OrderBy(n => n).ToArray();
    }
    /// <summary>
    /// Display label for a picture key. "card_bundle" gets a descriptive label, null or empty means
    /// clearing the picture, and any other key is shown as-is.
    /// </summary>
    public static string PicName(string v)
    {
        if (v == "card_bundle") return "カードの束（card_bundle）";
        return string.IsNullOrEmpty(v) ? "（絵を消す）" : v;
    }
    /// <summary>
    /// Keeps loaded textures by key for the rest of the session. An entry whose texture has been
    /// destroyed compares equal to null in Unity, so PicTexture loads it again.
    /// </summary>
    static readonly Dictionary<string, Texture2D> picCache = new Dictionary<string, Texture2D>();
    /// <summary>
    /// Returns null for an empty key. Otherwise it serves the cached texture or tries .png before
    /// .jpg, so when both files exist the .png wins.
    /// </summary>
    public static Texture2D PicTexture(string key)
    {
        if (string.IsNullOrEmpty(key)) return null;
        if (picCache.TryGetValue(key, out var t) && t != null) return t;
        foreach (string ext in new[] { ".png", ".jpg" })
        {
            string path = Path.Combine(PicsDir, key + ext);
            if (!File.Exists(path)) continue;
            // The 2x2 size is only a starting size, because LoadImage resizes the texture to the
            // image. Mipmaps are enabled so the trilinear filter set below has levels to blend.
            t = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            // A file that fails to decode is destroyed and skipped, and the next extension is
            // tried. Nothing is cached for it, so later calls read the file again.
            if (!t.LoadImage(File.ReadAllBytes(path))) { UnityEngine.Object.Destroy(t); continue; }
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Trilinear;
            t.anisoLevel = 4;
            // Only a successful decode is stored in the cache, and that same texture is returned.
            return picCache[key] = t;
        }
        // Nothing is cached when no file loads, so a picture added to the folder later is still
        // found.
        return null;
    }

    // StreamingDir/se/story の効果音
    public static string SeDir => Path.Combine(Plat.StreamingDir, "se", "story");
    /// <summary>
    /// Accepted sound-effect extensions, matched case-insensitively by Ses().
    /// </summary>
    public static readonly string[] SeExts = { ".wav", ".ogg", ".mp3" };
    /// <summary>
    /// Same listing rules as Pics(): an empty array when the folder is missing, extension-free
    /// names, duplicates across extensions merged, and the result sorted.
    /// </summary>
    public static string[] Ses()
    {
        if (!Directory.Exists(SeDir)) return new string[0];
        return Directory.GetFiles(SeDir).Where(f => SeExts.Any(e => f.EndsWith(e, System.StringComparison.OrdinalIgnoreCase)))
            .Select(Path.GetFileNameWithoutExtension).Distinct().OrderBy(n => n).ToArray();
    }

    // 背景ステップの場所名。作者が場所の名前を書いていればそちらを、
    // 書いていなければ背景の名前を出す
    public static string PlaceName(StoryStep s) => string.IsNullOrWhiteSpace(s.Text) ? BgName(s.Value) : s.Text;

    // 話し手の短い名前
    public static string ShortName(string id) => id switch
    {
        "" => "ナレーション",
        "001" => "霊夢", "002" => "魔理沙", "043" => "咲夜", "044" => "レミリア",
        "031" => "アリス", "058" => "霖之助", "039" => "チルノ", "040" => "美鈴",
        "042" => "パチュリー", "045" => "フランドール",
        _ => Avatars.DisplayName(id)
    };

    // 名前の色
    public static Color NameColor(string id) => id switch
    {
        "001" => new Color(0.85f, 0.18f, 0.22f),
        "002" => new Color(0.85f, 0.62f, 0.10f),
        "043" => new Color(0.35f, 0.45f, 0.75f),
        "044" => new Color(0.70f, 0.20f, 0.45f),
        "031" => new Color(0.30f, 0.50f, 0.85f),
        "058" => new Color(0.35f, 0.45f, 0.55f),
        "039" => new Color(0.30f, 0.65f, 0.95f),
        "040" => new Color(0.20f, 0.60f, 0.35f),
        "042" => new Color(0.60f, 0.40f, 0.75f),
        "045" => new Color(0.85f, 0.15f, 0.20f),
        _ => new Color(0.30f, 0.45f, 0.60f)
    };

    // story.json（無ければ組み込みの章）と story_decks.json（無ければ既製デッキ）を読む。
    // 保存した時に無かった組み込みの章は足し、builtins にあるのに消えている章は作者が消したものとして足さない
    public static void Load(bool force = false)
    {
        // Assigned on every call, including calls that return early below, and always under
        // Plat.JsonDir rather than Dir.
        TutorialTexts.FilePath = Path.Combine(Plat.JsonDir, "tutorial_text.json");
        if (loaded && !force) return;
        loaded = true;
        // known is cleared together with Chapters because the merge below treats its contents as
        // ids from this file only.
        Chapters.Clear(); known.Clear();
        try
        {
            if (File.Exists(StoryPath))
            {
                // The root must be an object with a "chapters" key. If the key is missing, a
                // KeyNotFoundException falls into the catch, leaving only the built-in chapters.
                var root = (Dictionary<string, object>)Json.Parse(File.ReadAllText(StoryPath));
                // The parsed chapter array is written back to text so that Restore's parser can be
                // reused. Restore replaces Chapters entirely.
                Restore(Json.Write(root["chapters"]));
                // "builtins" is optional. Entries that are not strings are dropped by OfType.
                if (root.TryGetValue("builtins", out var b) && b is List<object> bl) known.UnionWith(bl.OfType<string>());
            }
        }
        catch (System.Exception e) { Debug.LogWarning("story.json: " + e); Chapters.Clear(); known.Clear(); }
        // Insertion cursor that sits just after the last built-in chapter found so far. For
        // example, with saved chapters [ch1_marisa, mine, ch5_meiling] and known {ch1_marisa,
        // ch3_kourindou, ch5_meiling}: ch1 sets at=1, ch3 is skipped as deleted, ch4 is inserted
        // at 1, ch5 is found at 3 so at=4, and ch6 goes in at 4.
        int at = 0;
        foreach (var b in Builtins())
        {
            // Id comparison is exact. A saved chapter whose Id matches a built-in one counts as
            // that chapter, even if its content was edited.
            int i = Chapters.FindIndex(c => c.Id == b.Id);
            // Moving the cursor past a found chapter keeps later built-in chapters after it, even
            // when the author has reordered chapters in between.
            if (i >= 0) { at = i + 1; continue; }
            // The id was present at the last save but is gone now, so it is treated as removed by
            // the author.
            if (known.Contains(b.Id)) continue;
            // A built-in chapter new since the last save, or one missing because the file was
            // absent or unreadable, goes right after the previous built-in chapter.
            Chapters.Insert(at++, b);   // 前の組み込みの章の後ろに
        }

        // Decks are reloaded on every forced Load, independently of how the chapter load went.
        Decks.Clear();
        try
        {
            // The file must be a JSON array of objects. An element that is not an object makes the
            // foreach cast throw, which the catch below turns into an empty list.
            if (File.Exists(DecksPath))
                foreach (Dictionary<string, object> d in (List<object>)Json.Parse(File.ReadAllText(DecksPath)))
                    Decks.Add(DeckList.FromJson(d));
        }
        catch (System.Exception e) { Debug.LogWarning("story_decks.json: " + e); Decks.Clear(); }
        // Also covers a file that holds an empty array: the default decks replace it in memory,
        // and they are not written to disk here.
        if (Decks.Count == 0) Decks.AddRange(StoryDeckDefaults.All());
    }

    /// <summary>
    /// Errors are only logged, so a failed write leaves the previous story.json in place and the
    /// caller is not told.
    /// </summary>
    public static void Save()
    {
        try
        {
            // Same chapter shape as Snapshot. A null Missions list is written as JSON null, and
            // Restore then skips assigning Missions for that chapter.
            var arr = Chapters.Select(c => (object)new Dictionary<string, object> {
                { "id", c.Id }, { "title", c.Title },
                { "steps", c.Steps.Select(s => (object)s.ToJson()).ToList() },
                { "missions", c.Missions == null ? null : (object)c.Missions.Select(m => (object)new Dictionary<string, object>{{"kind",m.kind},{"n",m.n}}).ToList() }
            }).ToList();
            // Marks every current built-in id as known, together with ids already known. After a
            // save, any built-in chapter the author deleted is not re-added by the next Load.
            var builtins = known.Cast<object>().Concat(Builtins().Select(b => (object)b.Id)).Distinct().ToList();
            // The whole file is rewritten in one call using the current Dir.
            File.WriteAllText(StoryPath, Json.Write(new Dictionary<string, object> { { "chapters", arr }, { "builtins", builtins } }));
        }
        catch (System.Exception e) { Debug.LogWarning(e); }
    }

    // 章の一覧を文字列に写す／戻す
    public static string Snapshot() => Json.Write(Chapters.Select(c => (object)new Dictionary<string, object> {
        { "id", c.Id }, { "title", c.Title },
        { "steps", c.Steps.Select(s => (object)s.ToJson()).ToList() },
        { "missions", c.Missions == null ? null : (object)c.Missions.Select(m => (object)new Dictionary<string, object>{{"kind",m.kind},{"n",m.n}}).ToList() }
    }).ToList());
    /// <summary>
    /// Parsing happens before Chapters is cleared, so text that does not parse leaves the list
    /// untouched. A malformed entry partway through leaves only the earlier chapters. Exceptions
    /// reach the caller, except when called from Load, which catches them.
    /// </summary>
    public static void Restore(string snap)
    {
        var arr = (List<object>)Json.Parse(snap);
        Chapters.Clear();
        foreach (Dictionary<string, object> o in arr)
        {
            // The "id" and "title" keys must exist, or indexing throws. Values that are not
            // strings become "".
            var c = new StoryChapter { Id = o["id"] as string ?? "", Title = o["title"] as string ?? "" };
            // "steps" is required and must be an array of objects. Each entry is handed to
            // StoryStep.FromJson.
            foreach (Dictionary<string, object> so in (List<object>)o["steps"]) c.Steps.Add(StoryStep.FromJson(so));
            if (o.TryGetValue("missions", out var mo) && mo is List<object> marr)
                c.Missions = marr.OfType<Dictionary<string, object>>().Select(m => ((m.TryGetValue("kind", out var k) ? k as string : "win") ?? "win", (m.TryGetValue("n", out var n) && n is double d) ? (int)d : 0)).ToList();
            Chapters.Add(c);
        }
    }

    /// <summary>
    /// Writes every deck's ToJson output as one array. Failures are logged and otherwise ignored.
    /// </summary>
    public static void SaveDecks()
    {
        try { File.WriteAllText(DecksPath, Json.Write(Decks.Select(d => (object)d.ToJson()).ToList())); }
        catch (System.Exception e) { Debug.LogWarning(e); }
    }
    // 指定名のデッキ。無ければ先頭のデッキ
    public static DeckList Deck(string name) => Decks.FirstOrDefault(d => d.Name == name) ?? Decks.FirstOrDefault();
    // 指定名のデッキ。無ければ持ち主のデッキ、それも無ければ先頭のデッキ
    public static DeckList Deck(string name, string owner)
    {
        // An exact name match always wins over the owner fallback.
        var d = Decks.FirstOrDefault(x => x.Name == name);
        if (d == null)
        {
            // A null or empty owner skips this step. Otherwise it picks the first deck whose
            // Avatars.OfDeck value equals the owner.
            d = string.IsNullOrEmpty(owner) ? null : Decks.FirstOrDefault(x => Avatars.OfDeck(x) == owner);
            // Last resort is the first deck. The result is null only when Decks is empty.
            if (d == null) d = Decks.FirstOrDefault();
        }
        return d;
    }

    // チュートリアルのデュエルを含む章か
    public static bool IsTutorial(StoryChapter c) => c != null && c.Steps.Any(s => s.Type == "duel" && TutorialScript.Get(s.Value) != null);

    /// <summary>
    /// Reads the key "story_clear_" plus the chapter Id, so changing a chapter's Id loses its clear
    /// status. Any stored value other than 1 counts as not cleared.
    /// </summary>
    public static bool Cleared(StoryChapter c) => SavePrefs.GetInt("story_clear_" + c.Id, 0) == 1;
    /// <summary>
    /// Writes 1 under the same key and saves the preferences immediately.
    /// </summary>
    public static void SetCleared(StoryChapter c)
    {
        SavePrefs.SetInt("story_clear_" + c.Id, 1);
        SavePrefs.Save();
    }

    /// <summary>
    /// A "say" step. cond goes into If; the built-in chapters use "win" and "lose" there to pick
    /// lines after a duel, and "" for lines always shown.
    /// </summary>
    static StoryStep Say(string who, int expr, string text, string cond = "") => new StoryStep { Type = "say", Who = who, Expr = expr, Text = text, If = cond };
    /// <summary>
    /// A "show" step that places a speaker at "left", "center" or "right" in the built-in chapters,
    /// with a starting expression.
    /// </summary>
    static StoryStep Show(string who, string pos, int expr) => new StoryStep { Type = "show", Who = who, Pos = pos, Expr = expr };
    /// <summary>
    /// A "bg" step. The optional place text goes into Text, where PlaceName prefers it over the
    /// background's display name.
    /// </summary>
    static StoryStep Bg(string key, string place = "") => new StoryStep { Type = "bg", Value = key, Text = place };

    /// <summary>
    /// Tutorial chapter. Its duel sets only Value "tutorial1", with no MyDeck or OppDeck, which is
    /// the case IsTutorial looks up through TutorialScript. The later gift step reuses the same
    /// value.
    /// </summary>
    static StoryChapter FirstChapter() => new StoryChapter
    {
        Id = "ch1_marisa",
        Title = "第1話\u3000なくした記憶と人形使い",
        Steps = new List<StoryStep>
        {
            Bg("kirisame", "魔法の森\u3000霧雨魔法店"),
            Say("", 0, "魔法の森の奥にある、霧雨魔法店。\n散らかった部屋の真ん中で、ひとりの魔法使いが目を覚ました。"),
            Show("002", "left", 2),
            Say("002", 2, "ん……ここは……私の家、だよな？\nなんだか頭がぼんやりするぜ……。"),
            Say("002", 2, "昨日、何してたんだっけ……？\u3000いや、昨日だけじゃない。\nここ何日かのことが、さっぱり思い出せないぞ。"),
            Say("", 0, "――コン、コン。"),
            Show("031", "right", 0),
            Say("031", 0, "魔理沙、いる？\u3000入るわよ。"),
            Say("002", 4, "うおっ、アリス！？\u3000勝手に入ってくるなよ！"),
            Say("031", 2, "ノックはしたわ。……それより、あなた、ここ数日どこにいたの？\n誰に聞いても、見ていないって言うし。"),
            Say("002", 2, "それが……覚えてないんだ。\nここ何日かの記憶が、すっぽり抜けてるんだよ。"),
            Say("031", 4, "記憶が……？\u3000ちょっと待って。じゃあ、スペブレのことも？"),
            Say("002", 0, "すぺぶれ？\u3000なんだそれ。新しい弾幕か？"),
            Say("031", 2, "……本当に忘れているのね。"),
            Say("031", 0, "『スペルカードブレイカーズ』。最近の幻想郷では、弾幕ごっこの代わりに、\nこのカードゲームで勝負を決めるようになったの。"),
            Say("031", 0, "ただの遊びじゃないわ。もめ事も、異変の解決も、\n今はみんな、スペブレの勝ち負けで決めているのよ。"),
            Say("002", 4, "なんだって！？\u3000じゃあ、弾幕はもう使えないのか？"),
            Say("031", 0, "使えないわけじゃないけど……スペブレを断るのは、勝負から逃げるのと同じ。\n誰にも相手にしてもらえなくなるわ。"),
            Say("002", 2, "うへぇ……。で、私のカードはどこだ？\n……って、部屋のどこにも見当たらないぞ。"),
            Say("", 0, "魔理沙は部屋中をひっくり返したが、カードは一枚も見つからなかった。"),
            Say("031", 2, "ルールもカードも、なくしてしまったのね。……仕方ないわね。"),
            Say("", 0, "アリスは鞄から、ひと束のカードを取り出した。"),
            Say("031", 3, "はい、これ。あなたにあげるわ。\n青と赤の、魔法使いのデッキ。あなたに合いそうなカードを選んでおいたの。"),
            Say("002", 3, "おお……！\u3000いいのか、アリス？"),
            Say("031", 0, "そのかわり、ちゃんと覚えてもらうわよ。\nルールは私が教えてあげる。実際に、一回やってみましょう。"),
            Say("002", 1, "よし、望むところだぜ！\n弾幕はパワーだ。きっとカードもパワーだぜ！"),
            Say("031", 2, "……その考え方、少しは直してほしいんだけど。"),
            new StoryStep { Type = "duel", Who = "002", Opp = "031", Value = "tutorial1" },
            Bg("kirisame", "魔法の森\u3000霧雨魔法店"),
            Show("002", "left", 3),
            Show("031", "right", 0),
            Say("002", 3, "やった、勝ったぜ！\u3000なんだ、案外簡単じゃないか！", "win"),
            Say("031", 0, "今日は練習だもの。本当の勝負は、こんなに甘くないわよ。", "win"),
            Say("002", 2, "くっそー、負けちまった……。", "lose"),
            Say("031", 3, "ふふ、でも基本は覚えたでしょう？\u3000何回でも付き合ってあげるわ。", "lose"),
            Say("031", 0, "チャージして、召喚して、攻撃して、シールドをブレイクする。\nあとは、カードの組み合わせ次第よ。"),
            Say("002", 0, "なあアリス。私の記憶がなくなったことと、スペブレって、\n何か関係あるのかな。"),
            Say("031", 2, "さあ……。でも、あなたがいなかった数日の間に、\n幻想郷のあちこちで、おかしな噂を聞いたわ。"),
            Say("031", 0, "スペブレで勝ち続ければ、きっと手がかりも見つかるはずよ。"),
            Say("002", 1, "よーし、決まりだ！\n記憶も、カードも、全部取り戻してやるぜ！"),
            new StoryStep { Type = "gift", Value = "tutorial1", Text = "「アリスにもらったデッキ」を手に入れた！\n（「デュエル」のデッキ選びで使えます）" },
            Say("", 0, "こうして、記憶をなくした魔法使いの、新しい勝負が始まった――。"),
            new StoryStep { Type = "end", Text = "第1話\u3000おわり" }
        }
    };

    /// <summary>
    /// Built the same way as FirstChapter, with a "tutorial2" duel. It has no retry step, so the
    /// win and lose lines both lead on to the ending.
    /// </summary>
    static StoryChapter SecondChapter() => new StoryChapter
    {
        Id = "ch2_master",
        Title = "第2話\u3000人形の家とマスター",
        Steps = new List<StoryStep>
        {
            Bg("forest", "魔法の森"),
            Say("", 0, "次の日。魔理沙は、アリスにもらったデッキを抱えて、\n魔法の森の小道を歩いていた。"),
            Show("002", "left", 0),
            Say("002", 0, "昨日はうまくいったけど……本当の勝負は、あんなに甘くないって言ってたよな。"),
            Say("002", 3, "よし、アリスのところで、もうちょっと教わってくるか！"),
            Bg("alice_house", "魔法の森\u3000アリスの家"),
            Say("", 0, "森の奥にある、アリスの家。\n棚の上では、たくさんの人形たちが行儀よく並んでいる。"),
            Show("031", "right", 3),
            Say("031", 3, "いらっしゃい、魔理沙。そろそろ来る頃だと思っていたわ。"),
            Say("002", 0, "お見通しか。昨日の続きを教えてくれよ。\n本当の勝負だと、何が違うんだ？"),
            Say("031", 0, "一番大きいのは『マスター』ね。\nデッキの中から1枚、自分の顔になるブレイカーを決めておくの。"),
            Say("031", 0, "マスターは、ゲームの始めから表向きで置かれて、霊力としても使えるわ。\nしかも、好きな時に場に出せるのよ。"),
            Say("002", 4, "最初から霊力が多くて、しかもいつでも出せる……？\nそれ、すごく強くないか？"),
            Say("031", 3, "ええ。だから、どのブレイカーをマスターにするかで、デッキの強さが変わるの。\nあなたのデッキのマスターは「霧雨魔理沙」にしておいたわ。"),
            Say("002", 3, "私が私のマスターか。悪くないぜ！"),
            Say("031", 0, "それじゃあ、実際にやってみましょう。\n今日はシールドも5枚ずつ。マスターの使い方を教えたら、最後は本気の勝負よ。"),
            Say("002", 1, "望むところだぜ！"),
            new StoryStep { Type = "duel", Who = "002", Opp = "031", Value = "tutorial2" },
            Bg("alice_house", "魔法の森\u3000アリスの家"),
            Show("002", "left", 3),
            Show("031", "right", 0),
            Say("002", 3, "よっしゃ、勝ったぜ！\u3000マスター、使いこなせてたろ？", "win"),
            Say("031", 3, "ええ、とっても。……ちょっと悔しいくらいにね。", "win"),
            Say("002", 2, "くそー、負けた……。本気のアリスは強いな。", "lose"),
            Say("031", 3, "ふふ、まだまだね。でも、マスターの使い方はちゃんと覚えられたわ。\nまたいつでも相手してあげる。", "lose"),
            Say("031", 0, "これで、スペブレの基本はおしまい。\nあとは、たくさん勝負して、自分の戦い方を見つけることね。"),
            Say("002", 0, "なあアリス。昨日言ってた『おかしな噂』って、どんな噂なんだ？"),
            Say("031", 2, "それが……はっきりしないの。誰に聞いても、少しずつ話が食い違っていて。"),
            Say("031", 0, "それより、まずはカードを増やしましょう。\nそのデッキだけじゃ、すぐに手の内を読まれちゃうわ。"),
            Say("031", 3, "明日、香霖堂に行ってみましょう。あそこなら、パックを売っているはずよ。"),
            Say("002", 3, "香霖堂か！\u3000こーりんのやつ、元気にしてるかな。"),
            Say("", 0, "こうして魔理沙は、次の日、アリスと香霖堂へ行く約束をした――。"),
            new StoryStep { Type = "end", Text = "第2話\u3000おわり" }
        }
    };

    // 魔理沙がプレイヤーのデッキで戦うデュエル
    static StoryStep Duel(string opp, string oppDeck) => new StoryStep { Type = "duel", Who = "002", Opp = opp, MyDeck = PlayerDeck, OppDeck = oppDeck };
    // 負けたらやり直し
    static StoryStep Retry() => new StoryStep { Type = "retry", If = "lose" };

    /// <summary>
    /// The first chapter built with Duel() against a named opponent deck. The Retry() step placed
    /// after the conditional lines is what sends a lost duel back. The "money" step then carries
    /// the amount 1500 as text in Value.
    /// </summary>
    static StoryChapter Chapter3() => new StoryChapter
    {
        Id = "ch3_kourindou",
        Title = "第2話\u3000香霖堂の賞金勝負",
        Steps = new List<StoryStep>
        {
            Bg("kourindou", "魔法の森の入り口\u3000香霖堂"),
            Say("", 0, "魔法の森の入り口にある古道具屋、香霖堂。\n外の世界の道具から、得体の知れないガラクタまでが、所狭しと並んでいる。"),
            Show("002", "left", 3),
            Say("002", 3, "よっ、こーりん！\u3000来てやったぜ！"),
            Show("058", "right", 0),
            Say("058", 0, "いらっしゃい……なんだ、魔理沙か。それにアリスも。\n珍しい組み合わせだね。"),
            Say("031", 0, "こんにちは、霖之助さん。スペブレのパックを買いに来たの。"),
            Say("058", 0, "ああ、それならそこの棚だよ。最近は、あれが一番の売れ筋でね。"),
            Say("002", 3, "よし、全部買い占めてやるぜ！\n……えーと、財布、財布……。"),
            Say("", 0, "魔理沙はポケットを裏返した。出てきたのは、キノコのかけらだけだった。"),
            Say("002", 2, "……あれ？\u3000一円も無い。"),
            Say("031", 2, "まさか、持ち合わせも無いのに来たの？"),
            Say("058", 0, "ツケは利かないよ。君のツケは、もう帳面に書ききれないくらいだからね。"),
            Say("002", 2, "そこを何とか！\u3000頼むよ、こーりん！"),
            Say("058", 0, "……そうだな。じゃあ、こうしよう。\n僕とスペブレで勝負して、君が勝ったら賞金を出そう。"),
            Say("058", 0, "千円だ。それだけあれば、パックがいくつか買えるだろう。"),
            Say("002", 3, "本当か！？\u3000よーし、乗った！"),
            Say("031", 0, "大丈夫？\u3000霖之助さん、意外と強いって評判よ。"),
            Say("058", 3, "道具の使い方を見極めるのは、僕の得意分野だからね。\nカードも同じさ。"),
            Say("002", 1, "へへっ、アリスに鍛えてもらったばかりなんだ。\n負ける気がしないぜ！"),
            Duel("058", "霖之助のデッキ"),
            Bg("kourindou", "魔法の森の入り口\u3000香霖堂"),
            Show("002", "left", 3),
            Show("058", "right", 0),
            Say("002", 3, "よっしゃ、勝ったぜ！\u3000さあ、約束の賞金だ！", "win"),
            Say("058", 2, "やれやれ……。君の勝負強さは、相変わらずだね。\nはい、約束の千円だ。", "win"),
            Say("058", 0, "僕の勝ちだね。……まあ、そう落ち込まないで。\nもう一度やってみるかい？", "lose"),
            Say("002", 1, "当たり前だ！\u3000勝つまでやるぜ！", "lose"),
            Retry(),
            new StoryStep { Type = "money", Value = "1500", Expr = 1, Text = "賞金 1500円を手に入れた！\n（これからは、デュエルに勝つと500円、ストーリーの話を初めてクリアすると、さらに500円もらえます）" },
            Say("058", 0, "スペブレで勝ったら賞金が出る、という話は、人里のみんなにもしておくよ。\nスペブレが盛り上がれば、うちの店も儲かるからね。"),
            Say("031", 3, "抜け目ないわね。"),
            Say("002", 3, "さっそくパックを買うぜ！"),
            Say("", 0, "香霖堂のパックは、タイトル画面の「香霖堂」で買えるようになった。"),
            Say("002", 0, "……なあ、こーりん。私、ここ何日かの記憶が無いんだ。\n何か知らないか？"),
            Say("058", 4, "記憶が？\u3000……君は最近、店に来ていなかったよ。\nそれ以外のことは、僕には分からないな。"),
            Say("058", 0, "そういう事なら、紅魔館の図書館を訪ねてみたらどうだい？\nあそこの魔女なら、何か知っているかもしれない。"),
            Say("031", 0, "パチュリーね。確かに、記憶の魔法なんかにも詳しそう。"),
            Say("002", 1, "よし、次は紅魔館だ！"),
            new StoryStep { Type = "end", Text = "第2話\u3000おわり" }
        }
    };

    /// <summary>
    /// Follows the same duel, conditional lines, then Retry() pattern as Chapter3, against the deck
    /// named for the lake opponent.
    /// </summary>
    static StoryChapter Chapter4() => new StoryChapter
    {
        Id = "ch4_cirno",
        Title = "第3話\u3000霧の湖の氷精",
        Steps = new List<StoryStep>
        {
            Bg("lake", "霧の湖"),
            Say("", 0, "紅魔館へ向かう途中の、霧の湖。\n冷たい霧が、湖面をうっすらと覆っている。"),
            Show("002", "left", 0),
            Show("031", "right", 0),
            Say("031", 0, "紅魔館は、この湖の向こうよ。……それにしても、今日はやけに寒いわね。"),
            Say("002", 0, "パチュリーなら、私の記憶のことも何か分かるかもな。"),
            Say("", 0, "――ひゅうっ！\u3000冷たい風と一緒に、氷のつぶてが飛んできた。"),
            Show("039", "right", 1),
            Say("039", 1, "待ちなさい！\u3000ここを通りたかったら、あたいを倒してからにしなさい！"),
            Say("002", 4, "うわっ、チルノ！？\u3000いきなり何だよ！"),
            Say("039", 3, "ふふん、最近のあたいは、スペブレでさいきょーなのよ！\n湖を通る奴は、みーんなあたいと勝負するの！"),
            Say("031", 2, "……要するに、相手が欲しいだけね。"),
            Say("039", 1, "そこの魔法使い！\u3000前にあたいに勝ったからって、いい気にならないでよね！"),
            Say("002", 2, "前に……？\u3000悪い、覚えてないんだ。"),
            Say("039", 4, "なっ……覚えてない！？\u3000あたいとの、あの熱い勝負を！？"),
            Say("039", 1, "もう許さない！\u3000スペブレで、思い出させてやるんだから！"),
            Say("002", 1, "よく分からないけど……売られた勝負は買うぜ！"),
            Duel("039", "チルノのデッキ"),
            Bg("lake", "霧の湖"),
            Show("002", "left", 3),
            Show("039", "right", 2),
            Say("039", 2, "うぅ……なんで、あたいが負けるのよ……。", "win"),
            Say("002", 3, "へへっ、さいきょーは私だったみたいだな！", "win"),
            Say("039", 3, "あたいの勝ち！\u3000やっぱり、あたいってばさいきょーね！", "lose"),
            Say("002", 1, "くっ……もう一回だ！", "lose"),
            Retry(),
            Say("039", 0, "……でも、あんた、前と戦い方がちがう気がする。"),
            Say("002", 4, "前と？\u3000前の私は、どんな風に戦ってたんだ？"),
            Say("039", 2, "えーっと……忘れた！"),
            Say("031", 2, "……でしょうね。"),
            Say("039", 3, "次は負けないからね！\u3000覚えときなさいよ！"),
            Say("", 0, "チルノは、霧の向こうへ飛んでいった。"),
            Say("031", 0, "さあ、行きましょう。紅魔館はもうすぐよ。"),
            new StoryStep { Type = "end", Text = "第3話\u3000おわり" }
        }
    };

    /// <summary>
    /// Same duel and retry structure. Its win branch has three conditional lines before the shared
    /// ending.
    /// </summary>
    static StoryChapter Chapter5() => new StoryChapter
    {
        Id = "ch5_meiling",
        Title = "第4話\u3000紅魔館の門番",
        Steps = new List<StoryStep>
        {
            Bg("scarlet_gate", "紅魔館\u3000門前"),
            Say("", 0, "湖のほとりに建つ、真っ赤な洋館――紅魔館。\nその大きな門の前に、一人の門番が立っていた。"),
            Show("002", "left", 0),
            Show("040", "right", 0),
            Say("040", 0, "すぅ……すぅ……。"),
            Say("002", 3, "……寝てるな。よし、今のうちに――"),
            Say("040", 4, "はっ！\u3000寝てません！\u3000寝てませんよ！\n……って、魔理沙さんじゃないですか。"),
            Say("040", 1, "今日こそは通しませんからね！\nいつもいつも、勝手に図書館の本を持っていって！"),
            Say("002", 2, "本……？\u3000私、そんな事してたのか？"),
            Say("031", 2, "（小声で）していたわね。それはもう、堂々と。"),
            Say("040", 0, "あら、アリスさんも。今日はどういったご用件で？"),
            Say("031", 0, "パチュリーに会いたいの。魔理沙のことで、相談したいことがあって。"),
            Say("040", 2, "うーん……。お嬢様から、魔理沙さんは通すなって言われてるんですよねぇ。"),
            Say("040", 3, "でも、こうしましょう！\n私とスペブレで勝負して、勝ったら通してあげます！"),
            Say("002", 1, "結局それか！\u3000でも、分かりやすくていいぜ！"),
            Say("040", 1, "門番の意地、見せてあげますよ！"),
            Duel("040", "美鈴のデッキ"),
            Bg("scarlet_gate", "紅魔館\u3000門前"),
            Show("002", "left", 3),
            Show("040", "right", 2),
            Say("040", 2, "うう……負けちゃいました。約束ですし、どうぞお通りください。", "win"),
            Say("040", 0, "あ、でも本は持っていかないでくださいね！\u3000私が怒られるんですから！", "win"),
            Say("002", 3, "分かってるって。……たぶんな。", "win"),
            Say("040", 3, "ふふん、門番は伊達じゃありませんよ！\u3000出直してきてください！", "lose"),
            Say("002", 1, "もう一回だ！\u3000今度こそ通してもらうぜ！", "lose"),
            Retry(),
            Say("031", 0, "行きましょう、魔理沙。図書館は館の地下よ。"),
            Say("", 0, "二人は門をくぐり、紅魔館の中へと足を踏み入れた。"),
            new StoryStep { Type = "end", Text = "第4話\u3000おわり" }
        }
    };

    /// <summary>
    /// Adds a "bgm" step right after the background. Only the "win" branch has a single conditional
    /// line, while "lose" has two before Retry().
    /// </summary>
    static StoryChapter Chapter6() => new StoryChapter
    {
        Id = "ch6_patchouli",
        Title = "第5話\u3000図書館の魔女",
        Steps = new List<StoryStep>
        {
            Bg("library", "紅魔館\u3000大図書館"),
            new StoryStep { Type = "bgm", Value = "mystery" },
            Say("", 0, "紅魔館の地下に広がる、大図書館。\n天井まで届く本棚が、どこまでも続いている。"),
            Show("002", "left", 0),
            Show("042", "right", 0),
            Say("042", 0, "……騒がしいと思ったら、あなたたちだったのね。"),
            Say("002", 0, "よう、パチュリー。ちょっと聞きたいことがあって来たんだ。"),
            Say("042", 2, "本を返しに来た……わけではなさそうね。"),
            Say("031", 0, "実は、魔理沙がここ数日の記憶をなくしているの。\nスペブレのことも、全部忘れてしまって。"),
            Say("042", 4, "記憶を……？\u3000詳しく聞かせて。"),
            Say("", 0, "魔理沙は、覚えていることを一つずつ話した。\n弾幕ごっこのこと。霊夢や仲間たちと、異変を解決してきたこと――。"),
            Say("042", 0, "……おかしいわね。今の話には、スペブレが一度も出てこない。"),
            Say("002", 4, "そりゃそうだろ。スペブレなんて、つい最近始まったんじゃないのか？"),
            Say("042", 2, "いいえ。スペブレは、ずっと昔から幻想郷にあるわ。\nあなたとも、何度も対戦した。"),
            Say("031", 2, "私もそう覚えているわ。……あの日、私は魔理沙に『最近は』なんて言ったけど、\n考えてみると、スペブレはずっと前からあった気がするの。"),
            Say("002", 2, "じゃあ、私の記憶の方が間違ってるのか……？"),
            Say("042", 0, "そうとも言い切れないわ。ただの記憶喪失なら、覚えていることが抜け落ちるだけ。"),
            Say("042", 0, "でも、あなたは『スペブレの無い幻想郷』を、はっきり覚えている。\n抜けているんじゃなくて、私たちの記憶と食い違っているのよ。"),
            Say("031", 4, "食い違っている……？"),
            Say("042", 0, "あなたの記憶には無くて、私たちの記憶にはあるもの。\n怪しいのは、それ――スペブレそのものね。"),
            Say("002", 1, "スペブレが怪しい……？\u3000じゃあ、どうやって調べるんだ？"),
            Say("042", 3, "簡単よ。スペブレのことは、スペブレで調べるのが一番。\nあなたと対戦すれば、何か見えてくるかもしれない。"),
            Say("002", 1, "なるほどな。いいぜ、受けて立つ！"),
            Say("042", 1, "本の虫だからって、甘く見ないことね。"),
            Duel("042", "パチュリーのデッキ"),
            Bg("library", "紅魔館\u3000大図書館"),
            Show("002", "left", 0),
            Show("042", "right", 0),
            Say("042", 0, "……やっぱり。あなたのカードには、少しだけ『違和感』があるわ。", "win"),
            Say("042", 0, "まだまだね。……でも、もう少し見せてもらいたいわ。もう一度よ。", "lose"),
            Say("002", 1, "望むところだぜ！", "lose"),
            Retry(),
            Say("042", 0, "あなたのデッキからは、ほんの少しだけ、\nこの世界のものじゃない魔力を感じる。"),
            Say("002", 4, "この世界のものじゃない……！？"),
            Say("042", 2, "まだ分からないことだらけよ。もう少し、調べる必要が――"),
            new StoryStep { Type = "end", Text = "第5話\u3000おわり" }
        }
    };

    /// <summary>
    /// The duel is written out in full rather than through Duel() so it can also set Ai to "5". It
    /// also uses "hide" and per-step Motion values on show and say steps.
    /// </summary>
    static StoryChapter ChapterEx1() => new StoryChapter
    {
        Id = "ex1_flandre",
        Title = "EX第1話\u3000悪魔の妹",
        Steps = new List<StoryStep>
        {
            Bg("night", "紅魔館\u3000地下へ続く階段"),
            new StoryStep { Type = "bgm", Value = "mystery" },
            Say("", 0, "その夜。図書館を出た魔理沙は、\n廊下の奥から聞こえる、かすかな笑い声に気づいた。"),
            Show("002", "left", 4),
            Say("002", 4, "……ん？\u3000今の声、なんだ？"),
            Show("044", "right", 2),
            Say("044", 2, "……聞こえてしまったのね。"),
            Say("044", 0, "地下には、私の妹がいるの。\nずっと館の外に出たことがない子よ。"),
            Say("002", 0, "妹……？"),
            Say("044", 2, "フランはね、少し……力の加減を知らないの。\nでも、スペブレだけは、とっても上手。"),
            Say("044", 3, "あなたの話をしたら、どうしても遊びたいって言うのよ。\n……相手をしてあげてくれないかしら。"),
            Say("002", 1, "へっ、強い相手なら大歓迎だぜ！"),
            Bg("night", "紅魔館\u3000地下室"),
            new StoryStep { Type = "hide" },
            Show("002", "left", 0),
            Say("", 0, "重い扉を開けると、そこには一人の少女が座っていた。"),
            new StoryStep { Type = "show", Who = "045", Pos = "right", Expr = 3, Motion = "jump2" },
            Say("045", 3, "わあ！\u3000あなたが魔理沙？\u3000お姉さまから聞いたよ！"),
            Say("045", 3, "ねえねえ、遊ぼう？\u3000スペブレで！\nずーっと、ずーっと待ってたんだから！"),
            new StoryStep { Type = "say", Who = "002", Expr = 4, Text = "お、おう……元気だな。", Motion = "shrink" },
            Say("045", 1, "手加減なんてしないよ？\u3000壊れちゃっても知らないからね。"),
            new StoryStep { Type = "say", Who = "045", Expr = 1, Text = "きゅっとして……どかーん！\u3000だよ！", Motion = "near" },
            Say("002", 1, "望むところだ！\u3000全力で来い、フラン！"),
            new StoryStep { Type = "duel", Who = "002", Opp = "045", MyDeck = PlayerDeck, OppDeck = "きゅっとして、どかーん", Ai = "5" },
            Bg("night", "紅魔館\u3000地下室"),
            Show("002", "left", 0),
            Show("045", "right", 0),
            new StoryStep { Type = "say", Who = "045", Expr = 4, Text = "……負けちゃった。\nすごい、すごいよ魔理沙！\u3000こんなの初めて！", If = "win", Motion = "jump" },
            Say("002", 3, "へへっ、お前も相当強かったぜ。\n正直、何回かヒヤッとした。", "win"),
            Say("045", 3, "ふふっ、あなたも壊れなかったね！\u3000また遊ぼうね！", "lose"),
            Say("002", 2, "くそっ……強すぎるぜ。もう一回だ！", "lose"),
            Retry(),
            new StoryStep { Type = "say", Who = "045", Expr = 3, Text = "ねえ魔理沙。また来てくれる？\n今度は、お外の話も聞かせてね！", Motion = "sway" },
            new StoryStep { Type = "say", Who = "002", Expr = 3, Text = "ああ、約束だ。次はもっと強いデッキで来てやるぜ！", Motion = "nod" },
            Say("", 0, "地下室に、楽しそうな笑い声が響いた。"),
            new StoryStep { Type = "end", Text = "EX第1話\u3000おわり" }
        }
    };

    /// <summary>
    /// The only built-in chapter that defines Missions. Save and Snapshot write those missions as
    /// kind and n pairs, and Restore reads them back.
    /// </summary>
    static StoryChapter Chapter8Alice()
    {
        // Local helper that extends Say with a Motion argument. Here every line passes both motion
        // and cond, using "" for none.
        StoryStep S(string who, int expr, string text, string motion, string cond) => new StoryStep { Type = "say", Who = who, Expr = expr, Text = text, Motion = motion, If = cond };
        return new StoryChapter
        {
            Id = "ch8_alice",
            Title = "第7話\u3000七色の人形使いの告白",
            Missions = new List<(string, int)> { ("win", 0), ("master", 0), ("spells", 2), ("shields", 3) },
            Steps = new List<StoryStep>
            {
                Bg("library", "紅魔館\u3000大図書館"),
                new StoryStep { Type = "bgm", Value = "mystery" },
                Show("002", "left", 4),
                Show("044", "center", 3),
                Show("031", "right", 2),
                S("", 0, "レミリアの一言に、図書館の空気が凍りついた。", "", ""),
                S("002", 4, "……アリス？\n異変に噛んでるって、どういう事だよ。", "jump", ""),
                S("031", 2, "……。", "", ""),
                S("044", 3, "あら、私は運命が見えるだけ。\n話すかどうかは、本人次第よ。", "", ""),
                S("044", 0, "パチェ、あちらでお茶にしましょう。\n……ここから先は、二人の時間だもの。", "", ""),
                new StoryStep { Type = "hide", Who = "044" },
                S("002", 2, "なぁアリス。思えば、最初からおかしかったよな。", "", ""),
                S("002", 2, "私が目を覚ました時、お前はすぐそばにいた。\n『ここまで運んであげた』って言ってたけど……どこから運んだんだ？", "", ""),
                S("002", 2, "それに、パチュリーが『記憶が食い違ってる』って言った時も、\nお前、あんまり驚いてなかった。", "", ""),
                S("031", 2, "……よく見ているのね。魔理沙のくせに。", "", ""),
                S("031", 0, "いいわ。全部話してあげる。\n……でも、その前に。", "", ""),
                S("002", 4, "その前に？", "", ""),
                S("031", 1, "私と、スペブレで勝負して。", "near", ""),
                S("002", 2, "なんでだよ！\u3000今さら勝負なんて――", "", ""),
                S("031", 0, "この幻想郷では、大事な事はスペブレで決めるの。\nあなたも、もう知っているでしょう？", "", ""),
                S("031", 2, "それに……確かめたいの。\nあなたが、この世界でどれだけ戦えるようになったのか。", "", ""),
                S("031", 1, "練習の時みたいに、手加減はしないわよ。", "", ""),
                S("002", 1, "……わかったよ。\n勝ったら、洗いざらい話してもらうからな！", "near", ""),
                Duel("031", "人形模擬裁判"),
                Bg("library", "紅魔館\u3000大図書館"),
                Show("002", "left", 0),
                Show("031", "right", 2),
                S("031", 2, "……負けたわ。\n本当に、強くなったのね。", "", "win"),
                S("031", 3, "まだまだね。……でも、約束は約束。\nもう一度、かかってきなさい。", "", "lose"),
                S("002", 1, "次は勝つ！\u3000もう一回だ！", "near", "lose"),
                Retry(),
                S("031", 0, "約束通り、話すわ。\n……あなたが『この世界の魔理沙』じゃない理由を。", "", ""),
                S("031", 0, "この幻想郷にも、魔理沙はいたの。\nスペブレが大好きで、負けず嫌いで……私の、いちばんの対戦相手。", "", ""),
                S("031", 0, "ある日、あの子が言ったのよ。\n『スペブレの無い幻想郷があったら、見てみたい』って。", "", ""),
                S("002", 4, "スペブレの無い幻想郷……\nそれって、私のいた幻想郷じゃないか！", "jump", ""),
                S("031", 0, "あの子は、境界の向こうを覗く魔法を見つけてきたの。\nでも、一人じゃ魔力が足りない。だから、私に手伝ってって。", "", ""),
                S("031", 2, "私の人形を『依代』にして、向こうの幻想郷を覗くだけ……\nそのはずだった。", "", ""),
                S("031", 2, "でも、術は途中で暴走して――\n光が消えた時、そこに倒れていたのが、あなた。", "", ""),
                S("002", 4, "……じゃあ、この世界の私は？", "", ""),
                S("031", 2, "たぶん、入れ替わりで……\nあなたのいた幻想郷へ行ってしまったわ。", "", ""),
                S("002", 2, "……！", "shrink", ""),
                S("031", 2, "すぐに言うべきだった。わかっているわ。", "", ""),
                S("031", 2, "でも……怖かったの。\n私が手伝った魔法のせいで、あなたは帰る場所をなくして、あの子はいなくなった。", "", ""),
                S("031", 2, "本当の事を言ったら、あなたまで、どこかへ行ってしまう気がして。", "", ""),
                S("031", 0, "だから、記憶をなくしただけ、という事にしたの。\n……一緒に旅をしていたのも、あなたを見ているためよ。", "", ""),
                S("002", 2, "……そっか。", "", ""),
                S("002", 2, "なぁ、最初にデッキが見つかった時、『残念』って言ってたのは？", "", ""),
                S("031", 3, "あれは本当に冗談よ。……半分くらいはね。", "", ""),
                S("002", 0, "……ちょっと、一晩考えさせてくれ。", "", ""),
                new StoryStep { Type = "fade", Text = "――翌日――" },
                Bg("kirisame", "魔法の森\u3000霧雨魔法店"),
                new StoryStep { Type = "hide" },
                S("", 0, "翌日。魔理沙に呼ばれて、アリスは霧雨魔法店を訪ねた。\n……魔理沙が、はじめて目を覚ました場所。", "", ""),
                Show("031", "right", 2),
                S("031", 4, "……呼んでくれたのね。\nもう、顔も見たくないと思われていると思っていたわ。", "", ""),
                Show("002", "left", 0),
                S("002", 0, "一晩、考えたんだけどさ。", "", ""),
                S("002", 0, "お前が手伝わなくたって、こっちの私なら、\n一人でも同じことをやってたと思うぜ。……私なら、絶対にやる。", "", ""),
                S("031", 2, "……それは、そうかもしれないけど。", "", ""),
                S("002", 3, "それに今ごろ、向こうの私も\n『スペルカードルール』とやらで楽しくやってるさ。なんたって私だからな！", "jump", ""),
                S("031", 3, "……ふふ。本当に、あの子とそっくりね。", "", ""),
                S("002", 0, "だから、謝るのはなしだ。そのかわり――", "", ""),
                S("002", 1, "元の幻想郷に帰る方法、一緒に探してくれ。\nこっちの私を、ここに連れ戻す方法もな。", "near", ""),
                S("031", 4, "……いいの？\u3000私のせいなのに。", "", ""),
                S("002", 3, "だからだよ。\n手伝った張本人がいた方が、話が早いだろ？", "nod", ""),
                S("031", 3, "……ええ。今度こそ、最後まで付き合うわ。", "sway", ""),
                S("031", 0, "境界の事なら、詳しい人に心当たりがあるの。\n……まずは、博麗神社に行きましょう。", "", ""),
                S("002", 1, "よし、決まりだな！\n今度は隠し事なしだぜ、相棒！", "jump2", ""),
                S("031", 2, "相棒って……まあ、いいけど。", "", ""),
                S("", 0, "こうして、二人の本当の旅が始まった。", "", ""),
                new StoryStep { Type = "end", Text = "第7話\u3000おわり" }
            }
        };
    }

    /// <summary>
    /// Yielded before ChapterEx1 and Chapter8Alice in Builtins(). Its end text contains a
    /// &lt;size&gt; rich-text tag, so it relies on the end screen rendering rich text.
    /// </summary>
    static StoryChapter Chapter7() => new StoryChapter
    {
        Id = "ch7_remilia",
        Title = "第6話\u3000紅い月の運命",
        Steps = new List<StoryStep>
        {
            Bg("library", "紅魔館\u3000大図書館"),
            new StoryStep { Type = "bgm", Value = "mystery" },
            Show("002", "left", 4),
            Show("042", "right", 2),
            Say("", 0, "――カツン、カツン。\n静かな図書館に、小さな足音が響いた。"),
            Show("044", "right", 3),
            Say("044", 3, "話は聞かせてもらったわ。"),
            Say("002", 4, "レミリア！？"),
            Say("042", 2, "レミィ……。盗み聞きは趣味が悪いわよ。"),
            Say("044", 0, "あら、ここは私の館よ？\u3000……それより、魔理沙。"),
            Say("044", 3, "あなたの運命、とっても面白いことになっているわね。"),
            Say("002", 2, "運命……？\u3000どういう事だよ。"),
            Say("031", 2, "レミリアは、運命を操る程度の能力を持っているの。\n……何が見えたの？"),
            Say("044", 3, "ふふっ、ただで教えるわけないじゃない。"),
            Say("044", 1, "詳しく聞きたいなら、私に勝ってみなさい。スペブレでね。"),
            Say("002", 1, "やっぱりそう来るか。上等だぜ！"),
            Say("042", 0, "気をつけて、魔理沙。レミィは、この館で一番強いわよ。"),
            Say("044", 1, "さあ、楽しい夜にしましょう？"),
            Duel("044", "レミリアのデッキ"),
            Bg("library", "紅魔館\u3000大図書館"),
            Show("002", "left", 0),
            Show("044", "right", 0),
            Say("044", 2, "……ふうん。思った以上ね。\nいいわ、約束通り教えてあげる。", "win"),
            Say("044", 3, "まだまだ、運命を語るには早いわね。もう一度いらっしゃい。", "lose"),
            Say("002", 1, "くそっ……もう一回だ！", "lose"),
            Retry(),
            Say("044", 0, "魔理沙。あなたの運命は、スペブレと、この幻想郷そのものを、\n大きく揺るがすことになる。"),
            Say("002", 4, "幻想郷を……揺るがす……？"),
            Say("044", 0, "霊夢風に言うなら――"),
            Say("044", 1, "あなたが『異変』を起こす。\n……いいえ、もうすでに起こしているのかもしれないわね。"),
            Say("", 0, "図書館が、しんと静まり返った。"),
            Say("031", 2, "魔理沙が、異変を……？"),
            Say("002", 2, "私が……？\u3000そんなこと、全然覚えてないぞ……。"),
            Say("042", 0, "記憶の食い違い。この世界のものじゃない魔力。……そして、異変。"),
            Say("044", 3, "ふふ。これから先が、楽しみね。"),
            new StoryStep { Type = "end", Text = "第6話\u3000おわり\n\n<size=40>―― 体験版はここまで ――\n遊んでくれて、ありがとうございました！</size>" }
        }
    };
}

}
