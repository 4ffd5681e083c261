/*
 * Scales a set of lights by the watched value. Start records each light's authored intensity, and
 * SyncView sets the intensity to value times that record and disables the lights at 0, so repeated
 * syncs never compound.
 */
using System.Collections.Generic;
using UnityEngine;

public class PhysicalLightControl : PhysicalInput
{
    public Light[] lights;

    private List<float> intensities = new List<float>();

    private void Start()
    {
        foreach (Light light in lights)
        {
            intensities.Add(light.intensity);
            light.intensity = value * light.intensity;
        }
    }

    public override void SyncView(bool finalized = false)
    {
        base.SyncView(finalized);
        // Until Start fills the list, the loop does nothing.
        for (int i = 0; i < lights.Length && i < intensities.Count; i++)
        {
            lights[i].enabled = value > 0f;
            lights[i].intensity = value * intensities[i];
        }
    }
}
