/*
 * While the primary use is held, sprays foam bodies from the nozzle at most fireRate times per
 * second, each with a random spin.
 */
using UnityEngine;

public class Extinguisher : MonoBehaviour {
	private float prevTime;

	public Rigidbody foamPrefab;
	public Transform nozzle;
	public float foamSpeed = 5f;
	public float fireRate = 2f;

	public void UsePrimaryContinuous() {
		UsePrimaryContinuous(null);
	}

	public void UsePrimaryContinuous(Hand hand) {
		// With fireRate 2, shots are at least 0.5 seconds apart.
		if (Time.time - prevTime >= 1f / fireRate) {
			prevTime = Time.time;

			Rigidbody foam = Instantiate(foamPrefab);
			foam.position = nozzle.position;
			foam.rotation = Random.rotation;
			foam.velocity = nozzle.forward * foamSpeed;
			foam.angularVelocity = Random.insideUnitSphere * 10f;
		}
	}

	public void UseSecondary(Hand hand) {
	}
}
