/*
 * Gives value 1 when every condition's value is at least 1 and 0 otherwise, checked every frame;
 * the empty Init and SyncView leave Update as its only driver.
 */
using UnityEngine;
using Valve.VR.InteractionSystem;

public class PhysicalInputAND : PhysicalInput {
	public PhysicalInput[] conditions;
	public bool state = false;

	public override void Init(Hand hand) {
	}

	public override void SyncView(bool finalized = false) {
	}

	public void Update() {
		bool allPressed = true;
		foreach (PhysicalInput input in conditions) {
			if (input.value < 1f) {
				allPressed = false;
				break;
			}
		}
		// Only changes are pushed, so the watched value is not set again every frame.
		if (state != allPressed) {
			state = allPressed;
			value = (state ? 1 : 0);
			StartSimulate();
		}
	}
}
