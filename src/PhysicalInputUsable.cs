/*
 * Drives two shared values from use calls. The primary is held at 1 only while
 * UsePrimaryContinuous keeps being called between fixed steps, and each UseSecondary call flips
 * the secondary between 0 and 1.
 */
using UnityEngine;

public class PhysicalInputUsable : MonoBehaviour
{
    public PhysicalInputSync primary;

    public PhysicalInputSync secondary;

    private bool primaryState;

    private bool primaryStateCur;

    private bool secondaryState;

    private bool secondaryStateCur;

    public void UsePrimaryContinuous()
    {
        primaryStateCur = true;
    }

    public void UseSecondary()
    {
        secondaryState = !secondaryState;
        if (secondary)
        {
            secondary.value.Set(secondaryState ? 1f : 0f);
        }
    }

    private void FixedUpdate()
    {
        if (primaryState != primaryStateCur)
        {
            primaryState = primaryStateCur;
            if (primary)
            {
                primary.value.Set(primaryState ? 1f : 0f);
            }
        }
        // Clearing the flag each step makes the primary drop to 0 at the first FixedUpdate with no
        // call since the last one.
        primaryStateCur = false;
    }
}
