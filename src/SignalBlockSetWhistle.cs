/*
 * Signal block that blows the whistle in a separate coroutine on the locomotive, so the chain
 * continues at once. The whistle value ramps up over pullTime, holds, then ramps back down over
 * pullTime.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class SignalBlockSetWhistle : SignalBlockSingle
{
    public float pullTime = 1;
    public float maxDuration = 10;

    public override IEnumerator Action(Locomotive loco)
    {
        loco.StartCoroutine(BlowWhistle(loco));
        yield return base.Action(loco);
    }

    private IEnumerator BlowWhistle(Locomotive loco)
    {
        float t = 0;
        while (t < 1)
        {
            t += Time.deltaTime / pullTime;
            loco.whistleValue.Set(t);
            yield return null;
        }
        // The hold lasts value times maxDuration seconds, so a value of 0.5 with maxDuration 10
        // holds for 5 seconds.
        yield return new WaitForSeconds((float)value * maxDuration);
        while (t > 0)
        {
            t -= Time.deltaTime / pullTime;
            loco.whistleValue.Set(t);
            yield return null;
        }
        loco.whistleValue.Set(0);
    }
}
