/*
 * Ties every pair of Rigidbodies in this hierarchy together with a SpringJoint, so the bodies move
 * as one springy mass. Each spring sits on the lower-indexed body of its pair. n bodies give
 * n(n-1)/2 springs, so 4 bodies give 6.
 */
using System.Collections.Generic;
using UnityEngine;

public class SoftBody : MonoBehaviour
{
    public float strength = 10;
    public float damping = 1;
    public float minDis = 1;
    public float maxDis = 1;
    public float tolerance = 0.025f;
    Rigidbody[] bodies;
    List<SpringJoint> springs = new List<SpringJoint>();

    void Start()
    {
        bodies = GetComponentsInChildren<Rigidbody>();
        Rigidbody bodyA = null;
        Rigidbody bodyB = null;
        SpringJoint joint = null;

        for (int i = 0; i < bodies.Length; i++)
        {
            bodyA = bodies[i];
            for (int j = i + 1; j < bodies.Length; j++)
            {
                bodyB = bodies[j];
                joint = bodyA.gameObject.AddComponent<SpringJoint>();
                springs.Add(joint);
                joint.connectedBody = bodyB;
                joint.spring = strength;
                joint.damper = damping;
                joint.minDistance = minDis;
                joint.maxDistance = maxDis;
            }
        }
    }

    void OnValidate()
    {
        // Inspector changes are pushed onto the springs already made; before Start the list is
        // empty and nothing changes.
        SpringJoint joint = null;
        for (int i = 0; i < springs.Count; i++)
        {
            joint = springs[i];
            joint.spring = strength;
            joint.damper = damping;
            joint.minDistance = minDis;
            joint.maxDistance = maxDis;
        }
    }
}
