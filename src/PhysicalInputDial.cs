/*
 * Turns the twist of a grabbing hand into a dial angle, inverted so value is 1 at minRot and 0 at
 * maxRot. Directions are the dial's right and forward vectors expressed in hand space. Each
 * Simulate adds the signed angle since the last call to rot and clamps it, and SyncView turns the
 * handle about local z.
 */
using UnityEngine;
using Valve.VR.InteractionSystem;

public class PhysicalInputDial : PhysicalInput {
	public Transform handle;
	public float minRot = 0f;
	public float maxRot = 360f;

	private float rot = float.NegativeInfinity;
	private float oldRot;
	private Vector3 oldDir;
	private Vector3 forward;

	void Start() {
		rot = Mathf.Max(rot, minRot);
		oldRot = rot;
	}

	public override void Init(Hand hand) {
		oldDir = hand.transform.InverseTransformDirection(this.transform.right).normalized;
		forward = Vector3.Cross(oldDir, hand.transform.InverseTransformDirection(this.transform.forward)).normalized;
	}

	public override void Simulate(Hand hand) {
		Vector3 dir = hand.transform.InverseTransformDirection(this.transform.right).normalized;

		float side = Mathf.Sign(Vector3.Dot(forward, dir));
		float dot = Mathf.Clamp(Vector3.Dot(oldDir, dir), -1, 1);
		float ang = Mathf.Rad2Deg * Mathf.Acos(dot) * side;
		rot += ang;

		// Unlike the levers, the reference direction always advances, so turning back from a limit
		// moves the dial at once.
		rot = Mathf.Clamp(rot, minRot, maxRot);

		// With range 0..270 and rot 90, value is 1 - 1/3, about 0.667.
		value = 1f - (rot - minRot) / (maxRot - minRot);

		oldDir = dir;
		forward = Vector3.Cross(oldDir, hand.transform.InverseTransformDirection(this.transform.forward)).normalized;

		Tick(hand, minRot, maxRot, rot);
		base.Simulate(hand);
	}

	public override void SyncView(bool finalized = false) {
		base.SyncView(finalized);

		rot = minRot + (maxRot - minRot) * (1f - value);
		handle.localEulerAngles = new Vector3(0, 0, rot);
	}
}
