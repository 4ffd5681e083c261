/*
 * Turns a grab on this spawner into a fresh Spawnable instance in the hand. If createPlaceholder
 * is set, Start builds an inert preview copy of the prefab as a child. When a FixedJoint sits on
 * the spawner and its connected body belongs to a Hand, LateUpdate releases the hand, hands it an
 * instance from Spawn and raises the spawn count stat.
 */
using UnityEngine;

public class Spawner : MonoBehaviour 
{
	public Spawnable spawnable = null;

	public bool disableSpawning = false;
	public bool createPlaceholder = false;

	// Use this for initialization
	void Start () 
	{
		if(createPlaceholder)
		{
			Spawnable placeholder = Instantiate(spawnable);
			// Instantiate adds "(Clone)" to the name, so the prefab's name is copied back.
			placeholder.name = spawnable.name;
			placeholder.enabled = false;
			placeholder.gameObject.SetActive(true);

			Rigidbody placeholderRigidbody = placeholder.GetComponent<Rigidbody>();

			placeholderRigidbody.isKinematic = true;

			Joint[] joints = placeholder.GetComponentsInChildren<Joint>();

			foreach(Joint joint in joints)
				Destroy(joint);

			Component[] components = placeholder.GetComponentsInChildren(typeof(Component));

			foreach(Component component in components)
			{
				if(component is Rigidbody)
					Destroy(component);
				else if(component is Collider || component is Renderer)
				{
					// Renderers stay visible on the Spawners layer, while colliders are destroyed
					// and later replaced by one box.
					component.gameObject.layer = LayerMask.NameToLayer("Spawners");

					if(component is Collider)
						Destroy(component);
				}
				else
				{
					if(component is ParticleSystem)
						Destroy(component);

					if(component is Light)
						Destroy(component);

					if(component is AudioSource)
						Destroy(component);

					if(component is MeshText)
						continue;

					// Scripts outside the UnityEngine namespace are stripped so the preview runs
					// no game logic; MeshText escapes through the continue above.
					if(component.GetType().Namespace != "UnityEngine")
						Destroy(component);
				}
			}

			placeholder.gameObject.layer = LayerMask.NameToLayer("Spawners");

			gameObject.tag = "Pinch";

			Bounds bounds = Utils.GetTransformBounds(placeholder.transform, false);

			BoxCollider col = placeholder.gameObject.AddComponent<BoxCollider>();

			col.center = bounds.center;
			col.size = bounds.size;

			placeholder.transform.parent = transform;
			placeholder.transform.localPosition = Vector3.zero;
			placeholder.transform.localRotation = Quaternion.identity;
			placeholder.transform.localScale = Vector3.one;
		}
	}

	// Update is called once per frame
	void LateUpdate()
	{
		if(!disableSpawning)
		{
			FixedJoint joint = GetComponent<FixedJoint>();

			if(joint)
			{
				Hand hand = joint.connectedBody.GetComponentInParent<Hand>();

				if(hand)
				{
					// The hand first lets go of the spawner so that Grab then attaches it to the
					// new instance.
					hand.Release();

					Spawnable spawn = Spawn();

					hand.Grab(spawn.gameObject, null);

					Stats.IncrementStat(Stats.StatNames.SPAWN_COUNT, 1);
				}
			}
		}
	}

	public Spawnable Spawn()
	{
		Spawnable spawn = Instantiate(spawnable);

		spawn.name = spawnable.name;

		if(!spawn.gameObject.activeInHierarchy)
			spawn.gameObject.SetActive(true);

		// Start is called directly so the instance is initialised before it is placed and grabbed.
		spawn.Start();

		spawn.transform.position = transform.position;
		spawn.transform.rotation = transform.rotation;

		return spawn;
	}
}
