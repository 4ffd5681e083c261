/*
 * Renders a camera into a texture shown on screenMat and, on primary use, copies one frame into a
 * Texture2D and hands its raw bytes to SaveManager.SavePNG. While a FixedJoint is attached, the
 * camera runs and the flash and screen swing open; otherwise the camera stops and they close, with
 * both motions eased through openProgress.
 */
using UnityEngine;

public class SaveCamera : MonoBehaviour {
	public Material screenMat;
	public int width = 1024;
	public int height = 1024;
	
	public float openSpeed;
	public Transform flash;
	public float flashOpenAngle;
	public Transform screen;
	public float screenOpenAngle;
	private float openProgress;
	private Vector3 openTarget = new Vector3();

	private Camera saveCamera;
	private RenderTexture renderTarget;
	private SaveManager saveManager;
	private Texture2D picture;

	void Start() {
		saveCamera = GetComponentInChildren<Camera>();
		saveManager = FindObjectOfType<SaveManager>();

		renderTarget = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
		renderTarget.antiAliasing = 4;
		saveCamera.targetTexture = renderTarget;
		screenMat.mainTexture = renderTarget;
		screenMat.SetTexture("_EmissionMap", renderTarget);

		picture = new Texture2D(width, height, TextureFormat.RGB24, false);
	}

	void Update() {
		var fixedJoint = GetComponent<FixedJoint>();
		if (fixedJoint) {	// lid is open
			saveCamera.enabled = true;

			// update open state
			openProgress = Mathf.Clamp01(openProgress + openSpeed);

			openTarget.x = flashOpenAngle;
			flash.localEulerAngles = Vector3.Lerp(Vector3.zero, openTarget, openProgress);

			openTarget.x = screenOpenAngle;
			screen.localEulerAngles = Vector3.Lerp(Vector3.zero, openTarget, openProgress);
		} else {	// lid is closed
			saveCamera.enabled = false;

			// update open state
			openProgress = Mathf.Clamp01(openProgress - openSpeed);

			openTarget.x = flashOpenAngle;
			flash.localEulerAngles = Vector3.Lerp(Vector3.zero, openTarget, openProgress);

			openTarget.x = screenOpenAngle;
			screen.localEulerAngles = Vector3.Lerp(Vector3.zero, openTarget, openProgress);


		}
	}

	public void UsePrimary(Hand hand) {
		// Render is called directly so the texture holds a fresh frame even while the camera
		// component is disabled.
		saveCamera.Render();

		// ReadPixels copies from the active render texture, so renderTarget is made active for the
		// read and reset to null afterwards.
		RenderTexture.active = renderTarget;
		picture.ReadPixels(new Rect(0, 0, width, height), 0, 0);
		RenderTexture.active = null;

		// Only the CPU-side bytes are read here, RGB24 at width*height*3 bytes, which for 1024 by
		// 1024 comes to 3145728.
		byte[] rawData = picture.GetRawTextureData();

		saveManager.SavePNG(rawData, width, height);
	}
}
