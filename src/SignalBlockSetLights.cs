/*
 * Signal block that sets the locomotive's lights-enabled value to its own value and then continues
 * the chain.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class SignalBlockSetLights : SignalBlockSingle
{
    public override IEnumerator Action(Locomotive loco)
    {
        loco.lightsEnabled.Set((float)value);
        yield return base.Action(loco);
    }
}
