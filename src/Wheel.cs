/*
 * Models one wheel as its own rigidbody, held on an axle by joints to the nearest rigidbody above
 * it. Awake takes the radius from a child sphere or capsule collider, adds a wider trigger and
 * sets up the joints. Simulate is not a Unity message, so it runs only when other code calls it;
 * it spins the wheel to match the parent's speed and sets brake friction. OnTriggerStay records
 * rail contact and damps sideways sliding, and reading powered reports whether contact happened
 * since the last read.
 */
using UnityEngine;

public class Wheel : MonoBehaviour
{
    /// <summary>
    /// Set by OnTriggerStay on each physics step with rail contact; only a read of powered clears
    /// it.
    /// </summary>
    protected bool touchedRail;
    protected float radius;
    public Rigidbody body;
    protected Rigidbody parentBody;
    protected Rigidbody rideableBody;
    protected Railcar rideable;
    protected Collider collider;

    ConfigurableJoint jointA;
    ConfigurableJoint jointB;
    ConfigurableJoint jointC;

    public static float angularDrag = 0.91f;
    static float anchorOffset = 1.5f;
    static float projectionDistance = 0.0001f;

    [Range(0, 1)]
    public float friction = 0.999f;
    float minFriction = 0.025f;
    float maxFriction = 1;

    public bool powered
    {
        get
        {
            if (touchedRail)
            {
                touchedRail = false;
                return true;
            }
            return false;
        }
    }
    public Vector3 angularVelocity
    {
        get
        {
            return body.angularVelocity;
        }
    }
    public virtual void Awake()
    {
        body = GetComponent<Rigidbody>();
        // Searching from transform.parent skips this wheel's own Rigidbody, so parentBody is the
        // nearest one above it.
        parentBody = transform.parent.GetComponentInParent<Rigidbody>();
        rideable = GetComponentInParent<Railcar>();
        rideableBody = rideable.GetComponent<Rigidbody>();

        if (body)
        {
            gameObject.layer = LayerMask.NameToLayer("IgnoreGrab");
        }

        SphereCollider sphereCollider = GetComponentInChildren<SphereCollider>();
        if (sphereCollider)
        {
            radius = sphereCollider.radius;
            collider = sphereCollider;
        }
        else
        {
            CapsuleCollider capsuleCollider = GetComponentInChildren<CapsuleCollider>();
            radius = capsuleCollider.radius;
            collider = capsuleCollider;
        }

        // The trigger runs along local X (direction 0) with height 2 and twice the wheel radius,
        // so it senses contact beyond the solid collider.
        CapsuleCollider trigger = gameObject.AddComponent<CapsuleCollider>();
        trigger.isTrigger = true;
        trigger.direction = 0;
        trigger.height = 2.0f;
        trigger.radius = radius * 2.0f;

        if (body)
        {
            body.maxAngularVelocity = 10000.0f;
            body.angularDrag = angularDrag;
            ConfigurableJoint[] joints = GetComponents<ConfigurableJoint>();
            if (joints.Length == 0)
            {
                joints = new ConfigurableJoint[] { gameObject.AddComponent<ConfigurableJoint>(), gameObject.AddComponent<ConfigurableJoint>(), gameObject.AddComponent<ConfigurableJoint>() };
            }

            jointA = joints[0];
            jointA.connectedBody = parentBody;
            // Two anchors at +1.5 and -1.5 on X, each with locked position, fix the axle line;
            // with angular Y and Z locked, only spin about X stays free.
            jointA.anchor = new Vector3(anchorOffset, 0, 0);
            jointA.xMotion = ConfigurableJointMotion.Locked;
            jointA.yMotion = ConfigurableJointMotion.Locked;
            jointA.zMotion = ConfigurableJointMotion.Locked;
            jointA.angularYMotion = ConfigurableJointMotion.Locked;
            jointA.angularZMotion = ConfigurableJointMotion.Locked;
            jointA.projectionMode = JointProjectionMode.PositionAndRotation;
            jointA.projectionDistance = projectionDistance;

            jointB = joints[1];
            jointB.connectedBody = parentBody;
            jointB.anchor = new Vector3(-anchorOffset, 0, 0);
            jointB.xMotion = ConfigurableJointMotion.Locked;
            jointB.yMotion = ConfigurableJointMotion.Locked;
            jointB.zMotion = ConfigurableJointMotion.Locked;
            jointB.angularYMotion = ConfigurableJointMotion.Locked;
            jointB.angularZMotion = ConfigurableJointMotion.Locked;
            jointB.projectionMode = JointProjectionMode.PositionAndRotation;
            jointB.projectionDistance = projectionDistance;

            // The third joint ties the wheel to the car body only when that is a different
            // rigidbody from the parent; otherwise it is removed.
            if (joints.Length > 2)
            {
                if (rideableBody != parentBody)
                {
                    jointC = joints[2];
                    jointC.connectedBody = rideableBody;
                }
                else
                {
                    Destroy(joints[2]);
                }
            }
        }
    }
    public virtual void Simulate()
    {
        float vel = Vector3.Dot(parentBody.GetPointVelocity(transform.position), parentBody.transform.forward);
        // Rolling angle: vel 2 m/s on radius 0.5 gives 4 rad/s, about 229 degrees per second, so
        // about 4.6 degrees at a 0.02 s step.
        transform.localRotation *= Quaternion.AngleAxis((vel / radius) * Mathf.Rad2Deg * Time.deltaTime, Vector3.right);

        // brakeForce 0 gives friction 0.025, 0.5 gives 0.5125 and 1 gives 1.
        collider.material.dynamicFriction = Mathf.Lerp(minFriction, maxFriction, rideable.brakeForce.value);
    }
    /// <summary>
    /// The parameter hides the collider field, so in this method it is the other object.
    /// </summary>
    public virtual void OnTriggerStay(Collider collider)
    {
        if (collider.gameObject.layer == LayerMask.NameToLayer("Rails"))
        {
            touchedRail = true;
        }
        if (!collider.isTrigger)
        {
            // Speed along the axle is pushed back as an acceleration: 1 m/s sideways gives 0.999
            // m/s² the other way at the default friction.
            Vector3 frictionForce = Vector3.Project(parentBody.GetPointVelocity(transform.position), transform.right) * friction;
            parentBody.AddForceAtPosition(-frictionForce, transform.position, ForceMode.Acceleration);
        }
    }
}
