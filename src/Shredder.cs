using UnityEngine;

public class Shredder : PhysicalInput
{
    public Transform[] teeth;
    private bool active;
    public float rotSpeed = 1;

    /// <summary>
    /// Counts as running only above 0.9 input, and then turns each tooth by rotSpeed degrees per
    /// frame.
    /// </summary>
    private void Update()
    {
        active = value > 0.9f;

        if (active)
        {
            foreach (Transform tooth in teeth)
            {
                tooth.Rotate(tooth.right, rotSpeed, Space.World);
            }
        }
    }

    /// <summary>
    /// A free spawnable is destroyed and, if custom, its workshop item deleted. Otherwise a
    /// capsule model in the parent chain is deleted.
    /// </summary>
    private void OnTriggerEnter(Collider collider)
    {
        if (active)
        {
            Spawnable spawnable = collider.GetComponentInParent<Spawnable>();
            if (spawnable && !spawnable.snapped)
            {
                Destroy(spawnable.gameObject);
                if (spawnable.custom)
                    ModelEditor.DeleteWorkshopItem(spawnable.spawnableName);
            }
            else
            {
                Capsule capsule = collider.GetComponentInParent<Capsule>();
                if (capsule)
                    ModelEditor.DeleteModel(capsule);
            }
        }
    }
}
