using System.Collections.Generic;
using UnityEngine;

public class PowerSource : MonoBehaviour
{
    public bool powered = false;

    public Light powerLight;

    private List<Powerable> powerables = new List<Powerable>();
	
    void Start()
    {
        
    }
    
    /// <summary>
    /// Pushes the source's state onto every Powerable inside its trigger each frame.
    /// </summary>
    void Update()
    {
        if (powerLight)
        {
            powerLight.enabled = powered;
        }

        for (int a = 0; a < powerables.Count; a++)
        {
            powerables[a].powerSource = powered;
        }
    }

    void OnTriggerEnter(Collider collider)
    {
        // Lookups go through the parent Spawnable, so any collider on a spawned object counts, and
        // the Powerable may sit anywhere under it; a WorldSpawnable such as a table is no piece.
        Spawnable spawnable = collider.GetComponentInParent<Spawnable>();
        if (spawnable && !(spawnable is WorldSpawnable))
        {
            Powerable powerable = spawnable.GetComponentInChildren<Powerable>();

            // Each collider inside lists the object once more, so it stays listed until its last
            // collider leaves.
            if (powerable)
            {
                powerables.Add(powerable);
            }
        }
    }

    void OnTriggerExit(Collider collider)
    {
        Spawnable spawnable = collider.GetComponentInParent<Spawnable>();
        if (spawnable && !(spawnable is WorldSpawnable))
        {
            Powerable powerable = spawnable.GetComponentInChildren<Powerable>();

            if (powerable)
            {
                // The state is cleared when the last collider leaves, because Update no longer
                // reaches a Powerable once it leaves the list.
                powerables.Remove(powerable);
                if (powerables.IndexOf(powerable) == -1) powerable.powerSource = false;
            }
        }
    }
}
