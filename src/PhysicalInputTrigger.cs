/*
 * Each trigger entry, optionally only by colliders tagged PressButtons, flips the value between 0
 * and 1 and starts simulation with any parent Hand, or null.
 */
using UnityEngine;

public class PhysicalInputTrigger : PhysicalInput
{
	public bool requireButtonPressTag;

	private void OnTriggerEnter(Collider collider)
	{
		if (!requireButtonPressTag || collider.tag == "PressButtons")
		{
			Hand hand = collider.GetComponentInParent<Hand>();
			if (value == 0f)
			{
				value = 1f;
			}
			else
			{
				value = 0f;
			}
			if (hand)
			{
				Tick(hand);
			}
			StartSimulate(hand);
		}
	}
}
