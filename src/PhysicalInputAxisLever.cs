/*
 * Turns hand motion around a configurable axis into a lever angle between minRot and maxRot,
 * mapped to value 0..1. Init records where the grip sits relative to the hand and the starting
 * direction; each Simulate adds the signed angle between the previous and the current direction to
 * rot.
 */
using UnityEngine;
using Valve.VR.InteractionSystem;

public class PhysicalInputAxisLever : PhysicalInput {
	public Transform handle;
	public Transform grip;

	public float minRot = 0f;
	public float maxRot = 360f;
	public Vector3 axis = Vector3.right;

	/// <summary>
	/// NegativeInfinity lets Start raise rot to minRot through Max.
	/// </summary>
	private float rot = float.NegativeInfinity;
	private float oldRot;
	private Vector3 oldDir;
	private Vector3 forward;
	private Vector3 gripPos;

	void Start() {
		rot = Mathf.Max(rot, minRot);
		oldRot = rot;
	}

	private Vector3 GetDir(Vector3 grabPos) {
		Vector3 local;
		// When the handle is this object, the parent's space is used, so the handle's own rotation
		// from SyncView does not feed back into the measurement.
		if (handle != this.transform) {
			local = this.transform.InverseTransformPoint(grabPos);
		} else {
			Transform ruler = this.transform.parent;
			local = (ruler ? ruler.InverseTransformPoint(grabPos) : grabPos);
		}
		return Vector3.ProjectOnPlane(local, axis).normalized;
	}

	public override void Init(Hand hand) {
		// Stores the grip in attach-point space so the tracked point keeps the grip's offset from
		// the hand; without a grip the attach point itself is used.
		gripPos = (grip ? hand.attachPoint.transform.InverseTransformPoint(grip.position) : Vector3.zero);
		oldDir = GetDir(hand.attachPoint.transform.TransformPoint(gripPos));
		forward = Vector3.Cross(axis, oldDir);
	}

	public override void Simulate(Hand hand) {
		Vector3 dir = GetDir(hand.attachPoint.transform.TransformPoint(gripPos));

		// Acos gives only the size of the angle; the sign of the dot with forward (axis × oldDir)
		// gives its direction.
		float side = Mathf.Sign(Vector3.Dot(forward, dir));
		float dot = Mathf.Clamp(Vector3.Dot(oldDir, dir), -1, 1);
		float ang = Mathf.Rad2Deg * Mathf.Acos(dot) * side;
		rot += ang;

		// The reference direction moves only inside the range, so past a limit the lever stays put
		// until the hand comes back.
		if ((minRot < rot && rot < maxRot)) {
			oldDir = dir;
			forward = Vector3.Cross(axis, oldDir);
		}
		rot = Mathf.Clamp(rot, minRot, maxRot);

		// minRot 0, maxRot 90 and rot 45 give 0.5.
		value = (rot - minRot) / (maxRot - minRot);

		Tick(hand, minRot, maxRot, rot);
		base.Simulate(hand);
	}

	public override void SyncView(bool finalized = false) {
		base.SyncView(finalized);

		rot = minRot + (maxRot - minRot) * value;
		handle.localRotation = Quaternion.AngleAxis(rot, axis);
	}
}
