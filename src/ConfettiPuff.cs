/*
 * Destroys its GameObject once the lifetime countdown reaches zero.
 */
using UnityEngine;

public class ConfettiPuff : MonoBehaviour {

	public float lifetime = 5f;

	void FixedUpdate() {
		lifetime -= Time.deltaTime;
		if(lifetime <= 0f) {
			Destroy(gameObject);
		}
	}
}
