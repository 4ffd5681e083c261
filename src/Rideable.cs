/*
 * Extends Spawnable into an object a player can ride. Activate moves the hand's camera rig onto
 * rideAnchor, and Eject, which also runs on destruction, takes it off again. Start ensures a flat
 * AnchorBounds collider on the TrainControls layer, applies centre of mass and inertia, and hooks
 * a PhysicalFuncTrigger so that changes to lightsEnabled call EnableLights. Particles emit when
 * powered, while lights also need lightsEnabled above 0.5. The lights setting travels through both
 * the save and the network dictionaries under "le".
 */
using UnityEngine;
using System.Collections.Generic;
using InControl;

[AddComponentMenu("Modding/Rideable")]
public class Rideable : Spawnable {
	[Header("Rideable Properties")]
	public Vector3 centerOfMass;
	public Transform rideAnchor;
	public bool doNotOverrideRideBounds;
	public AudioClip[] ambientSounds;
	public float ambientSpeed = 1;
	
	public PhysicalInputValue lightsEnabled = new PhysicalInputValue(0, 2);
	public Material batchMaterial;

	public bool riding;
	protected int poweredFrame;
	protected bool _powered;
	protected bool lastPoweredState;

	protected ValveRealtimeLight[] lights;
	protected ParticleSystem[] particles;

	protected bool grabbed;
	private bool ridden;

	public List<Material> mats = new List<Material>();
	public List<SnappedBatchDynamic> batches = new List<SnappedBatchDynamic>();
	public bool batched;

	public PhysicalFuncTrigger lightSync;

	public static AudioSource wheelAudioSourcePrefab;
	public static float wheelAudioScale = 5;

	private static Mesh boundsMesh;

	public Vector3 inertiaTensor = new Vector3(25, 25, 25);

	public bool powered {
		get {
			return Powered();
		}
	}

	/// <summary>
	/// Powered() in this class sets lastPoweredState to true before the comparison reads it, so
	/// this stays false unless a subclass changes Powered.
	/// </summary>
	public bool poweredStateChanged {
		get {
			return powered != lastPoweredState;
		}
	}

	public override void Start() {
		base.Start();

		if (!rideAnchor) {
			rideAnchor = transform;
		}

		// add bounding box for columbus operations
		var boundsCollider = new List<Collider>(rideAnchor.GetComponentsInChildren<Collider>()).Find(c => c.attachedRigidbody == body);
		if (!boundsCollider && !doNotOverrideRideBounds) {
			var bounds = Utils.GetTransformBounds(transform);

			// The bounds centre is treated as local to this transform and carried into anchor
			// space, with y set to 0 so the box lies at the anchor's height.
			var anchoredBoundsCenter = rideAnchor.InverseTransformPoint(transform.TransformPoint(bounds.center));
			anchoredBoundsCenter.y = 0;

			// The quad mesh is static, built once, and then shared by the bounds object of every
			// instance.
			if (!boundsMesh) {
				boundsMesh = new Mesh();
				boundsMesh.vertices = new Vector3[] {
					new Vector3(0.5f, 0, 0.5f),
					new Vector3(-0.5f, 0, 0.5f),
					new Vector3(-0.5f, 0, -0.5f),
					new Vector3(0.5f, 0, -0.5f),
				};
			}

			var go = new GameObject();
			go.name = "AnchorBounds";
			go.transform.parent = rideAnchor;
			go.transform.localPosition = anchoredBoundsCenter;
			// Undoing the anchor's local rotation gives the box the world rotation of the anchor's
			// parent.
			go.transform.localRotation = Quaternion.Inverse(rideAnchor.localRotation);
			// Zero height makes a flat footprint; bounds of 3 by 2 by 10 give scale (3,0,10), and
			// with the unit collider size the box covers 3 by 10.
			go.transform.localScale = new Vector3(bounds.size.x, 0, bounds.size.z);

			var mf = go.AddComponent<MeshFilter>();
			mf.sharedMesh = boundsMesh;

			var col = go.AddComponent<BoxCollider>();
			col.size = new Vector3(1, 0, 1);
			boundsCollider = col;
		}
		if (boundsCollider) {
			boundsCollider.gameObject.layer = LayerMask.NameToLayer("TrainControls");
		}

		lights = GetComponentsInChildren<ValveRealtimeLight>();
		particles = GetComponentsInChildren<ParticleSystem>();

		body.centerOfMass = centerOfMass;
		body.inertiaTensor = inertiaTensor;
		
		// A trigger is created only when none is assigned, so a preassigned trigger keeps its own
		// changeFunc and oncePerFrame settings.
		if (!lightSync) {
			lightSync = gameObject.AddComponent<PhysicalFuncTrigger>();
			lightSync.changeFunc = "EnableLights";
			lightSync.oncePerFrame = true;
		}
		lightSync.Watch(lightsEnabled);
	}

