/*
 * Spins the teeth and destroys unsnapped spawned objects entering the trigger while an input value
 * exceeds 0.9.
 */
using UnityEngine;

public class TrashCan : MonoBehaviour {
    public Transform[] teeth;
    public PhysicalInputValue activeValue;
    private bool active;

    public float rotSpeed = 1f;

    private void Update() {
        active = activeValue.value > 0.9f;

        if (active)
        {
            foreach (var tooth in teeth)
            {
                // Turns rotSpeed degrees per frame about each tooth's own right axis, so spin
                // speed follows frame rate.
                tooth.Rotate(tooth.right, rotSpeed, Space.World);
            }
        }
    }

    private void OnTriggerEnter(Collider collider)
    {
        if (active)
        {
            var spawn = collider.GetComponentInParent<Spawnable>();
            if (spawn && !spawn.snapped) Destroy(spawn.gameObject);
        }
    }
}
