/*
 * Links inputs to a preference value by finding, among the PhysicalInputSync components under the
 * preference manager, the first whose GameObject is named prefName, then making every
 * PhysicalInput on each listed object watch its value.
 */
using System.Collections.Generic;
using UnityEngine;

public class PhysicalInputSyncPreference : MonoBehaviour
{
    public string prefName;

    public PhysicalInput[] inputs;

    private void Start()
    {
        if (prefName == string.Empty)
        {
            return;
        }
        PhysicalInputSync physicalInputSync = new List<PhysicalInputSync>(PreferenceManager.instance.GetComponentsInChildren<PhysicalInputSync>()).Find((PhysicalInputSync s) => s.name == prefName);
        // With no match, or with an empty prefName, the inputs stay unlinked.
        if (physicalInputSync)
        {
            foreach (PhysicalInput input in inputs)
            {
                PhysicalInput[] objectInputs = input.gameObject.GetComponents<PhysicalInput>();
                foreach (PhysicalInput objectInput in objectInputs)
                {
                    objectInput.Watch(physicalInputSync.value);
                }
            }
        }
    }
}
