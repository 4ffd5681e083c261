/*
 * Maps hand movement along a local axis to value 0..1 and places the handle at axis*value plus the
 * offset. Init stores the grab point and the value at grab time; Simulate adds the projected
 * movement to that starting value, so the handle keeps its place relative to the hand.
 */
using UnityEngine;
using Valve.VR.InteractionSystem;

public class PhysicalInputAxisSlider : PhysicalInput {
	public Transform handle;
	public Vector3 offset = new Vector3(0f, 0f, 0f);
	public Vector3 axis = new Vector3(1f, 0f, 0f);
	protected Vector3 grabStart;

	protected float initValue;
	protected float oldDis;

	protected float axisLength;
	protected Vector3 axisOffset;

	public virtual void Awake() {
		axisLength = axis.magnitude;
		// The offset is given in units of the axis length.
		axisOffset = offset * axisLength;
	}

	public override void Init(Hand hand) {
		axisLength = axis.magnitude;
		axisOffset = offset * axisLength;
		grabStart = handle.parent.InverseTransformPoint(hand.attachPoint.transform.position) + axisOffset;
		initValue = value;
	}

	public override void Simulate(Hand hand) {
		Vector3 delta = handle.parent.InverseTransformPoint(hand.attachPoint.transform.position) - grabStart + axisOffset;
		float dot = Vector3.Dot(delta.normalized, axis.normalized);
		// Magnitude times the cosine is the projection on the axis: axis length 2, initValue 0.25
		// and a move of 0.5 along it give dis 1 and value 0.5.
		float dis = axisLength * initValue + delta.magnitude * Vector3.Dot(delta.normalized, axis.normalized);

		value = Mathf.Clamp01(dis / axisLength);
		// Recomputed from the clamped value so ticks stop at the ends.
		dis = axisLength * value;

		Tick(hand, axisLength, dis);
		base.Simulate(hand);
	}

	public override void SyncView(bool finalized = false) {
		base.SyncView(finalized);

		Vector3 pos = (axis * value + axisOffset);
		handle.localPosition = pos;
	}
}
