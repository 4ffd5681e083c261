/*
 * Holds one shared value and on Start sets its step count, then makes every PhysicalInput
 * component on each listed input's GameObject watch it, so sibling components all follow the same
 * value.
 */
using UnityEngine;

public class PhysicalInputSync : MonoBehaviour
{
    public int steps = 0;

    public PhysicalInput[] inputs;

    public PhysicalInputValue value = new PhysicalInputValue();

    private void Start()
    {
        // A steps of 0 or less is ignored, so the value stays continuous.
        value.UpdateStepCount(steps);
        foreach (PhysicalInput input in inputs)
        {
            PhysicalInput[] objectInputs = input.gameObject.GetComponents<PhysicalInput>();
            foreach (PhysicalInput objectInput in objectInputs)
            {
                objectInput.Watch(value);
            }
        }
    }

    private void OnValidate()
    {
        // Finalizing after inspector edits pushes the edited value to the watchers.
        if (gameObject.activeInHierarchy)
        {
            value.FinalizeValue();
        }
    }
}
