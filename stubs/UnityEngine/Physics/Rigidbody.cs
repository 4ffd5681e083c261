// Stand-in for UnityEngine.Rigidbody: keeps its state, forces change velocity, Physics.Simulate moves it (see README).
using System.Collections.Generic;

namespace UnityEngine
{
    public class Rigidbody : Component
    {
        // Steps at rest before a body falls asleep (0.4 s at the 0.02 s step).
        const int StepsToSleep = 20;

        float bodyMass = 1f;
        float linearDrag;
        float angularDamping = 0.05f;
        bool gravity = true;
        bool kinematic;
        [System.NonSerialized] bool detect = true;
        RigidbodyConstraints freeze;
        /// <summary>
        /// Interpolation, collision detection mode and both solver iteration counts are only
        /// stored. Step never reads them, while Unity uses them in its simulation.
        /// </summary>
        RigidbodyInterpolation interp;
        CollisionDetectionMode detection;
        float maxAngular = 7f;
        int iterations = 6;
        int velocityIterations = 1;
        float sleepEnergy = 0.005f;
        /// <summary>
        /// Stays at the body origin until set or until ResetCenterOfMass runs, unlike Unity, which
        /// computes it from the attached colliders by itself.
        /// </summary>
        Vector3 massCenter = Vector3.zero;
        /// <summary>
        /// A unit tensor until set, unlike Unity, which derives the inertia tensor from the
        /// colliders and the mass.
        /// </summary>
        Vector3 inertia = Vector3.one;

        [System.NonSerialized] Vector3 linearVelocity;
        [System.NonSerialized] Vector3 spin;
        [System.NonSerialized] bool sleeping;
        [System.NonSerialized] int restSteps;

        public Vector3 velocity
        {
            get { return linearVelocity; }
            set { linearVelocity = value; WakeIfMoving(value); }
        }

        public Vector3 angularVelocity
        {
            get { return spin; }
            set { spin = value; WakeIfMoving(value); }
        }

        public float mass
        {
            get { return bodyMass; }
            set { bodyMass = Mathf.Max(value, 1e-7f); }
        }

        public float drag
        {
            get { return linearDrag; }
            set { linearDrag = value; }
        }

        public float angularDrag
        {
            get { return angularDamping; }
            set { angularDamping = value; }
        }

        public bool useGravity
        {
            get { return gravity; }
            set { gravity = value; }
        }

        public bool isKinematic
        {
            get { return kinematic; }
            set
            {
                if (kinematic && !value)
                {
                    WakeUp();
                }
                kinematic = value;
            }
        }

        public bool detectCollisions
        {
            get { return detect; }
            set { detect = value; }
        }

        public RigidbodyConstraints constraints
        {
            get { return freeze; }
            set { freeze = value; }
        }

        public RigidbodyInterpolation interpolation
        {
            get { return interp; }
            set { interp = value; }
        }

        public CollisionDetectionMode collisionDetectionMode
        {
            get { return detection; }
            set { detection = value; }
        }

        public float maxAngularVelocity
        {
            get { return maxAngular; }
            set { maxAngular = value; }
        }

        public int solverIterations
        {
            get { return iterations; }
            set { iterations = value; }
        }

        public int solverVelocityIterations
        {
            get { return velocityIterations; }
            set { velocityIterations = value; }
        }

        public float sleepThreshold
        {
            get { return sleepEnergy; }
            set { sleepEnergy = value; }
        }

        public Vector3 centerOfMass
        {
            get { return massCenter; }
            set { massCenter = value; }
        }

        public Vector3 worldCenterOfMass
        {
            get { return transform.TransformPoint(massCenter); }
        }

        public Vector3 inertiaTensor
        {
            get { return inertia; }
            set { inertia = value; }
        }

        public Vector3 position
        {
            get { return transform.position; }
            set { transform.position = value; }
        }

        public Quaternion rotation
        {
            get { return transform.rotation; }
            set { transform.rotation = value; }
        }

        public void MovePosition(Vector3 position)
        {
            // MovePosition and MoveRotation write the transform at once. Unity instead moves the
            // body during the next physics step.
            transform.position = position;
        }

        public void MoveRotation(Quaternion rot)
        {
            transform.rotation = rot;
        }

        public void AddForce(Vector3 force)
        {
            AddForce(force, ForceMode.Force);
        }

        public void AddForce(Vector3 force, ForceMode mode)
        {
            // Velocity changes at once, so reading velocity right after AddForce already shows the
            // change. Unity accumulates forces and applies them in the next simulation step.
            linearVelocity += Change(force, mode);
            WakeUp();
        }

        public void AddRelativeForce(Vector3 force)
        {
            AddForce(transform.TransformDirection(force), ForceMode.Force);
        }

        public void AddRelativeForce(Vector3 force, ForceMode mode)
        {
            AddForce(transform.TransformDirection(force), mode);
        }

        public void AddTorque(Vector3 torque)
        {
            AddTorque(torque, ForceMode.Force);
        }

        // Force and Impulse are divided by the inertia tensor, taken along the body's own axes.
        public void AddTorque(Vector3 torque, ForceMode mode)
        {
            Vector3 change = torque;
            if (mode == ForceMode.Force || mode == ForceMode.Impulse)
            {
                Quaternion r = transform.rotation;
                Vector3 local = Quaternion.Inverse(r) * torque;
                local = new Vector3(Divide(local.x, inertia.x), Divide(local.y, inertia.y), Divide(local.z, inertia.z));
                change = r * local;
            }
            if (mode == ForceMode.Force || mode == ForceMode.Acceleration)
            {
                change *= Time.fixedDeltaTime;
            }
            spin += change;
            WakeUp();
        }

