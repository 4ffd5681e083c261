/*
 * Counts colliders passed to AddOrRemove and lerps the watched value to 1 when the count reaches
 * highCount and back to 0 when it reaches lowCount.
 */
using UnityEngine;
using System.Collections.Generic;
using Valve.VR.InteractionSystem;

public class PhysicalInputColliderCounter : PhysicalInput {
	public int lowCount = 0;
	public int highCount = 1;
	public float lerpSpeed = 0.01f;
	List<Collider> colliders = new List<Collider>();
	private bool highSet = false;

	void Start() {
	}

	public void AddOrRemove(Collider collider) {
		// A second call with the same collider removes it again.
		if (!colliders.Remove(collider)) {
			colliders.Add(collider);
		}

		// The highSet latch makes each transition fire once; the counts are compared with exact
		// equality.
		if (!highSet && colliders.Count == highCount) {
			highSet = true;
			LerpToValue(1f);
		} else if (highSet && colliders.Count == lowCount) {
			highSet = false;
			LerpToValue(0f);
		}
	}

	void LerpToValue(float targetValue) {
		StopAllCoroutines();
		StartCoroutine(watchedValue.LerpToValue(targetValue, lerpSpeed));
	}
}
