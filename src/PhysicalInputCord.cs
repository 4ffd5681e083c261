/*
 * Slider whose axis is set in Start to local z, scaled by length.
 */
using UnityEngine;
using Valve.VR.InteractionSystem;

public class PhysicalInputCord : PhysicalInputAxisSlider {
	public float length = 1f;

	void Start() {
		axis = new Vector3(0, 0, length);
	}
}
