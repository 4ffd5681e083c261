/*
 * Foam blobs that put out any Fire they touch, scale along scaleOverTime over their lifetime, then
 * destroy themselves. On hitting a solid collider, or a foam not already stuck to it, a blob
 * records its pose relative to that object. From then on it follows that object kinematically.
 */
using UnityEngine;

public class ExtinguisherFoam : MonoBehaviour {
	public float lifetime = 10f;
	public AnimationCurve scaleOverTime;
	public Transform scaleTransform;

	private Rigidbody body;
	private float spawnTime;
	private Transform parent;
	private Vector3 anchorPos;
	private Quaternion anchorRot;
	
	void Awake() {
		body = GetComponent<Rigidbody>();
		spawnTime = Time.time;
	}

	void Update() {
		float age = Time.time - spawnTime;
		// The curve is sampled by fraction of lifetime, 0 at spawn and 1 at the end.
		scaleTransform.localScale = Vector3.one * scaleOverTime.Evaluate(age / lifetime);

		body.isKinematic = parent != null;

		if (parent) {
			transform.position = parent.TransformPoint(anchorPos);
			transform.rotation = parent.rotation * anchorRot;
		}

		if (age > lifetime) {
			Destroy(gameObject);
		}
	}

	/// <summary>
	/// Walks the chain of foams this one is stuck to, so a foam does not stick to one that already
	/// hangs from it.
	/// </summary>
	public bool InHierarchy(ExtinguisherFoam foam) {
		if (parent) {
			ExtinguisherFoam foamParent = parent.GetComponent<ExtinguisherFoam>();

			if (foamParent) {
				if (foam == foamParent) {
					return true;
				}
				else {
					return foamParent.InHierarchy(foam);
				}
			}
		}

		return false;
	}

	void OnTriggerEnter(Collider collider) {
		Fire fire = collider.GetComponentInChildren<Fire>();

		if (fire) {
			fire.Extinguish();
		}

		ExtinguisherFoam foam = collider.GetComponent<ExtinguisherFoam>();

		if (!collider.isTrigger || (foam && !foam.InHierarchy(this))) {
			parent = collider.transform;
			anchorPos = parent.InverseTransformPoint(transform.position);
			anchorRot = Quaternion.Inverse(parent.rotation) * transform.rotation;
		}
	}
}
