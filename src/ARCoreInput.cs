/*
 * Adapts the SteamVRInput interface for mobile play, where there is no tracked controller. Menu,
 * grip, touchpad and trigger are plain settable flags, and the trigger also shows up as axis1.x.
 * Every other axis, the velocities, the origin and the system button report zero, null or false,
 * and haptic pulses do nothing. Start removes the whole GameObject on non-mobile platforms, so the
 * adapter only remains on mobile builds.
 */
using UnityEngine;

internal class ARCoreInput : SteamVRInput
{
    public override Transform origin
    {
        get
        {
            return null;
        }
    }

    public override bool system
    {
        get
        {
            return false;
        }
    }

    /// <summary>
    /// Backing flags that the getters return and the setters overwrite; each starts false.
    /// </summary>
    bool   _menu;
    bool   _grip;
    bool   _touchpad;
    bool   _trigger;

    public override bool menu
    {
        get
        {
            return _menu;
        }

        set
        {
            _menu = value;
        }
    }

    public override bool grip
    {
        get
        {
            return _grip;
        }

        set
        {
            _grip = value;
        }
    }

    public override bool touchpad
    {
        get
        {
            return _touchpad;
        }

        set
        {
            _touchpad = value;
        }
    }

    public override bool trigger
    {
        get
        {
            return _trigger;
        }

        set
        {
            _trigger = value;
        }
    }

    public override Vector2 axis0
    {
        get
        {
            return Vector2.zero;
        }
    }

    public override Vector2 axis1
    {
        get
        {
            // The trigger flag becomes 1 or 0, so axis1 is (1, 0) while the trigger is set and (0,
            // 0) otherwise. The clamp leaves both values unchanged.
            var t = Mathf.Clamp01(trigger ? 1 : 0);
            return new Vector2(t, 0);
        }
    }

    public override Vector2 axis2
    {
        get
        {
            return Vector2.zero;
        }
    }

    public override Vector2 axis3
    {
        get
        {
            return Vector2.zero;
        }
    }

    public override Vector2 axis4
    {
        get
        {
            return Vector2.zero;
        }
    }

    public override Vector3 velocity
    {
        get
        {
            return Vector3.zero;
        }
    }

    public override Vector3 angularVelocity
    {
        get
        {
            return Vector3.zero;
        }
    }

    public override void TriggerHapticPulse(ushort durationMicroSec = 500)
    {
    }

    void Start()
    {
        // DestroyImmediate removes the whole GameObject, not just this component, so any other
        // components on it go as well.
        if (!Application.isMobilePlatform)
        {
            DestroyImmediate(gameObject);
        }
    }
}
