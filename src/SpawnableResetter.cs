/*
 * Trigger that moves any entering dynamic Spawnable to resetOrigin, or to this object's position
 * when none is set, and zeroes its linear and angular velocity.
 */
using UnityEngine;

public class SpawnableResetter : MonoBehaviour
{
    public Transform resetOrigin;

    public void OnTriggerEnter (Collider collider)
    {
        Spawnable spawn = collider.GetComponentInParent<Spawnable> ();
        if (spawn && spawn.body && !spawn.body.isKinematic)
        {
            spawn.transform.position = (resetOrigin) ? resetOrigin.position : transform.position;
            spawn.body.velocity = Vector3.zero;
            spawn.body.angularVelocity = Vector3.zero;
        }
    }
}
