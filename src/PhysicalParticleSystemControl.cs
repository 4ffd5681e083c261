/*
 * Scales each particle system's constant start size by the watched value and shows the systems
 * only above 0.05. Start records the authored sizes, and SyncView always rescales from those
 * records, so repeated syncs do not compound.
 */
using System.Collections.Generic;
using UnityEngine;

public class PhysicalParticleSystemControl : PhysicalInput
{
    public ParticleSystem[] systems;

    private List<float> initSizes = new List<float>();

    private void Start()
    {
        bool active = value > 0.05f;
        ParticleSystem.MainModule main;
        ParticleSystem.MinMaxCurve startSize;
        foreach (ParticleSystem particleSystem in systems)
        {
            main = particleSystem.main;
            startSize = main.startSize;
            initSizes.Add(startSize.constant);
            startSize.constant *= value;
            main.startSize = startSize;
            particleSystem.gameObject.SetActive(active);
        }
    }

    public override void SyncView(bool finalized = false)
    {
        base.SyncView(finalized);
        bool active = value > 0.05f;
        // Until Start records the sizes, the loop does nothing.
        for (int i = 0; i < systems.Length && i < initSizes.Count; i++)
        {
            ParticleSystem particleSystem = systems[i];
            ParticleSystem.MainModule main = particleSystem.main;
            // MinMaxCurve is a struct, so the copy is edited and then written back through the
            // main module.
            ParticleSystem.MinMaxCurve startSize = main.startSize;
            startSize.constant = initSizes[i] * value;
            main.startSize = startSize;
            particleSystem.gameObject.SetActive(active);
        }
    }
}
