// Stand-in for UnityEngine.Collider: world bounds, trigger flag, material and ray tests (see README).
namespace UnityEngine
{
    public class Collider : Component
    {
        bool on = true;
        bool trigger;
        PhysicMaterial mat;
        [System.NonSerialized] bool ownMaterial;

        // Collider is not a Behaviour in Unity, but has its own enabled flag.
        public bool enabled
        {
            get { return on; }
            set { on = value; }
        }

        public bool isTrigger
        {
            get { return trigger; }
            set { trigger = value; }
        }

        public Rigidbody attachedRigidbody
        {
            get { return GetComponentInParent<Rigidbody>(); }
        }

        public PhysicMaterial sharedMaterial
        {
            get { return mat; }
            set { mat = value; ownMaterial = false; }
        }

        // The first read makes this collider's own copy, as Unity does.
        public PhysicMaterial material
        {
            get
            {
                if (!ownMaterial || mat == null)
                {
                    PhysicMaterial copy = new PhysicMaterial();
                    if (mat != null)
                    {
                        copy.name = mat.name + " (Instance)";
                        copy.bounciness = mat.bounciness;
                        copy.dynamicFriction = mat.dynamicFriction;
                        copy.staticFriction = mat.staticFriction;
                        copy.frictionCombine = mat.frictionCombine;
                        copy.bounceCombine = mat.bounceCombine;
                    }
                    mat = copy;
                    ownMaterial = true;
                }
                return mat;
            }
            set { mat = value; ownMaterial = true; }
        }

        public Bounds bounds
        {
            get
            {
                Vector3 center;
                Vector3 extents;
                WorldBox(out center, out extents);
                return new Bounds(center, extents * 2f);
            }
        }

        public Vector3 ClosestPointOnBounds(Vector3 position)
        {
            return bounds.ClosestPoint(position);
        }

        // Box in local space (center, half size); subclasses give their shape's.
        internal virtual void LocalBox(out Vector3 center, out Vector3 extents)
        {
            center = Vector3.zero;
            extents = Vector3.zero;
        }

        // World AABB of the local box under the transform's position, rotation and lossyScale.
        internal virtual void WorldBox(out Vector3 center, out Vector3 extents)
        {
            Vector3 c;
            Vector3 e;
            LocalBox(out c, out e);
            Transform t = transform;
            Vector3 s = t.lossyScale;
            Quaternion r = t.rotation;
            Vector3 ax = r * new Vector3(e.x * s.x, 0f, 0f);
            Vector3 ay = r * new Vector3(0f, e.y * s.y, 0f);
            Vector3 az = r * new Vector3(0f, 0f, e.z * s.z);
            center = t.TransformPoint(c);
            extents = new Vector3(
                Mathf.Abs(ax.x) + Mathf.Abs(ay.x) + Mathf.Abs(az.x),
                Mathf.Abs(ax.y) + Mathf.Abs(ay.y) + Mathf.Abs(az.y),
                Mathf.Abs(ax.z) + Mathf.Abs(ay.z) + Mathf.Abs(az.z));
        }

        internal virtual float Volume()
        {
            Vector3 c;
            Vector3 e;
            WorldBox(out c, out e);
            return 8f * e.x * e.y * e.z;
        }

        // True when this collider takes part in the simulation and in queries.
        internal bool Active
        {
            get { return this != null && on && gameObject.activeInHierarchy && HasShape(); }
        }

        internal virtual bool HasShape()
        {
            return true;
        }

        // Cast of a sphere of the given radius (0 for a ray) along a unit direction. Starting inside
        // gives inside = true and no distance.
        internal virtual bool Cast(Vector3 origin, Vector3 dir, float radius, out float distance, out Vector3 point,
            out Vector3 normal, out bool inside)
        {
            Vector3 c;
            Vector3 e;
            WorldBox(out c, out e);
            Vector3 r = new Vector3(radius, radius, radius);
            Vector3 min = c - e - r;
            Vector3 max = c + e + r;
            distance = 0f;
            point = Vector3.zero;
            normal = Vector3.zero;
            inside = false;
            float enter = float.NegativeInfinity;
            float exit = float.PositiveInfinity;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(dir[i]) < 1e-8f)
                {
                    if (origin[i] < min[i] || origin[i] > max[i])
                    {
                        return false;
                    }
                    continue;
                }
                float t1 = (min[i] - origin[i]) / dir[i];
                float t2 = (max[i] - origin[i]) / dir[i];
                if (t1 > t2)
                {
                    float tmp = t1;
                    t1 = t2;
                    t2 = tmp;
                }
                if (t1 > enter)
                {
                    enter = t1;
                    axis = i;
                }
                exit = Mathf.Min(exit, t2);
            }
            if (enter > exit || exit < 0f)
            {
                return false;
            }
            if (enter < 0f || axis < 0)
            {
                inside = true;
                return true;
            }
            distance = enter;
            Vector3 n = Vector3.zero;
            n[axis] = dir[axis] > 0f ? -1f : 1f;
            normal = n;
            Vector3 p = origin + dir * enter;
            // The touching point is the nearest point of the real box to the sphere's center.
            point = new Bounds(c, e * 2f).ClosestPoint(p);
            return true;
        }

        // Distance from a point to this collider (0 inside).
        internal virtual float DistanceTo(Vector3 p)
        {
            Vector3 c;
            Vector3 e;
            WorldBox(out c, out e);
            return (new Bounds(c, e * 2f).ClosestPoint(p) - p).magnitude;
        }
    }
}
