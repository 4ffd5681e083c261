// Stand-in for UnityEngine.Mesh (see README).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // Holds the channels and the indices, whose sub-meshes are ranges in order. Getters return copies;
    // per-vertex channels must be empty or match the vertex count, as in Unity (a wrong size is logged and
    // ignored).
    public sealed class Mesh : Object
    {
        private Vector3[] verts = new Vector3[0];
        private Vector3[] norms = new Vector3[0];
        private Vector4[] tans = new Vector4[0];
        private Color[] cols = new Color[0];
        private Vector2[] uv0 = new Vector2[0];
        private Vector2[] uv1 = new Vector2[0];
        private Vector2[] uv2s = new Vector2[0];
        private Vector2[] uv3s = new Vector2[0];
        private BoneWeight[] weights = new BoneWeight[0];
        private Matrix4x4[] binds = new Matrix4x4[0];
        private int[] tris = new int[0];
        private int[] subStarts = { 0 };
        private Bounds box;

        public int vertexCount
        {
            get { return verts.Length; }
        }

        public Bounds bounds
        {
            get { return box; }
            set { box = value; }
        }

        // A new vertex count resizes the other filled channels to match.
        public Vector3[] vertices
        {
            get { return Copy(verts); }
            set
            {
                verts = Copy(value);
                int n = verts.Length;
                Resize(ref norms, n);
                Resize(ref tans, n);
                Resize(ref cols, n);
                Resize(ref uv0, n);
                Resize(ref uv1, n);
                Resize(ref uv2s, n);
                Resize(ref uv3s, n);
                Resize(ref weights, n);
            }
        }

        public Vector3[] normals
        {
            get { return Copy(norms); }
            set { SetChannel(ref norms, value, "normals"); }
        }

        public Vector4[] tangents
        {
            get { return Copy(tans); }
            set { SetChannel(ref tans, value, "tangents"); }
        }

        public Color[] colors
        {
            get { return Copy(cols); }
            set { SetChannel(ref cols, value, "colors"); }
        }

        public Vector2[] uv
        {
            get { return Copy(uv0); }
            set { SetChannel(ref uv0, value, "uv"); }
        }

        public Vector2[] uv2
        {
            get { return Copy(uv1); }
            set { SetChannel(ref uv1, value, "uv2"); }
        }

        public Vector2[] uv3
        {
            get { return Copy(uv2s); }
            set { SetChannel(ref uv2s, value, "uv3"); }
        }

        public Vector2[] uv4
        {
            get { return Copy(uv3s); }
            set { SetChannel(ref uv3s, value, "uv4"); }
        }

        public BoneWeight[] boneWeights
        {
            get { return Copy(weights); }
            set { SetChannel(ref weights, value, "boneWeights"); }
        }

        public Matrix4x4[] bindposes
        {
            get { return Copy(binds); }
            set { binds = Copy(value); }
        }

        // Indices must come in threes and reference existing vertices; setting them recalculates the bounds.
        // Getting them gives every sub-mesh's; setting them leaves one sub-mesh.
        public int[] triangles
        {
            get { return Copy(tris); }
            set
            {
                int[] t = Copy(value);
                if (CheckIndices(t))
                {
                    tris = t;
                    subStarts = new[] { 0 };
                    RecalculateBounds();
                }
            }
        }

        // Fewer sub-meshes drop the indices of the rest; more add empty ones.
        public int subMeshCount
        {
            get { return subStarts.Length; }
            set
            {
                int n = Math.Max(1, value);
                if (n < subStarts.Length)
                {
                    Array.Resize(ref tris, subStarts[n]);
                }
                int old = subStarts.Length;
                Array.Resize(ref subStarts, n);
                for (int i = old; i < n; i++)
                {
                    subStarts[i] = tris.Length;
                }
            }
        }

        public int[] GetTriangles(int submesh)
        {
            // A sub-mesh index outside 0 to subMeshCount - 1 throws here, where Unity logs an
            // error instead.
            int end = submesh + 1 < subStarts.Length ? subStarts[submesh + 1] : tris.Length;
            int[] t = new int[end - subStarts[submesh]];
            Array.Copy(tris, subStarts[submesh], t, 0, t.Length);
            return t;
        }

        public void SetTriangles(int[] triangles, int submesh)
        {
            int[] t = Copy(triangles);
            if (CheckIndices(t))
            {
                int grow = t.Length - GetTriangles(submesh).Length;
                List<int> all = new List<int>(tris);
                all.RemoveRange(subStarts[submesh], t.Length - grow);
                all.InsertRange(subStarts[submesh], t);
                for (int i = submesh + 1; i < subStarts.Length; i++)
                {
                    subStarts[i] += grow;
                }
                tris = all.ToArray();
                RecalculateBounds();
            }
        }

        private bool CheckIndices(int[] t)
        {
            if (t.Length % 3 != 0)
            {
                Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3.");
                return false;
            }
            foreach (int i in t)
            {
                if (i < 0 || i >= verts.Length)
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices. IndexCount: "
                        + t.Length + ", VertexCount: " + verts.Length);
                    return false;
                }
            }
            return true;
        }

        public void Clear()
        {
            verts = new Vector3[0];
            norms = new Vector3[0];
            tans = new Vector4[0];
            cols = new Color[0];
            uv0 = new Vector2[0];
            uv1 = new Vector2[0];
            uv2s = new Vector2[0];
            uv3s = new Vector2[0];
            weights = new BoneWeight[0];
            tris = new int[0];
            subStarts = new[] { 0 };
            box = new Bounds(Vector3.zero, Vector3.zero);
        }

        public void RecalculateBounds()
        {
            if (verts.Length == 0)
            {
                box = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            Vector3 min = verts[0];
            Vector3 max = verts[0];
            foreach (Vector3 v in verts)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            box = new Bounds((min + max) * 0.5f, max - min);
        }

        // Each vertex gets the average of the unit normals of the triangles using it (no welding).
        public void RecalculateNormals()
        {
            Vector3[] sum = new Vector3[verts.Length];
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                int a = tris[i];
                int b = tris[i + 1];
                int c = tris[i + 2];
                Vector3 n = Vector3.Cross(verts[b] - verts[a], verts[c] - verts[a]);
                if (n.sqrMagnitude == 0f)
                {
                    continue;
                }
                n = n.normalized;
                sum[a] += n;
                sum[b] += n;
                sum[c] += n;
            }
            for (int i = 0; i < sum.Length; i++)
            {
                sum[i] = sum[i].normalized;
            }
            norms = sum;
        }

        protected internal override Object CloneAsset()
        {
            Mesh m = (Mesh)base.CloneAsset();
            m.verts = Copy(verts);
            m.norms = Copy(norms);
            m.tans = Copy(tans);
            m.cols = Copy(cols);
            m.uv0 = Copy(uv0);
            m.uv1 = Copy(uv1);
            m.uv2s = Copy(uv2s);
            m.uv3s = Copy(uv3s);
            m.weights = Copy(weights);
            m.binds = Copy(binds);
            m.tris = Copy(tris);
            m.subStarts = Copy(subStarts);
            return m;
        }

        private void SetChannel<T>(ref T[] channel, T[] value, string what)
        {
            if (value != null && value.Length != 0 && value.Length != verts.Length)
            {
                Debug.LogError("Mesh." + what + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
                return;
            }
            channel = Copy(value);
        }

        private static void Resize<T>(ref T[] channel, int n)
        {
            if (channel.Length != 0 && channel.Length != n)
            {
                Array.Resize(ref channel, n);
            }
        }

        private static T[] Copy<T>(T[] a)
        {
            return a == null ? new T[0] : (T[])a.Clone();
        }
    }
}
