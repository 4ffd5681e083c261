using UnityEngine;

/// <summary>
/// Something that catches fire: heat adds up until ignitionHeat, then a fire is lit once where the
/// heat came from, parented to the burning object.
/// </summary>
public class Flammable : MonoBehaviour {
	public Fire fire;
	public Fire firePrefab;
	public float ignitionHeat = 1f;

	private float heat = 0f;

	public void Heat(float amount, Vector3 pos) {
		heat += amount;
		if (heat >= ignitionHeat) {
			Ignite(pos);
		}
	}

	public void Ignite() {
		Ignite(transform.position);
	}

	public virtual void Ignite(Vector3 pos) {
		if (!fire) {
			if (!firePrefab) {
				firePrefab = Resources.Load<Fire>("Fire");
			}
			fire = Instantiate(firePrefab, pos, Quaternion.identity);
			fire.transform.parent = transform;
		}
	}
}
