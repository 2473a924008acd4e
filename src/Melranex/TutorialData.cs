/*
 * Keeps user edits to tutorial scripts in a JSON file at FilePath and lays them over the built-in
 * scripts when asked. Every public entry point first calls Load, which rereads the file only when
 * the path or its last-write time has changed. Load fills three tables keyed by string: per-step
 * edits, whole-script replacements and replacement speech-bubble lines. Items turns a script into
 * display items, using a replacement whose stored signature still matches the base items and
 * otherwise patching matching steps. SaveItems, ResetAll and SetBubble change the tables and then
 * call Save, which rewrites the whole file; Apply writes the resulting steps back onto a script.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Melranex
{
    /// <summary>
    /// チュートリアル台本の編集。編集は tutorial_text.json に差分として残す。
    /// </summary>
    public static class TutorialTexts
    {
    /// <summary>
    /// Path of the edit file; null makes Load empty every table and makes Save write nothing.
    /// </summary>
    public static string FilePath;
    /// <summary>
    /// Together with loadedAt, records which file and last-write time the tables were filled from,
    /// so Load can skip rereading an unchanged file.
    /// </summary>
    static string loadedPath;
    /// <summary>
    /// Save refreshes this after writing, so the next Load does not reparse the file it just wrote.
    /// </summary>
    static System.DateTime loadedAt;
    /// <summary>
    /// Set when parsing threw; it is reset only on the next reload, which happens once the path or
    /// the file's timestamp changes.
    /// </summary>
    static bool loadFailed;   // 読めなかったファイルは上書きしない

    /// <summary>台本ごとのステップ編集（行番号と操作・カードで照合する）</summary>
    static readonly Dictionary<string, List<Edit>> edits = new Dictionary<string, List<Edit>>();
    /// <summary>
    /// Keyed by script Id; each value is the raw JSON object with "sig" and "items", as written by
    /// SaveItems and read back by Build.
    /// </summary>
    static readonly Dictionary<string, Dictionary<string, object>> scripts
        = new Dictionary<string, Dictionary<string, object>>();   // ＝台本の全置き換え
    // シナリオのセリフの差し替え
    static readonly Dictionary<string, List<string>> bubbles = new Dictionary<string, List<string>>();
    public class Edit { public int I, Card, Expr; public string Act = "", Who = "", Text = "", Hint = ""; }

    /// <summary>
    /// These helpers read typed values from a parsed JSON object and fall back when the key is
    /// absent or holds another type; Num accepts double, int or long, so a parsed 3.0 yields 3 and
    /// a missing "i" yields the default, -1 in Load.
    /// </summary>
    static string Str(Dictionary<string, object> d, string k)
        => d.TryGetValue(k, out var v) && v is string s ? s : null;
    static int Num(Dictionary<string, object> d, string k, int def = 0)
        => d.TryGetValue(k, out var v) && (v is double || v is int || v is long) ? System.Convert.ToInt32(v) : def;
    static bool Flag(Dictionary<string, object> d, string k)
        => d.TryGetValue(k, out var v) && v is bool b && b;

    /// <summary>
    /// A missing file counts as an empty one with timestamp MinValue, so deleting the file clears
    /// all edits on the next call.
    /// </summary>
    static void Load()
    {
        if (FilePath == null) { edits.Clear(); scripts.Clear(); bubbles.Clear(); loadedPath = null; return; }
        var at = File.Exists(FilePath) ? File.GetLastWriteTimeUtc(FilePath) : System.DateTime.MinValue;
        // An unchanged path and timestamp keep the tables as they are, so repeated calls cost one
        // file-time check.
        if (loadedPath == FilePath && loadedAt == at) return;
        loadedPath = FilePath; loadedAt = at;
        edits.Clear(); scripts.Clear(); bubbles.Clear(); loadFailed = false;
        // With no file the tables stay empty and loadFailed stays false, so the next Save may
        // create the file.
        if (at == System.DateTime.MinValue) return;
        try
        {
            // The root must be a JSON object, and each value list must be an array; any other
            // shape throws and lands in the catch below.
            var root = (Dictionary<string, object>)Json.Parse(File.ReadAllText(FilePath));
            // List entries that are not objects are dropped by OfType; missing fields fall back to
            // empty strings, 0, or -1 for the position.
            if (root.TryGetValue("steps", out var st) && st is Dictionary<string, object> es)
                foreach (var kv in es)
                    edits[kv.Key] = ((List<object>)kv.Value).OfType<Dictionary<string, object>>()
                        .Select(d => new Edit
                        {
                            I = Num(d, "i", -1), Act = Str(d, "act") ?? "", Card = Num(d, "card"),
                            Who = Str(d, "who") ?? "", Expr = Num(d, "expr"),
                            Text = Str(d, "text") ?? "", Hint = Str(d, "hint") ?? "",
                        }).ToList();
            if (root.TryGetValue("scripts", out var ss) && ss is Dictionary<string, object> su)
                foreach (var kv in su)
                    if (kv.Value is Dictionary<string, object> sd) scripts[kv.Key] = sd;
            if (root.TryGetValue("bubbles", out var bb) && bb is Dictionary<string, object> bd)
                foreach (var kv in bd) bubbles[kv.Key] = ((List<object>)kv.Value).OfType<string>().ToList();
        }
        catch (System.Exception e)
        {
            // A failure leaves all three tables empty rather than half-filled, and loadFailed then
            // blocks Save so the unreadable file is not replaced.
            edits.Clear(); scripts.Clear(); bubbles.Clear(); loadFailed = true;
            System.Console.WriteLine("tutorial_text.json: " + e.Message);   // 壊れた編集は無かったことに
        }
    }

    /// <summary>
    /// Serializes all three tables, not only the one just changed, so the file reflects the whole
    /// in-memory state.
    /// </summary>
    static void Save()
    {
        if (FilePath == null || loadFailed) return;
        var root = new Dictionary<string, object>
        {
            ["scripts"] = scripts.ToDictionary(kv => kv.Key, kv => (object)kv.Value),
            ["steps"] = edits.ToDictionary(kv => kv.Key, kv => (object)kv.Value.Select(e => (object)new Dictionary<string, object>
            {
                ["i"] = e.I, ["act"] = e.Act, ["card"] = e.Card, ["who"] = e.Who,
                ["expr"] = e.Expr, ["text"] = e.Text, ["hint"] = e.Hint,
            }).ToList()),
            ["bubbles"] = bubbles.ToDictionary(kv => kv.Key, kv => (object)kv.Value.Cast<object>().ToList()),
        };
        File.WriteAllText(FilePath, Json.Write(root));
        loadedAt = File.GetLastWriteTimeUtc(FilePath);
    }

    /// <summary>
    /// An edit applies only while the base step still has the same action, with null treated as
    /// empty, and the same card id; a talk step, whose Act is null, matches an edit whose Act is
    /// empty.
    /// </summary>
    static bool Same(TutStep s, Edit e) => (s.Act ?? "") == e.Act && s.Card == e.Card;

    /// <summary>画面に並ぶチュートリアル項目。全置き換えがあればそれを、なければ骨子に
    /// 編集を当てる：位置と（Act,Card）が一致する行だけ上書きする。
    /// stale＝全置き換えが骨子と合わなくなっていた。</summary>
    public static List<TutItem> Items(TutorialScript original, out bool stale)
    {
        Load();
        stale = false;
        var baseItems = TutItem.From(original);
        // A replacement that Build rejects is not fatal: stale is reported and the per-step edits
        // below are applied instead.
        if (scripts.TryGetValue(original.Id, out var sc))
        {
            var built = Build(baseItems, sc);
            if (built != null) return built;     // 組み直した台本（骨子と違ったらやめる）
            stale = true;
        }
        if (edits.TryGetValue(original.Id, out var list))
            foreach (var e in list)
            {
                // Turn markers are skipped, so only talk and op items are matched by their
                // original position Orig; when several match, the first wins.
                var it = baseItems.FirstOrDefault(x => x.Kind != "turn" && x.Orig == e.I);
                if (it == null || !Same(it.S, e)) continue;   // 骨子が動いていたら合わない
                if (it.S.Act == null)                          // 会話＝本文・喋る人・表情を編集できる
                { it.S.Who = e.Who; it.S.Expr = e.Expr; it.S.Text = e.Text; }
                else                                           // 操作＝ヒントを編集できる
                    it.S.Hint = e.Hint;
            }
        return baseItems;
    }

    // 台本の全置き換え：op は骨子の操作の番号、会話は本文＋演出を持つ
    static List<TutItem> Build(List<TutItem> baseItems, Dictionary<string, object> sc)
    {
        // Returns null rather than a partial list whenever the stored replacement no longer fits,
        // including when a malformed item list throws; Items then reports stale.
        try
        {
            // The stored signature was taken from the base items at save time, so any change to
            // the built-in script invalidates the replacement.
            if (Str(sc, "sig") != TutItem.Signature(baseItems)) return null;
            var ops = baseItems.Where(x => x.Kind == "op").ToList();
            var result = new List<TutItem>();
            // Items with a missing or unknown "k" are skipped.
            foreach (var d in ((List<object>)sc["items"]).OfType<Dictionary<string, object>>())
            {
                switch (Str(d, "k"))
                {
                    case "turn":
                        result.Add(new TutItem { Kind = "turn", Turn = Num(d, "turn") });
                        break;
                    case "op":
                        // op is an index into the base script's op items in order: op 2 clones the
                        // third op, and its hint is overridden only when the stored entry carries
                        // one.
                        int bi = Num(d, "op", -1);
                        if (bi < 0 || bi >= ops.Count) return null;   // 骨子と食い違い＝やめる
                        var it = ops[bi].Clone();
                        if (Str(d, "hint") is string h) it.S.Hint = h;
                        result.Add(it);
                        break;
                    case "talk":
                        // Talk items are built from scratch, with Orig -1 when no original
                        // position was stored.
                        result.Add(new TutItem
                        {
                            Kind = "talk", Orig = Num(d, "orig", -1),
                            S = new TutStep
                            {
                                Who = Str(d, "who") ?? "031", Expr = Num(d, "expr"),
                                Text = Str(d, "text") ?? "", Focus = Str(d, "focus"),
                                AtBlock = Flag(d, "atBlock"),
                            },
                        });
                        break;
                }
            }
            // 会話は増やし・消しできる、操作は骨子どおり（並びまで照合する）
            return TutItem.Signature(result) == TutItem.Signature(baseItems) ? result : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Talk equality used by SaveItems; null and empty text or focus compare equal, while Who is
    /// compared as is.
    /// </summary>
    public static bool SameTalk(TutStep a, TutStep b)
        => a.Who == b.Who && a.Expr == b.Expr && (a.Text ?? "") == (b.Text ?? "")
            && (a.Focus ?? "") == (b.Focus ?? "") && a.AtBlock == b.AtBlock;

    /// <summary>画面で組み直した台本を書き戻す。骨子と同じなら編集を消し、
    /// 違えば台本を丸ごと持つ。</summary>
    public static void SaveItems(TutorialScript original, List<TutItem> items)
    {
        Load();
        var baseItems = TutItem.From(original);
        // The list counts as unchanged only if every position matches in kind and content: turns
        // by number, ops by index and hint, talk by Orig and every talk field; then both kinds of
        // stored edit are dropped and the built-in script shows again.
        if (items.Count == baseItems.Count && items.Zip(baseItems, (a, b) =>
            a.Kind == b.Kind && (a.Kind == "turn" ? a.Turn == b.Turn
             : a.Kind == "op" ? a.Op == b.Op && (a.S.Hint ?? "") == (b.S.Hint ?? "")
             : a.Orig == b.Orig && SameTalk(a.S, b.S)))
            .All(x => x))
        {   // 骨子と同じ並び・同じ内容
            edits.Remove(original.Id); scripts.Remove(original.Id);
        }
        else
        {   // 台本を丸ごと持つ
            // Any difference stores the whole list, so SaveItems never writes per-step edits;
            // those come only from a "steps" table already in the file.
            edits.Remove(original.Id);
            var ops = baseItems.Where(x => x.Kind == "op").ToList();
            scripts[original.Id] = new Dictionary<string, object>
            {
                ["sig"] = TutItem.Signature(baseItems),
                ["items"] = items.Select(it =>
                {
                    var d = new Dictionary<string, object> { ["k"] = it.Kind };
                    if (it.Kind == "turn") d["turn"] = it.Turn;
                    else if (it.Kind == "op")
                    {
                        // ops[it.Op] requires Op to be a valid index into the base ops; the hint
                        // is stored only when it differs from the base op's hint, with null and
                        // empty treated alike.
                        d["op"] = it.Op;
                        if ((it.S.Hint ?? "") != (ops[it.Op].S.Hint ?? "")) d["hint"] = it.S.Hint ?? "";
                    }
                    else
                    {
                        // Talk keeps every field plus Orig so Items can compare it again; Focus
                        // and AtBlock are written only when set, matching Build's defaults of null
                        // and false.
                        d["who"] = it.S.Who; d["expr"] = it.S.Expr; d["text"] = it.S.Text ?? "";
                        d["orig"] = it.Orig;
                        if (!string.IsNullOrEmpty(it.S.Focus)) d["focus"] = it.S.Focus;
                        if (it.S.AtBlock) d["atBlock"] = true;
                    }
                    return (object)d;
                }).ToList(),
            };
        }
        // When the file failed to load, Save returns without writing, and the change lives only in
        // memory until the file is reread.
        Save();
    }

    /// <summary>
    /// Drops both the replacement and the step edits for one script id; bubble lines are kept.
    /// </summary>
    public static void ResetAll(string id) { Load(); scripts.Remove(id); edits.Remove(id); Save(); }

    /// <summary>編集を台本に当て、本文とヒントの「<改>」を改行にする</summary>
    public static void Apply(TutorialScript t)
    {
        bool stale;
        // stale is ignored here: whatever Items returns becomes the script's steps.
        t.Steps = TutItem.ToSteps(Items(t, out stale));
        foreach (var s in t.Steps)
        {
            // Both the full-width and the ASCII form of the break marker become newlines.
            if (s.Text != null) s.Text = s.Text.Replace("＜改＞", "\n").Replace("<改>", "\n");
            if (s.Hint != null) s.Hint = s.Hint.Replace("＜改＞", "\n").Replace("<改>", "\n");
        }
    }

    /// <summary>シナリオのセリフの差し替え行（無ければ null）</summary>
    public static List<string> Bubble(string key) { Load(); return bubbles.TryGetValue(key, out var l) && l.Count > 0 ? l : null; }
    public static void SetBubble(string key, List<string> lines)
    {
        Load();
        // A null or empty list removes the key, which matches Bubble treating an empty list as
        // absent.
        if (lines == null || lines.Count == 0) bubbles.Remove(key); else bubbles[key] = lines;
        Save();
    }
    }
}
