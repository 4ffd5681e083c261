using UnityEngine;

public class CameraRigOverviewAnchor : MonoBehaviour {

	// Use this for initialization
	void Start () {
		// Registers itself and re-anchors the rig; CameraRig.instance must already exist.
		CameraRig.instance.overviewAnchor = transform;
		CameraRig.instance.SetAnchor(null);
	}
}
