// Stand-in for the collider shapes: Box, Sphere, Capsule and Mesh (see README).
namespace UnityEngine
{
    public class BoxCollider : Collider
    {
        Vector3 boxCenter = Vector3.zero;
        Vector3 boxSize = Vector3.one;
        bool fitted;

        public Vector3 center
        {
            get { Fit(); return boxCenter; }
            set { Fit(); boxCenter = value; }
        }

        public Vector3 size
        {
            get { Fit(); return boxSize; }
            set { Fit(); boxSize = value; }
        }

        // Unity sizes a new box to the object's mesh; done here on first use.
        void Fit()
        {
            if (fitted)
            {
                return;
            }
            fitted = true;
            MeshFilter filter = GetComponent<MeshFilter>();
            Mesh mesh = filter != null ? filter.sharedMesh : null;
            if (mesh != null)
            {
                Bounds b = mesh.bounds;
                boxCenter = b.center;
                boxSize = b.size;
            }
        }

        /// <summary>
        /// Casts and distances use the world axis-aligned box around this local box, so a rotated
        /// box is hit and measured as that larger box, unlike Unity, which tests the oriented box
        /// itself.
        /// </summary>
        internal override void LocalBox(out Vector3 c, out Vector3 e)
        {
            c = center;
            e = size * 0.5f;
            e = new Vector3(Mathf.Abs(e.x), Mathf.Abs(e.y), Mathf.Abs(e.z));
        }
    }

    public class SphereCollider : Collider
    {
        Vector3 sphereCenter = Vector3.zero;
        float sphereRadius = 0.5f;

        public Vector3 center
        {
            get { return sphereCenter; }
            set { sphereCenter = value; }
        }

        public float radius
        {
            get { return sphereRadius; }
            set { sphereRadius = value; }
        }

        internal float WorldRadius()
        {
            Vector3 s = transform.lossyScale;
            return Mathf.Abs(sphereRadius) * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
        }

        internal override void WorldBox(out Vector3 c, out Vector3 e)
        {
            float r = WorldRadius();
            c = transform.TransformPoint(sphereCenter);
            e = new Vector3(r, r, r);
        }

        internal override float Volume()
        {
            float r = WorldRadius();
            return 4f / 3f * Mathf.PI * r * r * r;
        }

        internal override bool Cast(Vector3 origin, Vector3 dir, float radius, out float distance, out Vector3 point,
            out Vector3 normal, out bool inside)
        {
            Vector3 c = transform.TransformPoint(sphereCenter);
            float own = WorldRadius();
            float r = own + radius;
            Vector3 m = origin - c;
            distance = 0f;
            point = Vector3.zero;
            normal = Vector3.zero;
            inside = false;
            float cc = Vector3.Dot(m, m) - r * r;
            if (cc <= 0f)
            {
                inside = true;
                return true;
            }
            float b = Vector3.Dot(m, dir);
            float disc = b * b - cc;
            if (b > 0f || disc < 0f)
            {
                return false;
            }
            distance = -b - Mathf.Sqrt(disc);
            Vector3 p = origin + dir * distance;
            normal = (p - c).normalized;
            point = c + normal * own;
            return true;
        }

        internal override float DistanceTo(Vector3 p)
        {
            Vector3 c = transform.TransformPoint(sphereCenter);
            return Mathf.Max(0f, (p - c).magnitude - WorldRadius());
        }
    }

    public class CapsuleCollider : Collider
    {
        Vector3 capsuleCenter = Vector3.zero;
        float capsuleRadius = 0.5f;
        float capsuleHeight = 2f;
        int capsuleDirection = 1;

        public Vector3 center
        {
            get { return capsuleCenter; }
            set { capsuleCenter = value; }
        }

        public float radius
        {
            get { return capsuleRadius; }
            set { capsuleRadius = value; }
        }

        public float height
        {
            get { return capsuleHeight; }
            set { capsuleHeight = value; }
        }

        // 0 = x, 1 = y, 2 = z.
        public int direction
        {
            get { return capsuleDirection; }
            set { capsuleDirection = value; }
        }

        /// <summary>
        /// Casts and distances treat the capsule as this box, so its rounded ends count as solid
        /// corners, unlike Unity, which tests the true capsule shape.
        /// </summary>
        internal override void LocalBox(out Vector3 c, out Vector3 e)
        {
            float r = Mathf.Abs(capsuleRadius);
            c = capsuleCenter;
            e = new Vector3(r, r, r);
            if (capsuleDirection >= 0 && capsuleDirection <= 2)
            {
                e[capsuleDirection] = Mathf.Max(r, Mathf.Abs(capsuleHeight) * 0.5f);
            }
        }
    }

    public class MeshCollider : Collider
    {
        Mesh mesh;
        bool meshSet;
        bool isConvex;

        // Unity takes the MeshFilter's mesh when the collider is added; done here on first use.
        public Mesh sharedMesh
        {
            get
            {
                if (!meshSet)
                {
                    meshSet = true;
                    MeshFilter filter = GetComponent<MeshFilter>();
                    mesh = filter != null ? filter.sharedMesh : null;
                }
                return mesh;
            }
            set
            {
                mesh = value;
                meshSet = true;
            }
        }

        /// <summary>
        /// The convex flag is only stored; nothing in this stub reads it.
        /// </summary>
        public bool convex
        {
            get { return isConvex; }
            set { isConvex = value; }
        }

        internal override bool HasShape()
        {
            return sharedMesh != null;
        }

        /// <summary>
        /// Casts and distances use only the mesh's bounds box, unlike Unity, which tests the mesh's
        /// triangles.
        /// </summary>
        internal override void LocalBox(out Vector3 c, out Vector3 e)
        {
            Mesh m = sharedMesh;
            if (m == null)
            {
                c = Vector3.zero;
                e = Vector3.zero;
                return;
            }
            Bounds b = m.bounds;
            c = b.center;
            e = b.extents;
        }
    }
}
