/*
 * A road variant of the powered wheel: contact with the Road layer counts as contact, and while
 * inside a trigger tagged RoadTurn the leading wheels are pushed sideways to steer.
 */
using UnityEngine;

public class WheelPoweredCar : WheelPowered
{
    float offsetDir;
    public override void Awake()
    {
        base.Awake();
        // The wheel's z in the car's local space: positive ahead of the car's origin, negative
        // behind it.
        offsetDir = rideableBody.transform.InverseTransformPoint(transform.position).z;
    }
    public override void OnTriggerStay(Collider collider)
    {
        if (collider.gameObject.layer == LayerMask.NameToLayer("Road"))
        {
            touchedRail = true;
        }
        if (!collider.isTrigger)
        {
            Vector3 frictionForce = Vector3.Project(parentBody.GetPointVelocity(transform.position), transform.right) * friction;
            parentBody.AddForceAtPosition(-frictionForce, transform.position, ForceMode.Acceleration);
        }
        else
        {
            if (collider.gameObject.tag == "RoadTurn")
            {
                if (rideableBody.velocity.magnitude > 0)
                {
                    // 1 when the wheel lies on the side the drive points to, else 0: z +2 with
                    // acceleration +5 gives 1, z -2 gives 0.
                    float leadingAxle = Mathf.Clamp01(Mathf.Sign(offsetDir * train.wheelAcceleration));
                    // Speed along the car's forward axis, clamped to ±1, so steering fades near
                    // standstill and reverses when backing.
                    float forwardSpeed = Mathf.Clamp(Vector3.Dot(rideableBody.transform.forward, rideableBody.velocity), -1, 1);
                    // switchDir 0 maps to -1, 0.5 to 0 and 1 to +1, then scaled by forwardSpeed.
                    float steer = (train.switchDir.value - 0.5f) * 2 * forwardSpeed;

                    Vector3 steerForce = parentBody.transform.right * steer * leadingAxle * 0.5f;
                    parentBody.AddForceAtPosition(steerForce, transform.position, ForceMode.VelocityChange);
                }
            }
        }
    }
}
