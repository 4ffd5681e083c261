/*
 * Each physics step, measures the velocity of a point `length` units along the object's local up
 * axis. While a FixedJoint is attached, it makes the body kinematic and pins it to the connected
 * body, at the relative pose captured when the joint first appeared.
 */
using UnityEngine;

public class MeleeWeapon : MonoBehaviour
{
    public Vector3 velocity;

    public float speed;
    public float length = 1f;
    public float damage = 0.01f;

    private Rigidbody body;
    private Vector3 oldPos;
    private bool jointSet = false;
    private Vector3 offset;
    private Quaternion rotation;

    private void Start()
    {
        body = GetComponent<Rigidbody>();
    }

    private void FixedUpdate()
    {
        FixedJoint joint = GetComponent<FixedJoint>();

        if(joint)
        {
            if(!jointSet)
            {
                jointSet = true;
                body.isKinematic = true;
                // The pose is captured only once per attachment, so the weapon keeps this offset
                // and rotation relative to the connected body.
                offset = joint.connectedBody.transform.InverseTransformPoint(transform.position);
                rotation = Quaternion.Inverse(joint.connectedBody.rotation) * transform.rotation;
            }

            transform.position = joint.connectedBody.transform.TransformPoint(offset);
            transform.rotation = joint.connectedBody.rotation * rotation;
        }
        else if(jointSet)
        {
            jointSet = false;
            // Restores physics only on the first step after the joint disappears.
            body.isKinematic = false;
        }

        Vector3 newPos = transform.TransformPoint(Vector3.up * length);
        // oldPos starts at the zero vector, so the first step measures from the world origin.
        velocity = (newPos - oldPos) / Time.deltaTime;
        speed = velocity.magnitude;
        oldPos = newPos;
    }
}
