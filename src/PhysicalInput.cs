/*
 * Base component that ties a physical VR control to a shared PhysicalInputValue and gives tick
 * feedback. Watch registers it with one value. Subclasses use state set up in Init during later
 * Simulate calls, compute value from the hand, and call base.Simulate to push it into the watched
 * value. SyncView copies the watched value back into value and the visual. The Tick overloads turn
 * a range into a step size and fire a haptic pulse, plus an optional sound, each time the value
 * moves one step.
 */
using UnityEngine;
using Valve.VR.InteractionSystem;

public class PhysicalInput : MonoBehaviour {
	public static ushort defaultTickDuration = 500;

	public float value = 0;
	public float tickDelta = 1f;
	public ushort tickDuration = 500;
	public bool overrideStepTicks = false;
	public AudioClip tickSound;
	protected PhysicalInputValue watchedValue;
	/// <summary>
	/// PositiveInfinity marks "never synced"; the first SyncView with a watched value replaces it
	/// with that value.
	/// </summary>
	protected float oldValue = float.PositiveInfinity;
	protected float oldTickValue;

	/// <summary>
	/// Detaches from the previous value before attaching, so passing null only detaches;
	/// SyncView(true) then pulls the new value's current state at once.
	/// </summary>
	public void Watch(PhysicalInputValue newValue) {
		if (watchedValue != null) {
			watchedValue.RemoveInput(this);
			watchedValue = null;
		}
		if (newValue != null) {
			watchedValue = newValue;
			newValue.AddInput(this);
			this.SyncView(true);
		}
	}

	public PhysicalInputValue GetWatched() {
		return watchedValue;
	}

	public virtual void Init(Hand hand) {
		StopAllCoroutines();
	}

	public void StartSimulate(Hand hand = null) {
		// A locked watched value ignores all input from this control.
		if (watchedValue == null || !watchedValue.locked) {
			Simulate(hand);
		}
	}

	public virtual void Simulate(Hand hand = null) {
		StopAllCoroutines();

		if (watchedValue != null) {
			watchedValue.Set(value);
		} else {
			SyncView();
		}
	}

	public virtual void End(Hand hand) {
		StopAllCoroutines();

		// Coroutines cannot start on an inactive object, so in that case the value is finalized
		// immediately instead of lerped.
		if (gameObject.activeInHierarchy) {
			if (watchedValue != null) {
				StartCoroutine(watchedValue.LerpFinalizeValue());
			}
		} else if (watchedValue != null) {
			watchedValue.FinalizeValue();
		}
	}

	public virtual void SyncView(bool finalized = false) {
		if (watchedValue != null) {
			value = watchedValue.value;
			if (oldValue == float.PositiveInfinity)
				oldValue = value;
		}
	}

	/// <summary>
	/// Shifts the range to start at zero: min 30, max 120, new 60 gives length 90 and position 30.
	/// </summary>
	public virtual void Tick(Hand hand, float minValue, float maxValue, float newValue, ushort duration = 0) {
		duration = (duration == 0 ? tickDuration : duration);
		Tick(hand, maxValue - minValue, newValue - minValue, duration);
	}

	public virtual void Tick(Hand hand, float length, float newValue, ushort duration = 0) {
		duration = (duration == 0 ? tickDuration : duration);

		// With steps set on the watched value, one tick per step: a 0..90 range with 3 steps ticks
		// every 30 units. Zero or negative steps fall back to tickDelta.
		float tickStep = (!overrideStepTicks && watchedValue != null && watchedValue.steps > 0)
			? length / watchedValue.steps
			: tickDelta;

		// Compares against the position of the last tick, not the last frame, so slow motion
		// builds up until a whole step is covered.
		if (Mathf.Abs(newValue - oldTickValue) >= tickStep) {
			Tick(hand, duration);
			oldTickValue = newValue;
		}
	}

	public virtual void Tick(Hand hand, ushort duration = 0) {
		duration = (duration == 0 ? tickDuration : duration);
		hand.TriggerHapticPulse(duration);

		if (tickSound) {
			OneShotAudio.PlayAtPosition(tickSound, transform.position, 1f, 1f);
		}
	}
}
