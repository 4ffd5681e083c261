// Stand-in for SteamVR (see README): moves its transform to its device's pose each frame.
using UnityEngine;

public class SteamVR_TrackedObject : MonoBehaviour
{
    public enum EIndex
    {
        None = -1,
        Hmd = 0,
        Device1,
        Device2,
        Device3,
        Device4,
        Device5,
        Device6,
        Device7,
        Device8,
        Device9,
        Device10,
        Device11,
        Device12,
        Device13,
        Device14,
        Device15,
    }

    public EIndex index = EIndex.None;

    // When set, the pose is taken relative to origin in world space; otherwise it is the local pose.
    public Transform origin;

    void FixedUpdate()
    {
        ApplyPose();
    }

    void Update()
    {
        ApplyPose();
    }

    // Leaves the transform where the scene put it until the host gives the device a pose.
    internal void ApplyPose()
    {
        if (index == EIndex.None)
        {
            return;
        }
        var device = SteamVR_Controller.Input((int)index);
        if (!device.hasTracking)
        {
            return;
        }
        if (origin != null)
        {
            transform.position = origin.TransformPoint(device.position);
            transform.rotation = origin.rotation * device.rotation;
        }
        else
        {
            transform.localPosition = device.position;
            transform.localRotation = device.rotation;
        }
    }
}
