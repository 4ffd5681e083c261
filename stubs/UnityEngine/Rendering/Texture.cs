// Stand-in for UnityEngine.Texture and UnityEngine.TextureFormat (see README).
namespace UnityEngine
{
    // Size only; Texture2D and RenderTexture hold the pixels.
    public class Texture : Object
    {
        private int w;
        private int h;

        public virtual int width
        {
            get { return w; }
            set { w = value; }
        }

        public virtual int height
        {
            get { return h; }
            set { h = value; }
        }
    }

    public enum TextureFormat
    {
        Alpha8 = 1,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
        BGRA32 = 14
    }
}
