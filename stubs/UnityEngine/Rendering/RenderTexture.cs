// Stand-in for UnityEngine.RenderTexture and its format enums (see README).
using System;

namespace UnityEngine
{
    // Nothing is ever drawn into it: its pixels stay blank unless GL.Clear fills them.
    public class RenderTexture : Texture
    {
        public static RenderTexture active;

        private int depthBits;
        private RenderTextureFormat fmt;
        private RenderTextureReadWrite rw;
        private int aa = 1;

        [NonSerialized]
        private Color[] pixels;

        public RenderTexture(int width, int height, int depth)
            : this(width, height, depth, RenderTextureFormat.Default, RenderTextureReadWrite.Default)
        {
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
            : this(width, height, depth, format, RenderTextureReadWrite.Default)
        {
        }

        /// <summary>
        /// Only stores the arguments; no surface is allocated, whereas Unity makes the GPU texture
        /// on Create or first use.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            this.width = width;
            this.height = height;
            depthBits = depth;
            fmt = format;
            rw = readWrite;
        }

        public int depth
        {
            get { return depthBits; }
            set { depthBits = value; }
        }

        public RenderTextureFormat format
        {
            get { return fmt; }
            set { fmt = value; }
        }

        public RenderTextureReadWrite readWrite
        {
            get { return rw; }
        }

        public int antiAliasing
        {
            get { return aa; }
            set { aa = value; }
        }

        // The held pixels, row 0 at the bottom, (re)made blank when missing or resized.
        internal Color[] Pixels()
        {
            int n = Math.Max(0, width) * Math.Max(0, height);
            if (pixels == null || pixels.Length != n)
            {
                pixels = new Color[n];
            }
            return pixels;
        }
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        Depth = 1,
        ARGBHalf = 2,
        Default = 7,
        DefaultHDR = 9
    }

    public enum RenderTextureReadWrite
    {
        Default = 0,
        Linear = 1,
        sRGB = 2
    }
}
