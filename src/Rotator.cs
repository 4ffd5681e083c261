/*
 * Each frame turns the object about axis by a curve value sampled at game time, either adding it
 * per frame or setting it absolutely.
 */
using UnityEngine;

public class Rotator : MonoBehaviour {
	public bool absolute;
	public AnimationCurve speed;
	public bool randomSpeed;
	public Vector3 axis = Vector3.forward; 
	private float speedScale = 1;

	void Start() {
		if (randomSpeed) {
			// The magnitude runs from 0.25 to 1; the integer Range(0, 2) yields 0 or 1, making the
			// sign +1 or −1.
			speedScale = (0.25f + UnityEngine.Random.Range(0, 0.75f)) * (1 - UnityEngine.Random.Range(0, 2) * 2);
		}
	}
	
	void Update() {
		var value = speed.Evaluate(Time.time) * speedScale;
		if (!absolute) {
			transform.Rotate(axis, value, Space.Self);
		} else {
			transform.localRotation = Quaternion.AngleAxis(value, axis);
		}
	}
}
