/*
 * Keeps two user-editable JSON override stores: dialogue slots per character, and a board effect
 * and BGM per character. Each store is read once, on first use, into a static dictionary, and the
 * whole file is written again from that dictionary after every change. Readers return null or
 * built-in values when there is no override, so callers fall back to built-in content. Writers
 * prune entries that match the defaults, so an unedited value leaves the file. If an existing file
 * could not be read, saving is blocked so that file is not overwritten, and auto-tests use a
 * separate directory.
 */
using System.Collections.Generic;
using System.Linq;
using Melranex;
using UnityEngine;

namespace EvlaRix
{
    // セリフのユーザー上書き（dialogue_lines.json）。
    // { "<キャラ>": { "talk": { "lines": ["…", …], "tension": bool, "cutin": bool, "priority": 4 } } }
    // 中身がすべて既定と同じならファイルに書かない＝編集前に戻る。
    public static class DialogueTexts
    {
        // Slot の重要度の既定値。
        public const int DefaultPriority = 3;

        /// <summary>
        /// Avatar id → slot key → Slot. It is null until Load runs and stays non-null afterwards,
        /// even after a failed read, so Load is never retried.
        /// </summary>
        static Dictionary<string, Dictionary<string, Slot>> data;
        // 読み込みに失敗したらファイルを書き戻さない。
        static bool loadFailed;

        // 自動テスト中は別の場所のファイルを使い、通常データを汚さない。
        static string Dir => App.I != null && App.I.AutoTest && App.I.AutoTestDir != null ? App.I.AutoTestDir : Plat.JsonDir;
        static string FilePath => System.IO.Path.Combine(Dir, "dialogue_lines.json");

        static void Load()
        {
            if (data != null) return;
            data = new Dictionary<string, Dictionary<string, Slot>>();
            try
            {
                // A missing file is not a failure: data stays empty, and the next save creates the
                // file.
                if (!System.IO.File.Exists(FilePath)) return;
                var root = Json.Parse(System.IO.File.ReadAllText(FilePath)) as Dictionary<string, object>;
                // Valid JSON whose root is not an object counts as unreadable, so Save will refuse
                // to replace it.
                if (root == null) { loadFailed = true; return; }
                foreach (var kv in root)
                {
                    // Character entries that are not objects are skipped; because Save writes only
                    // data, they vanish from the file on the next save.
                    if (!(kv.Value is Dictionary<string, object> m)) continue;
                    var slots = new Dictionary<string, Slot>();
                    foreach (var e in m)
                    {
                        var slot = new Slot();
                        // A slot given as a bare array is read as lines only, with both flags
                        // false and Priority left at DefaultPriority rather than the built-in
                        // priority.
                        List<object> list = e.Value as List<object>;
                        // In the object form, a flag is true only when stored as boolean true.
                        // Priority is used only when held as a double and is truncated (4.7 → 4);
                        // otherwise the built-in priority applies.
                        if (e.Value is Dictionary<string, object> d)  // {lines, tension, cutin, priority}
                        {
                            list = d.TryGetValue("lines", out var l) ? l as List<object> : null;
                            slot.Tension = d.TryGetValue("tension", out var t) && t is bool tb && tb;
                            slot.CutIn = d.TryGetValue("cutin", out var c) && c is bool cb && cb;
                            // priority が無い行は組み込みの重要度にする。
                            slot.Priority = d.TryGetValue("priority", out var p) && p is double pd
                                ? (int)pd : Dialogue.BuiltinPriority(kv.Key, e.Key);
                        }
                        // Null and empty entries are dropped, and non-string entries are kept as
                        // their ToString text.
                        if (list != null)
                            slot.Lines = list.Select(x => x?.ToString()).Where(x => !string.IsNullOrEmpty(x)).ToList();
                        slots[e.Key] = slot;
                    }
                    data[kv.Key] = slots;
                }
            }
            catch (System.Exception ex) { loadFailed = true; Debug.LogWarning("dialogue_lines.json: " + ex.Message); }
        }

