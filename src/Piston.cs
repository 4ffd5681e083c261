/*
 * Each LateUpdate, slides piston along axis and tilts shaft about local X so a rod of length
 * shaftLength joins them to target.
 */
using UnityEngine;

public class Piston : MonoBehaviour
{
    public Transform target;
    public Transform piston;
    public Transform shaft;

    public Vector3 axis = Vector3.forward;

    public float max = 1f;
    public float shaftLength = 1f;
	
	void LateUpdate()
	{
        Vector3 localTarget = transform.InverseTransformPoint(target.position);
        // Target height must stay within ±shaftLength, or Asin returns NaN.
        float shaftAngle = Mathf.Asin(localTarget.y / shaftLength);

        piston.localPosition = (Vector3.Project(localTarget, axis) - axis * shaftLength * Mathf.Cos(shaftAngle));
        shaft.localRotation = Quaternion.AngleAxis(shaftAngle * Mathf.Rad2Deg, Vector3.right);
	}
}
