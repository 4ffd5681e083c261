// Stand-in for UnityEngine.Collision and ContactPoint; built by the host or a test (see README).
namespace UnityEngine
{
    public struct ContactPoint
    {
        public ContactPoint(Vector3 point, Vector3 normal, Collider thisCollider, Collider otherCollider)
            : this()
        {
            this.point = point;
            this.normal = normal;
            this.thisCollider = thisCollider;
            this.otherCollider = otherCollider;
        }

        public Vector3 point { get; set; }

        public Vector3 normal { get; set; }

        public Collider thisCollider { get; set; }

        public Collider otherCollider { get; set; }

        public float separation { get; set; }
    }

    // The other side of a contact, as seen by the object receiving OnCollisionEnter/Exit.
    public class Collision
    {
        Rigidbody body;
        bool bodySet;

        public Collision()
        {
            contacts = new ContactPoint[0];
        }

        public Collision(Collider other, Vector3 relativeVelocity, params ContactPoint[] contacts)
        {
            collider = other;
            this.relativeVelocity = relativeVelocity;
            this.contacts = contacts ?? new ContactPoint[0];
        }

        public Collider collider { get; set; }

        // Defaults to the other collider's attached body.
        public Rigidbody rigidbody
        {
            get { return bodySet ? body : (collider != null ? collider.attachedRigidbody : null); }
            set { body = value; bodySet = true; }
        }

        /// <summary>
        /// The collider's object wins here, while Unity returns the rigidbody's object when there
        /// is one, so the two differ when the body sits on a parent of the collider.
        /// </summary>
        public GameObject gameObject
        {
            get { return collider != null ? collider.gameObject : (rigidbody != null ? rigidbody.gameObject : null); }
        }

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

        public Vector3 relativeVelocity { get; set; }

        public Vector3 impulse { get; set; }

        public ContactPoint[] contacts { get; set; }

        public int contactCount
        {
            get { return contacts.Length; }
        }

        public ContactPoint GetContact(int index)
        {
            return contacts[index];
        }
    }
}