        static void Save()
        {
            // Saves stay disabled for the rest of the run, so in-memory edits are not written.
            if (loadFailed) { Debug.LogWarning("dialogue_lines.json: not saved because it could not be read"); return; }
            try
            {
                var root = new Dictionary<string, object>();
                foreach (var kv in data)
                {
                    // A character whose slots were all removed is left out of the file entirely.
                    if (kv.Value.Count == 0) continue;
                    var m = new Dictionary<string, object>();
                    // Every slot is written in the full four-field object form, so a slot read
                    // from a bare array is converted on the next save.
                    foreach (var e in kv.Value)
                        m[e.Key] = new Dictionary<string, object> { { "lines", e.Value.Lines.Cast<object>().ToList() },
                            { "tension", e.Value.Tension }, { "cutin", e.Value.CutIn }, { "priority", e.Value.Priority } };
                    root[kv.Key] = m;
                }
                // Write errors are only logged; the edits stay in memory.
                System.IO.File.WriteAllText(FilePath, Json.Write(root));
            }
            catch (System.Exception ex) { Debug.LogWarning(ex); }
        }

        // 1 スロットぶんの設定。lines が空なら組み込みのセリフを使う（フラグだけの上書き可）。
        public class Slot { public List<string> Lines = new List<string>(); public bool Tension; public bool CutIn; public int Priority = DefaultPriority; }

        // フラグを含めて引く。上書き線（JSON）が無ければ null。
        public static Slot GetSlot(string avatarId, string key)
        {
            Load();
            // A null avatarId gives null instead of throwing.
            return avatarId != null && data.TryGetValue(avatarId, out var m) && m.TryGetValue(key, out var s) ? s : null;
        }

        // 行だけ引く。上書きが無いなら null（呼び出し側が組み込みを使う）。
        public static List<string> Get(string avatarId, string key)
        {
            var s = GetSlot(avatarId, key);
            // A flags-only override (no lines) yields null here, so the caller uses the built-in
            // lines even though GetSlot returns the slot.
            return s != null && s.Lines.Count > 0 ? s.Lines : null;
        }

        static Slot Ensure(string avatarId, string key)
        {
            Load();
            if (!data.TryGetValue(avatarId, out var m)) data[avatarId] = m = new Dictionary<string, Slot>();
            // A new slot starts at the built-in priority, so Tidy can drop it if nothing else
            // changes.
            if (!m.TryGetValue(key, out var s)) m[key] = s = new Slot { Priority = Dialogue.BuiltinPriority(avatarId, key) };
            return s;
        }

        /// <summary>
        /// Null lines become an empty list, which lets Tidy drop a slot that has no flags.
        /// </summary>
        public static void Set(string avatarId, string key, List<string> lines) { Ensure(avatarId, key).Lines = lines ?? new List<string>(); Tidy(avatarId, key); Save(); }
        public static void SetFlags(string avatarId, string key, bool tension, bool cutin) { var s = Ensure(avatarId, key); s.Tension = tension; s.CutIn = cutin; Tidy(avatarId, key); Save(); }
        // 発言カードの角の重要度。JSON の "priority" として残る（Slot.Priority）。
        public static void SetPriority(string avatarId, string key, int priority) { Ensure(avatarId, key).Priority = Mathf.Clamp(priority, 1, 9); Tidy(avatarId, key); Save(); }
        /// <summary>
        /// The character entry may be left empty; Save skips empty characters.
        /// </summary>
        public static void Remove(string avatarId, string key) { Load(); if (data.TryGetValue(avatarId, out var m)) m.Remove(key); Save(); }

        // 追加発言（"tali:3" のようなキー）＝特定の盤面状況でしか出ないセリフ。
        public static void AddSpecial(string avatarId, string key) { Ensure(avatarId, key); Save(); }
        // そのキャラの追加発言のキー一覧（":" を含むキー）。
        public static List<string> Specials(string avatarId)
        {
            Load();
            // Keys containing ":" mark the extra lines added through AddSpecial.
            return data.TryGetValue(avatarId, out var m) ? m.Keys.Where(k => k.Contains(":")).ToList() : new List<string>();
        }

        // 空＋フラグなしで、重要度も組み込み通りなら不要として消す。
        private static void Tidy(string avatarId, string key)
        {
            // Keys with ":" are never pruned, so an added special slot survives while still empty.
            // For example, SetFlags(id, "talk", false, false) removes "talk" if it has no lines
            // and its built-in priority.
            var s = data[avatarId][key];
            if (!key.Contains(":") && s.Lines.Count == 0 && !s.Tension && !s.CutIn && s.Priority == Dialogue.BuiltinPriority(avatarId, key)) data[avatarId].Remove(key);
        }
    }

