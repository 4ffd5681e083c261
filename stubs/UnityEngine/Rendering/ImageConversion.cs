// Stand-in for UnityEngine.ImageConversion (see README).
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    // PNG/JPG through System.Drawing. Bitmap rows run top down; Unity's row 0 is the bottom row.
    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            return LoadImage(tex, data, false);
        }

        // JPG loads as RGB24, anything else (PNG) as ARGB32; false when the data is no image.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            // markNonReadable is ignored, so the pixels stay readable, unlike Unity. Bitmap also
            // decodes formats such as BMP or GIF, which Unity's LoadImage rejects.
            if (tex == null || data == null || data.Length == 0)
            {
                return false;
            }
            try
            {
                using (MemoryStream stream = new MemoryStream(data))
                using (Bitmap bitmap = new Bitmap(stream))
                {
                    int w = bitmap.Width;
                    int h = bitmap.Height;
                    bool jpg = data.Length > 1 && data[0] == 0xFF && data[1] == 0xD8;
                    byte[] bgra = new byte[w * 4];
                    Color[] colors = new Color[w * h];
                    BitmapData locked = bitmap.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                    try
                    {
                        for (int row = 0; row < h; row++)
                        {
                            Marshal.Copy(IntPtr.Add(locked.Scan0, row * locked.Stride), bgra, 0, w * 4);
                            int y = h - 1 - row;
                            for (int x = 0; x < w; x++)
                            {
                                int o = x * 4;
                                colors[y * w + x] = new Color(bgra[o + 2] / 255f, bgra[o + 1] / 255f, bgra[o] / 255f, bgra[o + 3] / 255f);
                            }
                        }
                    }
                    finally
                    {
                        bitmap.UnlockBits(locked);
                    }
                    tex.Reinitialize(w, h, jpg ? TextureFormat.RGB24 : TextureFormat.ARGB32);
                    tex.SetPixels(colors);
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            using (Bitmap bitmap = ToBitmap(tex))
            using (MemoryStream stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }

        public static byte[] EncodeToJPG(this Texture2D tex)
        {
            return EncodeToJPG(tex, 75);
        }

        public static byte[] EncodeToJPG(this Texture2D tex, int quality)
        {
            ImageCodecInfo jpeg = null;
            foreach (ImageCodecInfo codec in ImageCodecInfo.GetImageEncoders())
            {
                if (codec.FormatID == ImageFormat.Jpeg.Guid)
                {
                    jpeg = codec;
                }
            }
            using (Bitmap bitmap = ToBitmap(tex))
            using (MemoryStream stream = new MemoryStream())
            using (EncoderParameters parameters = new EncoderParameters(1))
            {
                parameters.Param[0] = new EncoderParameter(Encoder.Quality, (long)Math.Max(1, Math.Min(100, quality)));
                if (jpeg != null)
                {
                    bitmap.Save(stream, jpeg, parameters);
                }
                else
                {
                    bitmap.Save(stream, ImageFormat.Jpeg);
                }
                return stream.ToArray();
            }
        }

        private static Bitmap ToBitmap(Texture2D tex)
        {
            int w = Math.Max(1, tex.width);
            int h = Math.Max(1, tex.height);
            Color[] colors = tex.GetPixels();
            Bitmap bitmap = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            BitmapData locked = bitmap.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            try
            {
                byte[] bgra = new byte[w * 4];
                for (int row = 0; row < h; row++)
                {
                    int y = h - 1 - row;
                    for (int x = 0; x < w; x++)
                    {
                        int i = y * tex.width + x;
                        Color c = i < colors.Length ? colors[i] : new Color(0f, 0f, 0f, 0f);
                        int o = x * 4;
                        bgra[o] = Texture2D.ToByte(c.b);
                        bgra[o + 1] = Texture2D.ToByte(c.g);
                        bgra[o + 2] = Texture2D.ToByte(c.r);
                        bgra[o + 3] = Texture2D.ToByte(c.a);
                    }
                    Marshal.Copy(bgra, 0, IntPtr.Add(locked.Scan0, row * locked.Stride), w * 4);
                }
            }
            finally
            {
                bitmap.UnlockBits(locked);
            }
            return bitmap;
        }
    }
}
