/*
 * Turns a grabbed handle into a 0 to 1 value along the x axis of the handle's parent. Init records
 * where the handle sits relative to the hand's attach point, Simulate projects that point back
 * each step to get the value, and SyncView moves the handle to match.
 */
using UnityEngine;

public class PhysicalInputSlider : PhysicalInput
{
    public Transform handle;

    [Range(-1f, 1f)]
    public float hOffset;

    public float length = 1f;

    private Vector3 offset;

    private float oldX;

    public override void Init(Hand hand)
    {
        offset = hand.attachPoint.transform.InverseTransformPoint(handle.position);
    }

    public override void Simulate(Hand hand)
    {
        float start = length * hOffset;
        // With length 1 and hOffset -0.5, start is -0.5, so a local x of 0 gives 0.5 and 0.7
        // clamps to 1.
        value = Mathf.Clamp01((handle.transform.parent.InverseTransformPoint(hand.attachPoint.transform.TransformPoint(offset)).x - start) / length);
        float x = start + value * length;
        Tick(hand, length, x, 0);
        base.Simulate(hand);
    }

    public override void SyncView(bool finalized = false)
    {
        base.SyncView(finalized);
        float start = length * hOffset;
        Vector3 localPosition = handle.localPosition;
        localPosition.x = start + value * length;
        handle.localPosition = localPosition;
    }
}
