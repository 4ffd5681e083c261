/*
 * Links a socketed part's PhysicalInput to this object's sync value. On socketing, if the input is
 * a PhysicalInputAxisLever, this object's rotation limits are copied onto it first, then
 * sync.value is passed to the input's Watch. On unsocketing, the input gets Watch(null). Start
 * needs a Socket on the same GameObject to subscribe to.
 */
using UnityEngine;

public class SocketInputSyncer : MonoBehaviour
{
    public PhysicalInputSync sync;
    public float minRot = 0;
    public float maxRot = 360f;

    Socket socket;

    public void Start()
    {
        socket = GetComponent<Socket>();
        socket.onSocketed += OnSocketed;
        socket.onUnsocketed += OnUnsocketed;
    }
    public void OnSocketed(object sender, SocketedEventArgs args)
    {

        if (sync)
        {
            PhysicalInput input = args.socketable.GetComponentInChildren<PhysicalInput>();
            if (input)
            {
                if (input is PhysicalInputAxisLever)
                {
                    PhysicalInputAxisLever lever = (PhysicalInputAxisLever)input;
                    lever.minRot = minRot;
                    lever.maxRot = maxRot;
                    
                }
                input.Watch(sync.value);
            }
        }
    }

    public void OnUnsocketed(object sender, SocketedEventArgs args)
    {
        PhysicalInput input = args.socketable.GetComponentInChildren<PhysicalInput>();
        if (input)
        {
            input.Watch(null);
        }
    }
}
