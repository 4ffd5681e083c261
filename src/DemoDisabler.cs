/*
 * Deactivates its object in Start unless the demo flag equals demoOnly.
 */
using UnityEngine;

public class DemoDisabler : MonoBehaviour {
	public bool demoOnly = false;

	private void Start() {
		if (DemoMarker.isDemo != demoOnly) {
			gameObject.SetActive(false);
		}
	}
}
