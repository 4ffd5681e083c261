/*
 * A flammable object that explodes the first time it ignites. It spawns fire and explosion
 * prefabs, counts the explosion in stats and, when destroy is set, removes itself. A hit whose
 * closing speed along the contact normal reaches explodeSpeed ignites it.
 */
using UnityEngine;

public class Explosive : Flammable {
	public Transform explosionPrefab;
	public float explodeSpeed = 10f;
	public bool destroy = true;

	public override void Ignite(Vector3 pos) {
		if (!fire) {
			fire = Instantiate(firePrefab);
			fire.transform.position = pos;
			fire.transform.parent = transform;
			Instantiate(explosionPrefab, transform.position, transform.rotation);
			Stats.IncrementStat("explosionCount", 1);

			if (destroy) {
				Destroy(gameObject);
			}
		}
	}

	public void OnCollisionEnter(Collision collision) {
		ContactPoint contact = collision.contacts[0];
		float dot = Vector3.Dot(collision.relativeVelocity, contact.normal);

		if (dot >= explodeSpeed) {
			Ignite();
		}
	}
}
