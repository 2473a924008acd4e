/*
 * Sends card text and Japanese words to a local Ollama server's chat endpoint and reads back JSON
 * replies whose shape is fixed by a schema. Check lists the installed models. Parse goes line by
 * line: lines that CardAI.QuickLine handles skip the AI, and the rest go through ParseLine before
 * CardAI.Merge combines them. GuessRuby finds runs of kanji that have no reading and uses Ask
 * twice per run, first for the whole word's reading and then to split it per character. Every
 * method here is a coroutine that reports through a callback, so a Unity coroutine runner must
 * drive it.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Melranex;
using UnityEngine;
using UnityEngine.Networking;

namespace EvlaRix
{
    /// <summary>
    /// ローカルAI（Ollama）によるカードテキストの読み取りと、読み仮名の推測。
    /// </summary>
    public static class LocalAI
    {
        const string YomiPrompt = "あなたは日本語の読み仮名をつける係です。文の中の漢字の単語の、文脈に合う読みをひらがなで答えます。例：「宵闇」→よいやみ、「権化」→ごんげ、「黄昏」→たそがれ、「守護者」→しゅごしゃ、「紅魔館」→こうまかん";

        const string SplitPrompt = "あなたは日本語の読み仮名を漢字1字ずつに分ける係です。単語と、その読み（ひらがな）が与えられます。読みを、漢字1字ずつに分けます。分けた読みをつなげると、元の読みとぴったり同じになるようにします。1字ずつに分けられない読み（熟字訓）は、最初の字に全部、残りは空文字にします。\n例：「秘密兵器」ひみつへいき → 秘:ひ, 密:みつ, 兵:へい, 器:き。「黄昏」たそがれ → 黄:たそがれ, 昏:（空）。「守護者」しゅごしゃ → 守:しゅ, 護:ご, 者:しゃ";

        /// <summary>
        /// Base address for both the tags and chat endpoints; it is a mutable static, so changing
        /// it redirects every later request.
        /// </summary>
        public static string Url = "http://localhost:11434";

        public static string Model
        {
            // The model name is stored in SavePrefs under "aiModel", and the setter saves at once,
            // so every request after a change uses the new model.
            get { return SavePrefs.GetString("aiModel", "qwen2.5:7b"); }
            set { SavePrefs.SetString("aiModel", value); SavePrefs.Save(); }
        }

        /// <summary>使えるか・モデルが入っているか</summary>
        public static IEnumerator Check(System.Action<bool, string> done)
        {
            // The five-second timeout keeps the availability check short, and any failure is
            // reported as the server not being found.
            using (var req = UnityWebRequest.Get(Url + "/api/tags"))
            {
                req.timeout = 5;
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success)
                {
                    done(false, "ローカルAI（Ollama）が見つかりません。Ollama を起動してください。");
                    yield break;
                }
                string t = req.downloadHandler.text;
                // This is a plain substring test, not a JSON lookup: the quoted name must appear
                // somewhere in the reply, and a ":latest" tag is also accepted, so Model "foo"
                // matches "\"foo:latest\"".
                bool has = t.Contains("\"" + Model + "\"") || t.Contains("\"" + Model + ":latest\"");
                done(has, has ? "OK" : "モデル " + Model + " が入っていません（ollama pull " + Model + "）");
            }
        }

        /// <summary>テキストを 1 行ずつ AI にかけて整形する</summary>
        public static IEnumerator Parse(string text, bool spell,
            System.Action<Dictionary<string, object>, string> done,
            System.Action<string> progress = null)
        {
            var parts = new List<Dictionary<string, object>>();
            List<string> lines = CardAI.Lines(text);
            for (int i = 0; i < lines.Count; i++)
            {
                // Lines that QuickLine resolves are added directly, so the progress text appears
                // only for lines sent to the AI, though it counts over all lines.
                Dictionary<string, object> quick = CardAI.QuickLine(lines[i]);
                if (quick != null) { parts.Add(quick); continue; }
                progress?.Invoke($"ローカルAIが読み取っています…（{i + 1}／{lines.Count}行目）");
                Dictionary<string, object> res = null;
                string err = null;
                // Each line gets at most two attempts. The loop stops as soon as res is set, and
                // err keeps the message from the last failed attempt.
                for (int tryNo = 0; tryNo < 2 && res == null; tryNo++)
                    yield return ParseLine(lines[i], spell, (r, e) => { res = r; err = e; });
                // If a line fails both attempts, the whole parse stops and calls done with null;
                // the lines collected so far are dropped.
                if (res == null) { done(null, err); yield break; }
                parts.Add(CardAI.FixLine(lines[i], res));
            }
            done(CardAI.Merge(parts), null);
        }

        /// <summary>1 行を AI にかけて、カードの値を取り出す</summary>
        static IEnumerator ParseLine(string text, bool spell, System.Action<Dictionary<string, object>, string> done)
        {
            // Temperature 0 and a schema in "format" keep replies as consistent and
            // machine-readable as possible. With stream off, one JSON envelope comes back, and
            // num_predict limits its length.
            var body = new Dictionary<string, object>
            {
                ["model"] = Model,
                ["stream"] = false,
                ["format"] = CardAI.Schema(),
                ["options"] = new Dictionary<string, object> { ["temperature"] = 0, ["num_predict"] = 900, ["repeat_penalty"] = 1.05 },
                ["messages"] = new List<object>
                {
                    new Dictionary<string, object> { ["role"] = "system", ["content"] = CardAI.SystemPrompt(spell) },
                    new Dictionary<string, object> { ["role"] = "user", ["content"] = "カードテキスト：\n" + text },
                }
            };
            using (var req = new UnityWebRequest(Url + "/api/chat", "POST"))
            {
                req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(Json.Write(body)));
                req.downloadHandler = new DownloadHandlerBuffer();
                req.SetRequestHeader("Content-Type", "application/json");
                // Full card lines get a longer timeout than the 120 seconds Ask uses for short
                // questions.
                req.timeout = 240;
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success)
                {
                    // A 404 is read as the model not being installed; any other failure counts as
                    // a connection problem.
                    done(null, req.responseCode == 404
                        ? "モデル " + Model + " が見つかりません"
                        : "ローカルAI（Ollama）に接続できません：" + req.error);
                    yield break;
                }
                try
                {
                    // The reply is JSON inside JSON: message.content is itself a JSON string. Any
                    // cast, missing key or parse error is caught and reported as unreadable.
                    var resp = (Dictionary<string, object>)Json.Parse(req.downloadHandler.text);
                    string content = (string)((Dictionary<string, object>)resp["message"])["content"];
                    done((Dictionary<string, object>)Json.Parse(content), null);
                }
                catch (System.Exception ex) { done(null, "AIの答えを読めませんでした：" + ex.Message); }
            }
        }

        /// <summary>
        /// Parses a JSON schema literal into the dictionary form that the "format" field expects.
        /// </summary>
        static Dictionary<string, object> Schema(string json) => (Dictionary<string, object>)Json.Parse(json);

        /// <summary>AI に 1 つ質問する。形式を縛って、値を取り出す</summary>
        static IEnumerator Ask(string system, string user, Dictionary<string, object> schema, System.Action<Dictionary<string, object>, string> done)
        {
            var body = new Dictionary<string, object>
            {
                ["model"] = Model,
                ["stream"] = false,
                ["format"] = schema,
                ["options"] = new Dictionary<string, object> { ["temperature"] = 0, ["num_predict"] = 300 },
                ["messages"] = new List<object>
                {
                    new Dictionary<string, object> { ["role"] = "system", ["content"] = system },
                    new Dictionary<string, object> { ["role"] = "user", ["content"] = user },
                }
            };
            using (var req = new UnityWebRequest(Url + "/api/chat", "POST"))
            {
                req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(Json.Write(body)));
                req.downloadHandler = new DownloadHandlerBuffer();
                req.SetRequestHeader("Content-Type", "application/json");
                req.timeout = 120;
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success)
                {
                    done(null, "ローカルAI（Ollama）に接続できません：" + req.error);
                    yield break;
                }
                Dictionary<string, object> parsed = null;
                string err = null;
                try
                {
                    var resp = (Dictionary<string, object>)Json.Parse(req.downloadHandler.text);
                    var msg = (Dictionary<string, object>)resp["message"];
                    parsed = (Dictionary<string, object>)Json.Parse((string)msg["content"]);
                }
                catch (System.Exception ex) { err = "AIの答えを読めませんでした：" + ex.Message; }
                done(parsed, err);
            }
        }

        /// <summary>
        /// 日本語の文に読み仮名を当てる。
        /// 読みがすでにある字は触らない。それ以外の漢字をローカルAIに任せる。
        /// </summary>
        public static IEnumerator GuessRuby(string plain, string[] readings, System.Action<string[], bool[], string> done)
        {
            // The readings are cloned, so the caller's array is left unchanged, and non-null
            // entries are kept as they are. readings is indexed by positions in plain, so it must
            // be at least as long as plain.
            string[] res = (string[])readings.Clone();
            bool[] byAi = new bool[plain.Length];
            string err = null;
            // 漢字だけの島を取り出す
            var words = new List<(int start, string word)>();
            // Gathers runs of consecutive kanji that have no reading; for example, reading-less
            // kanji at positions 2 to 4 give (2, a three-character word). Setting i to j skips the
            // character that ended the run, which is never a reading-less kanji.
            for (int i = 0; i < plain.Length; i++)
                if (Ruby.IsKanji(plain[i]) && res[i] == null)
                {
                    int j = i;
                    while (j < plain.Length && Ruby.IsKanji(plain[j]) && res[j] == null) j++;
                    words.Add((i, plain.Substring(i, j - i)));
                    i = j;
                }
            // s1 asks for a single reading string; s2 asks for an array of kanji and reading
            // pairs, one per character.
            var s1 = Schema("{\"type\":\"object\",\"properties\":{\"yomi\":{\"type\":\"string\"}},\"required\":[\"yomi\"]}");
            var s2 = Schema("{\"type\":\"object\",\"properties\":{\"chars\":{\"type\":\"array\",\"items\":{\"type\":\"object\",\"properties\":{\"kanji\":{\"type\":\"string\"},\"yomi\":{\"type\":\"string\"}},\"required\":[\"kanji\",\"yomi\"]}}},\"required\":[\"chars\"]}");
            foreach ((int start, string word) in words)
            {
                string yomi = null;
                // A later non-null error replaces an earlier one, so err holds the most recent
                // failure. Ruby.Kana normalises the returned reading.
                yield return Ask(YomiPrompt, "文「" + plain + "」の中の単語「" + word + "」の読み", s1,
                    (r, e) => { if (r != null) yomi = Ruby.Kana(r["yomi"] as string); err = e ?? err; });
                // If no reading comes back, the word is skipped: its entries stay null and byAi
                // stays false.
                if (string.IsNullOrEmpty(yomi)) continue;
                List<string> parts = null;
                // Single-character words need no split, so the second request is made only for
                // longer words.
                if (word.Length > 1)
                    yield return Ask(SplitPrompt, "単語「" + word + "」 読み「" + yomi + "」", s2,
                        (r, e) =>
                        {
                            var l = r?["chars"] as List<object>;
                            if (l != null) parts = l.OfType<Dictionary<string, object>>().Select(x => Ruby.Kana(x["yomi"] as string)).ToList();
                        });
                else parts = new List<string> { yomi };
                // The split is accepted only if there is one part per character, the parts join
                // back to the exact reading, and the first part is not empty. For example, a
                // two-character word read "abcd" split as ["ab","cd"] passes.
                bool ok = parts != null && parts.Count == word.Length
                    && string.Concat(parts) == yomi && parts[0].Length > 0;
                for (int i = 0; i < word.Length; i++)
                {
                    // A rejected split falls back to putting the whole reading on the first
                    // character and empty strings on the rest.
                    res[start + i] = ok ? parts[i] : (i == 0 ? yomi : "");
                    byAi[start + i] = true;
                }
            }
            // err can be non-null even when some words got readings, so callers should look at
            // both res and err.
            done(res, byAi, err);
        }

        public static void Apply(CardDef cur, Dictionary<string, object> r, string text = null) => CardAI.Apply(cur, r, text);
    }
}
