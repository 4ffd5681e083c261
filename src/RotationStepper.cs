/*
 * Step adds stepSize degrees to rot; nothing here applies rot or axis.
 */
using UnityEngine;

public class RotationStepper : MonoBehaviour {
	public float rot;
	public Vector3 axis = Vector3.forward;
	public float stepSize = 45;

	public void Step() {
		rot += stepSize;
	}
}
