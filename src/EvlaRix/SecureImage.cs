/*
 * Stores card images in a masked .sbi form and reads either that form or plain image files. Encode
 * prefixes the SBI1 marker and XORs the payload with a XorShift byte stream. XOR undoes itself, so
 * Decode runs the same routine over the bytes after the marker. The stream's seed mixes in the
 * payload length, so both sides agree because they pass the same length. Write always produces
 * .sbi and removes plain files with the same stem, and Find prefers .sbi through the Exts order.
 */
using System;
using System.IO;

namespace EvlaRix {
    /// <summary>カード画像を隠す。ファイルは .sbi で、先頭4バイトに符号（SBI1）。
    /// 読む側は先頭を見て復号するので、旧(.png生)と新(.sbi)が同居してよい</summary>
    public static class SecureImage {
        public const string Ext = ".sbi";
        static readonly byte[] Magic = { (byte)'S', (byte)'B', (byte)'I', (byte)'1' };

        /// <summary>XorShift で打ち抜く</summary>
        static void Xor(byte[] src, int srcAt, byte[] dst, int dstAt, int n) {
            // A zero XorShift state would stay zero forever, so it is forced to 1.
            uint s = 0x5B1C7E93u ^ (uint)n;
            if (s == 0) s = 1;
            for (int i = 0; i < n; i++) {
                // The state advances once per 4 bytes, and each of its four bytes masks one output
                // byte, lowest first; bytes 0–3 use the first advanced state.
                if ((i & 3) == 0) {
                    s ^= s << 13;
                    s ^= s >> 17;
                    s ^= s << 5;
                }
                dst[dstAt + i] = (byte)(src[srcAt + i] ^ (byte)(s >> ((i & 3) * 8)));
            }
        }

        public static bool IsEncoded(byte[] b) {
            return b != null && b.Length >= 4 && b[0] == Magic[0] && b[1] == Magic[1] && b[2] == Magic[2] && b[3] == Magic[3];
        }

        /// <summary>原寸を .sbi の形に</summary>
        public static byte[] Encode(byte[] plain) {
            var b = new byte[plain.Length + 4];
            Magic.CopyTo(b, 0);
            Xor(plain, 0, b, 4, plain.Length);
            return b;
        }

        /// <summary>.sbi なら原寸に戻す。それ以外（元のPNG）はそのまま返す</summary>
        public static byte[] Decode(byte[] b) {
            // Input that is not encoded is returned as the same array, not a copy.
            if (!IsEncoded(b)) return b;
            // A file holding only the marker decodes to an empty array.
            var o = new byte[b.Length - 4];
            Xor(b, 4, o, 0, o.Length);
            return o;
        }

        /// <summary>読む。.sbi も旧形式も開く</summary>
        public static byte[] Read(string path) { return Decode(File.ReadAllBytes(path)); }

        /// <summary>書くのは必ず .sbi へ移し、同じ名前の原寸（.png など）は消す</summary>
        public static void Write(string path, byte[] image) {
            // The extension of path is ignored: writing dir/card.png creates dir/card.sbi and
            // deletes dir/card.png, .jpg and .jpeg.
            string dir = Path.GetDirectoryName(path), stem = Path.GetFileNameWithoutExtension(path);
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(Path.Combine(dir, stem + Ext), Encode(image));
            DeletePlain(dir, stem);
        }

        static void DeletePlain(string dir, string stem) {
            foreach (string ext in Exts)
                if (ext != Ext) {
                    string p = Path.Combine(dir, stem + ext);
                    if (File.Exists(p)) File.Delete(p);
                }
        }

        /// <summary>
        /// Removes every variant of the stem, both .sbi and plain.
        /// </summary>
        public static void Delete(string dir, string stem) {
            string p = Path.Combine(dir, stem + Ext);
            if (File.Exists(p)) File.Delete(p);
            DeletePlain(dir, stem);
        }

        /// <summary>探す順は .sbi を先（移行中は両方来る。新しいほうから）</summary>
        public static readonly string[] Exts = { Ext, ".png", ".jpg", ".jpeg" };

        /// <summary>stem（拡張なし）に対応する実在ファイルのフルパス。無ければ null</summary>
        public static string Find(string dir, string stem) {
            foreach (string ext in Exts) {
                string p = Path.Combine(dir, stem + ext);
                if (File.Exists(p)) return p;
            }
            return null;
        }
    }
}
