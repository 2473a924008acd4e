/*
 * Encodes a list of RGBA frames as a looping animated GIF89a file. Write emits the screen header
 * and a Netscape loop block. Then, for each frame, it writes a graphic control block, an image
 * descriptor with its own 256-entry palette, and the LZW-coded pixel indices. Quantize reduces
 * each frame to at most 255 colours by median cut over a 5-bit-per-channel histogram, leaving
 * index 255 for transparency. Lzw packs the index bytes into variable-width codes and splits them
 * into sub-blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace EvlaRix
{
    /// <summary>最小限のGIF89aエクスポーター。
    /// フレームごとにローカルパレットを持ち、透過画素は索引255で表す。外部ライブラリは使わない。</summary>
    public static class GifWriter
    {
        /// <summary>framesの各フレームを256色に減色して無限ループのGIFとして書き出す。
        /// delayCsは1フレームの表示時間を1/100秒単位で表した値。</summary>
        public static void Write(string path, IList<Color32[]> frames, int w, int h, int delayCs)
        {
            using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write))
            using (var bw = new BinaryWriter(fs))
            {
                // ヘッダ。グローバルカラーテーブルなし。
                bw.Write(new byte[] { (byte)'G', (byte)'I', (byte)'F', (byte)'8', (byte)'9', (byte)'a' });
                // BinaryWriter writes a ushort in little-endian order, which is the byte order GIF
                // uses.
                bw.Write((ushort)w);
                bw.Write((ushort)h);
                // Packed screen flags of zero mean there is no global colour table, so every frame
                // must carry its own.
                bw.Write((byte)0);
                bw.Write((byte)0);   // 背景の色番号
                bw.Write((byte)0);   // アスペクト比なし
                // Netscapeループ拡張。これがないと1回再生で止まる
                bw.Write(new byte[] { 0x21, 0xFF, 0x0B });
                bw.Write(Encoding.ASCII.GetBytes("NETSCAPE2.0"));
                // Sub-block length 3, sub-block id 1, a two-byte loop count of 0 meaning repeat
                // forever, then the block terminator.
                bw.Write(new byte[] { 3, 1, 0, 0, 0 });

                for (var k = 0; k < frames.Count; k++)
                {
                    var q = Quantize(frames[k]);
                    var idx = q.Item2;
                    // Graphic control extension with block size 4. Packed 0x09 sets disposal 2
                    // (restore to background) and the transparency flag, so index 255 is drawn
                    // clear.
                    bw.Write(new byte[] { 0x21, 0xF9, 4, 0x09 });
                    bw.Write((ushort)delayCs);
                    bw.Write((byte)255);      // 透過色の索引
                    bw.Write((byte)0);
                    // 画像
                    bw.Write((byte)0x2C);
                    bw.Write((ushort)0); bw.Write((ushort)0);
                    bw.Write((ushort)w); bw.Write((ushort)h);
                    // 0x87 sets the local colour table flag with size field 7, meaning 2^(7+1) =
                    // 256 entries, which matches the 256 RGB triples written next.
                    bw.Write((byte)0x87);      // LCTあり、256色
                    for (var e = 0; e < 256; e++)
                    {
                        var c = e < q.Item1.Length ? q.Item1[e] : new Color32(0, 0, 0, 0);
                        bw.Write(c.r); bw.Write(c.g); bw.Write(c.b);
                    }
                    // The minimum code size is 8 because indices span the full 0..255 byte range.
                    Lzw(bw, idx, 8);
                }
                // GIF trailer byte that ends the file.
                bw.Write((byte)0x3B);
            }
        }

        /// <summary>メディアンカットで最大255色に減色する：
        /// RGB555のヒストグラムのビン集合を、もっとも広がった軸に沿って
        /// ピクセル数が半分になる位置で分割していく。
        /// アルファが128未満の画素は索引255（透過）に固定する。</summary>
        /// <returns>パレットと画素ごとの索引。</returns>
        private static Tuple<Color32[], byte[]> Quantize(Color32[] px)
        {
            // One counter per RGB555 colour: 32 × 32 × 32 = 32768 bins.
            var bins = new int[32768];
            for (var i = 0; i < px.Length; i++)
            {
                var p = px[i];
                if (p.a < 128) continue;
                // Drops the low 3 bits of each channel: (200, 100, 50) becomes (25, 12, 6), which
                // is bin 25·1024 + 12·32 + 6 = 25990.
                bins[((p.r >> 3) << 10) | ((p.g >> 3) << 5) | (p.b >> 3)]++;
            }
            var start = new List<int>();
            for (var i = 0; i < bins.Length; i++) if (bins[i] > 0) start.Add(i);
            var buckets = new List<List<int>> { start };
            // At most 255 buckets are made, so palette indices stay below 255, the index kept for
            // transparent pixels.
            while (buckets.Count < 255)
            {
                // 軸方向の幅がもっとも大きいバケットを分ける
                var pick = -1;
                var pickAxis = 0;
                var pickRange = 0;
                for (var q = 0; q < buckets.Count; q++)
                {
                    // A bucket with a single bin cannot be split, so it is skipped.
                    if (buckets[q].Count < 2) continue;
                    var lo = new int[] { 31, 31, 31 };
                    var hi = new int[3];
                    foreach (var b in buckets[q])
                    {
                        for (var ax = 0; ax < 3; ax++)
                        {
                            var v = (b >> (10 - 5 * ax)) & 31;
                            if (v < lo[ax]) lo[ax] = v;
                            if (v > hi[ax]) hi[ax] = v;
                        }
                    }
                    for (var ax = 0; ax < 3; ax++)
                    {
                        // The range covers occupied bins only and is not weighted by pixel count;
                        // the strict > keeps the earliest bucket and axis on a tie.
                        if (hi[ax] - lo[ax] > pickRange)
                        {
                            pickRange = hi[ax] - lo[ax];
                            pick = q;
                            pickAxis = ax;
                        }
                    }
                }
                // No bucket has two or more bins left, so each colour bin already has its own
                // palette entry.
                if (pick < 0) break;
                var b0 = buckets[pick];
                var sh = 10 - 5 * pickAxis;
                b0.Sort((x, y) => ((x >> sh) & 31).CompareTo((y >> sh) & 31));
                long total = 0;
                foreach (var b in b0) total += bins[b];
                long half = total / 2, cum = 0;
                var cut = 1;
                // The loop stops one short of the end and cut starts at 1, so both halves keep at
                // least one bin. Counts 5,1,1,1 give total 8 and half 4; the first bin reaches 5 ≥
                // 4, so cut = 1.
                for (var q = 0; q < b0.Count - 1; q++)
                {
                    cum += bins[b0[q]];
                    if (cum >= half) { cut = q + 1; break; }
                }
                buckets[pick] = b0.GetRange(0, cut);
                buckets.Add(b0.GetRange(cut, b0.Count - cut));
            }
            var pal = new Color32[256];
            var lut = new byte[32768];
            for (var q = 0; q < buckets.Count; q++)
            {
                long rs = 0, gs = 0, bs = 0, ns = 0;
                foreach (var b in buckets[q])
                {
                    long n = bins[b];
                    // Each bin maps back to its centre value v·8 + 4, weighted by its pixel count;
                    // red bin 25 stands for 204.
                    rs += (((b >> 10) & 31) * 8 + 4) * n;
                    gs += (((b >> 5) & 31) * 8 + 4) * n;
                    bs += ((b & 31) * 8 + 4) * n;
                    ns += n;
                }
                // A bucket with no pixels, as in an all-transparent frame, leaves its entry black
                // with zero alpha.
                if (ns > 0) pal[q] = new Color32((byte)(rs / ns), (byte)(gs / ns), (byte)(bs / ns), 255);
                foreach (var b in buckets[q]) lut[b] = (byte)q;
            }
            var outPx = new byte[px.Length];
            for (var i = 0; i < px.Length; i++)
            {
                var p = px[i];
                outPx[i] = p.a < 128 ? (byte)255 : lut[((p.r >> 3) << 10) | ((p.g >> 3) << 5) | (p.b >> 3)];
            }
            return new Tuple<Color32[], byte[]>(pal, outPx);
        }

        /// <summary>GIFのLZW圧縮。可変長コードは最大12bitで、
        /// 辞書が4096に達したらクリアコードを出して作り直す。
        /// 出力は255バイトずつのサブブロックに分けて書く。</summary>
        private static void Lzw(BinaryWriter bw, byte[] data, int minCode)
        {
            bw.Write((byte)minCode);
            var outBytes = new List<byte>(data.Length / 2);
            // With minCode 8, clear is 256, end is 257, the first free code is 258, and the
            // starting width is 9 bits.
            var clear = 1 << minCode;
            var end = clear + 1;
            var next = end + 1;
            var size = minCode + 1;
            var bitBuf = 0;
            var bitCnt = 0;
            void Put(int code)
            {
                // Codes are packed least-significant bit first. bitCnt stays below 8 between calls
                // and codes are at most 12 bits, so the buffer holds at most 19 bits.
                bitBuf |= code << bitCnt;
                bitCnt += size;
                while (bitCnt >= 8)
                {
                    outBytes.Add((byte)(bitBuf & 0xFF));
                    bitBuf >>= 8;
                    bitCnt -= 8;
                }
            }
            var dict = new Dictionary<int, int>(8192);
            Put(clear);
            var prev = data.Length == 0 ? 0 : data[0];
            for (var i = 1; i < data.Length; i++)
            {
                var c = data[i];
                // The key joins the current prefix code with the next byte; prefix codes stay
                // below 4096, so every pair gives a distinct key.
                var key = (prev << 8) | c;
                if (dict.TryGetValue(key, out var code))
                {
                    prev = code;
                    continue;
                }
                Put(prev);
                if (next < 4096)
                {
                    dict[key] = next++;
                    if (next > (1 << size) && size < 12) size++;
                }
                else
                {
                    // When the table is full at 4096, a clear code is sent at the current width,
                    // and the table and width start over.
                    Put(clear);
                    dict.Clear();
                    next = end + 1;
                    size = minCode + 1;
                }
                prev = c;
            }
            Put(prev);
            Put(end);
            // Flushes the last partial byte; its unused high bits are zero.
            if (bitCnt > 0) outBytes.Add((byte)(bitBuf & 0xFF));
            // Each sub-block is a length byte followed by up to 255 data bytes. For example, 600
            // bytes go out as blocks of 255, 255 and 90, and a zero byte ends the image data.
            for (var i = 0; i < outBytes.Count; i += 255)
            {
                var n = Math.Min(255, outBytes.Count - i);
                bw.Write((byte)n);
                for (var k = 0; k < n; k++) bw.Write(outBytes[i + k]);
            }
            bw.Write((byte)0);
        }
    }
}
