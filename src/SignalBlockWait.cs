/*
 * Signal block that pauses the chain for value times maxTime seconds, so a value of 0.5 with
 * maxTime 30 waits 15 seconds.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class SignalBlockWait : SignalBlockSingle
{
    public float maxTime = 30;

    public override IEnumerator Action(Locomotive loco)
    {
        yield return new WaitForSeconds((float)value * maxTime);
        yield return base.Action(loco);
    }
}
