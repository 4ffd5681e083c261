// Stand-in for UnityEngine.Texture2D (see README).
using System;

namespace UnityEngine
{
    // Pixels held as Colors, row 0 at the bottom, rounded to 8 bits per channel as the 8-bit formats
    // store them (RGB24 keeps no alpha: it reads back as 1). A new texture is blank (0,0,0,0).
    public sealed class Texture2D : Texture
    {
        private TextureFormat fmt;
        private bool mips;
        private Color[] pixels;

        public Texture2D(int width, int height)
            : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            mips = mipChain;
            Reinitialize(width, height, textureFormat);
        }

        public TextureFormat format
        {
            get { return fmt; }
        }

        /// <summary>
        /// Always 1 here, even for a texture built with a mip chain, where Unity counts every
        /// level.
        /// </summary>
        public int mipmapCount
        {
            get { return 1; }
        }

        public Color GetPixel(int x, int y)
        {
            if (pixels.Length == 0)
            {
                return new Color(0f, 0f, 0f, 0f);
            }
            // Out-of-range coordinates are always clamped here; Unity clamps or repeats them by
            // the texture's wrap mode, which is Repeat by default.
            x = Math.Max(0, Math.Min(width - 1, x));
            y = Math.Max(0, Math.Min(height - 1, y));
            return pixels[y * width + x];
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height)
            {
                pixels[y * width + x] = Store(color);
            }
        }

        public Color[] GetPixels()
        {
            return (Color[])pixels.Clone();
        }

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            if (x < 0 || y < 0 || blockWidth < 0 || blockHeight < 0 || x + blockWidth > width || y + blockHeight > height)
            {
                throw new ArgumentException("Texture rectangle is out of bounds.");
            }
            Color[] block = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
            {
                Array.Copy(pixels, (y + j) * width + x, block, j * blockWidth, blockWidth);
            }
            return block;
        }

        public void SetPixels(Color[] colors)
        {
            SetPixels(0, 0, width, height, colors);
        }

        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            if (colors == null || colors.Length < blockWidth * blockHeight)
            {
                throw new ArgumentException("Array size must be at least width*height");
            }
            if (x < 0 || y < 0 || x + blockWidth > width || y + blockHeight > height)
            {
                throw new ArgumentException("Texture rectangle is out of bounds.");
            }
            for (int j = 0; j < blockHeight; j++)
            {
                for (int i = 0; i < blockWidth; i++)
                {
                    pixels[(y + j) * width + x + i] = Store(colors[j * blockWidth + i]);
                }
            }
        }

        /// <summary>
        /// Empty, as nothing is uploaded; Unity sends the pixels to the GPU here.
        /// </summary>
        public void Apply()
        {
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false)
        {
        }

        // Copies from the active RenderTexture (blank unless cleared); with none active, blank pixels.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            RenderTexture rt = RenderTexture.active;
            Color[] from = rt != null ? rt.Pixels() : new Color[0];
            int fromWidth = rt != null ? rt.width : 0;
            int fromHeight = rt != null ? rt.height : 0;
            int sx = (int)source.x;
            int sy = (int)source.y;
            for (int j = 0; j < (int)source.height; j++)
            {
                for (int i = 0; i < (int)source.width; i++)
                {
                    int fx = sx + i;
                    int fy = sy + j;
                    bool inside = fx >= 0 && fy >= 0 && fx < fromWidth && fy < fromHeight;
                    SetPixel(destX + i, destY + j, inside ? from[fy * fromWidth + fx] : new Color(0f, 0f, 0f, 0f));
                }
            }
        }

        // Level 0 only, in the format's byte order, bottom row first.
        public byte[] GetRawTextureData()
        {
            int size = BytesPerPixel(fmt);
            byte[] data = new byte[pixels.Length * size];
            for (int p = 0; p < pixels.Length; p++)
            {
                Color c = pixels[p];
                int o = p * size;
                switch (fmt)
                {
                    case TextureFormat.Alpha8:
                        data[o] = ToByte(c.a);
                        break;
                    case TextureFormat.RGB24:
                        data[o] = ToByte(c.r);
                        data[o + 1] = ToByte(c.g);
                        data[o + 2] = ToByte(c.b);
                        break;
                    case TextureFormat.ARGB32:
                        data[o] = ToByte(c.a);
                        data[o + 1] = ToByte(c.r);
                        data[o + 2] = ToByte(c.g);
                        data[o + 3] = ToByte(c.b);
                        break;
                    case TextureFormat.BGRA32:
                        data[o] = ToByte(c.b);
                        data[o + 1] = ToByte(c.g);
                        data[o + 2] = ToByte(c.r);
                        data[o + 3] = ToByte(c.a);
                        break;
                    default:
                        data[o] = ToByte(c.r);
                        data[o + 1] = ToByte(c.g);
                        data[o + 2] = ToByte(c.b);
                        data[o + 3] = ToByte(c.a);
                        break;
                }
            }
            return data;
        }

        public void LoadRawTextureData(byte[] data)
        {
            int size = BytesPerPixel(fmt);
            if (data == null || data.Length < pixels.Length * size)
            {
                throw new ArgumentException("LoadRawTextureData: not enough data provided (will result in overread).");
            }
            for (int p = 0; p < pixels.Length; p++)
            {
                int o = p * size;
                switch (fmt)
                {
                    case TextureFormat.Alpha8:
                        pixels[p] = new Color(1f, 1f, 1f, data[o] / 255f);
                        break;
                    case TextureFormat.RGB24:
                        pixels[p] = new Color(data[o] / 255f, data[o + 1] / 255f, data[o + 2] / 255f, 1f);
                        break;
                    case TextureFormat.ARGB32:
                        pixels[p] = new Color(data[o + 1] / 255f, data[o + 2] / 255f, data[o + 3] / 255f, data[o] / 255f);
                        break;
                    case TextureFormat.BGRA32:
                        pixels[p] = new Color(data[o + 2] / 255f, data[o + 1] / 255f, data[o] / 255f, data[o + 3] / 255f);
                        break;
                    default:
                        pixels[p] = new Color(data[o] / 255f, data[o + 1] / 255f, data[o + 2] / 255f, data[o + 3] / 255f);
                        break;
                }
            }
        }

        // New size and format with blank pixels (used by LoadImage).
        internal void Reinitialize(int newWidth, int newHeight, TextureFormat newFormat)
        {
            width = Math.Max(0, newWidth);
            height = Math.Max(0, newHeight);
            fmt = newFormat;
            pixels = new Color[width * height];
            if (fmt == TextureFormat.RGB24)
            {
                for (int i = 0; i < pixels.Length; i++)
                {
                    pixels[i] = new Color(0f, 0f, 0f, 1f);
                }
            }
        }

        protected internal override Object CloneAsset()
        {
            Texture2D t = (Texture2D)base.CloneAsset();
            t.pixels = (Color[])pixels.Clone();
            return t;
        }

        private Color Store(Color c)
        {
            float a = fmt == TextureFormat.RGB24 ? 1f : ToByte(c.a) / 255f;
            return new Color(ToByte(c.r) / 255f, ToByte(c.g) / 255f, ToByte(c.b) / 255f, a);
        }

        internal static byte ToByte(float v)
        {
            if (!(v > 0f))
            {
                return 0;
            }
            if (v >= 1f)
            {
                return 255;
            }
            return (byte)(v * 255f + 0.5f);
        }

        private static int BytesPerPixel(TextureFormat format)
        {
            switch (format)
            {
                case TextureFormat.Alpha8:
                    return 1;
                case TextureFormat.RGB24:
                    return 3;
                default:
                    return 4;
            }
        }
    }
}
