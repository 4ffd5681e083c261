/*
 * A typed attachment point. When the socket is empty and a Socketable of the same type enters its
 * trigger, the part is attached through Socketable.SetSocket, which calls back Socketed;
 * Unsocketed runs on release. Both raise events for listeners such as SocketInputSyncer. Eject
 * releases the part with an impulse, and SetLock can block force-based release.
 */
using System;
using UnityEngine;

public class SocketedEventArgs : EventArgs
{
    public Socketable socketable;
    public SocketedEventArgs(Socketable socketable)
    {
        this.socketable = socketable;
    }
}

public class Socket : MonoBehaviour
{
    public string type;
    //For keeping prefab's socketable
    public Socketable socketable;
    public float jointBreakForce = Mathf.Infinity;
    public float massScale = 1f;
    public Vector3 forceDir = Vector3.forward;
    public Vector3 ejectForce;
    public bool setParent;
    public bool requireEject;
    public bool requireForce;
    [Range(0,1)]
    public float lockedValue = 1f;
    public bool initialized = false;
    public bool locked = false;

    public EventHandler<SocketedEventArgs> onSocketed;
    public EventHandler<SocketedEventArgs> onUnsocketed;

    public void Start()
    {
        // initialized is serialized, so it can already be true here. In that case the held
        // reference survives only for sockets that parent their part or require ejecting.
        if (initialized && !setParent && !requireEject) //if initialized - don't keep socket
        {
            socketable = null;
        }
        initialized = true;
    }

    public virtual void Socketed(Socketable socketable)
    {
        this.socketable = socketable;
        onSocketed?.Invoke(this, new SocketedEventArgs(socketable));
    }

    public virtual void Unsocketed(Socketable socketable)
    {
        this.socketable = null;
        onUnsocketed?.Invoke(this, new SocketedEventArgs(socketable));
    }

    public void Eject()
    {
        if (socketable)
        {
            Rigidbody body = socketable.GetComponent<Rigidbody>();
            // ClearSocket runs before the impulse because it makes the body non-kinematic, and a
            // kinematic body ignores added forces.
            socketable.ClearSocket();
            body.AddRelativeForce(ejectForce, ForceMode.Impulse);
        }
    }

    private void OnTriggerEnter(Collider collider)
    {
        // Only an empty socket takes a part, and only from a collider with a rigidbody that is
        // detecting collisions.
        if (!socketable && collider.attachedRigidbody && collider.attachedRigidbody.detectCollisions)
        {

            Socketable part = collider.GetComponentInParent<Socketable>();
            if (part && part.type == type && !part.socket)
            {
                part.SetSocket(this);
            }
        }
    }

    public void SetLock(float state)
    {
        // The socket locks only when state is above lockedValue: with lockedValue 0.8, a state of
        // 0.9 locks and 0.8 does not. At the default of 1, no state in the 0 to 1 range locks.
        locked = state > lockedValue;
    }
}
