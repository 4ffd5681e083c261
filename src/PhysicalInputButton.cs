/*
 * Push button driven by trigger contact. The first enabled collider tagged PressButtons or one of
 * additionalTags becomes the touching collider, and its depth below the button's rest position
 * sets level 0..1. Simulate turns level into value with hysteresis, as a momentary or a toggle
 * button, and SyncView moves the button to match level. A one-second Invoke, rescheduled on each
 * stay event, releases the button if the touching collider has become disabled.
 */
using UnityEngine;
using System.Collections.Generic;
using Valve.VR.InteractionSystem;

public class PhysicalInputButton : PhysicalInput {
	public Transform button;
	public float travelDistance = 1f;
	public bool toggle = false;
	public List<string> additionalTags = new List<string>();
	private Collider touchCollider;
	bool touchSet = false;
	private bool pressed = false;
	private float level = 0f;

	public override void Simulate(Hand hand = null) {
		// A press registers only at full depth.
		if (level >= 1f) {
			if (!toggle)
				value = 1f;
			// The pressed latch makes the toggle flip and the haptic tick happen once per press.
			if (!pressed) {
				pressed = true;
				if (toggle) value = (value == 0 ? 1 : 0);
				// Simulate is called without a hand, so it is found among the touching collider's
				// parents.
				hand = touchCollider.GetComponentInParent<Hand>();
				if (hand) Tick(hand, 1000);
			}
		} else if (level <= 0.75f) { // prevent flickering near threshold
			pressed = false;
			if (!toggle)
				value = 0f;
		}

		base.Simulate();
	}

	void OnTriggerEnter(Collider collider) {
		if (!touchSet && collider.enabled) {
			if (collider.tag == "PressButtons" || additionalTags.Contains(collider.tag)) {
				touchCollider = collider;
				touchSet = true;
				CancelInvoke("CheckForCollider");
			}
		}
	}

	void OnTriggerExit(Collider collider) {
		if (collider == touchCollider) {
			touchCollider = null;
			touchSet = false;
			// Level 0 releases a momentary button in Simulate before End finalizes the value.
			level = 0f;
			Simulate();
			End(null);
			CancelInvoke("CheckForCollider");
		}
	}

	void OnTriggerStay(Collider collider) {
		if (collider == touchCollider) {
			Vector3 local = button.transform.parent.InverseTransformPoint(collider.transform.position);
			// Y goes negative as the button is pushed in: travelDistance 0.02 and y -0.01 give
			// level 0.5.
			level = Mathf.Clamp01(local.y / -travelDistance);
			Simulate();

			CancelInvoke("CheckForCollider");
			Invoke("CheckForCollider", 1f);
		}
	}

	void CheckForCollider() {
		if (touchCollider && !touchCollider.enabled) {
			OnTriggerExit(touchCollider);
		}
	}

	public override void SyncView(bool finalized = false) {
		base.SyncView(finalized);

		Vector3 localPos = new Vector3(0f, level * -travelDistance, 0f);
		button.localPosition = localPos;
	}
}
