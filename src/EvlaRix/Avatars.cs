/*
 * Lists the playable characters and everyone else who has a portrait, names them from the
 * character data, and loads portrait textures when first asked for. Load builds All once: the
 * Selectable ids first, in their given order, then the remaining characters. Every lookup calls
 * Load first, so callers need no setup step. Textures that load are cached for the life of the
 * process, and one shared transparent placeholder stands in for any id without a readable picture.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Melranex;
using UnityEngine;

namespace EvlaRix
{
    /// <summary>
    /// 卓やお話に立つキャラクター。立ち絵の番号（"002" など）で引く。
    /// 名前は characters.json（Characters）から、絵はデータの portraits フォルダから読む。
    /// </summary>
    public static class Avatars
    {
        public class Info
        {
            public string Id;    // 立ち絵の番号
            public string Name;  // characters.json の名前。載っていなければ "No." + 番号
        }

        /// <summary>遊べるキャラクター。先頭の "002"（魔理沙）はいつでも使える。</summary>
        public static readonly string[] Selectable = { "002", "001", "031", "058", "039", "040", "042", "043", "044", "045", "037" };

        /// <summary>CPU として出てくる相手（魔理沙のほか全員）。</summary>
        public static readonly string[] Opponents = Selectable.Where(x => x != "002").ToArray();

        /// <summary>遊べるキャラクターを先に、立ち絵のある characters.json の全員。</summary>
        public static readonly List<Info> All = new List<Info>();


        static readonly Dictionary<string, Texture2D> pictures = new Dictionary<string, Texture2D>();
        static Texture2D blank;

        /// <summary>一度だけ作る。characters.json がまだ読まれていなければ読む。</summary>
        public static void Load()
        {
            // All is only ever appended to and Selectable is not empty, so after the first run
            // this returns at once.
            if (All.Count > 0) return;
            if (Characters.All.Count == 0)
            {
                // A missing or unreadable file is only logged; the loop below still runs, and each
                // selectable id then gets its "No." fallback name.
                try { Characters.Load(File.ReadAllText(Path.Combine(Plat.StreamingDir, "characters.json"))); }
                catch (Exception e) { Debug.LogWarning("characters.json: " + e.Message); }
            }
            foreach (var id in Selectable)
            {
                var c = Characters.ByPortrait(id);
                All.Add(new Info { Id = id, Name = c != null ? c.Name : "No." + id });
            }
            // Entries with an empty portrait, or with one already in All, are skipped, so each id
            // appears once and the first name found for it is kept.
            foreach (var c in Characters.All)
                if (c.Portrait != "" && !All.Any(a => a.Id == c.Portrait)) All.Add(new Info { Id = c.Portrait, Name = c.Name });
        }

        /// <summary>Returns null for an id no character has.</summary>
        public static Info Get(string id)
        {
            Load();
            return All.FirstOrDefault(a => a.Id == id);
        }

        /// <summary>An unknown id is shown as itself.</summary>
        public static string DisplayName(string id) => Get(id)?.Name ?? id;

        /// <summary>
        /// 表情の絵の番号。キャラクターの絵は立ち絵 1 枚なので、どの表情もその 1 枚（0）になる。
        /// </summary>
        public static int Index(Info info, Expr e) => 0;

        /// <summary>
        /// 立ち絵と、その中の idx 番の絵の範囲（UV）。データに絵が無ければ透明な仮の絵。
        /// </summary>
        public static (Texture tex, Rect uv) Face(string id, int idx)
        {
            // idx is not used: the whole texture is always returned as the rect.
            return (Picture(id), new Rect(0, 0, 1, 1));
        }

        /// <summary>絵の uv の部分を、縦横比のまま高さ h にした大きさ。</summary>
        public static Vector2 Size(Texture tex, Rect uv, float h)
        {
            // Example: a full uv on a 512x1024 texture with h = 300 gives a width of 300 * 512 /
            // 1024 = 150; the Max keeps a zero-height rect from dividing by zero.
            return new Vector2(h * uv.width * tex.width / Mathf.Max(1f, uv.height * tex.height), h);
        }

        /// <summary>
        /// デッキの持ち主。Owner が決めてあればそれ、無ければ名前（「〇〇のデッキ」）の〇〇が名前に
        /// 入っているキャラクター。どちらも無ければ null。
        /// </summary>
        public static string OfDeck(DeckList d)
        {
            if (d == null) return null;
            if (!string.IsNullOrEmpty(d.Owner)) return d.Owner;
            string n = d.Name ?? "";
            int k = n.IndexOf('の');
            // k < 2 returns null when 'の' is missing (-1) or has fewer than two characters before
            // it; for "ABのデッキ" k is 2 and who is the normalized "AB".
            if (k < 2) return null;
            string who = Characters.Norm(n.Substring(0, k));
            Load();
            // An exact normalized match is tried first, and only then the first name containing
            // who, so entries earlier in All win ties.
            var hit = All.FirstOrDefault(a => Characters.Norm(a.Name) == who)
                ?? All.FirstOrDefault(a => Characters.Norm(a.Name).Contains(who));
            return hit?.Id;
        }

        /// <summary>そのデッキで戦うときの自分のキャラクター。持ち主がいなければ先頭（魔理沙）。</summary>
        public static string ForDeck(DeckList d) => OfDeck(d) ?? Selectable[0];

        static Texture2D Picture(string id)
        {
            // A cached texture that has been destroyed compares equal to null in Unity, so it is
            // loaded again.
            if (id != null && pictures.TryGetValue(id, out var t) && t != null) return t;
            // Both the encoded .sbi and a plain image are read (SecureImage looks at the header).
            string path = id == null ? null : SecureImage.Find(Path.Combine(Plat.StreamingDir, "portraits"), id);
            // Missing or undecodable pictures are not cached, so every call looks for them again.
            if (path == null) return Blank;
            t = new Texture2D(2, 2);
            if (!t.LoadImage(SecureImage.Read(path))) return Blank;
            t.wrapMode = TextureWrapMode.Clamp;
            pictures[id] = t;
            return t;
        }

        /// <summary>絵の無いキャラクターの仮の立ち絵（透明、縦長）。</summary>
        static Texture2D Blank
        {
            get
            {
                if (blank != null) return blank;
                blank = new Texture2D(64, 128);
                blank.SetPixels(new Color[64 * 128]);
                blank.Apply();
                return blank;
            }
        }
    }
}
