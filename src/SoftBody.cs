using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Ties every pair of child rigidbodies with a spring, including this object's own body if it has
/// one. n bodies give n(n-1)/2 joints, so 6 bodies give 15.
/// </summary>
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
        Rigidbody rA = null;
        Rigidbody rB = null;
        SpringJoint sJ = null;

        for (int i = 0; i < bodies.Length; i++)
        {
            rA = bodies[i];
            for (int j = i + 1; j < bodies.Length; j++)
            {
                rB = bodies[j];
                // The joint lives on the lower-index body of each pair.
                sJ = rA.gameObject.AddComponent<SpringJoint>();
                springs.Add(sJ);
                sJ.connectedBody = rB;
                sJ.spring = strength;
                sJ.damper = damping;
                sJ.minDistance = minDis;
                sJ.maxDistance = maxDis;
            }
        }
    }

    /// <summary>
    /// Pushes inspector edits to the springs during play. Before Start the list is empty, so this
    /// does nothing.
    /// </summary>
    void OnValidate()
    {
        SpringJoint sJ = null;
        for (int i = 0; i < springs.Count; i++)
        {
            sJ = springs[i];
            sJ.spring = strength;
            sJ.damper = damping;
            sJ.minDistance = minDis;
            sJ.maxDistance = maxDis;
        }
    }
}
