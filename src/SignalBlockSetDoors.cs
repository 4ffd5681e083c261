/*
 * Signal block that moves the locomotive's middle, left and right door values to targets taken
 * from three watched physical inputs. All three ease together over duration seconds before the
 * chain continues. The three targets are stored under middle, left and right in the values
 * dictionary, for saves and for network sync.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class SignalBlockSetDoors : SignalBlock
{
    public PhysicalInput middleInput;
    [Header("SignalBlock Properties")]
    public float duration = 0.5f;
    public PhysicalInputValue middle = new PhysicalInputValue(0, 0);
    public PhysicalInput leftInput;
    public PhysicalInputValue left = new PhysicalInputValue(0, 0);
    public PhysicalInput rightInput;
    public PhysicalInputValue right = new PhysicalInputValue(0, 0);

    public override void Start()
    {
        base.Start();
        if (middleInput) middleInput.Watch(middle);
        if (leftInput) leftInput.Watch(left);
        if (rightInput) rightInput.Watch(right);
    }

    public override IEnumerator Action(Locomotive loco)
    {
        // Clamping to 0.001 keeps the division below from dividing by zero, and a near-zero
        // duration finishes in one frame.
        duration = Mathf.Max(0.001f, duration);
        float t = 0;

        // Start values are captured once, so each door eases from its current position rather than
        // from a fixed closed state.
        float startMiddle = loco.doorsOpen.value;
        float startLeft = loco.doorsOpenLeft.value;
        float startRight = loco.doorsOpenRight.value;

        // At 60 frames a second with duration 0.5, t grows by about 0.033 per frame, which takes
        // about 30 frames. t can pass 1 on the last step, but SmoothStep clamps it, so the doors
        // land exactly on their targets.
        while (t < 1)
        {
            t += Time.deltaTime / duration;
            loco.doorsOpen.Set(Mathf.SmoothStep(startMiddle, (float)middle, t));
            loco.doorsOpenLeft.Set(Mathf.SmoothStep(startLeft, (float)left, t));
            loco.doorsOpenRight.Set(Mathf.SmoothStep(startRight, (float)right, t));
            yield return null;
        }

        yield return base.Action(loco);
    }

    public override SaveDictionary ToPropDict()
    {
        SaveDictionary dict = base.ToPropDict();
        dict["values"].Add("middle", middle.value);
        dict["values"].Add("left", left.value);
        dict["values"].Add("right", right.value);
        return dict;
    }

    public override void FromPropDict(SaveDictionary props)
    {
        base.FromPropDict(props);
        // Without a values entry the three targets are left unchanged.
        if (props["values"])
        {
            middle.value = props["values"].Get<float>("middle");
            left.value = props["values"].Get<float>("left");
            right.value = props["values"].Get<float>("right");
        }
    }

    public override SaveDictionary ToNetPropDict(int netId)
    {
        SaveDictionary dict = base.ToNetPropDict(netId);
        dict["values"].Add("middle", middle.value);
        dict["values"].Add("left", left.value);
        dict["values"].Add("right", right.value);
        return dict;
    }

    public override void FromNetPropDict(SaveDictionary props)
    {
        base.FromNetPropDict(props);
        if (props["values"])
        {
            // The network path reads the same keys that ToNetPropDict writes.
            middle.value = props["values"].Get<float>("middle");
            left.value = props["values"].Get<float>("left");
            right.value = props["values"].Get<float>("right");
        }
    }
}