    // キャラごとの盤面演出／BGM（chara_special.json）。
    // { "004": { "effect": "night", "bgm": "reimu" } }
    // 盤面演出と BGM の差し替え先。
    public static class CharaSpecial
    {
        /// <summary>
        /// Pairs of stored value and menu label; the empty value means no effect.
        /// </summary>
        public static readonly (string v, string label)[] Effects = { ("", "なし"), ("night", "夜にする（盤面が夜になる）") };
        // 設定線（chara_special.json）が無いときの組み込み値。
        static readonly Dictionary<string, Setting> builtin = new Dictionary<string, Setting>
        {
            ["045"] = new Setting { Bgm = "flan" },
            ["001"] = new Setting { Bgm = "reimu" },
            ["044"] = new Setting { Bgm = "septet" },
            ["042"] = new Setting { Bgm = "lockedgirl" },
            ["043"] = new Setting { Bgm = "lunadial" },
        };

        /// <summary>
        /// Holds only edited characters; Get falls back to builtin for the rest.
        /// </summary>
        static Dictionary<string, Setting> data;
        // 読み込みに失敗したらファイルを書き戻さない。
        static bool loadFailed;

        // 自動テスト中は別の場所のファイルを使い、通常データを汚さない。
        static string Dir => App.I != null && App.I.AutoTest && App.I.AutoTestDir != null ? App.I.AutoTestDir : Plat.JsonDir;
        static string FilePath => System.IO.Path.Combine(Dir, "chara_special.json");

        static void Load()
        {
            if (data != null) return;
            data = new Dictionary<string, Setting>();
            try
            {
                if (!System.IO.File.Exists(FilePath)) return;
                var root = Json.Parse(System.IO.File.ReadAllText(FilePath)) as Dictionary<string, object>;
                if (root == null) { loadFailed = true; return; }
                foreach (var kv in root)
                {
                    if (!(kv.Value is Dictionary<string, object> m)) continue;
                    // A missing or null field is stored as "".
                    data[kv.Key] = new Setting {
                        Effect = m.TryGetValue("effect", out var ef) ? ef?.ToString() ?? "" : "",
                        Bgm = m.TryGetValue("bgm", out var bg) ? bg?.ToString() ?? "" : "" };
                }
            }
            catch (System.Exception ex) { loadFailed = true; Debug.LogWarning("chara_special.json: " + ex.Message); }
        }

        static void Save()
        {
            if (loadFailed) { Debug.LogWarning("chara_special.json: not saved because it could not be read"); return; }
            try
            {
                // Saving rewrites the whole file from data, unless loading failed.
                System.IO.File.WriteAllText(FilePath,
                    Json.Write(data.ToDictionary(kv => kv.Key, kv => (object)new Dictionary<string, object> { { "effect", kv.Value.Effect }, { "bgm", kv.Value.Bgm } })));
            }
            catch (System.Exception ex) { Debug.LogWarning(ex); }
        }

        /// <summary>
        /// Every "_tut" is removed from the id, so "004_tut" shares the setting of "004"; a null id
        /// stays null.
        /// </summary>
        static string Id(string avatarId) => avatarId?.Replace("_tut", "");

        public static Setting Get(string avatarId)
        {
            Load();
            var k = Id(avatarId);
            if (k == null) return new Setting();
            // A stored entry replaces the built-in one as a whole, so a saved empty Bgm hides the
            // built-in BGM.
            if (data.TryGetValue(k, out var s)) return s;
            return builtin.TryGetValue(k, out var b) ? b : new Setting();
        }

        // 設定線にそのキャラの行があるか（設定画面で実効値と違う印を付ける）。
        public static bool Edited(string avatarId) { Load(); return avatarId != null && data.ContainsKey(Id(avatarId)); }

        // 組み込み値と同じなら線に書かない＝未編集に戻す。
        public static void Set(string avatarId, string effect, string bgm)
        {
            Load();
            var k = Id(avatarId);
            var def = builtin.TryGetValue(k, out var b) ? b : new Setting();
            // For example, on "045", whose built-in values are Effect "" and Bgm "flan", Set(id,
            // "", "flan") removes the entry, and Edited turns false.
            if (effect == def.Effect && bgm == def.Bgm) data.Remove(k);
            else data[k] = new Setting { Effect = effect ?? "", Bgm = bgm ?? "" };
            Save();
        }

        /// <summary>
        /// After a reset, Get falls back to the built-in value or an empty Setting.
        /// </summary>
        public static void Reset(string avatarId) { Load(); data.Remove(Id(avatarId)); Save(); }

        public class Setting { public string Effect = ""; public string Bgm = ""; }
    }
}
