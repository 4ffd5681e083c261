/*
 * A floating number that gets a random, upward-biased push at start and destroys itself after
 * lifeTime seconds.
 */
using UnityEngine;

public class DamageText : MonoBehaviour {

	public float lifeTime = 1f;
	public float force = 20f;

	void Start() {
		Vector3 randForce = UnityEngine.Random.onUnitSphere * force;
		// Taking the absolute y keeps the push pointing level or upward.
		randForce.y = Mathf.Abs(randForce.y);
		GetComponent<Rigidbody>().AddForce(randForce);
	}

	void Update() {
		lifeTime -= Time.deltaTime;
		if(lifeTime <= 0f) {
			Destroy(gameObject);
		}
	}

	void SetText(string text) {
		TextMesh textMesh = GetComponent<TextMesh>();
		textMesh.text = text;
	}

	public void SetText(float value) {
		TextMesh textMesh = GetComponent<TextMesh>();
		textMesh.text = "" + value;
	}
}
