// Stand-in for UnityEngine.LineRenderer (see README).
using System;

namespace UnityEngine
{
    // Keeps its points and widths; draws nothing.
    public sealed class LineRenderer : Renderer
    {
        private Vector3[] positions = new Vector3[0];

        public float startWidth = 1f;
        public float endWidth = 1f;
        public float widthMultiplier = 1f;
        public Color startColor = Color.white;
        public Color endColor = Color.white;
        public bool useWorldSpace = true;

        // Its own geometry, not a MeshFilter's, makes its bounds; here a point at the position.
        internal override Mesh BoundsMesh()
        {
            return null;
        }

        public int positionCount
        {
            get { return positions.Length; }
            set { Array.Resize(ref positions, Math.Max(0, value)); }
        }

        public void SetPosition(int index, Vector3 position)
        {
            positions[index] = position;
        }

        public Vector3 GetPosition(int index)
        {
            return positions[index];
        }

        // Sets the first positionCount points, as far as the array reaches.
        public void SetPositions(Vector3[] points)
        {
            Array.Copy(points, positions, Math.Min(points.Length, positions.Length));
        }

        public int GetPositions(Vector3[] points)
        {
            int count = Math.Min(points.Length, positions.Length);
            Array.Copy(positions, points, count);
            return count;
        }
    }
}
