/*
 * Keeps all pixel data in one managed Color array with no GPU copy: writes pass through Quantize,
 * coordinate reads through Index and Wrap, and every pixel accessor except LoadImage first calls
 * CheckReadable. Once Apply(..., true) clears m_Readable, only a LoadImage with markNonReadable
 * false makes the texture usable again. LoadImage and EncodeToPNG convert through a top-down BGRA
 * byte buffer handled by System.Drawing, flipping the rows on the way.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    /// <summary>
    /// A CPU pixel buffer with Unity's conventions: row 0 is the bottom row, pixel (x, y) is at index y * width + x.
    /// Pixels are stored as Color and quantised to the texture format on write (8-bit formats keep 1/255 steps,
    /// RGB24 has alpha 1, Alpha8 keeps only alpha and reads back white). Half and float formats keep the floats.
    /// Only mip level 0 is stored. A new texture starts as transparent black (Color.clear).
    /// LoadImage/EncodeToPNG go through System.Drawing (libgdiplus on Mono).
    /// </summary>
    public class Texture2D : Texture
    {
        private int m_W;
        private int m_H;
        private Color[] m_Pixels;
        private TextureFormat m_Format;
        private bool m_MipChain;
        private bool m_Linear;
        private bool m_Readable = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width < 0 || height < 0) throw new ArgumentException("Texture dimensions must not be negative");
            m_W = width;
            m_H = height;
            m_Format = textureFormat;
            m_MipChain = mipChain;
            m_Linear = linear;
            m_Pixels = new Color[width * height];
        }

        /// <summary>Texture2D's size comes from its pixels; set it with LoadImage (or a new texture).</summary>
        public override int width
        {
            get { return m_W; }
            set { throw new NotSupportedException("not implemented: set the size of a Texture2D through LoadImage"); }
        }

        public override int height
        {
            get { return m_H; }
            set { throw new NotSupportedException("not implemented: set the size of a Texture2D through LoadImage"); }
        }

        public TextureFormat format { get { return m_Format; } }
        public bool isReadable { get { return m_Readable; } }
        public int mipmapCount
        {
            get
            {
                if (!m_MipChain) return 1;
                int n = 1;
                int s = Math.Max(m_W, m_H);
                while (s > 1) { s >>= 1; n++; }
                return n;
            }
        }

        private void CheckReadable()
        {
            if (!m_Readable)
                throw new UnityException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts.");
        }

        private Color Quantize(Color c)
        {
            switch (m_Format)
            {
                case TextureFormat.Alpha8:
                    return new Color(1F, 1F, 1F, Q8(c.a));
                case TextureFormat.RGB24:
                    return new Color(Q8(c.r), Q8(c.g), Q8(c.b), 1F);
                case TextureFormat.RGBA32:
                case TextureFormat.ARGB32:
                case TextureFormat.BGRA32:
                    return new Color(Q8(c.r), Q8(c.g), Q8(c.b), Q8(c.a));
                default:
                    return c;
            }
        }

        private static float Q8(float f)
        {
            return (float)Math.Round(Mathf.Clamp01(f) * 255F) / 255F;
        }

        private static int Wrap(int i, int size, TextureWrapMode mode)
        {
            if (size <= 0) return 0;
            switch (mode)
            {
                case TextureWrapMode.Clamp:
                    return i < 0 ? 0 : (i >= size ? size - 1 : i);
                case TextureWrapMode.Mirror:
                {
                    int period = size * 2;
                    int m = i % period;
                    if (m < 0) m += period;
                    return m < size ? m : period - 1 - m;
                }
                case TextureWrapMode.MirrorOnce:
                {
                    int m = i < 0 ? -i - 1 : i;
                    return m >= size ? size - 1 : m;
                }
                default:
                {
                    int m = i % size;
                    return m < 0 ? m + size : m;
                }
            }
        }

        private int Index(int x, int y)
        {
            return Wrap(y, m_H, wrapMode) * m_W + Wrap(x, m_W, wrapMode);
        }

        /// <summary>Coordinates outside the texture are wrapped or clamped by wrapMode (as Unity).</summary>
        public Color GetPixel(int x, int y)
        {
            CheckReadable();
            if (m_Pixels.Length == 0) return Color.clear;
            return m_Pixels[Index(x, y)];
        }

        /// <summary>Coordinates outside the texture are wrapped or clamped by wrapMode (as Unity).</summary>
        public void SetPixel(int x, int y, Color color)
        {
            CheckReadable();
            if (m_Pixels.Length == 0) return;
            m_Pixels[Index(x, y)] = Quantize(color);
        }

        /// <summary>
        /// Bilinear sample at normalised coordinates (0..1 over the texture, pixel centres at (i + 0.5) / size);
        /// outside [0, 1] the texture repeats or clamps by wrapMode.
        /// </summary>
        public Color GetPixelBilinear(float u, float v)
        {
            CheckReadable();
            if (m_Pixels.Length == 0) return Color.clear;
            float fx = u * m_W - 0.5F;
            float fy = v * m_H - 0.5F;
            int x0 = (int)Math.Floor(fx);
            int y0 = (int)Math.Floor(fy);
            float tx = fx - x0;
            float ty = fy - y0;
            Color c00 = m_Pixels[Index(x0, y0)];
            Color c10 = m_Pixels[Index(x0 + 1, y0)];
            Color c01 = m_Pixels[Index(x0, y0 + 1)];
            Color c11 = m_Pixels[Index(x0 + 1, y0 + 1)];
            Color bottom = c00 + (c10 - c00) * tx;
            Color top = c01 + (c11 - c01) * tx;
            return bottom + (top - bottom) * ty;
        }

        public Color[] GetPixels()
        {
            CheckReadable();
            return (Color[])m_Pixels.Clone();
        }

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            CheckReadable();
            CheckBlock(x, y, blockWidth, blockHeight);
            Color[] res = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                Array.Copy(m_Pixels, (y + j) * m_W + x, res, j * blockWidth, blockWidth);
            return res;
        }

        public Color32[] GetPixels32()
        {
            CheckReadable();
            Color32[] res = new Color32[m_Pixels.Length];
            for (int i = 0; i < res.Length; i++) res[i] = m_Pixels[i];
            return res;
        }

        /// <summary>Sets the whole texture; colors must hold width * height pixels, bottom row first.</summary>
        public void SetPixels(Color[] colors)
        {
            SetPixels(0, 0, m_W, m_H, colors);
        }

        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            CheckReadable();
            if (colors == null) throw new ArgumentNullException("colors");
            CheckBlock(x, y, blockWidth, blockHeight);
            if (colors.Length < blockWidth * blockHeight) throw new ArgumentException("Array size must be at least width*height");
            for (int j = 0; j < blockHeight; j++)
            {
                int dst = (y + j) * m_W + x;
                int src = j * blockWidth;
                for (int i = 0; i < blockWidth; i++) m_Pixels[dst + i] = Quantize(colors[src + i]);
            }
        }

        public void SetPixels32(Color32[] colors)
        {
            SetPixels32(0, 0, m_W, m_H, colors, 0);
        }

        /// <summary>Writes a block (bottom row first); only mip level 0 is stored.</summary>
        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors, int miplevel = 0)
        {
            CheckReadable();
            // Any other mip level throws here, unlike Unity, whose SetPixels32 writes into the
            // given level of the mip chain that mipmapCount counts.
            if (miplevel != 0) throw new NotSupportedException("Only mip level 0 is stored by this Texture2D");
            if (colors == null) throw new ArgumentNullException("colors");
            CheckBlock(x, y, blockWidth, blockHeight);
            if (colors.Length < blockWidth * blockHeight) throw new ArgumentException("Array size must be at least width*height");
            for (int j = 0; j < blockHeight; j++)
            {
                int dst = (y + j) * m_W + x;
                int src = j * blockWidth;
                for (int i = 0; i < blockWidth; i++) m_Pixels[dst + i] = Quantize(colors[src + i]);
            }
        }

        private void CheckBlock(int x, int y, int blockWidth, int blockHeight)
        {
            if (x < 0 || y < 0 || blockWidth < 0 || blockHeight < 0 || x + blockWidth > m_W || y + blockHeight > m_H)
                throw new ArgumentException("Texture rectangle is out of bounds (" + x + " + " + blockWidth + " > " + m_W + " or " + y + " + " + blockHeight + " > " + m_H + ")");
        }

        /// <summary>Uploads nothing (there is no GPU); with makeNoLongerReadable the pixels can no longer be read or written.</summary>
        public void Apply()
        {
            Apply(true, false);
        }

        public void Apply(bool updateMipmaps)
        {
            Apply(updateMipmaps, false);
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            // updateMipmaps is ignored and no lower level is built, unlike Unity, which rebuilds
            // the mip levels from level 0 when it is true.
            CheckReadable();
            if (makeNoLongerReadable) m_Readable = false;
        }

        /// <summary>
        /// Decodes a PNG or JPG image into this texture, replacing its size and format
        /// (PNG gives ARGB32, JPG gives RGB24, as Unity). Returns false when the data is not such an image.
        /// </summary>
        public bool LoadImage(byte[] data)
        {
            return LoadImage(data, false);
        }

        public bool LoadImage(byte[] data, bool markNonReadable)
        {
            if (data == null || data.Length < 4) return false;
            TextureFormat fmt;
            if (data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47) fmt = TextureFormat.ARGB32;
            else if (data[0] == 0xFF && data[1] == 0xD8) fmt = TextureFormat.RGB24;
            else return false;

            int w, h;
            byte[] bgra;
            try
            {
                using (MemoryStream ms = new MemoryStream(data))
                using (Bitmap bmp = new Bitmap(ms))
                {
                    w = bmp.Width;
                    h = bmp.Height;
                    bgra = ReadBgra(bmp);
                }
            }
            catch (ArgumentException)
            {
                return false;
            }
            catch (ExternalException)
            {
                return false;
            }

            Color[] pixels = new Color[w * h];
            for (int row = 0; row < h; row++)
            {
                int dstRow = (h - 1 - row) * w; // bitmap rows go top-down, Unity rows bottom-up
                int src = row * w * 4;
                for (int x = 0; x < w; x++, src += 4)
                {
                    byte a = fmt == TextureFormat.RGB24 ? (byte)255 : bgra[src + 3];
                    pixels[dstRow + x] = new Color32(bgra[src + 2], bgra[src + 1], bgra[src], a);
                }
            }
            m_W = w;
            m_H = h;
            m_Format = fmt;
            m_Pixels = pixels;
            m_Readable = !markNonReadable;
            return true;
        }

        private static byte[] ReadBgra(Bitmap bmp)
        {
            int w = bmp.Width;
            int h = bmp.Height;
            byte[] res = new byte[w * h * 4];
            BitmapData bd = bmp.LockBits(new System.Drawing.Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                for (int row = 0; row < h; row++)
                    Marshal.Copy(IntPtr.Add(bd.Scan0, row * bd.Stride), res, row * w * 4, w * 4);
            }
            finally
            {
                bmp.UnlockBits(bd);
            }
            return res;
        }

        /// <summary>Encodes the pixels as a 32-bit RGBA PNG (top row of the image = top row of the texture).</summary>
        public byte[] EncodeToPNG()
        {
            CheckReadable();
            if (m_W == 0 || m_H == 0) return null;
            byte[] bgra = new byte[m_W * m_H * 4];
            for (int row = 0; row < m_H; row++)
            {
                int srcRow = (m_H - 1 - row) * m_W;
                int dst = row * m_W * 4;
                for (int x = 0; x < m_W; x++, dst += 4)
                {
                    Color32 c = m_Pixels[srcRow + x];
                    bgra[dst] = c.b;
                    bgra[dst + 1] = c.g;
                    bgra[dst + 2] = c.r;
                    bgra[dst + 3] = c.a;
                }
            }
            using (Bitmap bmp = new Bitmap(m_W, m_H, PixelFormat.Format32bppArgb))
            {
                BitmapData bd = bmp.LockBits(new System.Drawing.Rectangle(0, 0, m_W, m_H), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                try
                {
                    for (int row = 0; row < m_H; row++)
                        Marshal.Copy(bgra, row * m_W * 4, IntPtr.Add(bd.Scan0, row * bd.Stride), m_W * 4);
                }
                finally
                {
                    bmp.UnlockBits(bd);
                }
                using (MemoryStream ms = new MemoryStream())
                {
                    bmp.Save(ms, ImageFormat.Png);
                    return ms.ToArray();
                }
            }
        }
    }
}
