/*
 * Mirrors shared values across the network. Every instance registers in a static list, SyncView
 * sends the watched value's name, value and finalized flag together with the scene name, and
 * ApplySync sets matching local values from a received message.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

public class PhysicalNetworkSync : PhysicalInput
{
	private static List<PhysicalNetworkSync> syncs = new List<PhysicalNetworkSync>();

	private bool sendSync = true;

	public override void Simulate(Hand hand = null)
	{ }

    private void Start()
    {
        syncs.Add(this);
    }

    private void OnDestroy()
    {
        syncs.Remove(this);
    }

    public override void SyncView(bool finalized = false)
    {
        base.SyncView(finalized);
        if (sendSync)
        {
            SaveDictionary message = new SaveDictionary(flattenArrays: false);
            message.Add("sceneName", SceneManager.GetActiveScene().name);
            SaveDictionary payload = new SaveDictionary(flattenArrays: false);
            payload.Add("n", watchedValue.name);
            payload.Add("v", watchedValue.value);
            payload.Add("f", finalized);
            message.Add("physicalValue", payload);
            MultiplayerManager.SendReliableDict(message);
        }
        // Sending is re-armed on finalized syncs; a value applied from the network clears it.
        if (finalized)
        {
            sendSync = true;
        }
    }

    public static void ApplySync(SaveDictionary syncDict)
    {
        foreach (PhysicalNetworkSync sync in syncs)
        {
            // Values are matched by name, which comes from one of their watching inputs, so two
            // values with the same name both receive the update.
            if (sync.watchedValue != null && sync.watchedValue.name == syncDict.Get<string>("n"))
            {
                // Cleared first so that the SyncView calls made by Set and FinalizeValue do not
                // send the received value back.
                sync.sendSync = false;
                sync.watchedValue.Set(syncDict.Get<float>("v"));
                if (syncDict.Get<bool>("f"))
                {
                    sync.watchedValue.FinalizeValue();
                }
            }
        }
    }
}
