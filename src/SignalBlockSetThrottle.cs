/*
 * Signal block that sets the locomotive's speed to its value unscaled and then continues the
 * chain.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class SignalBlockSetThrottle : SignalBlockSingle
{
    public float maxSpeed = 50;

    public override IEnumerator Action(Locomotive loco)
    {
        loco.speed.Set((float)value);
        yield return base.Action(loco);
    }
}
