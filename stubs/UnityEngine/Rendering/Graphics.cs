// Stand-in for UnityEngine.Graphics and UnityEngine.GL (see README).
namespace UnityEngine
{
    // Nothing is drawn.
    public static class Graphics
    {
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera = null, int submeshIndex = 0, MaterialPropertyBlock properties = null)
        {
        }
    }

    // Immediate-mode drawing does nothing; Clear fills the active RenderTexture's held pixels.
    public static class GL
    {
        public const int LINES = 1;
        public const int TRIANGLES = 4;
        public const int QUADS = 7;

        public static void Begin(int mode)
        {
        }

        public static void End()
        {
        }

        public static void Vertex3(float x, float y, float z)
        {
        }

        /// <summary>
        /// Depth is ignored, and without an active RenderTexture nothing is cleared, while Unity
        /// clears the screen.
        /// </summary>
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1f)
        {
            RenderTexture rt = RenderTexture.active;
            if (clearColor && rt != null)
            {
                Color[] pixels = rt.Pixels();
                for (int i = 0; i < pixels.Length; i++)
                {
                    pixels[i] = backgroundColor;
                }
            }
        }
    }
}
