/*
 * Drives a powered railcar from a throttle value. FixedUpdate turns the throttle and brake into a
 * wheelAcceleration that ramps toward a target speed or decays, and it plays engine sounds while
 * powered. Start attaches PhysicalFuncTrigger watchers that call this class's methods by name when
 * the throttle, steering, decouple, bell and whistle inputs change. Those methods pass each change
 * along the train through BroadcastPolar, Broadcast or the couplings, and SyncValue applies
 * packets that arrive from other cars. Hard collisions can ignite or explode it, and the throttle
 * is written into the save and network property dictionaries.
 */
using UnityEngine;

public class Locomotive : Railcar
{
    /// <summary>
    /// The throttle speed treats 0.5 as neutral: adjustedSpeed maps values above it to forward and
    /// values below it to reverse.
    /// </summary>
    [HeaderAttribute("Locomotive Properties")]
    public PhysicalInputValue speed = new PhysicalInputValue(0.5f, 0);
    public float speedExponent = 3.0f;
    public float maxSpeed = 50.0f;
    /// <summary>
    /// Added to wheelAcceleration on every physics step in which the car is still short of its
    /// target speed.
    /// </summary>
    private float accelerationRate = 1.0f;
    public float wheelAcceleration = 1.0f;
    /// <summary>
    /// Fraction of wheelAcceleration kept on each decelerating step; at 0.99, 100 steps leave about
    /// 37 percent.
    /// </summary>
    [Range(0, 1)]
    public float accelerationDecay = 0.99f; 
   
    public AudioClip[] engineActiveSounds = null;
    public AudioClip engineAmbientSound;
    public PhysicalInputValue bellValue = new PhysicalInputValue(0.0f, 1);
    public AudioSource whistle;
    public AudioSource bell;
    public PhysicalInputValue whistleValue = new PhysicalInputValue(0.0f, 1);
    public bool accelerating = false;

    public float adjustedSpeed {
      get {
          // Recentres the throttle to -1..1 and raises it to speedExponent, which gives finer
          // control near neutral. Mathf.Sign restores the direction, which an even exponent inside
          // Mathf.Abs would drop. With exponent 3 and maxSpeed 50, a throttle of 0.75 gives 0.5^3
          // * 50 = 6.25, 0.5 gives 0, and 0 gives -50.
          return Mathf.Sign(speed.value - 0.5f)
                 * Mathf.Abs(Mathf.Pow((speed.value * 2.0f) - 1.0f, speedExponent))
                 * maxSpeed;
      }
    }

    public Flammable flammable;
    public GameObject explosion;
    /// <summary>
    /// Shared by every locomotive and loaded from Resources once, by the first Start that finds it
    /// empty.
    /// </summary>
    public static GameObject explosionPrefab;
    /// <summary>
    /// Closing speeds along the contact normal at which OnCollisionEnter ignites the fire and
    /// spawns the explosion.
    /// </summary>
    private float igniteSpeed = 15.0f;
    private float explodeSpeed = 25f;

    /// <summary>
    /// Set by the first Activate, so the ride statistic counts each locomotive instance once.
    /// </summary>
    private bool ridden = false;

    /// <summary>
    /// Acts as both getter and setter: the default PositiveInfinity is a sentinel meaning read
    /// only, so an infinite throttle can't be set through this method.
    /// </summary>
    public float Speed(float newSpeed = float.PositiveInfinity) {
      if (newSpeed != float.PositiveInfinity) {
        speed.value = newSpeed;
      }
      return speed.value;
    }

    private AudioSource ambientSource;
    private float engineRot;
    /// <summary>
    /// Time.time of the previous FixedUpdate, used to measure the step length for the engine sound
    /// counter.
    /// </summary>
    private float oldTime;

