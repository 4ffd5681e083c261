// Stand-in for SteamVR (see README): tracked devices whose buttons, axes, motion and pose the host sets.
using System.Collections.Generic;
using UnityEngine;
using Valve.VR;

public class SteamVR_Controller
{
    public class ButtonMask
    {
        public const ulong System = 1ul << (int)EVRButtonId.k_EButton_System;
        public const ulong ApplicationMenu = 1ul << (int)EVRButtonId.k_EButton_ApplicationMenu;
        public const ulong Grip = 1ul << (int)EVRButtonId.k_EButton_Grip;
        public const ulong Touchpad = 1ul << (int)EVRButtonId.k_EButton_SteamVR_Touchpad;
        public const ulong Trigger = 1ul << (int)EVRButtonId.k_EButton_SteamVR_Trigger;
    }

    // One haptic pulse asked of a device, kept for the host to read.
    public struct HapticPulse
    {
        public ushort durationMicroSec;
        public EVRButtonId buttonId;
        public int frame;
    }

    public class Device
    {
        private const int axisCount = 5;

        // What the host has set (the hardware's state right now).
        private ulong hostPressed;
        private ulong hostTouched;
        private readonly Vector2[] axes = new Vector2[axisCount];

        // The state sampled once per frame, on the first read of that frame, and the sample before it.
        private int sampledFrame = int.MinValue;
        private ulong pressed;
        private ulong touched;
        private ulong prevPressed;
        private ulong prevTouched;

        public readonly List<HapticPulse> hapticPulses = new List<HapticPulse>();

        public int index { get; private set; }

        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }

        // Pose in tracking space; hasTracking turns true once the host has set one.
        public Vector3 position { get; private set; }
        public Quaternion rotation { get; private set; }
        public bool hasTracking { get; private set; }

        internal Device(int index)
        {
            this.index = index;
            Clear();
        }

        // Host: press or release the buttons in mask. A pressed button also counts as touched.
        public void SetPress(ulong buttonMask, bool down)
        {
            hostPressed = down ? hostPressed | buttonMask : hostPressed & ~buttonMask;
        }

        public void SetPress(EVRButtonId buttonId, bool down)
        {
            SetPress(1ul << (int)buttonId, down);
        }

        // Host: touch or untouch the buttons in mask (without pressing them).
        public void SetTouch(ulong buttonMask, bool touching)
        {
            hostTouched = touching ? hostTouched | buttonMask : hostTouched & ~buttonMask;
        }

        public void SetTouch(EVRButtonId buttonId, bool touching)
        {
            SetTouch(1ul << (int)buttonId, touching);
        }

        // Host: set an axis (k_EButton_Axis0..4, touchpad = Axis0, trigger = Axis1 with x in 0..1).
        public void SetAxis(EVRButtonId buttonId, Vector2 value)
        {
            int i = (int)buttonId - (int)EVRButtonId.k_EButton_Axis0;
            if (i >= 0 && i < axisCount)
            {
                axes[i] = value;
            }
        }

        // Host: set the pose; tracked objects of this device follow at once and then every frame.
        public void SetPose(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
            hasTracking = true;
            foreach (var trackedObject in Object.FindObjectsOfType<SteamVR_TrackedObject>())
            {
                if ((int)trackedObject.index == index && trackedObject.isActiveAndEnabled)
                {
                    trackedObject.ApplyPose();
                }
            }
        }

        // Host: back to no buttons, zero axes and motion, no pose, no recorded pulses.
        public void Clear()
        {
            hostPressed = 0;
            hostTouched = 0;
            for (int i = 0; i < axisCount; i++)
            {
                axes[i] = Vector2.zero;
            }
            sampledFrame = int.MinValue;
            pressed = touched = prevPressed = prevTouched = 0;
            hapticPulses.Clear();
            velocity = Vector3.zero;
            angularVelocity = Vector3.zero;
            position = Vector3.zero;
            rotation = Quaternion.identity;
            hasTracking = false;
        }

        private void Sample()
        {
            int frame = Time.frameCount;
            if (frame != sampledFrame)
            {
                sampledFrame = frame;
                prevPressed = pressed;
                prevTouched = touched;
                pressed = hostPressed;
                touched = hostTouched | hostPressed;
            }
        }

        public bool GetPress(ulong buttonMask)
        {
            Sample();
            return (pressed & buttonMask) != 0;
        }

        public bool GetPress(EVRButtonId buttonId)
        {
            return GetPress(1ul << (int)buttonId);
        }

        public bool GetTouch(ulong buttonMask)
        {
            Sample();
            return (touched & buttonMask) != 0;
        }

        // True only in the first frame the touch is seen.
        public bool GetTouchDown(ulong buttonMask)
        {
            Sample();
            return (touched & buttonMask) != 0 && (prevTouched & buttonMask) == 0;
        }

        public Vector2 GetAxis(EVRButtonId buttonId)
        {
            int i = (int)buttonId - (int)EVRButtonId.k_EButton_Axis0;
            return i >= 0 && i < axisCount ? axes[i] : Vector2.zero;
        }

        public void TriggerHapticPulse(ushort durationMicroSec = 500, EVRButtonId buttonId = EVRButtonId.k_EButton_SteamVR_Touchpad)
        {
            hapticPulses.Add(new HapticPulse { durationMicroSec = durationMicroSec, buttonId = buttonId, frame = Time.frameCount });
        }
    }

    private static readonly Dictionary<int, Device> devices = new Dictionary<int, Device>();

    public static Device Input(int deviceIndex)
    {
        Device device;
        if (!devices.TryGetValue(deviceIndex, out device))
        {
            device = new Device(deviceIndex);
            devices.Add(deviceIndex, device);
        }
        return device;
    }

    // Host: clear every device's state (the Device objects stay the same, so cached ones keep working).
    public static void ResetAll()
    {
        foreach (var device in devices.Values)
        {
            device.Clear();
        }
    }
}
