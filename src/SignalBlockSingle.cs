/*
 * Base for signal blocks driven by a single value, which a watched physical input sets when one is
 * assigned. The value is saved under the key value in the base values dictionary, for both saves
 * and network sync. It is read back only when that dictionary is present, and is otherwise left
 * unchanged.
 */
using UnityEngine;

public class SignalBlockSingle : SignalBlock
{
    public PhysicalInput input;
    [Header("SignalBlock Properties")]
    public PhysicalInputValue value = new PhysicalInputValue(0, 0);

    public override void Start()
    {
        base.Start();
        if (input) input.Watch(value);
    }

    public override SaveDictionary ToPropDict()
    {
        SaveDictionary dict = base.ToPropDict();
        dict["values"].Add("value", value.value);
        return dict;
    }

    public override void FromPropDict(SaveDictionary props)
    {
        base.FromPropDict(props);
        if (props["values"])
        {
            value.value = props["values"].Get<float>("value");
        }
    }

    public override SaveDictionary ToNetPropDict(int netId)
    {
        SaveDictionary dict = base.ToNetPropDict(netId);
        dict["values"].Add("value", value.value);
        return dict;
    }

    public override void FromNetPropDict(SaveDictionary props)
    {
        base.FromNetPropDict(props);
        if (props["values"])
        {
            value.value = props["values"].Get<float>("value");
        }
    }
}