    public override void Start()
    {
        base.Start();
        if (!ambientSource)
        {
            ambientSource = gameObject.AddComponent<AudioSource>();
            ambientSource.clip = engineAmbientSound;
        }
        if (!flammable)
            flammable = gameObject.AddComponent<Flammable>();
        if (!explosionPrefab)
            explosionPrefab = Resources.Load<GameObject>("Explosion");
        if (!explosion)
            explosion = explosionPrefab;
        // Seeds the step timer so the first FixedUpdate measures from Start rather than from zero.
        oldTime = Time.time;

        // Each watcher is created only if none is assigned. Its string fields name methods of this
        // class, so those strings must match the method names below.
        if (!speedSync) {
          speedSync = gameObject.AddComponent<PhysicalFuncTrigger>();
          speedSync.changeFunc = "BroadcastSpeed";
          speedSync.oncePerFrame = true;
        }
        speedSync.Watch(speed);

        if (!dirSync) {
          dirSync = gameObject.AddComponent<PhysicalFuncTrigger>();
          dirSync.changeFunc = "BroadcastSteering";
          dirSync.oncePerFrame = true;
        }
        dirSync.Watch(switchDir);

        if (!decoupleSyncFront) {
          decoupleSyncFront = gameObject.AddComponent<PhysicalFuncTrigger>();
          decoupleSyncFront.funcName = "BroadcastDecoupleFront";
          decoupleSyncFront.oncePerFrame = true;
        }
        decoupleSyncFront.Watch(decoupleFront);

        if (!decoupleSyncBack) {
          decoupleSyncBack = gameObject.AddComponent<PhysicalFuncTrigger>();
          decoupleSyncBack.funcName = "BroadcastDecoupleBack";
          decoupleSyncBack.oncePerFrame = true;
        }
        decoupleSyncBack.Watch(decoupleBack);

        if (!bellSync) {
          bellSync = gameObject.AddComponent<PhysicalFuncTrigger>();
          bellSync.changeFunc = "RingBell";
          bellSync.oncePerFrame = true;
        }
        bellSync.Watch(bellValue);

        // The whistle watcher also names StopWhistle as its lowFuncName, pairing the start and
        // stop methods.
        if (!whistleSync) {
          whistleSync = gameObject.AddComponent<PhysicalFuncTrigger>();
          whistleSync.funcName = "BlowWhistle";
          whistleSync.lowFuncName = "StopWhistle";
          whistleSync.oncePerFrame = true;
        }
        whistleSync.Watch(whistleValue);
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        var newTime = Time.time;
        var dt = newTime - oldTime;
        oldTime = newTime;
        if (powered)
        {
            // Target velocity: brakeForce scales the throttle speed toward zero, so a full brake
            // of 1 gives a limit of 0 and the else branch decays the drive.
            var speedLimit = adjustedSpeed * (1.0f - brakeForce.value);
            var curSpeed = currentSpeed;
            // Set before the branches because Decelerate clears it again when neither acceleration
            // case applies.
            accelerating = true;
            // The sign of the limit selects the direction. With a limit of 10 and a current speed
            // of 4, wheelAcceleration grows by accelerationRate each step, up to 1000.
            if (speedLimit > 0 && curSpeed < speedLimit)
            {
                wheelAcceleration = Mathf.Clamp(
                    wheelAcceleration + accelerationRate,
                    0, 1000
                );
            }
            else if (speedLimit < 0 && curSpeed > speedLimit)
            {
                // Reverse mirror of the case above: the value grows more negative and is clamped
                // to -1000..0.
                wheelAcceleration = Mathf.Clamp(
                    wheelAcceleration - accelerationRate,
                    -1000, 0
                );
            }
            else
            {
                Decelerate();
            }
            if (!ambientSource.isPlaying)
                ambientSource.Play();
            if (engineActiveSounds.Length > 0)
            {
                // Accumulates a count from the smaller of the throttle's range value and the
                // measured speed. Each time the count passes 5 it resets and one engine sound
                // plays, so the sounds repeat more often at higher values.
                engineRot += Mathf.Abs(Mathf.Min(speed.Range(-maxSpeed, maxSpeed), currentSpeed)) * dt;
                if (engineRot > 5)
                {
                    engineRot = 0;
                    OneShotAudio.PlayOnTarget(engineActiveSounds, transform, 1, 1);
                }
            }
        }
        else
        {
            // When unpowered, the drive decays and the ambient loop stops.
            Decelerate();
            ambientSource.Stop();
        }
    }

    private void Decelerate () {
      // Multiplicative decay shrinks the value toward zero on each step but never reaches zero
      // exactly.
      wheelAcceleration *= accelerationDecay;
      accelerating = false;
    }

    public override bool Grab(Collider collider) {
      return base.Grab(collider);
    }

    public override void Activate(Hand hand) {
      base.Activate(hand);
      if (!ridden) {
          ridden = true;
          Stats.IncrementStat("rideCountLoco", 1);
      }
    }

    public override void EnableLights(float value) {
      base.EnableLights(value);
      // Passes the light value to the rest of the train after the base class has applied it to
      // this car.
      BroadcastLight(value);
    }

    public void OnCollisionEnter(Collision collision)
    {
        // Only the first contact point is examined.
        var contact = collision.contacts[0];
		Collider ownCollider = contact.thisCollider;
		// Hits made by this car's colliders on the Rail Guides layer are ignored, so rail contact
		// can't set the locomotive on fire.
		bool offRailGuide = ownCollider.gameObject.layer != LayerMask.NameToLayer("Rail Guides");
		if (offRailGuide)
        {
            // Closing speed along the contact normal, which is compared with igniteSpeed and
            // explodeSpeed.
            var impulse = Vector3.Dot(collision.relativeVelocity, contact.normal);
            // When alignment is below -0.5, the relative velocity lies within 60 degrees of the
            // car's up axis, and those collisions are skipped.
            var alignment = Vector3.Dot(collision.relativeVelocity.normalized, -transform.up);
            // Only a powered or derailed locomotive reacts. An impulse of 20 ignites it, and an
            // impulse of 30 both ignites it and explodes it.
            if (powered || derailed)
            {
                if (alignment > -0.5f)
                {
                    if (impulse >= igniteSpeed)
                    {
                        derailed = false;
                        flammable.Ignite();
                    }
                    if (explosion && impulse >= explodeSpeed)
                    {
                        // The explosion spawns a quarter unit below the locomotive's position,
                        // measured along world up.
                        Instantiate(explosion, transform.position - Vector3.up * 0.25f, transform.rotation);
                        Stats.IncrementStat("explosionCount", 1);
                    }
                }
            }
        }
    }

