/*
 * Draws a laser from this object while a FixedJoint is attached, and on primary use binds five
 * PhysicalInput controls to the Locomotive whose rigidbody the Update raycast hit. Each Update
 * first parks the laser and hit marker, then redraws them from a fresh raycast. Update also moves
 * the camera rig onto the train's ride anchor while the ride input reads 1, and unbinds the
 * controls once the train reference turns null.
 */
using UnityEngine;

public class Remote : MonoBehaviour {
	public Transform hitMarker;
	public Transform laser;
	public PhysicalInput throttle;
	public PhysicalInput brake;
	public PhysicalInput steering;
	public PhysicalInput bell;
	public PhysicalInput whistle;
	public PhysicalInput ride;

	public Locomotive train;
	private bool trainActive;

	private float infinity = 10000;

	void Start() {
	}

	/// <summary>
	/// Kept as a field so that UsePrimary can read the target of the most recent Update raycast.
	/// </summary>
	RaycastHit hitInfo = new RaycastHit();
	void Update() {
		if (laser) {
			laser.localScale = new Vector3(laser.localScale.x, laser.localScale.y, 0);
		}
		if (hitMarker) {
			hitMarker.position = new Vector3(0, -infinity, 0);
		}

		// The laser and marker are drawn only while a FixedJoint is present; otherwise they stay
		// at zero length and far below the world.
		var fixedJoint = GetComponent<FixedJoint>();
		if (fixedJoint) {
			var forward = transform.forward;
		
			if (Physics.Raycast(transform.position, forward, out hitInfo)) {
				if (laser) {
					float distance = transform.InverseTransformPoint(hitInfo.point).magnitude;
					laser.localScale = new Vector3(laser.localScale.x, laser.localScale.y, distance);
				}
				if (hitMarker) {
					hitMarker.position = hitInfo.point;
				}
			}
		}

		if (train) {
			if (ride && ride.value == 1 && train.rideAnchor) {
				var cameraRig = FindObjectOfType<CameraRig>();
				cameraRig.SetAnchor(train.rideAnchor);
			}
		} else if (trainActive) {
			trainActive = false;
			throttle.Watch(null);
			brake.Watch(null);
			steering.Watch(null);
			bell.Watch(null);
			whistle.Watch(null);
		}
	}

	public void UsePrimary(Hand hand) {
		if (hitInfo.rigidbody) {
			train = hitInfo.rigidbody.GetComponent<Locomotive>();
			if (train) {
				trainActive = true;
				throttle.Watch(train.speed);
				brake.Watch(train.brakeForce);
				steering.Watch(train.switchDir);
				bell.Watch(train.bellValue);
				whistle.Watch(train.whistleValue);
			}
		}
	}

	public void UseSecondary(Hand hand) {
		if (train && train.rideAnchor) {
			var cameraRig = FindObjectOfType<CameraRig>();
			cameraRig.SetAnchor(train.rideAnchor);
		}
	}
}
