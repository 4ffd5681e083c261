/*
 * Slider whose axis runs from the handle's current local position to targetPos, given in the
 * parent space of useParentsSpace or of this object.
 */
using UnityEngine;
using Valve.VR.InteractionSystem;

public class PhysicalInputRailSlider : PhysicalInputAxisSlider {
	public Transform useParentsSpace;
	public Vector3 targetPos = new Vector3(0f, 0f, 0f);

	/// <summary>
	/// An empty override skips the base caching; Init later computes axisLength from the axis set
	/// in Start.
	/// </summary>
	public override void Awake() {
	}

	void Start() {
		Vector3 targetWorldPos = (useParentsSpace ? useParentsSpace.parent.TransformPoint(targetPos) : this.transform.parent.TransformPoint(targetPos));
		axis = handle.parent.InverseTransformPoint(targetWorldPos) - handle.localPosition;
	}
}
