using UnityEngine;

namespace PrinoVio
{
    /// <summary>
    /// One 8-bit channel of a texture, kept as plain bytes so worker threads can sample it (Unity
    /// textures may only be read on the main thread). Used for the terrain atlases' blend mask and
    /// height (TerrainTheme.mixerMap / heightMap) and for the river depth profile.
    /// Pixel (x, y) is at index x + y * width, row 0 at the bottom, as in Texture2D.
    /// Byte source layout (GetAsByteSource, FromByteSource; the "_m.data" and "_h.data" files the
    /// TerrainExporter writes): width and height as 32-bit little-endian integers, then width *
    /// height bytes in the order above.
    /// </summary>
    public class HeightTexture
    {
        private const int HEADER_SIZE = 8;

        private int width;
        private int height;
        private byte[] data;

        private HeightTexture(int width, int height, byte[] data)
        {
            this.width = width;
            this.height = height;
            this.data = data;
        }

        /// <summary>
        /// Copies channel 0 (red), 1 (green), 2 (blue) or 3 (alpha) of the texture. A missing
        /// texture is logged and gives null.
        /// </summary>
        public static HeightTexture Create(Texture2D source, int channel)
        {
            if (source == null)
            {
                Debug.LogError("[ERROR]HeightTexture needs a source texture");
                return null;
            }
            Color32[] pixels = source.GetPixels32();
            byte[] bytes = new byte[pixels.Length];
            for (int i = 0; i < pixels.Length; i++)
            {
                Color32 c = pixels[i];
                switch (channel)
                {
                    case 0: bytes[i] = c.r; break;
                    case 1: bytes[i] = c.g; break;
                    case 2: bytes[i] = c.b; break;
                    default: bytes[i] = c.a; break;
                }
            }
            return new HeightTexture(source.width, source.height, bytes);
        }

        /// <summary>
        /// Reads what GetAsByteSource wrote. Data that is too short for its header is logged and
        /// gives null.
        /// </summary>
        public static HeightTexture FromByteSource(byte[] source)
        {
            if (source == null || source.Length < HEADER_SIZE)
            {
                Debug.LogError("[ERROR]HeightTexture byte source is missing or too short");
                return null;
            }
            int w = ReadInt(source, 0);
            int h = ReadInt(source, 4);
            if (w <= 0 || h <= 0 || source.Length - HEADER_SIZE < (long)w * h)
            {
                Debug.LogError("[ERROR]HeightTexture byte source has a wrong size: " + w + "x" + h + " in " + source.Length + " bytes");
                return null;
            }
            byte[] bytes = new byte[w * h];
            System.Array.Copy(source, HEADER_SIZE, bytes, 0, bytes.Length);
            return new HeightTexture(w, h, bytes);
        }

        /// <summary>
        /// A 1x1 map of one value, for when no real map is available.
        /// </summary>
        public static HeightTexture CreateUniform(byte value)
        {
            return new HeightTexture(1, 1, new byte[] { value });
        }

        public byte[] GetAsByteSource()
        {
            byte[] result = new byte[HEADER_SIZE + data.Length];
            WriteInt(result, 0, width);
            WriteInt(result, 4, height);
            System.Array.Copy(data, 0, result, HEADER_SIZE, data.Length);
            return result;
        }

        /// <summary>
        /// Bilinear sample at uv (0..1 across the texture, pixel centres at (i + 0.5) / size), as
        /// Texture2D.GetPixelBilinear with the default repeat wrap. Returns 0..1.
        /// </summary>
        public float SampleTexture(Vector2 uv)
        {
            float fx = uv.x * width - 0.5f;
            float fy = uv.y * height - 0.5f;
            int x0 = Mathf.FloorToInt(fx);
            int y0 = Mathf.FloorToInt(fy);
            float tx = fx - x0;
            float ty = fy - y0;

            float a = Get(x0, y0);
            float b = Get(x0 + 1, y0);
            float c = Get(x0, y0 + 1);
            float d = Get(x0 + 1, y0 + 1);

            float bottom = a + (b - a) * tx;
            float top = c + (d - c) * tx;
            return (bottom + (top - bottom) * ty) / 255f;
        }

        private float Get(int x, int y)
        {
            x %= width;
            if (x < 0) x += width;
            y %= height;
            if (y < 0) y += height;
            return data[x + y * width];
        }

        private static int ReadInt(byte[] b, int offset)
        {
            return b[offset] | (b[offset + 1] << 8) | (b[offset + 2] << 16) | (b[offset + 3] << 24);
        }

        private static void WriteInt(byte[] b, int offset, int value)
        {
            b[offset] = (byte)value;
            b[offset + 1] = (byte)(value >> 8);
            b[offset + 2] = (byte)(value >> 16);
            b[offset + 3] = (byte)(value >> 24);
        }
    }
}
