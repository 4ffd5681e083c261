using UnityEngine;
using Valve.VR.InteractionSystem;

/// <summary>
/// Watches a shared value and calls methods on its own GameObject when the value changes:
/// changeFunc, funcName when it turns on (reaches 1) and lowFuncName when it turns off, each with
/// the new value (a receiver may take no parameter). With oncePerFrame the calls go out at most
/// once a frame, with the latest value. It never writes the watched value itself.
/// </summary>
public class PhysicalFuncTrigger : PhysicalInput {
	public string changeFunc, funcName, lowFuncName;
	public bool oncePerFrame = false;

	private bool pending = false;

	public override void Init(Hand hand) {
	}

	public override void Simulate(Hand hand = null) {
	}

	public override void End(Hand hand) {
	}

	public override void SyncView(bool finalized = false) {
		// The first sync inside Watch only seeds oldValue.
		bool first = oldValue == float.PositiveInfinity;
		base.SyncView(finalized);
		if (first) {
			return;
		}
		if (oncePerFrame) {
			pending = true;
		} else {
			Fire();
		}
	}

	void LateUpdate() {
		if (pending) {
			pending = false;
			Fire();
		}
	}

	void Fire() {
		if (value == oldValue) {
			return;
		}
		float previous = oldValue;
		oldValue = value;
		if (!string.IsNullOrEmpty(changeFunc)) {
			gameObject.SendMessage(changeFunc, value, SendMessageOptions.DontRequireReceiver);
		}
		if (value >= 1f && previous < 1f && !string.IsNullOrEmpty(funcName)) {
			gameObject.SendMessage(funcName, value, SendMessageOptions.DontRequireReceiver);
		}
		if (value < 1f && previous >= 1f && !string.IsNullOrEmpty(lowFuncName)) {
			gameObject.SendMessage(lowFuncName, value, SendMessageOptions.DontRequireReceiver);
		}
	}
}
