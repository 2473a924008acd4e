// Stand-in of Unity: textures as pixel arrays (Texture, Texture2D, RenderTexture, Sprite), ImageConversion
// through StbImageSharp/StbImageWriteSharp, ScreenCapture and SystemInfo. Nothing is rendered: a
// RenderTexture holds no picture, and pixels read back from one are clear.
using System;
using System.IO;
using System.Runtime.InteropServices;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Texture2D keeps its pixels as Color32 and packs them into bytes on demand in its format's
    /// order: RGBA, RGB or ARGB. The raw-data and pixel-data calls all go through that packing.
    /// ImageConversion turns rows top-down only when writing a PNG and back to bottom-up when
    /// loading one. RenderTexture holds sizes alone, which is why ReadPixels writes clear pixels.
    /// </summary>
    public enum TextureFormat { ARGB32 = 5, RGB24 = 3, RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum SpriteMeshType { FullRect, Tight }

    public abstract class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        static Texture2D white;
        Color32[] px;   // row 0 is the bottom row, as the engine keeps them
        int w, h;
        bool mips;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            w = Math.Max(1, width); h = Math.Max(1, height);
            format = textureFormat; mips = mipChain;
            px = new Color32[w * h];
            isReadable = true;
        }

        public override int width { get => w; set { } }
        public override int height { get => h; set { } }
        public TextureFormat format { get; private set; }
        public GraphicsFormat graphicsFormat => format == TextureFormat.RGB24 ? GraphicsFormat.R8G8B8_SRGB : format == TextureFormat.ARGB32 ? GraphicsFormat.A8R8G8B8_SRGB : GraphicsFormat.R8G8B8A8_SRGB;
        public bool isReadable { get; private set; }
        public int mipmapCount { get { if (!mips) return 1; int n = 1, s = Math.Max(w, h); while (s > 1) { s >>= 1; n++; } return n; } }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null) { white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" }; white.SetPixels32(Fill(16, new Color32(255, 255, 255, 255))); }
                return white;
            }
        }

        static Color32[] Fill(int n, Color32 c) { var a = new Color32[n]; for (int i = 0; i < n; i++) a[i] = c; return a; }

        internal void Resize(int width, int height) { w = Math.Max(1, width); h = Math.Max(1, height); px = new Color32[w * h]; }

        /// <summary>
        /// Apply does nothing here, while Unity uploads the pixels to the GPU.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        /// <summary>
        /// Only the flag changes here, so the pixels stay and every getter still works. Unity frees
        /// the CPU copy and throws on later reads.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) isReadable = false; }

        /// <summary>
        /// This always clamps here. Unity clamps or repeats out-of-range coordinates according to
        /// the texture's wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) => px[Mathf.Clamp(y, 0, h - 1) * w + Mathf.Clamp(x, 0, w - 1)];
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < w && y < h) px[y * w + x] = c; }

        public Color GetPixelBilinear(float u, float v)
        {
            float x = u * w - 0.5f, y = v * h - 0.5f;
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
            float fx = x - x0, fy = y - y0;
            Color P(int xi, int yi)
            {
                if (wrapMode == TextureWrapMode.Repeat) { xi = ((xi % w) + w) % w; yi = ((yi % h) + h) % h; }
                return GetPixel(xi, yi);
            }
            return Color.LerpUnclamped(Color.LerpUnclamped(P(x0, y0), P(x0 + 1, y0), fx), Color.LerpUnclamped(P(x0, y0 + 1), P(x0 + 1, y0 + 1), fx), fy);
        }

        public Color[] GetPixels() { var c = new Color[px.Length]; for (int i = 0; i < c.Length; i++) c[i] = px[i]; return c; }
        public Color[] GetPixels(int x, int y, int bw, int bh)
        {
            var c = new Color[bw * bh];
            for (int j = 0; j < bh; j++) for (int i = 0; i < bw; i++) c[j * bw + i] = px[(y + j) * w + x + i];
            return c;
        }
        public void SetPixels(Color[] colors) { for (int i = 0; i < px.Length && i < colors.Length; i++) px[i] = colors[i]; }
        public void SetPixels(int x, int y, int bw, int bh, Color[] colors)
        {
            for (int j = 0; j < bh; j++) for (int i = 0; i < bw; i++) px[(y + j) * w + x + i] = colors[j * bw + i];
        }
        public Color32[] GetPixels32() => (Color32[])px.Clone();
        public void SetPixels32(Color32[] colors) => Array.Copy(colors, px, Math.Min(colors.Length, px.Length));

        int Bpp => format == TextureFormat.RGB24 ? 3 : 4;

        /// <summary>Level 0 in the texture's own byte layout.</summary>
        internal byte[] Level0()
        {
            int bpp = Bpp;
            var b = new byte[px.Length * bpp];
            for (int i = 0, o = 0; i < px.Length; i++, o += bpp)
            {
                var c = px[i];
                if (format == TextureFormat.ARGB32) { b[o] = c.a; b[o + 1] = c.r; b[o + 2] = c.g; b[o + 3] = c.b; }
                else { b[o] = c.r; b[o + 1] = c.g; b[o + 2] = c.b; if (bpp == 4) b[o + 3] = c.a; }
            }
            return b;
        }

        void SetLevel0(ReadOnlySpan<byte> b)
        {
            int bpp = Bpp;
            for (int i = 0, o = 0; i < px.Length && o + bpp <= b.Length; i++, o += bpp)
                px[i] = format == TextureFormat.ARGB32 ? new Color32(b[o + 1], b[o + 2], b[o + 3], b[o])
                    : new Color32(b[o], b[o + 1], b[o + 2], bpp == 4 ? b[o + 3] : (byte)255);
        }

        int RawSize
        {
            get
            {
                int n = 0, mw = w, mh = h;
                for (int m = 0; m < mipmapCount; m++) { n += mw * mh * Bpp; mw = Math.Max(1, mw / 2); mh = Math.Max(1, mh / 2); }
                return n;
            }
        }

        static Unity.Collections.NativeArray<T> Native<T>(byte[] b) where T : struct =>
            new Unity.Collections.NativeArray<T>(MemoryMarshal.Cast<byte, T>(b).ToArray(), Unity.Collections.Allocator.Temp);

        /// <summary>All mip levels; the levels above 0 are not computed (they stay clear).</summary>
        public Unity.Collections.NativeArray<T> GetRawTextureData<T>() where T : struct
        {
            var all = new byte[RawSize];
            Array.Copy(Level0(), all, px.Length * Bpp);
            return Native<T>(all);
        }
        public void LoadRawTextureData(byte[] data) => SetLevel0(data);

        /// <summary>
        /// The mip level is ignored here and level 0 is always returned, unlike Unity.
        /// </summary>
        public Unity.Collections.NativeArray<T> GetPixelData<T>(int mipLevel) where T : struct => Native<T>(Level0());
        public void SetPixelData<T>(T[] data, int mipLevel, int sourceDataStartIndex = 0) where T : struct
        {
            // Data for a level above 0 is dropped here, while Unity writes that level.
            if (mipLevel == 0) SetLevel0(MemoryMarshal.AsBytes(data.AsSpan(sourceDataStartIndex)));
        }
        public void SetPixelData<T>(Unity.Collections.NativeArray<T> data, int mipLevel, int sourceDataStartIndex = 0) where T : struct => SetPixelData(data.ToArray(), mipLevel, sourceDataStartIndex);

        /// <summary>Reads from RenderTexture.active, which holds no picture: the pixels become clear.</summary>
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    if (destX + x < w && destY + y < h) px[(destY + y) * w + destX + x] = default;
        }

        internal override Object CloneAsset()
        {
            var t = (Texture2D)MemberwiseClone();
            t.px = (Color32[])px.Clone();
            return t;
        }
    }

    public sealed class RenderTexture : Texture
    {
        /// <summary>
        /// Depth and format are ignored here, and no surface is made.
        /// </summary>
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth) { }
        public static RenderTexture active { get; set; }
        public int antiAliasing { get; set; } = 1;
        public void Release() { }

        /// <summary>
        /// This always makes a new texture, and ReleaseTemporary does nothing, whereas Unity pools
        /// temporary render textures for reuse.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
            => new RenderTexture(width, height, depthBuffer, format);
        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default)
            => new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, border = border, name = texture != null ? texture.name : "" };
    }

    public static class ImageConversion
    {
        /// <summary>Decodes PNG/JPG (and what else StbImageSharp reads) into the texture, resizing it.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null || data.Length == 0) return false;
            StbImageSharp.ImageResult img;
            try { img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (img == null || img.Data == null) return false;
            // The texture keeps its format here. Unity changes it by image type, loading PNG as
            // ARGB32 and JPG as RGB24.
            tex.Resize(img.Width, img.Height);
            var px = new Color32[img.Width * img.Height];
            for (int y = 0; y < img.Height; y++)
            {
                int src = (img.Height - 1 - y) * img.Width * 4, dst = y * img.Width;
                for (int x = 0; x < img.Width; x++, src += 4) px[dst + x] = new Color32(img.Data[src], img.Data[src + 1], img.Data[src + 2], img.Data[src + 3]);
            }
            tex.SetPixels32(px);
            if (markNonReadable) tex.Apply(false, true);
            return true;
        }

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            var px = tex.GetPixels32();
            var b = new byte[px.Length * 4];
            for (int i = 0; i < px.Length; i++) { b[i * 4] = px[i].r; b[i * 4 + 1] = px[i].g; b[i * 4 + 2] = px[i].b; b[i * 4 + 3] = px[i].a; }
            return Png(b, tex.width, tex.height);
        }

        /// <summary>Encodes raw pixels (bottom row first) of the given format to PNG.</summary>
        public static byte[] EncodeArrayToPNG(byte[] array, GraphicsFormat format, uint width, uint height, uint rowBytes = 0)
        {
            int n = (int)(width * height);
            var b = new byte[n * 4];
            int bpp = format == GraphicsFormat.R8G8B8_SRGB ? 3 : 4;
            for (int i = 0; i < n && i * bpp + bpp <= array.Length; i++)
            {
                int o = i * bpp;
                if (format == GraphicsFormat.A8R8G8B8_SRGB) { b[i * 4] = array[o + 1]; b[i * 4 + 1] = array[o + 2]; b[i * 4 + 2] = array[o + 3]; b[i * 4 + 3] = array[o]; }
                else { b[i * 4] = array[o]; b[i * 4 + 1] = array[o + 1]; b[i * 4 + 2] = array[o + 2]; b[i * 4 + 3] = bpp == 4 ? array[o + 3] : (byte)255; }
            }
            return Png(b, (int)width, (int)height);
        }

        static byte[] Png(byte[] rgbaBottomUp, int w, int h)
        {
            var top = new byte[rgbaBottomUp.Length];
            for (int y = 0; y < h; y++) Array.Copy(rgbaBottomUp, (h - 1 - y) * w * 4, top, y * w * 4, w * 4);
            using var ms = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WritePng(top, w, h, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms);
            return ms.ToArray();
        }
    }

    public static class ScreenCapture
    {
        static byte[] blank;
        /// <summary>Nothing is drawn, so the shot is a clear picture of the screen's size.</summary>
        public static void CaptureScreenshot(string filename)
        {
            // The picture is made once, at the screen size of the first call, and written
            // immediately. Unity captures the frame at its end.
            if (blank == null) blank = new Texture2D(Screen.width, Screen.height, TextureFormat.RGBA32, false).EncodeToPNG();
            try
            {
                var dir = Path.GetDirectoryName(Path.GetFullPath(filename));
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllBytes(filename, blank);
            }
            catch (Exception e) { Debug.LogWarning("ScreenCapture: " + e.Message); }
        }
    }

    public static class SystemInfo
    {
        /// <summary>
        /// This is fixed at false here. Unity reports what the graphics device supports.
        /// </summary>
        public static bool supportsAsyncGPUReadback => false;
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { None = 0, R8G8B8_SRGB = 29, R8G8B8A8_SRGB = 29 + 16, A8R8G8B8_SRGB = 29 + 32 }
}
