/*
 * Sets up a truck body's inertia and layer at start and toggles its joint's yaw between locked and
 * limited. After a joint break it waits one frame, then has the child Coupling recheck its joint.
 */
using UnityEngine;
using System.Collections;

public class TruckPivot : MonoBehaviour {
    [System.NonSerialized]
    public Rigidbody body;
    private ConfigurableJoint joint;

    private Coupling coupling;

    public Vector3 inertiaTensor = new Vector3(25f, 25f, 25f);

    // Start is called before the first frame update
    void Start() {
        gameObject.layer = LayerMask.NameToLayer("IgnoreGrab");

        body = GetComponent<Rigidbody>();
        if (body) body.inertiaTensor = inertiaTensor;

        coupling = GetComponentInChildren<Coupling>();
    }

    public void Lock() {
        // The joint is fetched on every call rather than cached, and nothing happens if there is
        // none.
        joint = GetComponent<ConfigurableJoint>();
        if (joint) {
            joint.angularYMotion = ConfigurableJointMotion.Locked;
        }
    }

    public void Unlock() {
        joint = GetComponent<ConfigurableJoint>();
        if (joint) {
            joint.angularYMotion = ConfigurableJointMotion.Limited;
        }
    }

    IEnumerator OnJointBreak(float force) {
        // Wait for the joint to actually become null
        yield return null;
        if (coupling) coupling.CheckJoint();
    }
}
