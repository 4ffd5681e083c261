// Stand-in for UnityEngine.RaycastHit (see README).
namespace UnityEngine
{
    public struct RaycastHit
    {
        public Vector3 point { get; set; }

        public Vector3 normal { get; set; }

        public float distance { get; set; }

        public Collider collider { get; set; }

        public Vector2 textureCoord { get; set; }

        public int triangleIndex { get; set; }

        public Rigidbody rigidbody
        {
            get { return collider != null ? collider.attachedRigidbody : null; }
        }

        // The body's transform when the collider has one, else the collider's own.
        public Transform transform
        {
            get
            {
                Rigidbody rb = rigidbody;
                if (rb != null)
                {
                    return rb.transform;
                }
                return collider != null ? collider.transform : null;
            }
        }
    }
}
