/*
 * Spawns a copy of spawnable at this transform when the value is 1, then waits for the value to
 * leave 1 before spawning again; with fullAuto it spawns on every sync at 1.
 */
using UnityEngine;

public class PhysicalSpawner : PhysicalInput
{
	public GameObject spawnable;

	public bool fullAuto;

	private bool ready = true;

	private void Start()
	{ }

	public override void SyncView(bool finalized = false)
	{
        base.SyncView(finalized);
        if (spawnable)
		{
			if (value == 1f)
			{
				if (fullAuto || ready)
				{
					ready = false;
					GameObject spawned = Instantiate(spawnable);
					spawned.name = spawnable.name;
					spawned.transform.position = transform.position;
					spawned.transform.rotation = transform.rotation;
				}
			}
			else
			{
				ready = true;
			}
		}
	}
}
