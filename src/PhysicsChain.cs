/*
 * Builds a chain from the listed rigidbodies on Awake. Each link is unparented, and each one after
 * the first gets a ConfigurableJoint to the link before it, with position locked and rotation
 * limited by limits, so list order sets the chain order.
 */
using System.Collections.Generic;
using UnityEngine;

public class PhysicsChain : MonoBehaviour
{
	public List<Rigidbody> links;

	public Vector3 limits = new Vector3(15f, 90f, 90f);

	public Vector3 anchor = Vector3.zero;

	private SoftJointLimit limitXLow = default(SoftJointLimit);

    private SoftJointLimit limitXHigh = default(SoftJointLimit);

    private SoftJointLimit limitY = default(SoftJointLimit);

    private SoftJointLimit limitZ = default(SoftJointLimit);

    protected virtual void Awake()
	{
		// The X limit is symmetric, so a limits.x of 15 allows -15 to 15 degrees; Y and Z each
		// take one symmetric limit.
		limitXLow.limit = 0f - limits.x;
		limitXHigh.limit = limits.x;
		limitY.limit = limits.y;
		limitZ.limit = limits.z;
		Rigidbody previous = null;
		foreach (Rigidbody link in links)
		{
			link.transform.parent = null;
			if (previous)
			{
				ConfigurableJoint configurableJoint = link.gameObject.AddComponent<ConfigurableJoint>();
				configurableJoint.connectedBody = previous;
				configurableJoint.xMotion = configurableJoint.yMotion = configurableJoint.zMotion = ConfigurableJointMotion.Locked;
				configurableJoint.angularXMotion = configurableJoint.angularYMotion = configurableJoint.angularZMotion = ConfigurableJointMotion.Limited;
				configurableJoint.lowAngularXLimit = limitXLow;
				configurableJoint.highAngularXLimit = limitXHigh;
				configurableJoint.angularYLimit = limitY;
				configurableJoint.angularZLimit = limitZ;
				configurableJoint.enablePreprocessing = false;
				configurableJoint.projectionMode = JointProjectionMode.PositionAndRotation;
				// Every joint uses the same anchor, in that link's local space.
				configurableJoint.anchor = anchor;
			}
			previous = link;
		}
	}
}
