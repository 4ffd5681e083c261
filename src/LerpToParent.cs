/*
 * Eases the object back to its starting local position and rotation each frame while no FixedJoint
 * holds it; a lerpSpeed of 0.5 halves the remaining gap each frame.
 */
using UnityEngine;

public class LerpToParent : MonoBehaviour {
	private Vector3 initPos;
	private Quaternion initRot;
	public float lerpSpeed = 0.5f;

	private void Start() {
		initPos = transform.localPosition;
		initRot = transform.localRotation;
	}

	private void Update() {
		FixedJoint joint = GetComponent<FixedJoint>();
		if (!joint) {
			transform.localPosition = Vector3.Lerp(transform.localPosition, initPos, lerpSpeed);
			transform.localRotation = Quaternion.Lerp(transform.localRotation, initRot, lerpSpeed);
		}
	}
}
