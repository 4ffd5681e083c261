/*
 * Damps how a child follows its parent's rotation. Each LateUpdate adds the change in the parent's
 * per-frame Euler rotation to the child's local angles, then eases the local pose back toward the
 * one recorded in Start.
 */
using UnityEngine;

public class Stabilizer : MonoBehaviour 
{
	private Vector3 targetPos;
	private Quaternion targetRot;
	private Vector3 oldPos;
	private Vector3 oldRot;
	private Vector3 angVel;

	public float transitionLerp = 0.25f;

	// Use this for initialization
	void Start () 
	{
		targetPos = transform.localPosition;
		targetRot = transform.localRotation;
		oldPos = transform.parent.position;
		oldRot = transform.parent.eulerAngles;
		angVel = Vector3.zero;
	}
	
	// Update is called once per frame
	void LateUpdate() 
	{
		Vector3 velocity = transform.parent.position - oldPos;
		oldPos = transform.parent.position;

		Vector3 angularVelocity = transform.parent.eulerAngles - oldRot;
		oldRot = transform.parent.eulerAngles;

		Vector3 deltaAngVel = angularVelocity - angVel;

		transform.localEulerAngles += deltaAngVel;

		angVel = angularVelocity;

		// Each frame closes transitionLerp of the remaining gap; at 0.25 an offset of 8 becomes 6,
		// then 4.5.
		transform.localPosition = Vector3.Lerp(transform.localPosition, targetPos, transitionLerp);
		transform.localRotation = Quaternion.Lerp(transform.localRotation, targetRot, transitionLerp);
	}
}
