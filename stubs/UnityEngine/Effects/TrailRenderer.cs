// Stand-in for UnityEngine.TrailRenderer (see README).
namespace UnityEngine
{
    // Keeps its settings; leaves no trail.
    public sealed class TrailRenderer : Renderer
    {
        public float time = 5f;
        public float widthMultiplier = 1f;
        public bool emitting = true;

        // Its own geometry, not a MeshFilter's, makes its bounds; here a point at the position.
        internal override Mesh BoundsMesh()
        {
            return null;
        }

        public void Clear()
        {
        }
    }
}
