/*
 * Chooses the tooltip text from the headset model name. Each frame it then eases toward targetPos
 * while pointing along the line from the camera.
 */
using UnityEngine;
using UnityEngine.XR;

public class ControllerTooltip : MonoBehaviour {

	public MeshText text;
	[TextAreaAttribute]
	public string textVive;
	[TextAreaAttribute]
	public string textOculus;
	[TextAreaAttribute]
	public string textWMR;

	public Vector3 targetPos;

	Rope rope;

	public float lerpSpeed = 0.05f;

	void Start() {
		string model = XRDevice.model.ToLower();
		Debug.Log(model);
		// Matching uses the lowercased model name; any name without vive, oculus or rift gets the
		// WMR text.
		if (model.Contains("vive") ) {
			text.text = textVive;
		} else if (model.Contains("oculus") || model.Contains("rift")) {
			text.text = textOculus;
		} else {
			text.text = textWMR;
		}
		text.UpdateMesh();
		
		rope = GetComponentInChildren<Rope>();
		if(rope) {
			// The rope is placed at the text's bottom edge, which is only known after the mesh is
			// rebuilt.
			rope.transform.localPosition = Vector3.up * text.bottom;
		}
	}

	void Update() {
		transform.position = Vector3.Lerp(transform.position, targetPos, lerpSpeed);
		transform.rotation = Quaternion.LookRotation(transform.position - Camera.main.transform.position);
	}
}
