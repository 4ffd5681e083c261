/*
 * Keeps a 0 to 1 value shared by a set of PhysicalInput watchers, optionally split into steps and
 * locked by a key input. Set clamps the value, derives the step and calls SyncView on each live
 * watcher. FinalizeValue and the two coroutines snap the value onto its step and end with a
 * finalized sync.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class PhysicalInputValue
{
	[Range(0f, 1f)]
	public float value;

	public int step;

	public PhysicalInput key;

	public bool invertKey;

	public bool floor = false;

	/// <summary>
	/// -1 means continuous; otherwise it holds the number of intervals, one less than the step
	/// count.
	/// </summary>
	private int _steps = -1;

	[Range(0.001f, 1f)]
	public float lerpSpeed = 0.25f;

	private HashSet<PhysicalInput> inputs = new HashSet<PhysicalInput>();

	public int steps => _steps;

	private float stepSize => (steps <= 0) ? 0f : (1f / steps);

	public string name
	{
		get
		{
			// Returns the name of whichever input the set yields first, or "unnamed" when the set
			// is empty.
			foreach (PhysicalInput input in inputs)
			{
				return input.name;
			}
			return "unnamed";
		}
	}

	/// <summary>
	/// The value is unlocked only while the key's value is 0, or 1 with invertKey; with no key it
	/// is never locked.
	/// </summary>
	public bool locked => key && !(key.value == (invertKey ? 1 : 0));

	public PhysicalInputValue(float newValue = 0f, int newSteps = 0)
	{
		value = newValue;
		UpdateStepCount(newSteps);
	}

	public void UpdateStepCount(int newSteps)
	{
		if (newSteps > 0)
		{
			// Five steps give 4 intervals and a stepSize of 0.25; Set then re-derives step for the
			// current value.
			_steps = newSteps - 1;
			Set(value);
		}
	}

	public float Range(float min, float max)
	{
		return min + (max - min) * value;
	}

	private void SyncInputs(bool finalized = false)
	{
		foreach (PhysicalInput input in inputs)
		{
			if (input)
			{
				input.SyncView(finalized);
			}
		}
	}

	public void Set(float newValue)
	{
		if (!locked)
		{
			value = Mathf.Clamp01(newValue);
			// Set does not snap the value itself; with no steps, step is just 0 or 1.
			step = Mathf.RoundToInt(value);
			if (steps >= 0)
			{
				step = Mathf.RoundToInt(value / stepSize);
			}
			SyncInputs();
		}
	}

	public void FinalizeValue()
	{
		if (steps >= 0)
		{
			step = Mathf.RoundToInt(value / stepSize);
			// With stepSize 0.25, a value of 0.6 gives step 2 and snaps to 0.5.
			value = step * Mathf.Min(1f, stepSize);
		}
		SyncInputs(finalized: true);
	}

	public IEnumerator LerpFinalizeValue()
	{
		while (locked)
		{
			yield return null;
		}
		if (steps >= 0)
		{
            step = floor ? Mathf.FloorToInt(value / stepSize) : Mathf.RoundToInt(value / stepSize);
            float targetValue = step * Mathf.Min(1f, stepSize);
			// Each frame closes lerpSpeed of the remaining gap. The value is written directly, so
			// the lock is waited on only before easing starts.
			while (Mathf.Abs(targetValue - value) > 0.0001f)
			{
				value = Mathf.Lerp(value, targetValue, lerpSpeed);
				SyncInputs();
				yield return null;
			}
			value = targetValue;
		}
		SyncInputs(finalized: true);
	}

	public IEnumerator LerpToValue(float newValue, float lerpSpeed = 0.01f)
	{
		float targetValue = newValue;
		if (steps >= 0)
		{
			step = Mathf.RoundToInt(newValue / stepSize);
			targetValue = step * Mathf.Min(1f, stepSize);
		}
		float t = 0f;
		while (Mathf.Abs(targetValue - value) > 0.0001f)
		{
			// Easing restarts from the current value each frame, and t reaches 1 after 1/lerpSpeed
			// frames (100 at 0.01), where SmoothStep returns the target.
			value = Mathf.SmoothStep(value, targetValue, t);
			t += lerpSpeed;
			SyncInputs();
			yield return null;
		}
		value = targetValue;
		SyncInputs(finalized: true);
	}

	public void AddInput(PhysicalInput input)
	{
		inputs.Add(input);
	}

	public void AddInput(PhysicalInput[] input)
	{
		for (int i = 0; i < input.Length; i++)
		{
			inputs.Add(input[i]);
		}
	}

	public void RemoveInput(PhysicalInput input)
	{
		inputs.Remove(input);
	}

	public void RemoveInput(PhysicalInput[] input)
	{
		for (int i = 0; i < input.Length; i++)
		{
			inputs.Remove(input[i]);
		}
	}

	public static float operator +(PhysicalInputValue a, float b)
	{
		return a.value + b;
	}

	public static float operator +(float b, PhysicalInputValue a)
	{
		return a.value + b;
	}

	public static float operator *(PhysicalInputValue a, float b)
	{
		return a.value * b;
	}

	public static float operator *(float b, PhysicalInputValue a)
	{
		return a.value * b;
	}

	public static implicit operator float(PhysicalInputValue a)
	{
		return a.value;
	}

	public static implicit operator bool(PhysicalInputValue a)
	{
		return a.value == 1f;
	}
}
