/*
 * Sets the Rigidbody's centre of mass to a chosen local point at start.
 */
using UnityEngine;

public class CenterOfMass : MonoBehaviour {

	public Vector3 centerOfMass;

	private Rigidbody body;

	// Use this for initialization
	void Start () {
		body = GetComponent<Rigidbody>();

		body.centerOfMass = centerOfMass;
	}
}
