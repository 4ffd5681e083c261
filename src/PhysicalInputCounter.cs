/*
 * Tracks a count through Increment and Decrement and lerps the watched value to 1 at or above
 * highCount and to 0 at or below lowCount; counts in between change nothing.
 */
using UnityEngine;
using Valve.VR.InteractionSystem;

public class PhysicalInputCounter : PhysicalInput {
	public int lowCount = 0;
	public int highCount = 1;
	public int count = 0;
	public bool clampNegative = false;
	public float lerpSpeed = 0.01f;
	/// <summary>
	/// -1 matches neither target, so the first lerp always starts; later calls with the same target
	/// do not restart the coroutine.
	/// </summary>
	float lerpTarget = -1f;

	public void Increment() {
		count++;
		CheckCount();
	}

	public void Decrement() {
		count--;
		if (clampNegative)
			count = Mathf.Max(0, count);
		CheckCount();
	}

	void CheckCount() {
		if (count >= highCount) {
			LerpToValue(1f);
		} else if (count <= lowCount)
			LerpToValue(0f);
	}

	void LerpToValue(float targetValue) {
		if (lerpTarget != targetValue) {
			lerpTarget = targetValue;
			StopAllCoroutines();
			StartCoroutine(watchedValue.LerpToValue(targetValue, lerpSpeed));
		}
	}
}
