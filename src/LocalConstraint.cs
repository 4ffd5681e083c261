/*
 * Late in each frame, clamps the object's offset from its starting local position, and its local
 * rotation, to per-axis limits, and cuts the rigidbody's velocity down to its local x part.
 */
using UnityEngine;

public class LocalConstraint : MonoBehaviour {
	private GameObject go;
	private Rigidbody body;
	private Vector3 initPos;
	public Vector3 minPositionLimits = new Vector3(0f, 0f, 0f);
	public Vector3 maxPositionLimits = new Vector3(0f, 0f, 0f);
	public Vector3 minRotationLimits = new Vector3(0f, 0f, 0f);
	public Vector3 maxRotationLimits = new Vector3(0f, 0f, 0f);

	private void Start() {
		body = GetComponent<Rigidbody>();
		initPos = transform.localPosition;
	}

	private void LateUpdate() {
		Vector3 localPos = transform.localPosition - initPos;
		// With the default zero limits, the object cannot move at all from where it started.
		localPos = Vector3.Max(Vector3.Min(localPos, maxPositionLimits), minPositionLimits);
		transform.localPosition = initPos + localPos;

		Vector3 localVel = transform.InverseTransformDirection(body.velocity);
		// Velocity is kept only along the local x axis, whatever the position limits allow.
		localVel.y = 0f;
		localVel.z = 0f;
		body.velocity = transform.TransformDirection(localVel);

		Vector3 localRot = transform.localEulerAngles;
		// Euler angles read back from 0 to 360, so each is taken from -180 to 180 to meet the signed limits.
		localRot = new Vector3(Mathf.DeltaAngle(0f, localRot.x), Mathf.DeltaAngle(0f, localRot.y), Mathf.DeltaAngle(0f, localRot.z));
		localRot = Vector3.Max(Vector3.Min(localRot, maxRotationLimits), minRotationLimits);
		transform.localEulerAngles = localRot;
	}
}
