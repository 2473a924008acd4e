/*
 * Caches rendered card pictures on disk so they need not be drawn again. Faces, ruby pictures and
 * ruby thumbnails are encoded PNG files named by card id plus a 16-hex key hashed from the inputs
 * the picture depends on, with ruby rectangles in a sidecar. Thumbnails are one raw deflated pixel
 * file per id that holds its key inside, and named pictures share one stamp. Loads run on the
 * caller's thread and return null on a miss. Saves copy the pixels at once, then encode and write
 * on the thread pool under ioLock, counted in writing so WaitWrites can drain them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Security.Cryptography;
using System.Threading;
using System.Linq;
using System.IO;
using System.Runtime.CompilerServices;
using Melranex;
using UnityEngine;

namespace EvlaRix {
// Disk cache for rendered card faces. The key hashes every input the face is
// drawn from, so a stale or corrupt file is only a miss and the face is
// rendered again.
public static class FaceCache {
    static string dir;
    /// <summary>
    /// A null setting falls back to card_cache under CardArt.BaseDir, read on each use; Write and
    /// DeleteOldThumbs capture the folder when they are called.
    /// </summary>
    public static string Dir { get => dir ?? Path.Combine(CardArt.BaseDir, "card_cache"); set => dir = value; }
    public static bool Enabled = true;
    /// <summary>
    /// Serialises the background workers' deletes and writes; loads do not take it.
    /// </summary>
    static readonly object ioLock = new object();
    /// <summary>
    /// Only LoadFace changes these counters.
    /// </summary>
    public static int Hits, Misses;

    static string frameStamp;
    /// <summary>
    /// Number of queued or running background writes, changed with Interlocked and polled by
    /// WaitWrites.
    /// </summary>
    static int writing;

    /// <summary>
    /// Part of both the card key and the named stamp, so changing it makes every cached picture a
    /// miss.
    /// </summary>
    public const string RenderVersion = "r20261117b";

    // Stamp of the frame folders (count, newest write time, total size),
    // computed once without reading the files.
    static string FrameStamp() {
        // Computed once per process, so frame files changed while running leave keys unchanged
        // until restart.
        if (frameStamp != null) return frameStamp;
        var sb = new StringBuilder();
        foreach (var d in new[] { Path.Combine(CardArt.BaseDir, "frames"), Path.Combine(Plat.StreamingDir, "frames") }) {
            // Example: a missing user folder and 3 shipped frames give "-|3:<newest ticks>:<total
            // bytes>|".
            if (!Directory.Exists(d)) { sb.Append("-|"); continue; }
            var fi = new DirectoryInfo(d).GetFiles();
            sb.Append(fi.Length).Append(':')
              .Append(fi.Length == 0 ? 0L : fi.Max(f => f.LastWriteTimeUtc.Ticks)).Append(':')
              .Append(fi.Sum(f => f.Length)).Append('|');
        }
        return frameStamp = sb.ToString();
    }

    // One file's identity without reading it: name, size and write time.
    static string FileStamp(string p) {
        // A missing or null file gives "-", so the key changes once the file appears.
        if (p == null || !File.Exists(p)) return "-";
        var fi = new FileInfo(p);
        return fi.Name + ":" + fi.Length + ":" + fi.LastWriteTimeUtc.Ticks;
    }
    /// <summary>
    /// Read from Application.version on first use unless set; it is in every key, so a new build
    /// misses all entries.
    /// </summary>
    public static string AppVersion { get => appVersion ?? (appVersion = Application.version); set => appVersion = value; }
    static string appVersion;

    /// Drop a definition's memoised key, for when a card id is reused for
    /// another definition.
    public static void Forget(int id) { lock (keyMemo) keyMemo.Remove(id); }

    /// <summary>
    /// Keys by card id; it holds until Forget removes an id.
    /// </summary>
    static readonly Dictionary<int, string> keyMemo = new Dictionary<int, string>();

    public static string Key(CardDef d) {
        // The memo is checked and filled under separate locks with MakeKey outside them, so two
        // threads may both compute a key and the later store wins. Edits to a definition or its
        // art settings keep the memoised key until Forget is called.
        lock (keyMemo) { if (keyMemo.TryGetValue(d.Id, out var memo)) return memo; }
        var k = MakeKey(d);
        lock (keyMemo) keyMemo[d.Id] = k;
        return k;
    }

    // The key is an MD5 of every input the face reads, so anything that
    // changes the pixels changes the key.
    static string MakeKey(CardDef d) {
        var sb = new StringBuilder();
        sb.Append(RenderVersion).Append('|').Append(AppVersion).Append('|');
        sb.Append(d.Id).Append('|').Append(d.Set).Append('|').Append(d.Name).Append('|')
          .Append(d.CharName).Append('|').Append(d.Rarity).Append('|').Append(CustomCards.LookRarity(d)).Append('|');
        sb.Append(d.Race).Append('|').Append(d.Portrait).Append('|').Append(d.Civ).Append('|').Append(d.Civ2).Append('|').Append(d.Type).Append('|');
        sb.Append(d.Cost).Append('|').Append(d.Power).Append('|').Append(d.PowerPlus).Append('|');
        sb.Append(string.Join("\u0001", d.Text ?? new List<string>())).Append('|')
          .Append(string.Join("\u0001", d.Keywords ?? new List<string>())).Append('|');
        // If serialising a custom card throws, the current tick count goes in instead, which gives
        // a key no earlier file carries.
        if (d.Custom != null) { try { sb.Append(Json.Write(CustomCards.ToJson(d))); } catch { sb.Append(DateTime.Now.Ticks); } }
        var az = CardArt.Settings(d.Id);
        sb.Append('|').Append(az.Zoom.ToString("R", CultureInfo.InvariantCulture)).Append(',')
          .Append(az.Ox.ToString("R", CultureInfo.InvariantCulture)).Append(',').Append(az.Oy.ToString("R", CultureInfo.InvariantCulture)).Append(',')
          .Append(az.Illustrator).Append(',').Append(az.Flavor).Append(',').Append(az.DarkText).Append('|');
        // Files are hashed by stamp, not content; RenderVersion is the escape
        // for a rewrite the stamp misses.
        sb.Append(FileStamp(CardArt.IllustPath(d.Id))).Append('|')
          .Append(FileStamp(CardArt.ErasePath(d.Id))).Append('|').Append(FrameStamp());
        // The first 8 of MD5's 16 bytes become 16 lowercase hex digits. BitConverter yields
        // "3F-A0-..." and the dashes are dropped. The prune pattern in SaveNamed depends on this
        // length.
        using (var md5 = MD5.Create())
            return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString())), 0, 8)
                   .Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Example: id 42 with kind "_ruby" gives "42_&lt;16 hex&gt;_ruby.sbi". An empty kind is the
    /// plain face.
    /// </summary>
    static string PathOf(int id, string key, string kind) => Path.Combine(Dir, $"{id}_{key}{kind}.sbi");
    // The ruby rects are stored beside the picture they belong to.
    static string RectsPath(int id, string key, string kind) => Path.Combine(Dir, $"{id}_{key}{kind}.rects");

    public static int DiagRawHits;

    /// <summary>
    /// First four bytes of every thumbnail file; any other value makes the file a miss.
    /// </summary>
    const uint ThumbMagic = 827148372u;

    static Texture2D Read(string p) {
        if (!File.Exists(p)) return null;
        try {
            var t = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            // LoadImage replaces the 2x2 placeholder's size. When it returns false the bytes did
            // not decode, so the texture is destroyed and null is returned.
            if (!ImageConversion.LoadImage(t, SecureImage.Read(p))) { UnityEngine.Object.Destroy(t); return null; }
            t.filterMode = FilterMode.Trilinear;
            t.anisoLevel = 4;
            t.wrapMode = TextureWrapMode.Clamp;
            return t;
        } catch (Exception e) { Debug.LogWarning("card_cache: " + e.Message); return null; }
    }

    /// <summary>
    /// A hit also restores the ruby rects stored with the face, so later code sees the same rects
    /// as at save time.
    /// </summary>
    public static Texture2D LoadFace(CardDef d) {
        if (!Enabled) return null;
        var key = Key(d);
        var t = Read(PathOf(d.Id, key, ""));
        if (t == null) { Misses++; return null; }
        Hits++;
        RestoreRects(d, key, "");
        return t;
    }

    static void RestoreRects(CardDef d, string key, string kind) {
        // Removed first so a picture saved without a sidecar does not keep rects from an earlier
        // load of this id.
        CardArt.RubyRects.Remove(d.Id);
        var rp = RectsPath(d.Id, key, kind);
        if (!File.Exists(rp)) return;
        try {
            // The sidecar holds "x,y,z,w" groups joined by ';'. For example,
            // "0.1,0.2,0.3,0.4;0.5,0.6,0.7,0.8" gives two Vector4. A parse error or a short group
            // lands in the empty catch and leaves no rects.
            var rs = File.ReadAllText(rp).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => { var f = x.Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                               return new Vector4(f[0], f[1], f[2], f[3]); }).ToArray();
            if (rs.Length > 0) CardArt.RubyRects[d.Id] = rs;
        } catch { }
    }

    static string RectsText(CardDef d) {
        // Returns null when the id has no rects, which makes Write delete an old sidecar instead
        // of writing one. The "R" format keeps each float exact for RestoreRects.
        if (!CardArt.RubyRects.TryGetValue(d.Id, out var rs) || rs == null || rs.Length == 0) return null;
        return string.Join(";", rs.Select(v => string.Join(",", new[] { v.x, v.y, v.z, v.w }
            .Select(f => f.ToString("R", CultureInfo.InvariantCulture)))));
    }

    public static void SaveFace(CardDef d, Texture2D tex) {
        if (!Enabled || tex == null) return;
        Write(d.Id, Key(d), "", tex, RectsText(d));
    }

    /// <summary>
    /// Works like LoadFace under the "_ruby" suffix but does not touch Hits or Misses.
    /// </summary>
    public static Texture2D LoadRuby(CardDef d) {
        if (!Enabled) return null;
        var key = Key(d); var t = Read(PathOf(d.Id, key, "_ruby"));
        if (t != null) RestoreRects(d, key, "_ruby");
        return t;
    }
    public static void SaveRuby(CardDef d, Texture2D tex) {
        if (Enabled && tex != null) Write(d.Id, Key(d), "_ruby", tex, RectsText(d));
    }
    public static Texture2D LoadRubyThumb(CardDef d) {
        if (!Enabled) return null;
        var key = Key(d); var t = Read(PathOf(d.Id, key, "_rthumb"));
        if (t != null) RestoreRects(d, key, "_rthumb");
        return t;
    }
    public static void SaveRubyThumb(CardDef d, Texture2D tex) {
        if (Enabled && tex != null) Write(d.Id, Key(d), "_rthumb", tex, RectsText(d));
    }

    // Thumbnails: one raw file per card id in ThumbDir, with the key stored
    // inside the file.
    public static string ThumbDir { get => thumbDir ?? Path.Combine(CardArt.BaseDir, "thumbnail"); set => thumbDir = value; }
    static string thumbDir;
    public const string ThumbExt = ".sbt";

    static string ThumbPath(int id) => Path.Combine(ThumbDir, id + ThumbExt);

    /// <summary>
    /// Tries the per-id raw file first, which may already have been read by a prefetch, then an
    /// older per-key picture.
    /// </summary>
    public static Texture2D LoadThumb(CardDef d) {
        if (!Enabled) return null;
        var key = Key(d);
        RawThumb raw = TakeRaw(d.Id);
        // A raw file is used only when its stored key equals the current key. A stale one is left
        // in place until WriteThumb overwrites it.
        if (raw != null && raw.Key == key) {
            var t = RawToTex(raw);
            if (t != null) { DiagRawHits++; return t; }
        }
        // Fall back to an older per-key picture and migrate it to the raw file.
        var t2 = Read(PathOf(d.Id, key, "_thumb"));
        // A hit on the older picture is rewritten as a raw file, and the older per-key files of
        // the id are queued for deletion.
        if (t2 != null) { WriteThumb(d.Id, key, t2); DeleteOldThumbs(d.Id); }
        return t2;
    }
    public static void SaveThumb(CardDef d, Texture2D tex) {
        if (!Enabled || tex == null) return;
        WriteThumb(d.Id, Key(d), tex);
        DeleteOldThumbs(d.Id);
    }

    // Removes the older per-key thumbnail files of this id from the cache folder.
    static void DeleteOldThumbs(int id) {
        // Dir is captured now so the worker deletes from the folder in effect at call time.
        string dirNow = Dir;
        System.Threading.ThreadPool.QueueUserWorkItem(_ => {
            try {
                lock (ioLock) {
                    if (!Directory.Exists(dirNow)) return;
                    // Matches both older file forms of this id; '*' stands for the key.
                    string[] tgts = {id + "_*_thumb.sbi", id + "_*_thumbraw.thr"};
                    foreach (var tgt in tgts)
                        foreach (var f in Directory.GetFiles(dirNow, tgt)) {
                            try { File.Delete(f); } catch { }
                        }
                }
            } catch { }
        });
    }

    // Reads and validates a thumbnail file; header and sizes are checked
    // before the pixel buffer is allocated.
    static RawThumb ReadThumbFile(string p) {
        try {
            if (!File.Exists(p)) return null;
            using (var buf = new MemoryStream(SecureImage.Decode(File.ReadAllBytes(p))))
            using (var br = new BinaryReader(buf)) {
                // A wrong magic number means the file is foreign or damaged, so it counts as a
                // miss.
                if (br.ReadUInt32() != ThumbMagic) return null;
                var r = new RawThumb { Key = br.ReadString(), W = br.ReadInt32(), H = br.ReadInt32(),
                                       Mips = br.ReadInt32(), Fmt = br.ReadInt32() };
                var len = br.ReadInt32();
                // Limits are checked before allocating: width and height 1 to 4096 and length 1 to
                // 0x4000000 bytes (64 MiB). Anything outside them is a miss.
                if (r.W <= 0 || r.H <= 0 || r.W > 4096 || r.H > 4096 || len <= 0 || len > 0x4000000) return null;
                r.Px = new byte[len];
                using (System.IO.Compression.DeflateStream df =
                           new System.IO.Compression.DeflateStream(buf, System.IO.Compression.CompressionMode.Decompress)) {
                    int got = 0;
                    // A single Read may return fewer bytes, so reading repeats until len bytes
                    // arrive. A stream that ends early (Read returns 0) is a miss, not a partly
                    // filled buffer.
                    while (got < len) { int n = df.Read(r.Px, got, len - got); if (n <= 0) return null; got += n; }
                }
                return r;
            }
        } catch { return null; }
    }
    static RawThumb TakeRaw(int id) {
        System.Threading.Tasks.Task<RawThumb> t = null;
        // Removed from the dictionary so each prefetch is consumed once; a later load of the id
        // reads the file again.
        lock (prefetch) if (prefetch.TryGetValue(id, out var tk)) { prefetch.Remove(id); t = tk; }
        // Result blocks until the worker finishes. A faulted task returns null without a fallback
        // to a direct read.
        if (t != null) { try { return t.Result; } catch { return null; } }
        return ReadThumbFile(ThumbPath(id));
    }
    static Texture2D RawToTex(RawThumb r) {
        try {
            // Only the three formats WriteThumb accepts are rebuilt.
            if (r.Fmt != (int)TextureFormat.RGBA32 && r.Fmt != (int)TextureFormat.ARGB32 && r.Fmt != (int)TextureFormat.RGB24) return null;
            var t = new Texture2D(r.W, r.H, (TextureFormat)r.Fmt, r.Mips > 1);
            // The raw bytes carry every stored mip level, so the new texture must have the same
            // count. A 256x256 file with Mips 9 needs the full chain, which also has 9 levels. Any
            // other count would not match the data, so it is a miss.
            if (t.mipmapCount != Math.Max(1, r.Mips)) { UnityEngine.Object.Destroy(t); return null; }
            t.LoadRawTextureData(r.Px);
            // Mips are not regenerated because the data already holds them. The second argument
            // frees the CPU copy, so the returned texture is not readable.
            t.Apply(false, true);
            t.filterMode = FilterMode.Trilinear;
            t.anisoLevel = 4;
            t.wrapMode = TextureWrapMode.Clamp;
            return t;
        } catch (Exception e) { Debug.LogWarning("thumbnail: " + e.Message); return null; }
    }

    // Starts background reads of the thumbnail files for the given cards.
    public static void PrefetchThumbs(IEnumerable<CardDef> defs) {
        if (!Enabled) return;
        foreach (var d in defs) {
            if (d == null) continue;
            var path = ThumbPath(d.Id);
            var dd = d; // capture the definition; key computed on the worker
            lock (prefetch) {
                // An id whose task is still pending or not yet taken is skipped, so each id has at
                // most one task.
                if (prefetch.ContainsKey(d.Id)) continue;
                // The key is warmed on the worker so it is not computed on the main thread later.
                prefetch[d.Id] = System.Threading.Tasks.Task.Run(() => { try { Key(dd); } catch { } return ReadThumbFile(path); });
            }
        }
    }
    /// <summary>
    /// True when the id has no task (never started or already taken) or its task has finished, so a
    /// LoadThumb would not block.
    /// </summary>
    public static bool PrefetchDone(int id) {
        lock (prefetch) return !prefetch.TryGetValue(id, out var t) || t.IsCompleted;
    }
    /// <summary>
    /// Drops pending tasks without waiting; their results are discarded.
    /// </summary>
    public static void ClearPrefetch() { lock (prefetch) prefetch.Clear(); }

    static void WriteThumb(int id, string key, Texture2D tex) {
        // The pixels are copied here on the main thread, since the texture may
        // be destroyed before the worker runs.
        if (!Enabled || tex == null || (tex.format != TextureFormat.RGBA32 && tex.format != TextureFormat.ARGB32 && tex.format != TextureFormat.RGB24 || !tex.isReadable)) return;
        byte[] px;
        // GetRawTextureData includes every mip level, which is why the mip count is stored for
        // RawToTex. If the copy fails, nothing is saved.
        try { px = tex.GetRawTextureData<byte>().ToArray(); } catch { return; }
        int w = tex.width, h = tex.height, mips = tex.mipmapCount; int fmtI = (int)tex.format;
        string folder = ThumbDir, p = ThumbPath(id);
        // Incremented before queuing and decremented in finally, so WaitWrites sees the write from
        // the moment it is queued until it ends, even on failure.
        Interlocked.Increment(ref writing);
        System.Threading.ThreadPool.QueueUserWorkItem(_ => {
            try {
                byte[] bytes;
                using (var buf = new MemoryStream()) {
                    using (var hdr = new BinaryWriter(buf, Encoding.UTF8, true)) {
                        hdr.Write(ThumbMagic);
                        // Key, dimensions, format and length, so a foreign file decodes only into a miss.
                        hdr.Write(key); hdr.Write(w); hdr.Write(h); hdr.Write(mips); hdr.Write(fmtI); hdr.Write(px.Length);
                    }
                    using (var df = new System.IO.Compression.DeflateStream(buf, System.IO.Compression.CompressionLevel.Optimal, true))
                        df.Write(px, 0, px.Length);
                    bytes = buf.ToArray();
                }
                bytes = SecureImage.Encode(bytes);
                lock (ioLock) {
                    Directory.CreateDirectory(folder);
                    // Writing to .tmp and then moving means the final path holds the old file,
                    // briefly nothing, or the complete new one, never a partial write.
                    File.WriteAllBytes(p + ".tmp", bytes);
                    if (File.Exists(p)) File.Delete(p);
                    File.Move(p + ".tmp", p);
                }
            } catch (Exception e) { Debug.LogWarning("thumbnail: " + e.Message); }
            finally { System.Threading.Interlocked.Decrement(ref writing); }
        });
    }


    // Named pictures are keyed by render version, app version and frame stamp.
    static string NamedFile(string name) {
        // Computed once per process from inputs that involve no card, so every named picture
        // shares this stamp.
        if (namedStamp == null) using (var md5 = MD5.Create()) namedStamp = BitConverter.ToString(
            md5.ComputeHash(Encoding.UTF8.GetBytes(RenderVersion + "|" + AppVersion + "|" + FrameStamp())), 0, 8).Replace("-", "").ToLowerInvariant();
        return Path.Combine(Dir, name + "_" + namedStamp + ".sbi");
    }
    static string namedStamp;
    public static Texture2D LoadNamed(string name) { return Enabled ? Read(NamedFile(name)) : null; }
    public static void SaveNamed(string name, Texture2D tex) {
        if (!Enabled || tex == null) return;
        // The bytes are captured here, on the main thread, since the caller
        // may destroy the texture while the worker is still encoding.
        int w = tex.width, h = tex.height; byte[] px;
        // Only mip level 0 is copied, and that is all the PNG encodes.
        try { px = tex.GetPixelData<byte>(0).ToArray(); }
        catch (Exception e) { Debug.LogWarning("card_cache: " + e.Message); return; }
        var fmt = tex.graphicsFormat;
        var p = NamedFile(name); var folder = Path.GetDirectoryName(p);
        Interlocked.Increment(ref writing);
        // Encoding and writing run off the main thread, under ioLock.
        System.Threading.ThreadPool.QueueUserWorkItem(_ => {
            try {
                var bytes = SecureImage.Encode(UnityEngine.ImageConversion.EncodeArrayToPNG(px, fmt, (uint)w, (uint)h));
                lock (ioLock) {
                    Directory.CreateDirectory(folder);
                    // Prune superseded versions of this name only.
                    var rx = new System.Text.RegularExpressions.Regex(
                        "^" + System.Text.RegularExpressions.Regex.Escape(name) + "_[0-9a-f]{16}\\.");
                    // The glob name+"_*" also matches longer names; for name "back" it would match
                    // "back_large_...". The regex limits deletion to exact-name files with a
                    // 16-hex stamp, and the current path is spared.
                    foreach (var f in Directory.GetFiles(folder, name + "_*"))
                        if (rx.IsMatch(Path.GetFileName(f)) && f != p) { try { File.Delete(f); } catch { } }
                    File.WriteAllBytes(p + ".tmp", bytes);
                    if (File.Exists(p)) File.Delete(p);
                    File.Move(p + ".tmp", p);
                }
            } catch (Exception e) { Debug.LogWarning("card_cache: " + e.Message); }
            finally { System.Threading.Interlocked.Decrement(ref writing); }
        });
    }

    // The pixels are captured on the main thread now: the caller may destroy
    // the texture right after saving it. .ToArray() copies them out of the
    // NativeArray view.
    static void Write(int id, string key, string kind, Texture2D tex, string rects) {
        int w = tex.width, h = tex.height; byte[] px;
        try { px = tex.GetPixelData<byte>(0).ToArray(); }
        catch (Exception e) { Debug.LogWarning("card_cache: " + e.Message); return; }
        var fmt = tex.graphicsFormat;
        var folder = Dir;
        Interlocked.Increment(ref writing);
        System.Threading.ThreadPool.QueueUserWorkItem(_ => {
            try {
                var bytes = SecureImage.Encode(UnityEngine.ImageConversion.EncodeArrayToPNG(px, fmt, (uint)w, (uint)h));
                lock (ioLock) {
                    Directory.CreateDirectory(folder);
                    // Drop files of this id and kind written under an older key.
                    foreach (var f in Directory.GetFiles(folder, id + "_*" + kind + ".*")) {
                        // For a face (empty kind) the glob takes every file of the id. Any name
                        // not ending in "_ruby" and not starting with the current id_key is
                        // deleted, including stale rthumb, thumb and rects files. For other kinds
                        // only names ending in that kind count.
                        var nm = Path.GetFileNameWithoutExtension(f);
                        if ((kind == "" ? !nm.EndsWith("_ruby") : nm.EndsWith(kind)) && !nm.StartsWith(id + "_" + key)) { try { File.Delete(f); } catch { } }
                    }
                    var p = Path.Combine(folder, $"{id}_{key}{kind}.sbi");
                    File.WriteAllBytes(p + ".tmp", bytes);
                    if (File.Exists(p)) File.Delete(p);
                    File.Move(p + ".tmp", p);
                    // The sidecar follows the picture: it is written when rects exist, otherwise a
                    // stale one for this key is removed.
                    var rp = Path.Combine(folder, $"{id}_{key}{kind}.rects");
                    if (rects != null) File.WriteAllText(rp, rects);
                    else if (File.Exists(rp)) File.Delete(rp);
                }
            } catch (Exception e) { Debug.LogWarning("card_cache: " + e.Message); }
            finally { System.Threading.Interlocked.Decrement(ref writing); }
        });
    }

    /// <summary>
    /// Polls every 20 ms and returns after ms milliseconds (30 s by default) even if writes are
    /// still running.
    /// </summary>
    public static void WaitWrites(int ms = 30000) {
        var t0 = DateTime.Now;
        while (System.Threading.Volatile.Read(ref writing) > 0 && (DateTime.Now - t0).TotalMilliseconds < ms) Thread.Sleep(20);
    }

    /// <summary>
    /// Pending thumbnail reads by card id, filled by PrefetchThumbs and emptied by TakeRaw or
    /// ClearPrefetch; every access holds its lock.
    /// </summary>
    static readonly Dictionary<int, System.Threading.Tasks.Task<RawThumb>> prefetch = new Dictionary<int, System.Threading.Tasks.Task<RawThumb>>();

    /// <summary>
    /// A decoded thumbnail file: stored key, size, mip count, TextureFormat as int and raw pixel
    /// bytes ready for LoadRawTextureData.
    /// </summary>
    class RawThumb {
        public string Key;
        public int W;
        public int H;
        public int Mips;
        public int Fmt;
        public byte[] Px;
    }
}
}
