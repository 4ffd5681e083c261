/*
 * Signal block that sets the locomotive's switch direction to its value and then continues the
 * chain.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class SignalBlockSetSwitchDir : SignalBlockSingle
{
    public override IEnumerator Action(Locomotive loco)
    {
        loco.switchDir.Set((float)value);
        yield return base.Action(loco);
    }
}
