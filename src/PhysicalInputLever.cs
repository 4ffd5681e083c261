/*
 * Works the same way as the axis lever, but rotation is fixed about local x and the hand's attach
 * point is tracked directly, with no grip offset. Value 0..1 maps to minRot..maxRot, and SyncView
 * writes it as the handle's x Euler angle.
 */
using UnityEngine;
using Valve.VR.InteractionSystem;

public class PhysicalInputLever : PhysicalInput {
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

	private Vector3 GetDir(Vector3 grabPos) {
		Vector3 local;
		// Uses the parent's space when the handle is this object, so the lever's own rotation does
		// not change the measured direction.
		if (handle != this.transform) {
			local = this.transform.InverseTransformPoint(grabPos);
		} else {
			local = (this.transform.parent ? this.transform.parent.InverseTransformPoint(grabPos) : grabPos);
		}
		// Only the part of the direction perpendicular to the x axis counts.
		return Vector3.ProjectOnPlane(local, Vector3.right).normalized;
	}

	public override void Init(Hand hand) {
		oldDir = GetDir(hand.attachPoint.position);
		forward = Vector3.Cross(Vector3.right, oldDir);
	}

	public override void Simulate(Hand hand) {
		Vector3 dir = GetDir(hand.attachPoint.position);

		float side = Mathf.Sign(Vector3.Dot(forward, dir));
		float dot = Mathf.Clamp(Vector3.Dot(oldDir, dir), -1, 1);
		float ang = Mathf.Rad2Deg * Mathf.Acos(dot) * side;
		rot += ang;

		// Past a limit the reference direction is held, so the hand must come back into range
		// before the lever follows.
		if ((minRot < rot && rot < maxRot)) {
			oldDir = dir;
			forward = Vector3.Cross(Vector3.right, oldDir);
		}
		rot = Mathf.Clamp(rot, minRot, maxRot);

		// With range 0..180 and rot 45, value is 0.25.
		value = (rot - minRot) / (maxRot - minRot);

		Tick(hand, minRot, maxRot, rot);
		base.Simulate(hand);
	}

	public override void SyncView(bool finalized = false) {
		base.SyncView(finalized);

		rot = minRot + (maxRot - minRot) * value;
		handle.localEulerAngles = new Vector3(rot, 0, 0);
	}
}
