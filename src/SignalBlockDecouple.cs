/*
 * Signal block that uncouples cars from the passing locomotive. Two values, set by watched
 * physical inputs, choose which end to act on and whether to decouple one car or all. Both values
 * are written under direction and trains in the base values dictionary, for saves and for network
 * sync, and are read back from it.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class SignalBlockDecouple : SignalBlock
{
    public PhysicalInput dirInput;
    [Header("SignalBlock Properties")]
    public PhysicalInputValue direction = new PhysicalInputValue(0, 0);
    public PhysicalInput trainsInput;
    public PhysicalInputValue decoupleTrains = new PhysicalInputValue(0, 0);

    public override void Start()
    {
        base.Start();
        if (dirInput) dirInput.Watch(direction);
        if (trainsInput) trainsInput.Watch(decoupleTrains);
    }

    public override IEnumerator Action(Locomotive loco)
    {
        // A trains value of exactly 0 sends decoupleCar, and any other value sends decoupleAll.
        string name = ((float)decoupleTrains == 0) ? "decoupleCar" : "decoupleAll";

        // Direction 0 acts on the back coupling and any other value on the front; a missing
        // coupling is skipped and the chain still continues.
        if ((float)direction == 0)
        {
            if (loco.backCoupling)
                loco.backCoupling.SyncValue(new SyncPacket(name, 0, loco));
        }
        else
        {
            if (loco.frontCoupling)
                loco.frontCoupling.SyncValue(new SyncPacket(name, 0, loco));
        }

        yield return base.Action(loco);
    }

    public override SaveDictionary ToPropDict()
    {
        SaveDictionary dict = base.ToPropDict();
        dict["values"].Add("direction", direction.value);
        dict["values"].Add("trains", decoupleTrains.value);
        return dict;
    }

    public override void FromPropDict(SaveDictionary props)
    {
        base.FromPropDict(props);
        // Data without a values entry leaves both settings unchanged.
        if (props["values"])
        {
            direction.value = props["values"].Get<float>("direction");
            decoupleTrains.value = props["values"].Get<float>("trains");
        }
    }

    public override SaveDictionary ToNetPropDict(int netId)
    {
        SaveDictionary dict = base.ToNetPropDict(netId);
        dict["values"].Add("direction", direction.value);
        dict["values"].Add("trains", decoupleTrains.value);
        return dict;
    }

    public override void FromNetPropDict(SaveDictionary props)
    {
        base.FromNetPropDict(props);
        // The network path reads the same keys that ToNetPropDict writes.
        if (props["values"])
        {
            direction.value = props["values"].Get<float>("direction");
            decoupleTrains.value = props["values"].Get<float>("trains");
        }
    }
}
