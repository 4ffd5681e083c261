using UnityEngine;

/// <summary>
/// A dial that only shows the value it is given (0..1): its needle turns from minRot to maxRot and
/// its markers are labelled evenly from the lowest to the highest reading.
/// </summary>
public class PhysicalGauge : MonoBehaviour {
	public float value = 0;
	public Transform needle;
	public float minRot = 0f;
	public float maxRot = 270f;
	public MeshText[] markers;

	public void UpdateMarkers(int min, int max) {
		for (int i = 0; i < markers.Length; i++) {
			float t = markers.Length > 1 ? (float)i / (markers.Length - 1) : 0f;
			if (markers[i]) markers[i].SetText(Mathf.RoundToInt(Mathf.Lerp(min, max, t)).ToString());
		}
	}

	public void SyncView(bool finalized = false) {
		if (needle) needle.localEulerAngles = new Vector3(0, 0, minRot + (maxRot - minRot) * Mathf.Clamp01(value));
	}
}
