/*
 * Adapts a SteamVR controller to the SteamVRInput interface through the legacy Device API. Start
 * finds the SteamVR_TrackedObject in a parent and fetches the Device for its index. Every getter,
 * and Update, read that device live, so they need Start to have run. Update also caches the
 * trigger pull, the touchpad position and the trigger value's bytes each frame.
 */
using Valve.VR;
using UnityEngine;
using System;

class ViveWandInput : SteamVRInput {
    private SteamVR_TrackedObject trackedObj;
    private SteamVR_Controller.Device device;

    public float triggerValue = 0;
    public float padXValue = 0;
    public float padYValue = 0;

    public byte[] triggerBytes;

    public override Transform origin {
        get {
            return null;
        }
    }

    public override bool system {
        get {
            return device.GetPress(SteamVR_Controller.ButtonMask.System);
        }
    }

    public override bool menu {
        get {
            return device.GetPress(SteamVR_Controller.ButtonMask.ApplicationMenu);
        }
    }

    public override bool grip {
        get {
            return device.GetPress(SteamVR_Controller.ButtonMask.Grip);
        }
    }

    public override bool touchpad {
        get {
            // The A button also counts as the touchpad being pressed.
            return device.GetPress(SteamVR_Controller.ButtonMask.Touchpad) || device.GetPress(EVRButtonId.k_EButton_A);
        }
    }

    public override bool trigger {
        get {
            return device.GetPress(SteamVR_Controller.ButtonMask.Trigger);
        }
    }

    public override Vector2 axis0 {
        get {
            return device.GetAxis(EVRButtonId.k_EButton_Axis0);
        }
    }

    public override Vector2 axis1 {
        get {
            return device.GetAxis(EVRButtonId.k_EButton_Axis1);
        }
    }

    public override Vector2 axis2 {
        get {
            return device.GetAxis(EVRButtonId.k_EButton_Axis2);
        }
    }

    public override Vector2 axis3 {
        get {
            return device.GetAxis(EVRButtonId.k_EButton_Axis3);
        }
    }

    public override Vector2 axis4 {
        get {
            return device.GetAxis(EVRButtonId.k_EButton_Axis4);
        }
    }

    public override Vector3 velocity {
        get {
            return device.velocity;
        }
    }

    public override Vector3 angularVelocity {
        get {
            return device.angularVelocity;
        }
    }

    void Start() {
        trackedObj = GetComponentInParent<SteamVR_TrackedObject>();
        device = SteamVR_Controller.Input((int) trackedObj.index);
    }

    public override void TriggerHapticPulse(ushort durationMicroSec = 500) {
        if (device != null) {
            // The duration is in microseconds, sent on the touchpad axis, and the call is skipped
            // while device is still unset.
            device.TriggerHapticPulse(durationMicroSec, EVRButtonId.k_EButton_SteamVR_Touchpad);
        }
    }

    public void Update() {
        triggerValue = device.GetAxis(EVRButtonId.k_EButton_SteamVR_Trigger).x;
        padXValue = device.GetAxis(EVRButtonId.k_EButton_SteamVR_Touchpad).x;
        padYValue = device.GetAxis(EVRButtonId.k_EButton_SteamVR_Touchpad).y;

        // Four bytes in the machine's byte order.
        triggerBytes = BitConverter.GetBytes(triggerValue);
    }
}
