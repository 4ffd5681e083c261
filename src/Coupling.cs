/*
 * Joins two railcars when their coupling triggers touch and both cars are powered. The touching
 * side asks the other coupling to create a ConfigurableJoint on that coupling's body. Each
 * coupling's connectedCoupling then points at the other, and both cars request a sync. A coroutine
 * eases the joint anchors toward the real coupling points so the cars draw together. When the
 * joint is gone, Decouple clears the links on both sides.
 */
using System.Collections;
using UnityEngine;

public class Coupling : MonoBehaviour {
	public static float coupleRadius = 1f;
	public Rigidbody body;
	public SphereCollider collider;

	private ConfigurableJoint joint;

	public Railcar rideable;

	Vector3 anchorTarget;
	Vector3 connectedAnchorTarget;

	public Coupling connectedCoupling;

	void Awake() {
		body = GetComponentInParent<Rigidbody>();
		rideable = GetComponentInParent<Railcar>();
		collider = GetComponent<SphereCollider>();
		// Every coupling's trigger radius comes from the shared static coupleRadius, which is read
		// once in Awake.
		collider.radius = coupleRadius;

		gameObject.layer = LayerMask.NameToLayer("Couplings");
	}

	public ConfigurableJoint Couple(Coupling other) {
		if (!body) {
			body = GetComponentInParent<Rigidbody>();
		}
		if (body && !joint) {
			Rigidbody connectedBody = other.GetComponentInParent<Rigidbody>();
			joint = body.gameObject.AddComponent<ConfigurableJoint>();
			joint.connectedBody = connectedBody;
			joint.autoConfigureConnectedAnchor = false;

			// Each target is a coupling point in its own body's space; ReelInCoupling moves the
			// new joint's anchors from their starting values to these targets.
			anchorTarget = body.transform.InverseTransformPoint(transform.position);
			connectedAnchorTarget = connectedBody.transform.InverseTransformPoint(other.transform.position);

			StartCoroutine(ReelInCoupling());

			// Z is locked, while x and y may move up to 0.5 from the anchor.
			joint.xMotion = ConfigurableJointMotion.Limited;
			joint.yMotion = ConfigurableJointMotion.Limited;
			joint.zMotion = ConfigurableJointMotion.Locked;

			var lLimit = joint.linearLimit;
			lLimit.limit = 0.5f;
			joint.linearLimit = lLimit;

			joint.breakForce = 100000f;

			connectedCoupling = other;
			other.connectedCoupling = this;

			rideable.RequestSync();
			other.rideable.RequestSync();

			return joint;
		}
		return null;
	}

	IEnumerator ReelInCoupling() {
		float coupleDis = 0.01f;
		float lerpSpeed = 0.05f;
		// Each frame closes 5% of each remaining gap until both gaps are within 0.01, or until the
		// joint is gone.
		while (joint) {
			float anchorDis = (anchorTarget - joint.anchor).magnitude;
			float connectedDis = (connectedAnchorTarget - joint.connectedAnchor).magnitude;
			if (anchorDis <= coupleDis && connectedDis <= coupleDis) {
				break;
			}
			else {
				joint.anchor = Vector3.Lerp(joint.anchor, anchorTarget, lerpSpeed);
				joint.connectedAnchor = Vector3.Lerp(joint.connectedAnchor, connectedAnchorTarget, lerpSpeed);
				yield return null;
			}
		}
		//Just in case there was a late break
		if (joint) {
			joint.anchor = anchorTarget;
			joint.connectedAnchor = connectedAnchorTarget;
		}
	}

	public void Decouple() {
		if (joint) {
			Destroy(joint);
		}
		if (connectedCoupling) {
			connectedCoupling.connectedCoupling = null;
			connectedCoupling = null;
		}
	}

	public Coupling GetOtherCoupling() {
		// Any coupling that is not the front one is treated as the back one and gets the front
		// coupling.
		if (this == rideable.frontCoupling) {
			return rideable.backCoupling;
		}
		else {
			return rideable.frontCoupling;
		}
	}

	public Coupling GetOtherConnectedCoupling() {
		Coupling other = GetOtherCoupling();
		if(other) {
			return other.connectedCoupling;
		}
		return null;
	}

	public Railcar GetCoupledRideable() {
		if (connectedCoupling) {
			return connectedCoupling.rideable;
		}
		return null;
	}

	public virtual void SyncValue(SyncPacket packet) {
		Railcar coupledRideable = GetCoupledRideable();
		if (coupledRideable) {
			// Passes the packet to the car on the other side, together with the coupling it
			// arrived through.
			coupledRideable.SyncValue(packet, connectedCoupling);
		}
	}

	void OnTriggerEnter(Collider other) {
		if (!joint) {
			Coupling otherCoupling = other.GetComponentInParent<Coupling>();
			if (otherCoupling && otherCoupling.rideable != rideable && (rideable.powered && otherCoupling.rideable.powered)) {
				// Both sides keep a reference to the one joint, which lives on the other
				// coupling's body; while it exists, neither side couples again.
				joint = otherCoupling.Couple(this);
			}
		}
	}

	public System.Collections.IEnumerator Reenable() {
		collider.enabled = false;
		yield return null;
		collider.enabled = true;
	}

	/// <summary>
	/// Waits one frame after a break, so the broken joint has been removed by the time CheckJoint
	/// tests for it.
	/// </summary>
	IEnumerator OnJointBreak(float force = 0f) {
		yield return null;
		CheckJoint();
	}

	public void CheckJoint() {
		if (!joint) {
			Decouple();
		}
	}
}