    public bool bellReady = true;
    /// <summary>
    /// Edge-triggered: only the first call with value 1 plays the clip, and any other value rearms
    /// bellReady, so holding the input rings the bell once.
    /// </summary>
    public void RingBell (float value) {
      if (bell) {
        if (value == 1) {
          if (bellReady) {
            bellReady = false;
            OneShotAudio.PlayOnTarget(bell.clip, bell.transform, 1, 1);
          }
        }
        else {
          bellReady = true;
        }
      }
    }
    /// <summary>
    /// The isPlaying checks keep repeated calls from restarting or re-stopping the clip.
    /// </summary>
    public void BlowWhistle () {
      if (whistle && !whistle.isPlaying) {
        whistle.Play();
      }
    }
    public void StopWhistle () {
      if (whistle && whistle.isPlaying) {
        whistle.Stop();
      }
    }

    public PhysicalFuncTrigger speedSync;
    /// <summary>
    /// Sends the throttle to the train through BroadcastPolar under the name speed; SyncValue below
    /// handles that name on the receiving locomotives.
    /// </summary>
    public void BroadcastSpeed (float value) {
      BroadcastPolar("speed", value);
    }

    public PhysicalFuncTrigger dirSync;
    public void BroadcastSteering (float value) {
        BroadcastPolar("steering", value);
    }

    public PhysicalFuncTrigger decoupleSyncFront;
    /// <summary>
    /// The watched value is ignored: each call sends a decouple packet with value 0 to the front
    /// coupling, if one exists.
    /// </summary>
    public void BroadcastDecoupleFront (float value) {
        if (frontCoupling)
            frontCoupling.SyncValue(new SyncPacket("decouple", 0, this));
    }

    public PhysicalFuncTrigger decoupleSyncBack;
    public void BroadcastDecoupleBack (float value) {
        if (backCoupling)
            backCoupling.SyncValue(new SyncPacket("decouple", 0, this));
    }

    public PhysicalFuncTrigger bellSync;
    public PhysicalFuncTrigger whistleSync;

    public void BroadcastLight (float value) {
      Broadcast("lights", value);
    }

    /// <summary>
    /// Handles the packet only when Visited(this) is false, but passes it to base.SyncValue in
    /// every case.
    /// </summary>
    public override void SyncValue(SyncPacket packet, Coupling from) {
        if (!packet.Visited(this)) {
            var name = packet.name;
            var value = packet.value;
            if (name == "speed") {
              // A throttle arriving through any coupling other than the front one is mirrored
              // around 0.5, so 0.8 becomes 0.2, which reverses its direction relative to this car.
              var throttle = from == frontCoupling ? value : 1.0f - value;
              if (speed.value != throttle) {
                speed.Set(throttle);
              }
            }
            if (name == "reverse") {
              // Reflects the throttle around neutral, so 0.7 becomes 0.3.
              speed.Set(1.0f - speed.value);
            }
            // Answers a sync request by sending this locomotive's speed, brake, steering and light
            // state.
            if (name == "syncRequest") {
              BroadcastSpeed(speed.value);
              BroadcastBrake(brakeForce.value);
              BroadcastSteering(switchDir.value);
              BroadcastLight(lightsEnabled.value);
            }
        }
        base.SyncValue(packet, from);
    }

    public override SaveDictionary ToPropDict()
    {
        SaveDictionary dict = base.ToPropDict();
        // The save form holds only the throttle, written as a string under the key v.
        dict.Add("v", string.Empty + speed.value);
        return dict;
    }

    public override void FromPropDict(SaveDictionary props)
    {
        base.FromPropDict(props);
        // Applies the throttle with Set after the base class has restored its own properties.
        speed.Set(props.Get<float>("v"));
    }

    public override SaveDictionary ToNetPropDict(int netId)
    {
        var props = base.ToNetPropDict(netId);
        // The network form also carries the bell and whistle inputs, which the save form leaves
        // out.
        props.Add("v", speed.value);
        props.Add("blv", bellValue.value);
        props.Add("wv", whistleValue.value);
        return props;
    }

    public override void FromNetPropDict(SaveDictionary props)
    {
        base.FromNetPropDict(props);
        speed.Set(props.Get<float>("v"));
        bellValue.Set(props.Get<float>("blv"));
        whistleValue.Set(props.Get<float>("wv"));
    }
}
