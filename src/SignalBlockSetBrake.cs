/*
 * Signal block that sets the locomotive's brake force to its value and then continues the chain.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class SignalBlockSetBrake : SignalBlockSingle
{
    public override IEnumerator Action(Locomotive loco)
    {
        loco.brakeForce.Set((float)value);
        yield return base.Action(loco);
    }
}
