/*
 * Scales a light's starting intensity by a dial's value at each physics step, switching the light
 * off at exactly zero and back on above it.
 */
using UnityEngine;

public class LightDimmer : MonoBehaviour {
	public Light light;
	public PhysicalInputDial dial;
	private float initIntensity;
	PhysicalInputValue intensity = new PhysicalInputValue(1f, 0);

	private void Start() {
		initIntensity = light.intensity;
		dial.Watch(intensity);
	}

	private void FixedUpdate() {
		light.intensity = initIntensity * intensity.value;
		if (light.enabled && light.intensity == 0f) {
			light.enabled = false;
		}
		else if (!light.enabled && light.intensity > 0f) {
			light.enabled = true;
		}
	}
}
