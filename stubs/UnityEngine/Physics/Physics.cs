// Stand-in for UnityEngine.Physics: the step (bodies, trigger messages) and queries against world bounds (see README).
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;

        static Vector3 worldGravity = new Vector3(0f, -9.81f, 0f);
        static bool hitTriggers = true;

        // Trigger pairs touching after the last step, by the two colliders' instance ids.
        static Dictionary<long, Pair> touching = new Dictionary<long, Pair>();

        class Pair
        {
            public Collider a;
            public Collider b;
            public Rigidbody bodyA;
            public Rigidbody bodyB;
        }

        // Data only: nothing falls.
        public static Vector3 gravity
        {
            get { return worldGravity; }
            set { worldGravity = value; }
        }

        public static bool queriesHitTriggers
        {
            get { return hitTriggers; }
            set { hitTriggers = value; }
        }

        // For the host and tests: forgets the touching trigger pairs and the settings.
        public static void Reset()
        {
            touching = new Dictionary<long, Pair>();
            worldGravity = new Vector3(0f, -9.81f, 0f);
            hitTriggers = true;
        }

        // Called by the player loop once per frame after FixedUpdate.
        public static void Simulate(float step)
        {
            // Bodies move only by their own velocities. Solid colliders never push each other
            // apart and no OnCollision messages are sent, unlike Unity, which resolves contacts
            // during the step.
            foreach (Rigidbody body in Object.FindObjectsOfType<Rigidbody>())
            {
                if (body != null && body.gameObject.activeInHierarchy)
                {
                    body.Step(step);
                }
            }
            UpdateTriggers();
        }

        static void UpdateTriggers()
        {
            List<Collider> colliders = new List<Collider>();
            List<Rigidbody> bodies = new List<Rigidbody>();
            List<Vector3> mins = new List<Vector3>();
            List<Vector3> maxs = new List<Vector3>();
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                if (!c.Active)
                {
                    continue;
                }
                Rigidbody body = c.attachedRigidbody;
                if (body != null && !body.detectCollisions)
                {
                    continue;
                }
                Vector3 center;
                Vector3 extents;
                // Each collider counts as its world axis-aligned box, center minus and plus
                // extents. So spheres and rotated shapes touch sooner here than Unity's exact
                // shapes would.
                c.WorldBox(out center, out extents);
                colliders.Add(c);
                bodies.Add(body);
                mins.Add(center - extents);
                maxs.Add(center + extents);
            }

            Dictionary<long, Pair> now = new Dictionary<long, Pair>();
            List<Pair> entered = new List<Pair>();
            List<Pair> stayed = new List<Pair>();
            for (int i = 0; i < colliders.Count; i++)
            {
                for (int j = i + 1; j < colliders.Count; j++)
                {
                    if (!colliders[i].isTrigger && !colliders[j].isTrigger)
                    {
                        continue;
                    }
                    if (bodies[i] == null && bodies[j] == null)
                    {
                        continue;
                    }
                    if (ReferenceEquals(bodies[i], bodies[j]))
                    {
                        continue;
                    }
                    if (!Overlap(mins[i], maxs[i], mins[j], maxs[j]))
                    {
                        continue;
                    }
                    int a = i;
                    int b = j;
                    if (colliders[a].GetInstanceID() > colliders[b].GetInstanceID())
                    {
                        a = j;
                        b = i;
                    }
                    long key = ((long)colliders[a].GetInstanceID() << 32) | (uint)colliders[b].GetInstanceID();
                    Pair pair;
                    if (touching.TryGetValue(key, out pair))
                    {
                        stayed.Add(pair);
                    }
                    else
                    {
                        pair = new Pair { a = colliders[a], b = colliders[b] };
                        entered.Add(pair);
                    }
                    pair.bodyA = bodies[a];
                    pair.bodyB = bodies[b];
                    now[key] = pair;
                }
            }

            Dictionary<long, Pair> before = touching;
            touching = now;
            foreach (KeyValuePair<long, Pair> old in before)
            {
                if (!now.ContainsKey(old.Key))
                {
                    Send(old.Value, "OnTriggerExit");
                }
            }
            foreach (Pair pair in entered)
            {
                Send(pair, "OnTriggerEnter");
            }
            foreach (Pair pair in stayed)
            {
                Send(pair, "OnTriggerStay");
            }
        }

        static bool Overlap(Vector3 minA, Vector3 maxA, Vector3 minB, Vector3 maxB)
        {
            return minA.x <= maxB.x && minB.x <= maxA.x
                && minA.y <= maxB.y && minB.y <= maxA.y
                && minA.z <= maxB.z && minB.z <= maxA.z;
        }

        static void Send(Pair pair, string message)
        {
            SendTo(pair.a, pair.bodyA, pair.b, message);
            SendTo(pair.b, pair.bodyB, pair.a, message);
        }

        // To the collider's object, and to its body's object when that is another one. Objects that are
        // gone or inactive get nothing.
        static void SendTo(Collider self, Rigidbody body, Collider other, string message)
        {
            GameObject go = self != null ? self.gameObject : null;
            if (go != null && go.activeInHierarchy)
            {
                go.SendMessage(message, other, SendMessageOptions.DontRequireReceiver);
            }
            if (body != null && body.gameObject != go && body.gameObject.activeInHierarchy)
            {
                body.gameObject.SendMessage(message, other, SendMessageOptions.DontRequireReceiver);
            }
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit hit;
            return Raycast(origin, direction, out hit, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] hits = Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, false);
            hitInfo = hits.Length > 0 ? hits[0] : new RaycastHit();
            return hits.Length > 0;
        }

        public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, false);
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        }

        // Colliders the sphere overlaps at the start are hit at distance 0 with a zero point and the
        // normal against the sweep, as Unity reports them.
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true);
        }

        public static RaycastHit[] SphereCastAll(Ray ray, float radius, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return SphereCastAll(ray.origin, radius, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<Collider> found = new List<Collider>();
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                if (Queryable(c, layerMask, queryTriggerInteraction) && c.DistanceTo(position) <= radius)
                {
                    found.Add(c);
                }
            }
            return found.ToArray();
        }

        static bool Queryable(Collider c, int layerMask, QueryTriggerInteraction q)
        {
            if (!c.Active || (layerMask & (1 << c.gameObject.layer)) == 0)
            {
                return false;
            }
            return !c.isTrigger || q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && hitTriggers);
        }

        // All hits of a ray (radius 0) or sphere sweep, nearest first.
        static RaycastHit[] Cast(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction q, bool keepStartOverlaps)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            if (direction.sqrMagnitude == 0f)
            {
                return hits.ToArray();
            }
            Vector3 dir = direction.normalized;
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                if (!Queryable(c, layerMask, q))
                {
                    continue;
                }
                float distance;
                Vector3 point;
                Vector3 normal;
                bool inside;
                if (!c.Cast(origin, dir, radius, out distance, out point, out normal, out inside))
                {
                    continue;
                }
                RaycastHit hit = new RaycastHit();
                hit.collider = c;
                if (inside)
                {
                    if (!keepStartOverlaps)
                    {
                        continue;
                    }
                    hit.normal = -dir;
                }
                else
                {
                    if (distance > maxDistance)
                    {
                        continue;
                    }
                    hit.distance = distance;
                    hit.point = point;
                    hit.normal = normal;
                }
                hits.Add(hit);
            }
            // Unity leaves the order of RaycastAll results undefined. Sorting here also makes the
            // single hit that Raycast returns the nearest one.
            return hits.OrderBy(h => h.distance).ToArray();
        }
    }
}
