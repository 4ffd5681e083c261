/*
 * Keeps an object snapped to its parent until a FixedJoint holds it, then detaches it into the
 * world at a matching scale. It reattaches the object when it touches its original parent's
 * collider.
 */
using UnityEngine;

public class LockToParent : MonoBehaviour {
	private Rigidbody body;
	private Transform parent;
	public float lerpSpeed = 0.5f;
	public Transform scaleRef;
	public bool isKinematic;
	private Vector3 minScale = Vector3.one * 0.0001f;
	private bool locked = true;

	private void Start() {
		body = GetComponent<Rigidbody>();
		parent = transform.parent;
	}

	private void Update() {
		FixedJoint joint = GetComponent<FixedJoint>();
		// Once unlocked, the object stays free even after the joint is gone, until OnTriggerEnter
		// locks it again.
		if (!joint && locked) {
			transform.localPosition = Vector3.Lerp(transform.localPosition, Vector3.zero, lerpSpeed);
			transform.localRotation = Quaternion.Lerp(transform.localRotation, Quaternion.identity, lerpSpeed);
			transform.localScale = Vector3.one;
		}
		else {
			locked = false;
			body.isKinematic = isKinematic;
			transform.parent = null;
			// manual scale ref is preferred in case it isn't the parent
			if (scaleRef) {
				if (transform.lossyScale != scaleRef.lossyScale) {
					// With no parent, localScale is the world scale, so copying lossyScale keeps
					// the size, and minScale stops a zero scale.
					transform.localScale = Vector3.Max(scaleRef.lossyScale, minScale);
				}
			}
			else if (parent) {
				if (transform.lossyScale != parent.lossyScale) {
					transform.localScale = Vector3.Max(parent.lossyScale, minScale);
				}
			}
		}
	}

	private void OnTriggerEnter(Collider collider) {
		if (collider.transform == parent) {
			FixedJoint joint = GetComponent<FixedJoint>();
			Destroy(joint);
			if (!isKinematic) {
				body.isKinematic = true;
			}
			transform.parent = parent;
			locked = true;
		}
	}
}
