/*
 * Resets the pinata scene once per press of the reset input. At value 1 it destroys every Pinata
 * and Candy, restores the stick's starting pose and spawns a new pinata whose joint is attached to
 * the anchor.
 */
using UnityEngine;

public class PinataResetButton : MonoBehaviour
{
	public PhysicalInput reset;

	public GameObject pinata;

	public Rigidbody pinataAnchor;

	public Transform stick;

	private Vector3 stickPos;

	private Quaternion stickRot;

	private bool resetReady = true;

	private void Start()
	{
		stickPos = stick.position;
		stickRot = stick.rotation;
	}

	private void Update()
	{
		if (!reset)
		{
			return;
		}
		if (reset.value == 1f)
		{
			if (resetReady)
			{
				resetReady = false;
				Pinata[] pinatas = Object.FindObjectsOfType<Pinata>();
				foreach (Pinata existing in pinatas)
				{
					Object.Destroy(existing.gameObject);
				}
				Candy[] candies = Object.FindObjectsOfType<Candy>();
				foreach (Candy candy in candies)
				{
					Object.Destroy(candy.gameObject);
				}
				stick.position = stickPos;
				stick.rotation = stickRot;
				GameObject newPinata = Object.Instantiate(pinata);
				ConfigurableJoint joint = newPinata.GetComponent<ConfigurableJoint>();
				if (joint)
				{
					joint.connectedBody = pinataAnchor;
				}
			}
		}
		else if (reset.value < 0.5f)
		{
			// The button re-arms only after the value falls below 0.5, so values between 0.5 and 1
			// neither fire nor re-arm it.
			resetReady = true;
		}
	}
}
