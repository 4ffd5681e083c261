/*
 * Drives one railcar of a coupled train. Start finds wheels and couplings, sets up the wheel sound
 * and adds PhysicalFuncTriggers whose changeFunc names the Broadcast method for brake and door
 * changes. Broadcasts travel as SyncPackets through couplings into each neighbour's SyncValue,
 * which applies the setting in its own orientation and forwards it; the packet's visited list lets
 * each car act once. Powered polls wheels once per frame and derails on power loss. FixedUpdate
 * runs wheels, sound and one-time batching, and LateUpdate eases viewAnchor after jolts.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class Railcar : Rideable
{
    [Header("Railcar Properties")]
    public Transform viewAnchor;

    public bool derailed = false;

    public AudioSource wheelAudioSource;
    public Coupling frontCoupling;
    public Coupling backCoupling;

    public Coupling[] couplings;
    /// <summary>
    /// The Locomotive this car belongs to, pushed along the chain by UpdateCoupledTrain.
    /// </summary>
    protected Locomotive coupledTrain;

    public PhysicalInputValue brakeForce = new PhysicalInputValue(0);
    /// <summary>
    /// switchDir is set from steering packets after being turned to this car's facing.
    /// </summary>
    public PhysicalInputValue switchDir = new PhysicalInputValue(0.5f, 3);

    protected Wheel[] wheels = new Wheel[0];
    protected WheelPassive[] passiveWheels = new WheelPassive[0];

    /// <summary>
    /// Frame of the last UpdateCoupledTrain call. While it equals the current frame,
    /// ClearCoupledTrain keeps coupledTrain instead of looking it up again; -1 means never set.
    /// </summary>
    protected int coupledTrainUpdated = -1;
    protected int coupledTrainUpdateFrames = 60;

    private float ambientCycle = 0f;

    /// <summary>
    /// Pose seen by the previous LateUpdate, so the deltas there are per frame.
    /// </summary>
    protected Vector3 oldPos = Vector3.zero;
    /// <summary>
    /// Frame movement above maxPosDelta is cancelled on viewAnchor; maxPosOffset caps how far the
    /// anchor may then sit from rest.
    /// </summary>
    public float maxPosDelta = 0.5f;
    public float maxPosOffset = 1f;
    
    /// <summary>
    /// Fraction of viewAnchor's offset removed each LateUpdate: 0.25 leaves 75%, so after 3 frames
    /// about 42% remains, and the rate depends on frame rate.
    /// </summary>
    [Range(0, 1)]
    public float posLerp = 0.25f;

    protected Quaternion oldRot = Quaternion.identity;
    public float maxRotDelta = 1f;

    [Range(0, 1)]
    public float rotLerp = 0.125f;

    // Doors

    public PhysicalInput[] doors;
    public PhysicalInput[] doorsLeft;
    public PhysicalInput[] doorsRight;

    public PhysicalInputValue doorsOpen = new PhysicalInputValue(0);
    public PhysicalInputValue doorsOpenLeft = new PhysicalInputValue(0);
    public PhysicalInputValue doorsOpenRight = new PhysicalInputValue(0);

    public PhysicalFuncTrigger brakeSync;
    public PhysicalFuncTrigger doorSync;
    public PhysicalFuncTrigger doorSyncLeft;
    public PhysicalFuncTrigger doorSyncRight;

    public PhysicalInputValue decoupleFront = new PhysicalInputValue(0, 1);
    public PhysicalInputValue decoupleBack = new PhysicalInputValue(0, 1);


    private bool ridden = false;
    public float currentSpeed
    {
        get
        {
            // Signed speed along the car's forward axis, negative when rolling backward, so the
            // sound code takes its absolute value.
            return Vector3.Dot(body.velocity, transform.forward);
        }
    }

    public override void Start()
    {
        base.Start();

        wheels = GetComponentsInChildren<Wheel>();
        passiveWheels = GetComponentsInChildren<WheelPassive>();

        // A prefab set in the inspector is kept; otherwise one named WheelAudioSource is loaded
        // from Resources.
        if (!wheelAudioSourcePrefab)
        {
            wheelAudioSourcePrefab = Resources.Load<AudioSource>("WheelAudioSource");
        }

        if (wheelAudioSourcePrefab && !wheelAudioSource)
        {
            wheelAudioSource = Instantiate(wheelAudioSourcePrefab);
            wheelAudioSource.transform.parent = transform;
            wheelAudioSource.transform.localPosition = Vector3.zero;
        }
        // Silent until FixedUpdate sets pitch from speed; the random start time keeps cars sharing
        // the clip out of step.
        wheelAudioSource.pitch = 0.0f;

        if (wheelAudioSource.clip)
        {
            wheelAudioSource.time = Random.Range(0.0f, wheelAudioSource.clip.length);
        }

        couplings = GetComponentsInChildren<Coupling>();

        // Triggers assigned in the inspector are reused; created ones get the name of the
        // Broadcast method for their watched value.
        if (!brakeSync)
        {
            brakeSync = gameObject.AddComponent<PhysicalFuncTrigger>();
            brakeSync.changeFunc = "BroadcastBrake";
            brakeSync.oncePerFrame = true;
        }
        brakeSync.Watch(brakeForce);

        // Every door in a group watches the same value, so setting doorsOpen moves all of them
        // together.
        foreach(PhysicalInput door in doors)
        {
            door.Watch(doorsOpen);
        }

        foreach(PhysicalInput door in doorsLeft)
        {
            door.Watch(doorsOpenLeft);
        }

        foreach(PhysicalInput door in doorsRight)
        {
            door.Watch(doorsOpenRight);
        }

        if (!doorSync)
        {
            doorSync = gameObject.AddComponent<PhysicalFuncTrigger>();
            doorSync.changeFunc = "BroadcastDoorsOpen";
            doorSync.oncePerFrame = true;
        }
        doorSync.Watch(doorsOpen);

        if (!doorSyncLeft)
        {
            doorSyncLeft = gameObject.AddComponent<PhysicalFuncTrigger>();
            doorSyncLeft.changeFunc = "BroadcastDoorsOpenLeft";
            doorSyncLeft.oncePerFrame = true;
        }
        doorSyncLeft.Watch(doorsOpenLeft);

        if (!doorSyncRight)
        {
            doorSyncRight = gameObject.AddComponent<PhysicalFuncTrigger>();
            doorSyncRight.changeFunc = "BroadcastDoorsOpenRight";
            doorSyncRight.oncePerFrame = true;
        }
        doorSyncRight.Watch(doorsOpenRight);

        // Seeding the previous pose keeps the first LateUpdate from seeing a jump from the origin.
        oldPos = transform.position;
        oldRot = transform.rotation;
    }

    void OnValidate()
    {
        doorsOpen.FinalizeValue();
        doorsOpenLeft.FinalizeValue();
        doorsOpenRight.FinalizeValue();
    }

    /// <summary>
    /// Coroutine form of the batching in FixedUpdate: it yields after each renderer, so a car with
    /// 40 mesh renderers takes 40 frames before the batches rebuild their meshes.
    /// </summary>
    IEnumerator Merge()
    {
        HashSet<SnappedBatch> modifiedBatches = new HashSet<SnappedBatch>();

        MeshRenderer[] renderers = GetComponentsInChildren<MeshRenderer>();
        foreach (MeshRenderer renderer in renderers)
        {
            if (renderer.GetComponent<MeshFilter>())
            {
                Material mat = renderer.sharedMaterial;
                SnappedBatchDynamic batch;
                // mats and batches are parallel lists, so batches[i] merges every renderer that
                // uses mats[i].
                if (!mats.Contains(mat))
                {
                    batch = (new GameObject("Batch")).AddComponent<SnappedBatchDynamic>();
                    batch.transform.parent = transform;
                    batch.transform.localPosition = Vector3.zero;
                    batch.transform.localRotation = Quaternion.identity;
                    batch.transform.localScale = Vector3.one;

                    batch.material = mat;
                    batch.Start();

                    mats.Add(mat);
                    batches.Add(batch);
                }

                batch = batches[mats.IndexOf(mat)];
                batch.AddRenderer(renderer);
                modifiedBatches.Add(batch);

                yield return null;
            }
        }

        foreach (SnappedBatch batch in modifiedBatches)
        {
            batch.UpdateMesh(true);
        }
    }
    
    public override bool Powered()
    {
        // Wheels are polled once per frame. Later calls in the same frame return the cached
        // _powered, and lastPoweredState holds the previous poll.
        if (poweredFrame < Time.frameCount)
        {
            poweredFrame = Time.frameCount;
            lastPoweredState = _powered;
            _powered = false;
            for (int a = 0; a < wheels.Length; a ++)
            {
                if (wheels[a].powered)
                {
                    _powered = true;
                    break;
                }
            }
            // Only the change from powered to unpowered derails, so a car that never had power is
            // not derailed again each frame, nor a car held by a hand.
            if (!_powered && (lastPoweredState != _powered) && !grabbed)
            {
                Derail();
            }
        }

        return _powered;
    }
    
    public virtual void LateUpdate()
    {
        if (viewAnchor)
        {
            if (riding)
            {
                // Frame movement in the car's own axes. Above maxPosDelta, the anchor is shifted
                // back by it but kept within maxPosOffset of rest. After a 3 unit jump with the
                // default 1, the view moves 2 units at once and eases over the rest.
                Vector3 localDelta = transform.InverseTransformDirection(transform.position - oldPos);
                float localMag = localDelta.magnitude;
                if (localMag > maxPosDelta)
                {
                    viewAnchor.localPosition = Vector3.ClampMagnitude(viewAnchor.localPosition - localDelta, maxPosOffset);
                }

                // Same for turns: a frame rotation above maxRotDelta degrees is undone on the
                // anchor, then rotLerp eases it back.
                float angleDiff = Quaternion.Angle(oldRot, transform.rotation);

                if (angleDiff > maxRotDelta)
                {
                    Quaternion rotDelta = Quaternion.Inverse(oldRot) * transform.rotation;
                    viewAnchor.rotation *= Quaternion.Inverse(rotDelta);
                }
            }

            // Easing runs whether or not anyone is riding, so a leftover offset still returns to
            // rest.
            viewAnchor.localPosition = Vector3.Lerp(viewAnchor.localPosition, Vector3.zero, posLerp);
            viewAnchor.localRotation = Quaternion.Lerp(viewAnchor.localRotation, Quaternion.identity, rotLerp);

            oldPos = transform.position;
            oldRot = transform.rotation;
        }
    }

    public virtual void FixedUpdate()
    {
        foreach (Wheel wheel in wheels)
        {
            wheel.Simulate();
        }

        // On a power change, every coupling's Reenable coroutine is started and the powered
        // effects are toggled.
        if (poweredStateChanged)
        {
            for (int a = 0; a < couplings.Length; a++)
            {
                StartCoroutine(couplings[a].Reenable());
            }

            TogglePoweredEffects();
        }

        if (wheelAudioSource)
        {
            float absSpeed = Mathf.Abs(currentSpeed);
            // Sound runs only while powered and above 0.1 speed. Pitch grows with the square root
            // of speed, so 4 gives 2 / wheelAudioScale and 16 gives 4 / wheelAudioScale.
            if (powered && (absSpeed > 0.1f))
            {
                wheelAudioSource.pitch = Mathf.Sqrt(absSpeed) / wheelAudioScale;
                wheelAudioSource.UnPause();
            }
            else
            {
                wheelAudioSource.Pause();
            }
        }

        // Runs once per car, since batched stays true, and only when the car is not snapped and
        // global batching is on. All mesh renderers are merged by shared material in this one
        // step.
        if (!snap && SnappedBatch.snappedBatchingEnabled && !batched)
        {
            batched = true;
            HashSet<SnappedBatch> modifiedBatches = new HashSet<SnappedBatch>();
            SnappedBatchDynamic batch;

            MeshRenderer[] renderers = GetComponentsInChildren<MeshRenderer>();
            foreach (MeshRenderer renderer in renderers)
            {
                if (renderer.GetComponent<MeshFilter>())
                {
                    Material mat = renderer.sharedMaterial;
                    if (!mats.Contains(mat))
                    {
                        batch = (new GameObject("Batch")).AddComponent<SnappedBatchDynamic>();
                        batch.transform.parent = transform;
                        batch.transform.localPosition = Vector3.zero;
                        batch.transform.localRotation = Quaternion.identity;
                        batch.transform.localScale = Vector3.one;
                    
                        batch.material = mat;
                        batch.Start();

                        mats.Add(mat);
                        batches.Add(batch);
                    }

                    batch = batches[mats.IndexOf(mat)];
                    batch.AddRenderer(renderer);
                    modifiedBatches.Add(batch);
                }
            }

            foreach (SnappedBatch snappedBatch in modifiedBatches)
            {
                snappedBatch.UpdateMesh(true);
            }
        }
    }

    public override void Activate(Hand hand)
    {
        base.Activate(hand);
        // rideCountTrain counts only the first ride of each car object.
        if (!ridden)
        {
            ridden = true;
            Stats.IncrementStat("rideCountTrain");
        }
    }

    public override void Eject()
    {
        base.Eject();
        // riding is cleared after the base eject, so LateUpdate stops countering motion.
        riding = false;
    }

    public override bool Grab(Collider collider)
    {
        base.Grab(collider);
        // With lastPoweredState false, the next unpowered poll is no change, so a lifted car is
        // not derailed; derailed is cleared as well.
        lastPoweredState = false;
        derailed = false;

        // Only a Grab made while not already grabbed locks the truck pivots and decouples the car
        // from its neighbours.
        if (!grabbed)
        {
            grabbed = true;
            TruckPivot[] pivots = GetComponentsInChildren<TruckPivot>();
            foreach (TruckPivot pivot in pivots)
            {
                pivot.Lock();
            }
            Decouple();
        }

        return true;
    }

    /// <summary>
    /// Marks the car derailed, cuts all couplings and counts the stat; being virtual, subclasses
    /// can extend it.
    /// </summary>
    public virtual void Derail()
    {
        derailed = true;
        Decouple();
        Stats.IncrementStat("derailCount");
    }

    /// <summary>
    /// Unity calls this when a joint on the car breaks; waiting one frame lets the engine remove
    /// the broken joint before each coupling checks its own.
    /// </summary>
    IEnumerator OnJointBreak(float force)
    {
        yield return null;
        if (frontCoupling)
        {
            frontCoupling.CheckJoint();
        }
        if (backCoupling)
        {
            backCoupling.CheckJoint();
        }
    }

    public void Decouple()
    {
        for (int a = 0; a < couplings.Length; a++)
        {
            couplings[a].Decouple();
        }
    }

    /// <summary>
    /// Recomputes which Locomotive leads this car's chain. Unless it was already set this frame, it
    /// looks for a Locomotive among the parents. If one is found, UpdateCoupledTrain pushes it to
    /// every neighbour; otherwise the clear recurses into the neighbours, skipping from so it does
    /// not bounce straight back.
    /// </summary>
    public void ClearCoupledTrain(Railcar from = null)
    {
        if (this != from)
        {
            if (coupledTrainUpdated != Time.frameCount)
            {
                coupledTrain = GetComponentInParent<Locomotive>();
            }

            for (int a = 0; a < couplings.Length; a ++)
            {
                Railcar railcar = couplings[a].GetCoupledRideable();

                if (railcar)
                {
                    if (!coupledTrain)
                    {
                        if (railcar != from)
                        {
                            railcar.ClearCoupledTrain(this);
                        }

                    }
                    else
                    {
                        railcar.UpdateCoupledTrain(coupledTrain, this);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Stamps this frame and passes train depth-first to each coupled car except the caller, so in
    /// a chain A-B-C, a call on B from A goes on to C only.
    /// </summary>
    public void UpdateCoupledTrain(Locomotive train, Railcar from)
    {
        coupledTrainUpdated = Time.frameCount;
        coupledTrain = train;
        for (int a = 0; a < couplings.Length; a++)
        {
            Railcar railcar = couplings[a].GetCoupledRideable();

            if (railcar && (railcar != from))
            {
                railcar.UpdateCoupledTrain(train, this);
            }
        }
    }

    /// <summary>
    /// Sends the same value out through every coupling. The packet starts with this car marked
    /// visited, so an echo coming back is ignored.
    /// </summary>
    public void Broadcast(string name, float value = 0.0f)
    {
        for (int a = 0; a < couplings.Length; a++)
        {
            couplings[a].SyncValue(new SyncPacket(name, value, this));
        }
    }

    /// <summary>
    /// The front neighbour receives 1 - value and the back one value, and SyncValue flips again on
    /// back-coupling arrivals. So 0.3 reads as 0.3 in every car facing the same way as this one.
    /// </summary>
    public void BroadcastPolar(string name, float value)
    {
        //direction safe broadcast

        if (frontCoupling)
        {
            frontCoupling.SyncValue(new SyncPacket(name, 1f - value, this));
        }
        if (backCoupling)
        {
            backCoupling.SyncValue(new SyncPacket(name, value, this));
        }
    }

    public void BroadcastReverse()
    {
        // Runs this car's own SyncValue with no source coupling, so the reverse packet is
        // forwarded through every coupling.
        SyncValue(new SyncPacket("reverse", 0.0f, null), null);
    }

    public void BroadcastBrake(float value)
    {
        Broadcast("brake", value);
    }

    public void BroadcastDoorsOpen(float value)
    {
        Broadcast("doorOpen", value);
    }

    public void BroadcastDoorsOpenLeft(float value)
    {
        // Left is encoded as 1 + value and right as -1 - value, so the sign names the side and the
        // size carries the opening; rounding keeps two decimals, so 1.4567 becomes 1.46. For left
        // 0.5, 1.5 goes backward and -1.5 forward. A same-facing car ahead gets -1.5 on its back
        // coupling, negates it to 1.5 and sets its left doors to 0.5.
        value = 1f + value;
        value = Mathf.Round(value * 100f) / 100f;

        if (frontCoupling)
        {
            frontCoupling.SyncValue(new SyncPacket("doorSideOpen", -value, this));
        }
        if (backCoupling)
        {
            backCoupling.SyncValue(new SyncPacket("doorSideOpen", value, this));
        }
    }

    /// <summary>
    /// Right side mirror: value 0.5 becomes -1.5, which is read back as right doors at 0.5.
    /// </summary>
    public void BroadcastDoorsOpenRight(float value)
    {
        value = -1f - value;
        value = Mathf.Round(value * 100f) / 100f;
        
        if (frontCoupling)
        {
            frontCoupling.SyncValue(new SyncPacket("doorSideOpen", -value, this));
        }
        if (backCoupling)
        {
            backCoupling.SyncValue(new SyncPacket("doorSideOpen", value, this));
        }
    }

    public virtual void RequestSync()
    {
        Broadcast("syncRequest", 0f);
    }

    public virtual void SyncValue(SyncPacket packet, Coupling from)
    {
        // Visit is false when this car has already handled the packet, which stops it circling
        // back along couplings.
        if (packet.Visit(this))
        {
            string name = packet.name;
            float val = packet.value;
            // Polar values arriving anywhere but the front coupling are mirrored: 0.2 reads as
            // 0.8, while 0.5 stays 0.5.
            float localVal = (from == frontCoupling) ? val : 1f - val;

            // Brake adds brakeForce * 100 to each passive wheel's angular drag, so 0.5 adds 50.
            // Only a full brake of exactly 1 freezes wheel X rotation, and any lower value frees
            // it.
            if ((name == "brake") && (brakeForce.value != val))
            {
                brakeForce.Set(val);
                foreach (WheelPassive wheel in passiveWheels)
                {
                    if (wheel.body)
                    {
                        wheel.body.angularDrag = Wheel.angularDrag + brakeForce * 100f;
                        if (brakeForce.value == 1f)
                        {
                            wheel.body.constraints = RigidbodyConstraints.FreezeRotationX;
                        }
                        else
                        {
                            wheel.body.constraints = RigidbodyConstraints.None;
                        }
                    }
                }
            }

            if ((name == "steering") && (switchDir.value != localVal))
            {
                switchDir.Set(localVal);
            }

            if ((name == "lights") && (lightsEnabled.value != val))
            {
                lightsEnabled.Set(val);
            }

            if ((name == "doorOpen") && (doorsOpen.value != val))
            {
                doorsOpen.Set(val);
            }

            if (name == "doorSideOpen")
            {
                // Decodes doorSideOpen: a positive local value is the left side (1.3 gives 0.3),
                // and a negative one is the right (-1.3 gives 0.3).
                localVal = (from == frontCoupling) ? val : -val;
                if (localVal > 0f)
                {
                    val = localVal - 1f;
                    doorsOpenLeft.Set(val);
                }
                else
                {
                    val = -1f - localVal;
                    doorsOpenRight.Set(val);
                }
            }

            if (name == "doorOpenLeft")
            {
                // Left and right swap when the packet arrives on any coupling but the front one.
                if (from == frontCoupling)
                {
                    if (doorsOpenLeft.value != val)
                    {
                        doorsOpenLeft.Set(val);
                    }
                }
                else if (doorsOpenRight.value != val)
                {
                    doorsOpenRight.Set(val);
                }
            }

            if (name == "doorOpenRight")
            {
                if (from == frontCoupling)
                {
                    if (doorsOpenRight.value != val)
                    {
                        doorsOpenRight.Set(val);
                    }
                }
                else if (doorsOpenLeft.value != val)
                {
                    doorsOpenLeft.Set(val);
                }
            }

            bool frontCoupler = true;
            // For decouple, the first coupling with no connectedCoupling is cut, along with every
            // coupling after it; when that first one is index 1, index 0 is cut as well.
            for (int a = 0; a < couplings.Length; a++)
            {
                Coupling coupling = couplings[a];
                if (name == "decouple")
                {
                    if (!coupling.connectedCoupling || !frontCoupler)//second carriage is derailed
                    {
                        if (a == 1)//in case its the back coupler of the first carriage
                        {
                            couplings[0].Decouple();
                        }
                        coupling.Decouple();
                        frontCoupler = false;
                    }
                }

                // Forwards to the neighbour on every coupling except the arriving one. The
                // neighbour's own coupling is passed as from, so it reads the packet in its own
                // orientation.
                if (coupling != from)
                {
                    Railcar rideable = coupling.GetCoupledRideable();
                    if (rideable)
                    {
                        rideable.SyncValue(packet, coupling.connectedCoupling);
                    }
                }
                else if (name == "decoupleAll" || (name == "decoupleCar") && !(this is Locomotive))
                {
                    // On the arriving coupling, decoupleAll cuts it on any car and decoupleCar on
                    // any non-Locomotive car. The loop then stops, so couplings after it are not
                    // forwarded to.
                    coupling.Decouple();
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Keys b and d hold brake and switch direction, and t maps each truck pivot's name to its
    /// local rotation, which FromPropDict reads back by the same names.
    /// </summary>
    public override SaveDictionary ToPropDict()
    {
        SaveDictionary dict = base.ToPropDict();

        dict.Add("b", brakeForce.value);
        dict.Add("d", switchDir.value);

        SaveDictionary truckDict = new SaveDictionary(false);
        TruckPivot[] pivots = GetComponentsInChildren<TruckPivot>();
        foreach (TruckPivot pivot in pivots)
        {
            truckDict.Add(pivot.name, pivot.transform.localRotation);
        }

        dict.Add("t", truckDict);

        return dict;
    }

    public override void FromPropDict(SaveDictionary props)
    {
        base.FromPropDict(props);
        
        brakeForce.Set(props.Get<float>("b"));
        switchDir.Set(props.Get<float>("d"));

        SaveDictionary trucks = props.Get<SaveDictionary>("t");
        // Truck rotations are restored only when a t dictionary is present.
        if (trucks)
        {
            TruckPivot[] pivots = GetComponentsInChildren<TruckPivot>();
            foreach (TruckPivot pivot in pivots)
            {
                Quaternion rot = trucks.Get<Quaternion>(pivot.name);

                pivot.transform.localRotation = rot;
            }
        }
    }

    /// <summary>
    /// The network snapshot carries the same keys as ToPropDict.
    /// </summary>
    public override SaveDictionary ToNetPropDict(int netId)
    {
        SaveDictionary dict = base.ToNetPropDict(netId);

        dict.Add("b", brakeForce.value);
        dict.Add("d", switchDir.value);

        SaveDictionary truckDict = new SaveDictionary(false);
        TruckPivot[] pivots = GetComponentsInChildren<TruckPivot>();
        foreach (TruckPivot pivot in pivots)
        {
            truckDict.Add(pivot.name, pivot.transform.localRotation);
        }

        dict.Add("t", truckDict);

        return dict;
    }

    public override void FromNetPropDict(SaveDictionary props)
    {
        base.FromNetPropDict(props);

        brakeForce.Set(props.Get<float>("b"));
        switchDir.Set(props.Get<float>("d"));

        SaveDictionary trucks = props.Get<SaveDictionary>("t");
        if (trucks)
        {
            TruckPivot[] pivots = GetComponentsInChildren<TruckPivot>();
            foreach (TruckPivot pivot in pivots)
            {
                Quaternion rot = trucks.Get<Quaternion>(pivot.name);

                pivot.transform.localRotation = rot;
                
                // Unlike FromPropDict, a network update also stops each pivot's body, so the jump
                // to the received rotation carries no old motion.
                if (pivot.body)
                {
                    pivot.body.velocity = Vector3.zero;
                    pivot.body.angularVelocity = Vector3.zero;
                }
            }
        }
    }
}
