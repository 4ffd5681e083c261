/*
 * Sets its value to 1 while a rigidbody tagged triggerTag sits inside the trigger at exactly this
 * transform's position, and back to 0 when that remembered collider leaves.
 */
using UnityEngine;

public class PhysicalPlacementChecker : PhysicalInput
{
	public string triggerTag;

	private Collider triggerer;

	private void OnTriggerStay(Collider collider)
	{
		Rigidbody attachedRigidbody = collider.attachedRigidbody;
		if (attachedRigidbody && attachedRigidbody.tag == triggerTag && attachedRigidbody.transform.position == transform.position)
		{
			triggerer = collider;
			Hand hand = collider.GetComponentInParent<Hand>();
			value = 1f;
			if (hand)
			{
				Tick(hand);
			}
			StartSimulate(hand);
		}
	}

	private void OnTriggerExit(Collider collider)
	{
		// Exits by any other collider are ignored.
		if (collider == triggerer)
		{
			Hand hand = collider.GetComponentInParent<Hand>();
			value = 0f;
			if (hand)
			{
				Tick(hand);
			}
			StartSimulate(hand);
		}
	}
}
