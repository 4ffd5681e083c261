/*
 * Adds drive to Wheel: after the base rolling and brake step, a powered and accelerating
 * Locomotive pushes the parent body forward at this wheel.
 */
using UnityEngine;

public class WheelPowered : Wheel
{
    public int solverIterations;
    protected Locomotive train;
    public override void Awake()
    {
        train = GetComponentInParent<Locomotive>();

        base.Awake();
        if (body && solverIterations > 0) { body.solverIterations = solverIterations; }
    }
    public override void Simulate()
    {
        base.Simulate();
        if (train.powered && train.accelerating)
        {
            // The brake scales drive down: brakeForce 0.25 leaves 75% of wheelAcceleration.
            Vector3 force = parentBody.transform.forward * train.wheelAcceleration * (1.0f - train.brakeForce.value);
            parentBody.AddForceAtPosition(force, transform.position, ForceMode.Acceleration);
        }
    }
}