        public void AddRelativeTorque(Vector3 torque)
        {
            AddTorque(transform.TransformDirection(torque), ForceMode.Force);
        }

        public void AddRelativeTorque(Vector3 torque, ForceMode mode)
        {
            AddTorque(transform.TransformDirection(torque), mode);
        }

        public void AddForceAtPosition(Vector3 force, Vector3 position)
        {
            AddForceAtPosition(force, position, ForceMode.Force);
        }

        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode)
        {
            AddForce(force, mode);
            AddTorque(Vector3.Cross(position - worldCenterOfMass, force), mode);
        }

        // Falls off linearly to zero at radius (no falloff when radius is 0).
        public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius,
            float upwardsModifier = 0f, ForceMode mode = ForceMode.Force)
        {
            Vector3 center = worldCenterOfMass;
            Vector3 dir = center - (explosionPosition - Vector3.up * upwardsModifier);
            float dist = (center - explosionPosition).magnitude;
            if (explosionRadius > 0f && dist > explosionRadius)
            {
                return;
            }
            float scale = explosionRadius > 0f ? 1f - dist / explosionRadius : 1f;
            AddForce(dir.normalized * explosionForce * scale, mode);
        }

        public Vector3 GetPointVelocity(Vector3 worldPoint)
        {
            return linearVelocity + Vector3.Cross(spin, worldPoint - worldCenterOfMass);
        }

        public Vector3 GetRelativePointVelocity(Vector3 relativePoint)
        {
            return GetPointVelocity(transform.TransformPoint(relativePoint));
        }

        public void Sleep()
        {
            sleeping = true;
            linearVelocity = Vector3.zero;
            spin = Vector3.zero;
        }

        public void WakeUp()
        {
            sleeping = false;
            restSteps = 0;
        }

        public bool IsSleeping()
        {
            return sleeping;
        }

        // Mass from the density and the volume of this body's colliders.
        public void SetDensity(float density)
        {
            float volume = 0f;
            foreach (Collider c in OwnColliders())
            {
                volume += c.Volume();
            }
            if (volume > 0f)
            {
                mass = density * volume;
            }
        }

        // Center of the combined bounds of this body's colliders.
        public void ResetCenterOfMass()
        {
            bool any = false;
            Bounds all = new Bounds();
            foreach (Collider c in OwnColliders())
            {
                if (!any)
                {
                    all = c.bounds;
                    any = true;
                }
                else
                {
                    all.Encapsulate(c.bounds);
                }
            }
            massCenter = any ? transform.InverseTransformPoint(all.center) : Vector3.zero;
        }

        public void ResetInertiaTensor()
        {
            // Back to the unit tensor. Unity's ResetInertiaTensor recomputes it from the colliders
            // instead.
            inertia = Vector3.one;
        }

        List<Collider> OwnColliders()
        {
            List<Collider> own = new List<Collider>();
            foreach (Collider c in GetComponentsInChildren<Collider>())
            {
                if (c.enabled && c.attachedRigidbody == this)
                {
                    own.Add(c);
                }
            }
            return own;
        }

        Vector3 Change(Vector3 force, ForceMode mode)
        {
            switch (mode)
            {
                case ForceMode.Acceleration:
                    return force * Time.fixedDeltaTime;
                case ForceMode.Impulse:
                    return force / bodyMass;
                case ForceMode.VelocityChange:
                    return force;
                default:
                    return force * (Time.fixedDeltaTime / bodyMass);
            }
        }

        static float Divide(float a, float b)
        {
            return b > 1e-7f ? a / b : a;
        }

        // Zeroes the world-axis components whose freeze flag is set.
        Vector3 Freeze(Vector3 v, RigidbodyConstraints x, RigidbodyConstraints y, RigidbodyConstraints z)
        {
            return new Vector3((freeze & x) != 0 ? 0f : v.x, (freeze & y) != 0 ? 0f : v.y, (freeze & z) != 0 ? 0f : v.z);
        }

        void WakeIfMoving(Vector3 v)
        {
            if (v.sqrMagnitude > 0f)
            {
                WakeUp();
            }
        }

        // One physics step: constraints, damping, then move by the velocities. No gravity.
        internal void Step(float dt)
        {
            if (kinematic || sleeping)
            {
                return;
            }
            linearVelocity = Freeze(linearVelocity, RigidbodyConstraints.FreezePositionX,
                RigidbodyConstraints.FreezePositionY, RigidbodyConstraints.FreezePositionZ);
            spin = Freeze(spin, RigidbodyConstraints.FreezeRotationX, RigidbodyConstraints.FreezeRotationY,
                RigidbodyConstraints.FreezeRotationZ);
            linearVelocity *= Mathf.Clamp01(1f - linearDrag * dt);
            spin *= Mathf.Clamp01(1f - angularDamping * dt);
            if (spin.magnitude > maxAngular)
            {
                spin = spin.normalized * maxAngular;
            }
            Transform t = transform;
            if (linearVelocity.sqrMagnitude > 0f)
            {
                t.position += linearVelocity * dt;
            }
            float speed = spin.magnitude;
            if (speed > 0f)
            {
                t.rotation = Quaternion.Normalize(Quaternion.AngleAxis(speed * dt * Mathf.Rad2Deg, spin / speed) * t.rotation);
            }
            if (0.5f * (linearVelocity.sqrMagnitude + spin.sqrMagnitude) < sleepEnergy)
            {
                restSteps++;
                if (restSteps >= StepsToSleep)
                {
                    Sleep();
                }
            }
            else
            {
                restSteps = 0;
            }
        }
    }
}