	public virtual bool Powered() {
		_powered = true;
		lastPoweredState = true;
		return _powered;
	}

	public override void Release() {
		base.Release();

		var pivots = GetComponentsInChildren<TruckPivot>();
		foreach (var pivot in pivots) {
			pivot.Unlock();
		}
		grabbed = false;
	}

	/// <summary>
	/// The value argument goes unused; TogglePoweredEffects reads lightsEnabled and the powered
	/// state itself.
	/// </summary>
	public virtual void EnableLights(float value) {
		TogglePoweredEffects();
	}

	public void TogglePoweredEffects() {
		var isPowered = powered;

		// Particles are kept playing and only emission is switched, so particles already emitted
		// finish their life instead of vanishing.
		foreach (var p in particles) {
			if (p) {
				if (!p.isPlaying) {
					p.Play();
				}
				var emission = p.emission;
				emission.enabled = isPowered;
			}
		}

		// Lights need both power and lightsEnabled above 0.5; a value of 1 turns them on and 0
		// turns them off.
		isPowered = isPowered && lightsEnabled.value > 0.5f;

		foreach (var light in lights) {
			light.enabled = isPowered;
		}
	}

	public override void Activate(Hand hand) {
		base.Activate(hand);

		// ridden makes rideCount count each object once, on its first ride, however often it is
		// boarded.
		if (!ridden) {
			ridden = true;
			Stats.IncrementStat("rideCount");
		}

		var cameraRig = hand.cameraRig;
		if (cameraRig) {
			riding = cameraRig.SetAnchor(rideAnchor);
		}
	}

	public virtual void Eject() {
		// This finds a camera rig only while one sits among this object's children.
		var camRig = GetComponentInChildren<CameraRig>();
		if (camRig) {
			camRig.EmptyHands();
			camRig.SetAnchor(null);
		}
	}

	/// <summary>
	/// Eject runs before the base teardown so a riding camera rig is detached first.
	/// </summary>
	protected override void OnDestroy() {
		Eject();
		base.OnDestroy();
	}

	public override void SetMaterial(GameObject go, Vector2 uv, Color color, float metallic, float gloss, float translucency, float emission) {
		base.SetMaterial(go, uv, color, metallic, gloss, translucency, emission);
		var mesh = go.GetComponent<MeshRenderer>();
		if (mesh) {
			var meshMaterial = mesh.sharedMaterial;
			// mats and batches are parallel lists, so a material's index selects the batch that
			// holds this renderer.
			if (mats.Contains(meshMaterial)) {
				batches[mats.IndexOf(meshMaterial)].UpdateRenderer(mesh);
			}
		}
	}

	public override SaveDictionary ToPropDict() {
		var props = base.ToPropDict();

		props.Add("le", lightsEnabled.value);

		return props;
	}

	public override void FromPropDict(SaveDictionary props) {
		base.FromPropDict(props);

		lightsEnabled.Set(props.Get<float>("le"));
	}

	public override SaveDictionary ToNetPropDict(int netId) {
		var props = base.ToNetPropDict(netId);

		props.Add("le", lightsEnabled.value);

		return props;
	}

	public override void FromNetPropDict(SaveDictionary props) {
		base.FromNetPropDict(props);

		lightsEnabled.Set(props.Get<float>("le"));
	}
}
