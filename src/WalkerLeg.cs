/*
 * A Wheel that doesn't roll but turns its wheel body to the Walker's phase for its side plus
 * cycleOffset. It always reports touching the rail.
 */
using UnityEngine;

public class WalkerLeg : Wheel {
    
    public Rigidbody wheel;
    public float cycleOffset;
    public bool leftLeg;
    public Vector3 axis = Vector3.right;
    Walker walker;
    Quaternion initRot;

    public override void Awake() {
        walker = GetComponentInParent<Walker>();
        initRot = transform.localRotation;
    }

    public override void Simulate() {
        touchedRail = true;
        var phase = cycleOffset + (leftLeg ? walker.cycleLeft : walker.cycleRight);
        if (wheel) {
            // One full turn per unit of phase, so a phase of 0.25 gives 90° about axis.
            wheel.transform.localRotation = Quaternion.AngleAxis(phase * 360f, axis);
        }
    }
}
