/*
 * Spins a grabbable planet and pulls nearby rigidbodies toward its centre. While a hand joined by
 * a FixedJoint on the planet's body presses its touchpad, FixedUpdate turns the planet to follow
 * the hand's direction from the centre and records each step's turn. Once released, that last turn
 * keeps being applied and fades, together with the steady rotationSpeed spin. The triggers keep
 * the set of bodies that each physics step pulls.
 */
using System.Collections.Generic;
using UnityEngine;

public class Planet : MonoBehaviour
{
    public float gravity = 10f;
    public Vector3 rotationAxis = Vector3.up;
    public float rotationSpeed;

    private HashSet<Rigidbody> bodies = new HashSet<Rigidbody>();

    private Rigidbody body;
    /// <summary>
    /// The planet's local rotation, built up here and written to the transform each step.
    /// </summary>
    private Quaternion rotation;

    private bool jointSet = false;

    private Quaternion startRot = Quaternion.identity;
    private Vector3 startDir;

    private float spinSpeed;

    private Vector3 oldDir = Vector3.zero;
    private Vector3 spinAxis = Vector3.zero;

    void Start()
    {
        body = GetComponentInParent<Rigidbody>();
        rotation = transform.rotation;
    }

    void FixedUpdate()
    {
        bool grabbed = false;
        // body comes from Start, so the planet needs a Rigidbody on itself or a parent.
        FixedJoint fixJoint = body.GetComponent<FixedJoint>();
        
        if (fixJoint)
        {
            Rigidbody handBody = fixJoint.connectedBody;
            Hand hand = handBody.GetComponentInParent<Hand>();

            if (hand && hand.touchpadDown)
            {
                Vector3 newDir = Vector3.Normalize(handBody.position - transform.position);
                
                if (!jointSet)
                {
                    startDir = newDir;
                    startRot = rotation;
                    jointSet = true;
                }

                Quaternion dirDiff = Quaternion.FromToRotation(startDir, newDir);

                // Example: if the hand has swung 30 degrees around the centre since the press, the
                // planet sits 30 degrees past startRot, keeping the grabbed point under the hand.
                rotation = dirDiff * startRot;
                // Dot can round a hair past 1 when directions match, so it is clamped for Acos;
                // oldDir starts at zero, so the first value is 90 degrees.
                spinSpeed = Mathf.Acos(Mathf.Clamp(Vector3.Dot(oldDir, newDir), -1f, 1f)) * Mathf.Rad2Deg;
                spinAxis = Vector3.Cross(oldDir, newDir);

                oldDir = newDir;

                grabbed = true;
            }
        }
        else
        {
            jointSet = false;
        }
        

        if (!grabbed)
        {
            // The last drag step keeps spinning and fades by angularDrag each step, on top of the
            // steady rotationSpeed spin; the next press starts over from where it coasted.
            jointSet = false;
            Quaternion spinRot = Quaternion.AngleAxis(spinSpeed, spinAxis);
            Quaternion rotSpeedRot = Quaternion.AngleAxis(rotationSpeed, rotationAxis);

            rotation = spinRot * rotSpeedRot * rotation;
            spinSpeed *= 1f - body.angularDrag * Time.deltaTime;
        }

        transform.localRotation = rotation;

        foreach (Rigidbody pulled in bodies)
        {
            // The force has the fixed size gravity at any distance.
            Vector3 delta = (transform.position - pulled.position).normalized * gravity;
            pulled.AddForce(delta);
        }
    }

    void OnTriggerEnter(Collider collider)
    {
        // Colliders without a Rigidbody are ignored.
        if (collider.attachedRigidbody)
            bodies.Add(collider.attachedRigidbody);
    }

    void OnTriggerExit(Collider collider)
    {
        if (collider.attachedRigidbody)
            bodies.Remove(collider.attachedRigidbody);
    }
}
