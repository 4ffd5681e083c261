/*
 * Drives a VR controller pointer once per physics step. It resets the laser, hit marker and
 * highlight box, raycasts along the attach point's forward axis, and fits the box around every
 * collider under the hit object's root when that root holds a rigidbody. Holding grip on a
 * Locomotive makes it the active train, which all instances share through a static field. The
 * application-menu button toggles the SteamVR play area between riding that train's anchor and a
 * scaled overview at the origin. Grab and Release manage a FixedJoint, and letting go of the
 * trigger throws the object with the controller's velocity.
 */
using UnityEngine;

public class RemoteControl : MonoBehaviour {
	public Vector3 pointingDirection = new Vector3(0, -1, 1);

	public Rigidbody attachPoint;
	public float jointBreakForce = 100000;

	public float throttleSpeed = 0.25f;
	public float maxSpeed = 100f;
	public float maxDialAngle = 135;

	public Transform laser;
	public Transform highlightBox;
	public Transform hitMarker;
	public TextMesh speedText;
	public Transform dial;

	/// <summary>
	/// Static, so a train chosen with one controller can be toggled by the menu button on any
	/// controller.
	/// </summary>
	private static Locomotive activeTrain;

	private SteamVR_TrackedObject trackedObj;
	private FixedJoint joint;
	private Transform cameraRig;
	private bool menuPressed;
	private float infinity = 10000;

	void Awake() {
		trackedObj = GetComponentInParent<SteamVR_TrackedObject>();
		cameraRig = GetComponentInParent<SteamVR_PlayArea>().transform;
	}

	/// <summary>
	/// Uniform scale given to the play area in overview mode; at 75, a 2 m step in the room covers
	/// 150 m of world.
	/// </summary>
	public static float overviewScale = 75;
	
	void FixedUpdate() {
		var device = SteamVR_Controller.Input((int)trackedObj.index);

		if (laser) {
			float length = 100;
			laser.localScale = new Vector3(laser.localScale.x, laser.localScale.y, length);
		}
		if (hitMarker) {
			hitMarker.position = new Vector3(0, -infinity, 0);
		}
		if (highlightBox) {
			highlightBox.position = new Vector3(0, -infinity, 0);
			highlightBox.localScale = new Vector3(0, 0, 0);
		}
		
		RaycastHit hitInfo = new RaycastHit();
		var forward = attachPoint.transform.forward;
		
		if (Physics.Raycast(transform.position, forward, out hitInfo)) {
			if (laser) {
				float distance = transform.InverseTransformPoint(hitInfo.point).magnitude;
				laser.localScale = new Vector3(laser.localScale.x, laser.localScale.y, distance);
			}
			if (hitMarker) {
				hitMarker.position = hitInfo.point;
			}
			if (highlightBox && hitInfo.transform.root.GetComponentInChildren<Rigidbody>()) {
				var bounds = highlightBox.GetComponent<Renderer>().bounds;
				// The bounds start inverted at plus and minus infinity so the first Min/Max pass
				// adopts the first collider's bounds; a single collider spanning (0,0,0) to
				// (2,1,4) gives centre (1,0.5,2) and size (2,1,4).
				bounds.min = new Vector3(infinity, infinity, infinity);
				bounds.max = new Vector3(-infinity, -infinity, -infinity);
				
				var colliders = hitInfo.transform.root.GetComponentsInChildren<Collider>();
				for (int i = 0; i < colliders.Length; i++) {
					var colliderBounds = colliders[i].bounds;
					bounds.min = Vector3.Min(bounds.min, colliderBounds.min);
					bounds.max = Vector3.Max(bounds.max, colliderBounds.max);
				}

				highlightBox.position = bounds.center;
				highlightBox.localScale = bounds.size;
			}
			
			// Held rather than its first frame, which a frame with no physics step would hide.
			if (device.GetTouch(SteamVR_Controller.ButtonMask.Grip)) {
				var loco = hitInfo.transform.GetComponent<Locomotive>();
				if (loco) {
					activeTrain = loco;
				}
			}
		}
		
		// Release reads the joint, so it runs only while one exists and the trigger is no longer
		// touched.
		if (joint != null && !device.GetTouch(SteamVR_Controller.ButtonMask.Trigger)) {
			Release();
		}
		
		// Activate VR overview
		if (device.GetTouch(SteamVR_Controller.ButtonMask.ApplicationMenu)) {
			// menuPressed turns a held button into one toggle per press, and it is cleared only
			// once the button is no longer touched.
			if (!menuPressed) {
				menuPressed = true;
				
				if (activeTrain && activeTrain.rideAnchor && cameraRig) {
					// Being parented to the anchor means the rig is riding, so this press switches
					// to the overview; any other parent switches to riding.
					if (cameraRig.parent == activeTrain.rideAnchor) {
						cameraRig.parent = null;
						cameraRig.position = new Vector3(0, 0, 0);
						cameraRig.localScale = new Vector3(overviewScale, overviewScale, overviewScale);
						cameraRig.rotation = Quaternion.identity;
					} else {
						cameraRig.parent = activeTrain.rideAnchor;
						cameraRig.localPosition = new Vector3(0, 0, 0);
						cameraRig.localScale = new Vector3(1, 1, 1);
						cameraRig.localRotation = Quaternion.identity;
					}
				}
			}
		} else {
			menuPressed = false;
		}
	}

	public void Grab(GameObject go) {
		var otherBody = go.GetComponent<Rigidbody>();
		
		joint = go.AddComponent<FixedJoint>();
		joint.connectedBody = attachPoint;
		// The break force scales with the grabbed body's mass; with the default 100000, a 2 kg
		// body gets 200000.
		joint.breakForce = jointBreakForce * otherBody.mass;
	}

	/// <summary>
	/// Requires an existing joint on an object with a Rigidbody, as set up by Grab.
	/// </summary>
	public void Release() {
		var device = SteamVR_Controller.Input((int)trackedObj.index);

		var go = joint.gameObject;
		var otherBody = go.GetComponent<Rigidbody>();
		
		DestroyImmediate(joint);
		joint = null;
		
		// Controller velocity is in tracking space, so it is turned into world space through the
		// tracked object's origin or, if that is unset, its parent, and it is applied unchanged
		// when neither exists.
		Transform origin = trackedObj.origin ? trackedObj.origin : trackedObj.transform.parent;
		if (origin != null) {
			otherBody.velocity = origin.TransformVector(device.velocity);
		}
		else {
			otherBody.velocity = device.velocity;
		}
	}
}
