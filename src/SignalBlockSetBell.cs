/*
 * Signal block that rings the locomotive's bell a number of times set by its value; the ringing
 * runs as a separate coroutine on the locomotive, so the chain continues at once.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class SignalBlockSetBell : SignalBlockSingle
{
    public float pullTime = 1;

    /// <summary>
    /// The bell counts in 4 steps (5 positions), set before the input watches the value.
    /// </summary>
    public override void Start()
    {
        value.UpdateStepCount(5);
        base.Start();
    }

    public override IEnumerator Action(Locomotive loco)
    {
        loco.StartCoroutine(RingBell(loco));
        yield return base.Action(loco);
    }

    private IEnumerator RingBell(Locomotive loco)
    {
        // The count is 1 plus value times value.steps rounded up, so a value of 0 still rings
        // once.
        int ringCount = 1 + Mathf.CeilToInt((float)value * value.steps);

        float t = 0;
        while (t < ringCount)
        {
            t = Mathf.Clamp(t + (Time.deltaTime / pullTime), 0, ringCount);
            // Each whole unit of t is one pull: (1 - cos 2πt) * 0.51 rises from 0 to 1.02 at the
            // half cycle and returns to 0.
            float pull = (1 - Mathf.Cos(t * Mathf.PI * 2)) * 0.51f;
            loco.bellValue.Set(pull);
            yield return null;
        }
        loco.bellValue.Set(0);
    }
}
