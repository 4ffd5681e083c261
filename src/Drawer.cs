/*
 * Slides a drawer along its local z between 0 and maxZ with MovePosition each physics step,
 * following a body held through a FixedJoint. When the joint first appears, the grab point's local
 * position is recorded. The drawer then moves by how far that point has drifted since, sending a
 * haptic pulse after each unit of travel.
 */
using UnityEngine;

public class Drawer : MonoBehaviour {
	public float maxZ = 10f;
	public float closeThreshold = 6f;
	public float closeSpeed = 1f;

	private GameObject go;
	private Rigidbody body;

	private Vector3 initPos;
	private Vector3 jointPos;
	private bool jointSet = false;

	private float zVel = 0;
	private float oldZ = 0;

	void Start() {
		body = GetComponent<Rigidbody>();
		initPos = transform.localPosition;
		oldZ = transform.localPosition.z;
	}

	void FixedUpdate() {
		Vector3 newPos = initPos;
		newPos.z = transform.localPosition.z;

		FixedJoint joint = GetComponent<FixedJoint>();
		if (joint) {
			if (!jointSet) {
				jointPos = transform.InverseTransformPoint(joint.connectedBody.position);
				jointSet = true;
			}

			Vector3 offset = transform.InverseTransformPoint(joint.connectedBody.position) - jointPos;
			zVel = offset.z;
		}
		else {
			jointSet = false;
			// Let go, the drawer stays where the hand left it.
			zVel = 0;
		}

		newPos.z += zVel;
		// Clamps the position: z 12 with maxZ 10 becomes 10, and any negative z becomes 0.
		newPos.z = Mathf.Max(Mathf.Min(newPos.z, maxZ), 0);

		if (joint && Mathf.Abs(newPos.z - oldZ) > 1f) {
			oldZ = newPos.z;

			Hand hand = joint.connectedBody.GetComponentInParent<Hand>();

			if (hand) {
				hand.TriggerHapticPulse(500);
			}
		}

		newPos = transform.parent.TransformPoint(newPos);

		body.MovePosition(newPos);
	}
}
