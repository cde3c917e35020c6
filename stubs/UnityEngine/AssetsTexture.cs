// Stands in for the Unity engine: textures kept as CPU pixel arrays, render targets, Graphics and ImageConversion (PNG).
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4, R8 = 63 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public TextureWrapMode wrapMode
        {
            get => wrapModeU;
            set { wrapModeU = value; wrapModeV = value; }
        }
    }

    // Pixels run row by row from the bottom-left corner, as the engine stores them.
    public class Texture2D : Texture
    {
        static Texture2D white;
        Color[] pixels;
        bool readable = true;

        /// <summary>
        /// The format, mipChain and linear arguments are ignored: every Texture2D here holds one
        /// float Color per pixel with no mip levels, whereas Unity allocates storage in the
        /// requested format.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear = false)
        {
            Reinitialize(width, height);
        }

        /// <summary>A shared 4x4 opaque white texture.</summary>
        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    Array.Fill(white.pixels, Color.white);
                }
                return white;
            }
        }

        internal void Reinitialize(int w, int h)
        {
            width = Math.Max(1, w);
            height = Math.Max(1, h);
            pixels = new Color[width * height];
            readable = true;
        }

        void CheckReadable()
        {
            if (!readable) throw new InvalidOperationException($"Texture '{name}' is not readable.");
        }

        public void SetPixels(Color[] colors)
        {
            CheckReadable();
            if (colors.Length != pixels.Length) throw new ArgumentException("Array size must be width * height.");
            pixels = (Color[])colors.Clone();
        }

        public void SetPixels32(Color32[] colors)
        {
            CheckReadable();
            if (colors.Length != pixels.Length) throw new ArgumentException("Array size must be width * height.");
            pixels = colors.Select(c => (Color)c).ToArray();
        }

        // Uploading does nothing here; the CPU copy stays unless it is made non-readable.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            CheckReadable();
            if (makeNoLongerReadable) readable = false;
        }

        /// <summary>Copies a block of the active render target into this texture at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            CheckReadable();
            var rt = RenderTexture.active;
            int sw = rt != null ? rt.width : Screen.width, sh = rt != null ? rt.height : Screen.height;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < 0 || sy < 0 || sx >= sw || sy >= sh || dx < 0 || dy < 0 || dx >= width || dy >= height) continue;
                    // With no active render target, each copied pixel becomes opaque black here,
                    // whereas Unity reads the screen's back buffer.
                    pixels[dy * width + dx] = rt != null ? rt.pixels[sy * sw + sx] : Color.black;
                }
        }
    }

    public class Texture3D : Texture
    {
        byte[] data;

        /// <summary>
        /// Depth, format and mipChain are ignored here and no depth value is kept, whereas Unity's
        /// Texture3D stores its depth and format.
        /// </summary>
        public Texture3D(int width, int height, int depth, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        public void SetPixelData(byte[] data, int mipLevel) => this.data = (byte[])data.Clone();

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            if (makeNoLongerReadable) data = null;
        }
    }

    /// <summary>A render target; nothing draws here, so it holds what was cleared or copied into it.</summary>
    public class RenderTexture : Texture
    {
        internal Color[] pixels;

        /// <summary>
        /// The depth buffer size, format and readWrite arguments are ignored, unlike Unity, which
        /// allocates the target to match them.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public static RenderTexture active { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;

        /// <summary>
        /// Create always reports success and Release frees nothing here, unlike Unity, where Create
        /// allocates the GPU resource and Release frees it.
        /// </summary>
        public bool Create() => true;
        public void Release() { }

        /// <summary>
        /// Each call builds a new target and ignores antiAliasing, unlike Unity, which hands out
        /// pooled targets that ReleaseTemporary returns for reuse.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format,
            RenderTextureReadWrite readWrite, int antiAliasing) =>
            new(width, height, depthBuffer, format, readWrite) { name = "TempBuffer" };

        public static void ReleaseTemporary(RenderTexture rt)
        {
            // Nothing is pooled or freed here, unlike Unity's ReleaseTemporary, which returns the
            // target to its pool.
            if (active == rt) active = null;
        }
    }

    public static class Graphics
    {
        // Shaders do not run here, so a blit through a material leaves the target as it was.
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass) { }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes a PNG into the texture, resizing it; false (texture unchanged) for other data.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            // Only PNG data decodes here, while Unity's LoadImage also reads JPEG.
            var img = Png.Decode(data);
            if (img == null) return false;
            tex.Reinitialize(img.Value.w, img.Value.h);
            tex.SetPixels(img.Value.px);
            tex.Apply(true, markNonReadable);
            return true;
        }
    }

    // A small PNG reader: non-interlaced, all colour types, bit depths 1 to 16.
    static class Png
    {
        public static (int w, int h, Color[] px)? Decode(byte[] data)
        {
            try { return Read(data); }
            catch (Exception e) when (e is IndexOutOfRangeException or InvalidDataException or ArgumentException) { return null; }
        }

        static (int w, int h, Color[] px)? Read(byte[] d)
        {
            byte[] sig = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (d == null || d.Length < 33 || !d.Take(8).SequenceEqual(sig)) return null;
            int w = 0, h = 0, depth = 0, type = 0, interlace = 0;
            byte[] pal = null, trns = null;
            var idat = new MemoryStream();
            for (int p = 8; p + 8 <= d.Length;)
            {
                int len = Be(d, p);
                string kind = System.Text.Encoding.ASCII.GetString(d, p + 4, 4);
                int at = p + 8;
                switch (kind)
                {
                    case "IHDR": w = Be(d, at); h = Be(d, at + 4); depth = d[at + 8]; type = d[at + 9]; interlace = d[at + 12]; break;
                    case "PLTE": pal = d.Skip(at).Take(len).ToArray(); break;
                    case "tRNS": trns = d.Skip(at).Take(len).ToArray(); break;
                    case "IDAT": idat.Write(d, at, len); break;
                }
                if (kind == "IEND") break;
                p = at + len + 4;
            }
            int channels = type switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
            if (w <= 0 || h <= 0 || channels == 0 || interlace != 0 || (type == 3 && pal == null)) return null;

            idat.Position = 0;
            using var z = new ZLibStream(idat, CompressionMode.Decompress);
            var raw = new MemoryStream();
            z.CopyTo(raw);
            var buf = raw.ToArray();

            int bpp = Math.Max(1, channels * depth / 8), stride = (w * channels * depth + 7) / 8;
            var prev = new byte[stride];
            var px = new Color[w * h];
            int max = (1 << Math.Min(depth, 8)) - 1;
            for (int y = 0; y < h; y++)
            {
                int off = y * (stride + 1);
                byte filter = buf[off];
                var row = new byte[stride];
                Array.Copy(buf, off + 1, row, 0, stride);
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= bpp ? row[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                    row[i] = (byte)(row[i] + filter switch
                    {
                        1 => a,
                        2 => b,
                        3 => (a + b) / 2,
                        4 => Paeth(a, b, c),
                        _ => 0,
                    });
                }
                prev = row;
                for (int x = 0; x < w; x++)
                {
                    // Sample k of this pixel, scaled to 0..255 (16-bit samples keep their high byte).
                    int S(int k)
                    {
                        int bit = (x * channels + k) * depth;
                        if (depth >= 8) return row[bit / 8];
                        int v = (row[bit / 8] >> (8 - depth - bit % 8)) & max;
                        return type == 3 ? v : v * 255 / max;
                    }
                    Color32 col;
                    switch (type)
                    {
                        case 0:
                            int g = S(0);
                            col = new Color32((byte)g, (byte)g, (byte)g, (byte)(trns != null && trns.Length >= 2 && g == trns[depth == 16 ? 0 : 1] ? 0 : 255));
                            break;
                        case 2:
                            col = new Color32((byte)S(0), (byte)S(1), (byte)S(2), 255);
                            break;
                        case 3:
                            int ix = S(0);
                            col = new Color32(pal[ix * 3], pal[ix * 3 + 1], pal[ix * 3 + 2], trns != null && ix < trns.Length ? trns[ix] : (byte)255);
                            break;
                        case 4:
                            col = new Color32((byte)S(0), (byte)S(0), (byte)S(0), (byte)S(1));
                            break;
                        default:
                            col = new Color32((byte)S(0), (byte)S(1), (byte)S(2), (byte)S(3));
                            break;
                    }
                    // PNG rows run top down; the texture's from the bottom.
                    px[(h - 1 - y) * w + x] = col;
                }
            }
            return (w, h, px);
        }

        static int Be(byte[] d, int p) => d[p] << 24 | d[p + 1] << 16 | d[p + 2] << 8 | d[p + 3];

        static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }
    }
}
