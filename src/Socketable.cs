/*
 * A part that attaches to a matching Socket. SetSocket places it and either ties it with a
 * ConfigurableJoint or parents it kinematically; ClearSocket undoes this and notifies the socket.
 * While socketed with no FixedJoint on it, LateUpdate eases the part into place. With a
 * FixedJoint, it releases the part, either at once or only under enough force in the socket's
 * direction. A frame cooldown keeps a part from re-entering the socket it just left.
 */
using UnityEngine;

public class Socketable : MonoBehaviour
{
    public string type;
    public Socket socket;
    public Vector3 anchorPos;
    Rigidbody body;
    public ConfigurableJoint dummyJoint;
    public float lerpSpeed = 0.5f;
    int ejectCoolDown = 5;
    int ejectFrame = -5;
    int originalLayer;
    Socket oldSocket;

    protected virtual void Start()
    {
        body = GetComponent<Rigidbody>();
        originalLayer = gameObject.layer;
    }

    //Lerp the socketable into place
    void LateUpdate()
    {
        var joint = GetComponent<FixedJoint>();

        if (socket)
        {
            if (!joint)
            {
                if (socket.setParent || socket.requireEject)
                {
                    // With lerpSpeed 0.5, half of the remaining offset is removed each frame.
                    transform.localPosition = Vector3.Lerp(transform.localPosition, Vector3.zero, lerpSpeed);
                    transform.localRotation = Quaternion.Lerp(transform.localRotation, Quaternion.identity, lerpSpeed);
                }
                else
                {
                    // Other sockets snap position at once and only ease rotation.
                    transform.position = socket.transform.position;
                    transform.rotation = Quaternion.Lerp(transform.rotation, socket.transform.rotation, lerpSpeed);
                }

            }


            else if(!socket.locked)
            {
                // Without requireForce, a FixedJoint releases the part at once. With it, the
                // joint's force must point within about 26 degrees of the socket's forceDir in
                // world space (dot above 0.9) and exceed forceDir's length, for example above 5
                // for forceDir (0,0,5).
                if (!socket.requireForce || (Vector3.Dot(joint.currentForce.normalized, socket.transform.TransformDirection(socket.forceDir).normalized) > 0.9f && joint.currentForce.magnitude > socket.forceDir.magnitude)) ClearSocket();
            }

        }

    }

    public void SetSocket(Socket socket)
    {

        // With a cooldown of 5, a part that left a socket at frame 100 is refused by that socket
        // at frame 105, since 5 is not above 5, and accepted from frame 106; any other socket
        // accepts it at once. ejectFrame starts at -5, so the first frames are not blocked.
        if (socket != oldSocket || Time.frameCount - ejectFrame > ejectCoolDown)
        {


            if (!body) body = GetComponent<Rigidbody>();

            this.socket = socket;
            socket.Socketed(this);

            Rigidbody parentBody = socket.GetComponentInParent<Rigidbody>();
            if (parentBody)
            {
                // The part moves to anchorPos in the socket's space and is jointed to the body the
                // socket belongs to.
                transform.position = socket.transform.TransformPoint(anchorPos);
                transform.rotation = socket.transform.rotation;
                dummyJoint = gameObject.AddComponent<ConfigurableJoint>();
                dummyJoint.connectedBody = parentBody;
            }

            body.detectCollisions = false;
            body.detectCollisions = true;

            if (socket.setParent || socket.requireEject)
            {
                transform.parent = socket.transform;
                body.isKinematic = true;
                if (socket.requireEject)
                {
                    // A part in a requireEject socket sits on the IgnoreGrab layer until
                    // ClearSocket restores originalLayer.
                    gameObject.layer = LayerMask.NameToLayer("IgnoreGrab");
                }
            }
            else
            {
                // A socket without a body ties the part to the world (a joint with no connected body).
                if (!parentBody) dummyJoint = gameObject.AddComponent<ConfigurableJoint>();
                dummyJoint.xMotion = ConfigurableJointMotion.Locked;
                dummyJoint.yMotion = ConfigurableJointMotion.Locked;
                dummyJoint.zMotion = ConfigurableJointMotion.Locked;
                dummyJoint.angularXMotion = ConfigurableJointMotion.Locked;
                dummyJoint.angularYMotion = ConfigurableJointMotion.Locked;
                dummyJoint.angularZMotion = ConfigurableJointMotion.Locked;
                dummyJoint.breakForce = socket.jointBreakForce;
            }
            // Any FixedJoint on the part is destroyed, pulsing the Hand it connects to if there is
            // one; LateUpdate's easing applies only without that joint.
            FixedJoint joint = GetComponent<FixedJoint>();
            if (joint)
            {
                Hand hand = joint.connectedBody.GetComponentInParent<Hand>();
                if (hand)
                {
                    hand.TriggerHapticPulse(3000);
                }
                Destroy(joint);
            }

        }
    }

    public void ClearSocket()
    {
        if (socket)
        {
            // Unparents only if the part is still under the socket, so a part moved elsewhere
            // keeps its new parent.
            if (transform.parent == socket.transform)
            {
                transform.parent = null;
            }
            body.isKinematic = false;
            if (socket.setParent || socket.requireEject)
            {
                gameObject.layer = originalLayer;
            }
            // The frame and the socket are stored for SetSocket's cooldown before the reference is
            // cleared.
            ejectFrame = Time.frameCount;
            oldSocket = socket;
            socket.Unsocketed(this);
            socket = null;
            Destroy(dummyJoint);
        }
    }

    void OnJointBreak(float force)
    {
        // Unity calls this when a joint on this object breaks, such as the dummy joint exceeding
        // the socket's jointBreakForce.
        ClearSocket();
    }

    void OnDisable()
    {
        // Clears only when this GameObject itself is deactivated, not when only this component is
        // disabled or a parent is deactivated.
        if (!gameObject.activeSelf)
        {
            ClearSocket();
        }
    }
}
