/*
 * Tests the game's toys by building each one from components, or by loading the main scene for its
 * hands, and then driving time with PlayerLoop. Controller buttons and poses are fed through
 * SteamVR_Controller, and keys and mouse through Input. Each test then asserts on the resulting
 * state. The constructor resets the shared static loop, controller and axis state and registers
 * the prefabs. Dispose unhooks the log handler and resets the loop again, so one test's objects
 * and presses don't reach the next. Every test ends by requiring that no error or exception was
 * logged into errors.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using WindowsInput;
using Xunit;
using Object = UnityEngine.Object;
using Button = SteamVR_Controller.ButtonMask;

// The toys, set up as the game's scene holds them and run through the player loop. Collisions come as
// the host sends them (OnCollisionEnter to the object).
public class ToyTests : IDisposable
{
    /// <summary>
    /// Messages of errors and exceptions logged while a test runs. xUnit makes a new instance for
    /// each test, so each test begins with an empty list.
    /// </summary>
    readonly List<string> errors = new List<string>();

    public ToyTests()
    {
        // All of this state is static and shared across tests, so it is reset here. A press, pose
        // or axis left set by an earlier test would otherwise drive this one.
        PlayerLoop.Reset();
        SteamVR_Controller.ResetAll();
        Input.ResetAxes();
        Prefabs.Register();
        Application.logMessageReceived += OnLog;
    }

    public void Dispose()
    {
        // The handler is removed from the static log event first, so messages from later tests no
        // longer reach this instance's list.
        Application.logMessageReceived -= OnLog;
        PlayerLoop.Reset();
    }

    void OnLog(string message, string stack, LogType type)
    {
        if (type == LogType.Error || type == LogType.Exception) errors.Add(message);
    }

    /// <summary>
    /// Builds a named object at pos with a body (kinematic when asked) and a box of the given size
    /// at zero offset, the usual target or striker for Hit.
    /// </summary>
    static GameObject Body(string name, Vector3 pos, Vector3 size, bool kinematic = false)
    {
        GameObject go = new GameObject(name);
        go.transform.position = pos;
        Prefabs.Body(go, kinematic);
        Prefabs.Box(go, size, Vector3.zero);
        return go;
    }

    // A moth with its trigger, kinematic body, camera anchor and model, flying at 0.02 a step.
    static GameObject NewMoth(Vector3 pos)
    {
        GameObject moth = new GameObject("Moth");
        moth.transform.position = pos;
        moth.AddComponent<SphereCollider>().isTrigger = true;
        Prefabs.Body(moth, true);
        Moth fly = moth.AddComponent<Moth>();
        fly.cameraAnchor = Prefabs.Child(moth.transform, "CameraAnchor", Vector3.zero).transform;
        fly.model = Prefabs.Child(moth.transform, "Model", Vector3.zero).transform;
        fly.speed = 0.02f;
        return moth;
    }

    /// <summary>
    /// Delivers a collision at once, without waiting for a frame. It builds a Collision from
    /// other's collider with a single contact at point, facing normal, and sends OnCollisionEnter
    /// to target's object. other must carry a Collider.
    /// </summary>
    static void Hit(Component target, GameObject other, Vector3 relativeVelocity, Vector3 point, Vector3 normal)
    {
        Collider c = other.GetComponent<Collider>();
        target.SendMessage("OnCollisionEnter", new Collision(c, relativeVelocity, new ContactPoint(point, normal, null, c)));
    }

    // The fire template that Flammable loads: a crackling trigger burning for life seconds (0: until put out).
    static Fire FirePrefab(float life)
    {
        // The prefab is created under the name Fire so it can be loaded by that name.
        GameObject go = Resources.CreatePrefab("Fire");
        go.AddComponent<SphereCollider>().isTrigger = true;
        go.AddComponent<AudioSource>();
        Fire fire = go.AddComponent<Fire>();
        // A life of 1 lets the first test wait one second for burn-out. A life of 0 keeps fires
        // lit until foam or water puts them out.
        fire.life = life;
        return fire;
    }

    /// <summary>
    /// Ignites straight away, so the object is already burning when the test's first frame runs.
    /// The Flammable is returned so the test can check its fire later.
    /// </summary>
    static Flammable Burning(GameObject go, Fire prefab)
    {
        Flammable f = go.AddComponent<Flammable>();
        f.firePrefab = prefab;
        f.Ignite();
        return f;
    }

    // Loads the main scene (a load clears what was built before it) and gives its right hand.
    static Hand RightHand()
    {
        // The scene must be registered before it can be loaded by name. One frame runs after the
        // load so the scene's components update once before the hand is looked up.
        MainScene.Register();
        UnityEngine.SceneManagement.SceneManager.LoadSceneNow(MainScene.Name);
        PlayerLoop.RunFrame();
        // The hand sits below the object named Controller (right), so it is found by that name.
        return GameObject.Find("Controller (right)").GetComponentInChildren<Hand>();
    }

    // Lays go in the palm (offset from it) and grips it with the trigger.
    static void Hold(Hand hand, GameObject go, Vector3 offset = default(Vector3))
    {
        go.transform.position = hand.palm.position + offset;
        // A frame runs with go in the palm before the press, so the hand can see it as a target.
        // The trigger press and a second frame then make the grab that the assert checks.
        PlayerLoop.RunFrame();
        // Device 2 drives the right hand in these tests, and the piñata test uses device 1 for the
        // left.
        SteamVR_Controller.Input(2).SetPress(Button.Trigger, true);
        PlayerLoop.RunFrame();
        Assert.Same(go, hand.grabTarget);
    }

    // Moves the right controller by delta (world units) over the given frames.
    static void Swing(Hand hand, Vector3 delta, int frames)
    {
        // The hand's grandparent is the tracked controller, whose pose is set in its parent's
        // space. delta is therefore turned from world into that space and split evenly over the
        // frames; for example, (2,0,0) over 1 frame is a single step of 2 world units.
        Transform controller = hand.transform.parent.parent;
        Vector3 step = controller.parent.InverseTransformVector(delta) / frames;
        for (int i = 0; i < frames; i++)
        {
            // Each frame adds one step to the controller's current local position and keeps its
            // rotation, so the hand moves in a straight line.
            SteamVR_Controller.Input(2).SetPose(controller.localPosition + step, controller.localRotation);
            PlayerLoop.RunFrame();
        }
    }

    [Fact]
    public void StruckMatchLightsFireSpreadsBurnsOutExplosiveNeedsHardHit()
    {
        // Every fire in this test burns out after one second, which the final check relies on.
        Fire prefab = FirePrefab(1);
        GameObject match = Body("Match", Vector3.zero, new Vector3(0.2f, 0.2f, 0.2f));
        MatchHead head = match.AddComponent<MatchHead>();
        // The log's near face is at z 0.35 (centre 0.6, half depth 0.25). With ignitionHeat 5, the
        // frame counts below decide the test: it has no fire after 4 frames and has caught after
        // 6.
        GameObject log = Body("Log", new Vector3(0, 0, 0.6f), new Vector3(1, 1, 0.5f));
        Flammable wood = log.AddComponent<Flammable>();
        wood.ignitionHeat = 5;
        // A kinematic box under the match serves as the surface for every Hit call.
        GameObject box = Body("Box", new Vector3(0, -1, 0), new Vector3(1, 0.5f, 1), true);
        // The barrel sits 50 units away from the match and log, so only the hits below set it off.
        GameObject barrel = Body("Barrel", new Vector3(50, 0, 0), Vector3.one);
        Explosive explosive = barrel.AddComponent<Explosive>();
        explosive.firePrefab = prefab;
        explosive.explosionPrefab = Resources.Load<Transform>(Prefabs.ExplosionPath);
        PlayerLoop.RunFrame();

        // A straight-up hit at speed 3 leaves the match unlit. A mostly sideways hit at speed
        // about 4.03, (4,0.5,0), lights it, with the fire parented to the match at the contact
        // point.
        Hit(match.transform, box, new Vector3(0, 3, 0), new Vector3(0, -0.1f, 0), Vector3.up);
        Assert.False(head.fire);
        Hit(match.transform, box, new Vector3(4, 0.5f, 0), new Vector3(0, -0.1f, 0), Vector3.up);
        Assert.Same(match.transform, head.fire.transform.parent);
        Assert.Equal(new Vector3(0, -0.1f, 0), head.fire.transform.position);

        // Four frames aren't enough for the log to catch at ignitionHeat 5, but two more are.
        PlayerLoop.RunFrames(4);
        Assert.False(wood.fire);
        PlayerLoop.RunFrames(2);
        Assert.Same(log.transform, wood.fire.transform.parent);

        // A hit of speed 5 and one of about 12.17, (12,2,0), leave the barrel whole, while
        // (0,12,0) at speed 12 destroys it and spawns the explosion. So magnitude alone doesn't
        // decide: the part of the hit along the up normal must be large.
        Hit(explosive, box, new Vector3(0, 5, 0), Vector3.zero, Vector3.up);
        Hit(explosive, box, new Vector3(12, 2, 0), Vector3.zero, Vector3.up);
        PlayerLoop.RunFrame();
        Assert.True(barrel);
        // Explosion(Clone) is the name Unity gives an instantiated Explosion prefab, so finding it
        // means the explosion spawned.
        Assert.Null(GameObject.Find("Explosion(Clone)"));
        Hit(explosive, box, new Vector3(0, 12, 0), Vector3.zero, Vector3.up);
        PlayerLoop.RunFrame();
        Assert.False(barrel);
        Assert.NotNull(GameObject.Find("Explosion(Clone)"));

        // The match is moved far away before the wait. After one second, the life of every fire
        // here, no Fire may be left anywhere.
        match.transform.position = new Vector3(0, 0, -50);
        PlayerLoop.RunSeconds(1);
        Assert.Empty(Object.FindObjectsOfType<Fire>());
        Assert.Empty(errors);
    }

    [Fact]
    public void HeldExtinguisherFoamSticksAndPutsFireOutWaterLiftsAndDouses()
    {
        // With a life of 0, fires here burn until foam or water puts them out.
        Fire prefab = FirePrefab(0);
        // The foam template is a trigger sphere of radius 0.25 on a non-kinematic body. Its Model
        // child scales linearly from 1 at time 0 to 2 at time 1.
        GameObject foam = Resources.CreatePrefab("Foam");
        SphereCollider ball = foam.AddComponent<SphereCollider>();
        ball.isTrigger = true;
        ball.radius = 0.25f;
        Prefabs.Body(foam, false);
        ExtinguisherFoam grows = foam.AddComponent<ExtinguisherFoam>();
        grows.scaleOverTime = AnimationCurve.Linear(0, 1, 1, 2);
        grows.scaleTransform = Prefabs.Child(foam.transform, "Model", Vector3.zero).transform;
        // The scene is loaded before the objects below because a load clears what was built before
        // it. The foam template, made as a prefab, is still used after the load.
        Hand hand = RightHand();
        GameObject extinguisher = Body("Extinguisher", Vector3.zero, Vector3.one);
        Extinguisher spray = extinguisher.AddComponent<Extinguisher>();
        spray.foamPrefab = foam.GetComponent<Rigidbody>();
        // The nozzle sits 1 ahead of the extinguisher along z.
        spray.nozzle = Prefabs.Child(extinguisher.transform, "Nozzle", new Vector3(0, 0, 1)).transform;
        Hold(hand, extinguisher);
        // The crate starts 1.5 to the side of the nozzle and 3 ahead of it, and is 6 wide along x.
        // The loop below slides the extinguisher 0.6 along x every half second, so the spray
        // sweeps across the crate.
        GameObject crate = Body("Crate", spray.nozzle.position + new Vector3(1.5f, 0, 3), new Vector3(6, 2, 2));
        Flammable crateFire = Burning(crate, prefab);
        GameObject water = new GameObject("Water");
        water.transform.position = new Vector3(100, 0, 0);
        // The water has a 20 by 1 by 20 mesh but a trigger box 4 high. The raft, starting at its
        // centre and heading down at 5, is inside it from the start.
        water.AddComponent<MeshFilter>().sharedMesh = Prefabs.BoxMesh(new Vector3(20, 1, 20), Vector3.zero);
        Prefabs.Box(water, new Vector3(20, 4, 20), Vector3.zero).isTrigger = true;
        water.AddComponent<Water>().buoyantForce = 20;
        GameObject raft = Body("Raft", new Vector3(100, 0, 0), Vector3.one);
        raft.GetComponent<Rigidbody>().velocity = new Vector3(0, -5, 0);
        // The raft is burning as well; by the end it must be rising, above y -2, and put out.
        Flammable raftFire = Burning(raft, prefab);

        // The touchpad is held down the whole time; five half-second steps move the extinguisher 3
        // along x in all.
        SteamVR_Controller.Input(2).SetPress(Button.Touchpad, true);
        for (int i = 0; i < 5; i++)
        {
            PlayerLoop.RunSeconds(0.5f);
            extinguisher.transform.position += new Vector3(0.6f, 0, 0);
        }
        // The crate still burns after 2.5 seconds and is out after 3, the timing this setup
        // expects.
        Assert.True(crateFire.fire);
        PlayerLoop.RunSeconds(0.5f);
        Assert.False(crateFire.fire);
        // Foam that lands on the crate must stick to it. Moving the crate 5 along z keeps the
        // blob's offset, and the blob's own scale stays 1 while only its model child grows.
        Transform blob = Object.FindObjectOfType<ExtinguisherFoam>().transform;
        Vector3 offset = blob.position - crate.transform.position;
        crate.transform.position += new Vector3(0, 0, 5);
        PlayerLoop.RunFrame();
        Assert.Equal(offset, blob.position - crate.transform.position);
        Assert.Equal(Vector3.one, blob.localScale);
        Assert.True(blob.GetComponent<ExtinguisherFoam>().scaleTransform.localScale.x > 1);

        Assert.True(raft.GetComponent<Rigidbody>().velocity.y > 0 && raft.transform.position.y > -2);
        Assert.False(raftFire.fire);
        Assert.Empty(errors);
    }

    // A cartridge whose casing fires its shell when the shared value its PhysicalFuncTrigger watches turns on.
    static Munition Cartridge(Vector3 pos, float fuse, PhysicalInputSync trigger)
    {
        GameObject casing = Body("Casing", pos, new Vector3(0.5f, 0.5f, 1));
        // The shell starts as a kinematic child 0.5 ahead of the casing; firing is expected to
        // detach it and make its collider solid.
        GameObject shell = Prefabs.Child(casing.transform, "Shell", new Vector3(0, 0, 0.5f));
        Prefabs.Box(shell, new Vector3(0.4f, 0.4f, 0.5f), Vector3.zero);
        Prefabs.Body(shell, true);
        Munition munition = casing.AddComponent<Munition>();
        munition.shell = shell.AddComponent<Shell>();
        // A fuse of 0 is used below for a shell that goes off on a hard hit rather than on time.
        munition.shell.fuseLength = fuse;
        munition.shell.detSpawn = Resources.Load<GameObject>(Prefabs.ExplosionPath);
        // The sync's inputs are replaced by this one trigger, so each cartridge needs its own
        // PhysicalInputSync.
        trigger.inputs = new PhysicalInput[] { casing.AddComponent<PhysicalFuncTrigger>() };
        ((PhysicalFuncTrigger)trigger.inputs[0]).funcName = "Fire";
        return munition;
    }

    [Fact]
    public void FiredShellsDetonateOnFuseOrHardImpactCasingsCleanedUp()
    {
        // Each cartridge gets its own sync, so each value fires only its own casing.
        PhysicalInputSync triggerA = new GameObject("TriggerA").AddComponent<PhysicalInputSync>();
        PhysicalInputSync triggerB = new GameObject("TriggerB").AddComponent<PhysicalInputSync>();
        Munition fused = Cartridge(Vector3.zero, 1, triggerA);
        Munition impact = Cartridge(new Vector3(10, 0, 0), 0, triggerB);
        Shell fusedShell = fused.shell, impactShell = impact.shell;
        GameObject wall = Body("Wall", new Vector3(10, 0, 20), Vector3.one, true);
        PlayerLoop.RunFrame();

        // A hit at speed 20 before firing doesn't detonate the impact shell. It still flies past z
        // 2, and no ParticleSystem exists after half a second.
        Hit(impactShell, wall, new Vector3(0, 0, 20), Vector3.zero, Vector3.back);
        triggerA.value.Set(1);
        triggerB.value.Set(1);
        PlayerLoop.RunSeconds(0.5f);
        // Once fired, the fused shell has left its casing and its collider is no longer a trigger.
        Assert.Null(fusedShell.transform.parent);
        Assert.False(fusedShell.GetComponent<Collider>().isTrigger);
        Assert.True(fusedShell.transform.position.z > 2 && impactShell.transform.position.z > 2);
        Assert.Empty(Object.FindObjectsOfType<ParticleSystem>());

        // At 1.05 seconds in total the fused shell, with a fuse of 1, has gone off. It is
        // destroyed, and exactly one ParticleSystem exists.
        PlayerLoop.RunSeconds(0.55f);
        Assert.False(fusedShell);
        Assert.Single(Object.FindObjectsOfType<ParticleSystem>());
        // A soft hit at 0.5 leaves the fired impact shell whole, while a hit at 20 destroys it and
        // adds a second ParticleSystem.
        Hit(impactShell, wall, new Vector3(0, 0, 0.5f), Vector3.zero, Vector3.back);
        PlayerLoop.RunFrame();
        Assert.True(impactShell);
        Hit(impactShell, wall, new Vector3(0, 0, 20), Vector3.zero, Vector3.back);
        PlayerLoop.RunFrame();
        Assert.False(impactShell);
        Assert.Equal(2, Object.FindObjectsOfType<ParticleSystem>().Length);

        // The casings outlast the shells and are gone only after a further 9 seconds.
        Assert.True(fused && impact);
        PlayerLoop.RunSeconds(9);
        Assert.False(fused || impact);
        Assert.Empty(errors);
    }

    [Fact]
    public void HeldBatDentsAndSlicesPinataResetButtonHangsANewOne()
    {
        // These are the templates a piñata spawns: a damage number, a confetti puff, and candy
        // with a box and body.
        GameObject text = Resources.CreatePrefab("DamageText");
        text.AddComponent<TextMesh>();
        Prefabs.Body(text, false);
        GameObject puff = Resources.CreatePrefab("ConfettiPuff");
        puff.AddComponent<ParticleSystem>();
        GameObject candy = Resources.CreatePrefab("Candy");
        Prefabs.Box(candy, new Vector3(0.2f, 0.2f, 0.2f), Vector3.zero);
        Prefabs.Body(candy, false);
        GameObject template = Resources.CreatePrefab("Pinata");
        // The piñata template is a 4-unit box mesh with a convex MeshCollider and a joint anchored
        // 2 up, at its top face.
        Mesh mesh = Prefabs.BoxMesh(new Vector3(4, 4, 4), Vector3.zero);
        mesh.uv = new Vector2[8];
        template.AddComponent<MeshFilter>().sharedMesh = mesh;
        template.AddComponent<MeshRenderer>().sharedMaterial = Prefabs.material;
        template.AddComponent<MeshCollider>().convex = true;
        Prefabs.Body(template, false);
        template.AddComponent<ConfigurableJoint>().anchor = new Vector3(0, 2, 0);
        Pinata pinata = template.AddComponent<Pinata>();
        pinata.damageText = text.AddComponent<DamageText>();
        pinata.confettiPuff = puff.AddComponent<ConfettiPuff>().transform;
        pinata.candies = new[] { candy.AddComponent<Candy>().transform };
        pinata.hitSounds = new[] { Prefabs.Clip("Hit") };
        pinata.sliceSounds = new[] { Prefabs.Clip("Slice") };

        Hand hand = RightHand();
        GameObject bat = Body("Bat", Vector3.zero, new Vector3(0.5f, 8, 0.5f));
        MeleeWeapon weapon = bat.AddComponent<MeleeWeapon>();
        weapon.length = 4;
        Hold(hand, bat);
        Vector3 batStart = bat.transform.position;
        // The anchor sits 8 to the side of and 10 above the bat's start. The clone is placed 4
        // below it, so its joint anchor, 2 up, lands 2 below the anchor.
        Rigidbody anchor = Body("Anchor", batStart + new Vector3(8, 10, 0), Vector3.one, true).GetComponent<Rigidbody>();
        GameObject hung = Object.Instantiate(template, anchor.position + new Vector3(0, -4, 0), Quaternion.identity);
        hung.GetComponent<ConfigurableJoint>().connectedBody = anchor;
        // From here pinata is the hung clone, while the reset button keeps the template to make
        // new ones.
        pinata = hung.GetComponent<Pinata>();
        Hand left = GameObject.Find("Controller (left)").GetComponentInChildren<Hand>();
        GameObject buttonBox = new GameObject("ResetButton");
        // The button is set half a unit above the left hand's poke collider, with its cap a
        // trigger box reaching 0.6 down. The left trigger press later is expected to push it
        // through its 0.5 travel to a value of 1.
        buttonBox.transform.position = left.pokeCollider.transform.position + new Vector3(0, 0.5f, 0);
        Transform cap = Prefabs.Child(buttonBox.transform, "Cap", Vector3.zero).transform;
        Prefabs.Box(cap.gameObject, new Vector3(1, 0.6f, 1), new Vector3(0, -0.3f, 0)).isTrigger = true;
        PhysicalInputButton button = cap.gameObject.AddComponent<PhysicalInputButton>();
        button.button = cap;
        button.travelDistance = 0.5f;
        PinataResetButton reset = buttonBox.AddComponent<PinataResetButton>();
        reset.reset = button;
        // A reset needs the template to spawn from, the anchor to hang it on and the bat to put
        // back at its start.
        reset.pinata = template;
        reset.pinataAnchor = anchor;
        reset.stick = bat.transform;
        PlayerLoop.RunSeconds(0.5f);

        Vector3[] before = pinata.mesh.vertices;
        // A swing of 2 along x in one frame must give the bat a speed between 90 and 110. A hit at
        // the centre then shows -1, leaves health near 99, dents the mesh and plays the first hit
        // sound.
        Swing(hand, new Vector3(2, 0, 0), 1);
        Assert.InRange(weapon.speed, 90, 110);
        Hit(pinata, bat, weapon.velocity, hung.transform.position, Vector3.left);
        Assert.Equal("-1", Object.FindObjectOfType<DamageText>().GetComponent<TextMesh>().text);
        Assert.Equal(99, pinata.health, 1);
        Assert.NotEqual(before, pinata.mesh.vertices);
        Assert.Same(pinata.hitSounds[0], hung.GetComponentInChildren<AudioSource>().clip);
        // The damage text is gone after 1.1 seconds.
        PlayerLoop.RunSeconds(1.1f);
        Assert.Null(Object.FindObjectOfType<DamageText>());

        // A swing of 8 in one frame is hard enough to slice. The test expects two pieces, 20
        // candies and a confetti puff.
        Swing(hand, new Vector3(8, 0, 0), 1);
        Hit(pinata, bat, weapon.velocity, hung.transform.position + new Vector3(0, 0.5f, 0), Vector3.left);
        PlayerLoop.RunFrame();
        Pinata[] pieces = Object.FindObjectsOfType<Pinata>();
        Assert.Equal(2, pieces.Length);
        Assert.Equal(20, Object.FindObjectsOfType<Candy>().Length);
        Assert.NotNull(Object.FindObjectOfType<ConfettiPuff>());
        // Each piece's collider mesh is 2 deep in z, and the two centres' z values sum to about 0.
        // So the cut splits the 4-deep box across z, through its middle.
        Assert.All(pieces, p => Assert.Equal(2, p.GetComponent<MeshCollider>().sharedMesh.bounds.size.z, 1));
        Assert.Equal(0, pieces[0].mesh.bounds.center.z + pieces[1].mesh.bounds.center.z, 1);
        // No triangle in either piece may have zero area, meaning the cross product of two of its
        // edges must be non-zero.
        foreach (Pinata piece in pieces)
        {
            Vector3[] v = piece.mesh.vertices;
            int[] t = piece.mesh.triangles;
            for (int i = 0; i < t.Length; i += 3)
                Assert.NotEqual(Vector3.zero, Vector3.Cross(v[t[i + 1]] - v[t[i]], v[t[i + 2]] - v[t[i]]));
        }

        // The bat is released and the left trigger pressed. Four frames later the button must read
        // 1, the candy be cleared, one full-health piñata hang on the same anchor and the bat be
        // back at its start.
        SteamVR_Controller.Input(2).SetPress(Button.Trigger, false);
        SteamVR_Controller.Input(1).SetPress(Button.Trigger, true);
        PlayerLoop.RunFrames(4);
        Assert.Equal(1f, button.value);
        Assert.Empty(Object.FindObjectsOfType<Candy>());
        pieces = Object.FindObjectsOfType<Pinata>();
        Assert.Equal(100, Assert.Single(pieces).health);
        Assert.Same(anchor, pieces[0].GetComponent<ConfigurableJoint>().connectedBody);
        Assert.Equal(batStart, bat.transform.position);
        Assert.Empty(errors);
    }

    [Fact]
    public void KeysAndMouseFlyMothStopsAtWallRidesMovingBodyRestsOnGrid()
    {
        // The table prefab brings a WorldGrid. After one frame the moth inside it must be parented
        // to that grid.
        GameObject table = Object.Instantiate(Resources.Load<GameObject>(Prefabs.TablePath));
        GameObject moth = NewMoth(new Vector3(0, 3, 0));
        // The wall's near face is at z 11 (centre 12, half depth 1). So 100 frames of flying
        // forward must stop the moth between z 10 and 11, with x and y unchanged.
        GameObject wall = Body("Wall", new Vector3(0, 3, 12), new Vector3(2, 6, 2), true);
        Prefabs.Shape(wall, new Vector3(2, 6, 2), Vector3.zero);
        GameObject cart = Body("Cart", new Vector3(10, 3, 10.5f), new Vector3(2, 2, 2));
        Prefabs.Shape(cart, new Vector3(2, 2, 2), Vector3.zero);
        PlayerLoop.RunFrame();
        Assert.Same(table.GetComponentInChildren<WorldGrid>().transform, moth.transform.parent);

        Input.SetAxis("Vertical", 1);
        PlayerLoop.RunFrames(100);
        Vector3 pos = moth.transform.position;
        Assert.True(pos.z > 10 && pos.z < 11 && Mathf.Abs(pos.x) < 0.01f && Mathf.Abs(pos.y - 3) < 0.01f, pos.ToString());

        // A Mouse X of 90 for a single frame turns the moth. Flying on for 100 frames must bring
        // it to the cart at x 10 and parent it there.
        Input.SetAxis("Mouse X", 90);
        PlayerLoop.RunFrame();
        Input.SetAxis("Mouse X", 0);
        PlayerLoop.RunFrames(100);
        Assert.Same(cart.transform, moth.transform.parent);
        Input.SetAxis("Vertical", 0);
        PlayerLoop.RunFrames(50);
        // The cart then moves back along z at 1 per second for 50 frames. The moth must ride with
        // it, staying within 0.01 of its place in the cart's space.
        cart.GetComponent<Rigidbody>().velocity = new Vector3(0, 0, -1);
        Vector3 onCart = cart.transform.InverseTransformPoint(moth.transform.position);
        PlayerLoop.RunFrames(50);
        Assert.True(cart.transform.position.z < 10);
        Assert.True(Vector3.Distance(onCart, cart.transform.InverseTransformPoint(moth.transform.position)) < 0.01f);
        Assert.Empty(errors);
    }

    [Fact]
    public void MothFliesBeforeItHasEnteredAGrid()
    {
        // No grid is nearby, so the moth has no grid parent, yet forward input must still move it
        // along z.
        GameObject moth = NewMoth(Vector3.zero);
        Input.SetAxis("Vertical", 1);
        PlayerLoop.RunFrames(10);
        Assert.True(moth.transform.position.z > 0);
        Assert.Empty(errors);
    }

    [Fact]
    public void HeldPlanetSpinsWithHandCoastsAndPullsBodiesInItsField()
    {
        Hand hand = RightHand();
        GameObject planet = new GameObject("Planet");
        // The planet is kinematic, radius 2, with angular drag 0.5, and its trigger field has
        // radius 15. Near, 10 away, is inside the field; Far, 30 away, is outside.
        planet.AddComponent<SphereCollider>().radius = 2;
        Prefabs.Body(planet, true).angularDrag = 0.5f;
        SphereCollider field = Prefabs.Child(planet.transform, "Field", Vector3.zero).AddComponent<SphereCollider>();
        field.isTrigger = true;
        field.radius = 15;
        planet.AddComponent<Planet>();
        // The planet is held 1.5 ahead of the palm, so the attach point is off its centre and
        // moving the hand turns it.
        Hold(hand, planet, new Vector3(0, 0, 1.5f));
        Rigidbody near = Body("Near", planet.transform.position + new Vector3(10, 0, 0), Vector3.one).GetComponent<Rigidbody>();
        Rigidbody far = Body("Far", planet.transform.position + new Vector3(30, 0, 0), Vector3.one).GetComponent<Rigidbody>();

        // With the touchpad held, the planet must turn by the rotation that carries the attach
        // point's direction from the centre, before the swing, onto the direction after it, within
        // 0.5 degrees. It must also stay still while the hand is still.
        Vector3 from = hand.attachPoint.position - planet.transform.position;
        SteamVR_Controller.Input(2).SetPress(Button.Touchpad, true);
        PlayerLoop.RunFrame();
        Swing(hand, new Vector3(1, 0, 0), 5);
        Vector3 to = hand.attachPoint.position - planet.transform.position;
        Assert.True(Quaternion.Angle(Quaternion.FromToRotation(from, to), planet.transform.rotation) < 0.5f);
        Quaternion held = planet.transform.rotation;
        PlayerLoop.RunFrames(2);
        Assert.True(Quaternion.Angle(held, planet.transform.rotation) < 0.01f);

        // The last swing, 0.2 in one frame, is the step recorded. After release the planet coasts:
        // its next frame turns between 90% and 100% of that step. Pressing the touchpad again
        // stops it within 0.01 degrees.
        Swing(hand, new Vector3(0.2f, 0, 0), 1);
        float last = Quaternion.Angle(held, planet.transform.rotation);
        SteamVR_Controller.Input(2).SetPress(Button.Touchpad, false);
        PlayerLoop.RunFrame();
        Quaternion a = planet.transform.rotation;
        PlayerLoop.RunFrame();
        Assert.InRange(Quaternion.Angle(a, planet.transform.rotation), last * 0.9f, last);
        Quaternion coasted = planet.transform.rotation;
        SteamVR_Controller.Input(2).SetPress(Button.Touchpad, true);
        PlayerLoop.RunFrame();
        Assert.True(Quaternion.Angle(coasted, planet.transform.rotation) < 0.01f);

        // Near must be pulled toward the planet's centre, while Far, outside the field, stays at
        // rest.
        Assert.True(Vector3.Dot(near.velocity, planet.transform.position - near.position) > 0);
        Assert.Equal(Vector3.zero, far.velocity);
        Assert.Empty(errors);
    }

    [Fact]
    public void PlanetHeldNearlyStillCoastsOnARealRotation()
    {
        Hand hand = RightHand();
        GameObject planet = new GameObject("Planet");
        planet.AddComponent<SphereCollider>().radius = 2;
        Prefabs.Body(planet, true);
        planet.AddComponent<Planet>();
        Hold(hand, planet, new Vector3(0, 0.3f, 1.5f));
        SteamVR_Controller.Input(2).SetPress(Button.Touchpad, true);
        PlayerLoop.RunFrame();
        // A swing of 0.00002 in x and y makes a nearly zero turn. Letting go after it must still
        // leave a real rotation, with w not NaN.
        Swing(hand, new Vector3(0.00002f, 0.00002f, 0), 1);
        SteamVR_Controller.Input(2).SetPress(Button.Touchpad, false);
        PlayerLoop.RunFrame();
        Assert.False(float.IsNaN(planet.transform.rotation.w));
        Assert.Empty(errors);
    }

    // A boombox control: a shared value watched by a PhysicalFuncTrigger on the boombox (as the trains' controls
    // are), calling func when it turns on, or change with each new value.
    static PhysicalInputValue Control(GameObject target, string func, string change)
    {
        PhysicalFuncTrigger trigger = target.AddComponent<PhysicalFuncTrigger>();
        trigger.funcName = func;
        trigger.changeFunc = change;
        // Each control gets its own value, watched only by this trigger, so the tests can set it
        // directly without a knob or button.
        PhysicalInputValue value = new PhysicalInputValue();
        trigger.Watch(value);
        return value;
    }

    static void Press(PhysicalInputValue button)
    {
        // A rise to 1 and a fall to 0 make one press, and the frame that follows lets the boombox
        // act on it.
        button.Set(1);
        button.Set(0);
        PlayerLoop.RunFrame();
    }

    [Fact]
    public void BoomboxPlaysTapeInTurnControlsActOtherChannelPressesMediaKeys()
    {
        // The boombox is kinematic, with a speaker and a tape socket 1.5 above it; the socket
        // takes only Tape items and parents them to the slot.
        GameObject boombox = Body("BoomBox", Vector3.zero, new Vector3(4, 2, 1), true);
        AudioSource speaker = boombox.AddComponent<AudioSource>();
        Socket slot = Prefabs.Child(boombox.transform, "TapeSlot", new Vector3(0, 1.5f, 0)).AddComponent<Socket>();
        slot.type = "Tape";
        slot.setParent = true;
        Prefabs.Box(slot.gameObject, Vector3.one, Vector3.zero).isTrigger = true;
        boombox.AddComponent<BoomBox>();
        // Play/pause, next and prev call their functions when turned on, while volume and channel
        // call their setters on each change.
        PhysicalInputValue playPause = Control(boombox, "PlayPause", null), next = Control(boombox, "Next", null);
        PhysicalInputValue prev = Control(boombox, "Prev", null), volume = Control(boombox, null, "SetVolume");
        PhysicalInputValue channel = Control(boombox, null, "SetChannel");
        GameObject tape = Body("Tape", new Vector3(5, 0, 0), new Vector3(0.8f, 0.2f, 0.5f));
        tape.AddComponent<Socketable>().type = "Tape";
        // Song B lasts half a second, 22050 samples at 44100 Hz.
        AudioClip[] songs = { Prefabs.Clip("A"), AudioClip.Create("B", 22050, 1, 44100, false), Prefabs.Clip("C") };
        tape.AddComponent<MusicTape>().songs = songs;
        // Five frames with the tape 5 away leave the speaker silent.
        PlayerLoop.RunFrames(5);
        Assert.False(speaker.isPlaying);

        // Placed at the slot, the tape is seated within two frames and the first song starts.
        // After 1.05 seconds, play has moved on to the second song.
        tape.transform.position = slot.transform.position;
        PlayerLoop.RunFrames(2);
        Assert.Same(slot.transform, tape.transform.parent);
        Assert.Same(songs[0], speaker.clip);
        Assert.True(speaker.isPlaying);
        PlayerLoop.RunSeconds(1.05f);
        Assert.Same(songs[1], speaker.clip);
        Assert.True(speaker.isPlaying);

        // Pausing for a second and pressing again resumes song B rather than moving on. Next then
        // goes to C, and two prevs from C reach A.
        Press(playPause);
        PlayerLoop.RunSeconds(1);
        Assert.False(speaker.isPlaying);
        Press(playPause);
        Assert.True(speaker.isPlaying);
        Assert.Same(songs[1], speaker.clip);
        Press(next);
        Assert.Same(songs[2], speaker.clip);
        Press(prev);
        Press(prev);
        Assert.Same(songs[0], speaker.clip);
        volume.Set(0.3f);
        Assert.Equal(0.3f, speaker.volume);

        // On channel 1 the three presses come out as the play/pause, next and prev media keys, in
        // that order. The speaker isn't playing and the clip stays A.
        InputSimulator.KeyPresses.Clear();
        channel.Set(1);
        Press(playPause);
        Press(next);
        Press(prev);
        Assert.False(speaker.isPlaying);
        Assert.Equal(new[] { VirtualKeyCode.MEDIA_PLAY_PAUSE, VirtualKeyCode.MEDIA_NEXT_TRACK, VirtualKeyCode.MEDIA_PREV_TRACK }, InputSimulator.KeyPresses.ToArray());
        Assert.Same(songs[0], speaker.clip);

        // Back on channel 0, play/pause plays again; ejecting then stops play and clears the clip.
        channel.Set(0);
        Press(playPause);
        Assert.True(speaker.isPlaying);
        slot.Eject();
        PlayerLoop.RunFrame();
        Assert.False(speaker.isPlaying);
        Assert.Null(speaker.clip);

        // The ejected tape is moved away for six frames and brought back, which must reseat it and
        // restart play.
        tape.transform.position = new Vector3(5, 0, 0);
        PlayerLoop.RunFrames(6);
        tape.transform.position = slot.transform.position;
        PlayerLoop.RunFrames(2);
        Assert.True(speaker.isPlaying);
        Press(playPause);
        Assert.False(speaker.isPlaying);
        // After the first tape is ejected and moved off, a second tape placed in the slot plays
        // its own song, D.
        slot.Eject();
        tape.transform.position = new Vector3(5, 0, 0);
        PlayerLoop.RunFrame();
        GameObject other = Body("Tape2", slot.transform.position, new Vector3(0.8f, 0.2f, 0.5f));
        other.AddComponent<Socketable>().type = "Tape";
        AudioClip song = Prefabs.Clip("D");
        other.AddComponent<MusicTape>().songs = new[] { song };
        PlayerLoop.RunFrames(2);
        Assert.Same(song, speaker.clip);
        Assert.True(speaker.isPlaying);
        Assert.Empty(errors);
    }

    [Fact]
    public void SetUpToysJoinSpringSagTurnAimDimAndEaseBack()
    {
        // Everything is built under a ToySet template and then instantiated, so the checks run on
        // the clone as it first starts.
        Transform set = Resources.CreatePrefab("ToySet").transform;
        PhysicsChain chain = Prefabs.Child(set, "Chain", Vector3.zero).AddComponent<PhysicsChain>();
        // The chain has three links one unit apart going down, and the first gets a centre of mass
        // 0.5 down.
        for (int i = 0; i < 3; i++)
        {
            chain.links.Add(Prefabs.Body(Prefabs.Child(chain.transform, "Link", new Vector3(0, -i, 0)), false));
        }
        chain.links[0].gameObject.AddComponent<CenterOfMass>().centerOfMass = new Vector3(0, -0.5f, 0);
        GameObject jelly = Prefabs.Child(set, "Jelly", new Vector3(5, 0, 0));
        Prefabs.Body(jelly, false);
        for (int i = 0; i < 3; i++)
        {
            Prefabs.Body(Prefabs.Child(jelly.transform, "Blob", new Vector3(i, 1, 0)), false);
        }
        jelly.AddComponent<SoftBody>();
        GameObject rope = Prefabs.Child(set, "Rope", Vector3.zero);
        rope.AddComponent<LineRenderer>();
        rope.AddComponent<Rope>().anchors = new[] { Prefabs.Child(set, "PostA", new Vector3(-10, 5, 0)).transform, Prefabs.Child(set, "PostB", new Vector3(10, 5, 0)).transform };
        Transform mount = Prefabs.Child(set, "Mount", new Vector3(0, 10, 0)).transform;
        Prefabs.Child(mount, "Lamp", new Vector3(0, -1, 0)).AddComponent<Stabilizer>();
        Rotator fan = Prefabs.Child(set, "Fan", new Vector3(0, 0, 5)).AddComponent<Rotator>();
        fan.speed = AnimationCurve.Linear(0, 2, 1, 2);
        Prefabs.Child(set, "Eye", new Vector3(0, 0, -5)).AddComponent<LookAt>().target = fan.transform;
        GameObject spot = Prefabs.Child(set, "Spot", new Vector3(0, 3, 0));
        LightDimmer dimmer = spot.AddComponent<LightDimmer>();
        dimmer.light = spot.AddComponent<Light>();
        dimmer.light.intensity = 2;
        dimmer.dial = Prefabs.Child(spot.transform, "Dial", Vector3.zero).AddComponent<PhysicalInputDial>();
        dimmer.dial.handle = dimmer.dial.transform;
        Transform toys = Object.Instantiate(set);
        PlayerLoop.RunFrame();

        List<Rigidbody> links = toys.GetComponentInChildren<PhysicsChain>().links;
        // After a frame, the first link has no joint. Each later link is unparented and locked by
        // a ConfigurableJoint to the link before it, and the first link's centre of mass has been
        // applied.
        Assert.Null(links[0].GetComponent<Joint>());
        for (int i = 1; i < 3; i++)
        {
            ConfigurableJoint joint = links[i].GetComponent<ConfigurableJoint>();
            Assert.Null(links[i].transform.parent);
            Assert.Same(links[i - 1], joint.connectedBody);
            Assert.Equal(ConfigurableJointMotion.Locked, joint.xMotion);
        }
        Assert.Equal(new Vector3(0, -0.5f, 0), links[0].centerOfMass);
        // The jelly is a body with three blob bodies, and six SpringJoints are expected among
        // them.
        Assert.Equal(6, toys.Find("Jelly").GetComponentsInChildren<SpringJoint>().Length);

        // The rope runs between posts at x -10 and 10, height 5, drawn with 5 points; the middle
        // point sags to between 4.1 and 4.2.
        LineRenderer line = toys.Find("Rope").GetComponent<LineRenderer>();
        Assert.Equal(5, line.positionCount);
        Assert.Equal(new Vector3(10, 5, 0), line.GetPosition(4));
        Assert.InRange(line.GetPosition(2).y, 4.1f, 4.2f);

        Transform f = toys.Find("Fan"), eye = toys.Find("Eye");
        // The fan spins at a constant 2 from its flat curve. After 10 frames its local z angle
        // reads 22, and the eye aims at the fan's moved position within 0.01 degrees.
        f.position += new Vector3(3, 0, 0);
        PlayerLoop.RunFrames(10);
        Assert.Equal(22, f.localEulerAngles.z, 2);
        Assert.True(Vector3.Angle(eye.forward, f.position - eye.position) < 0.01f);
        Light light = toys.GetComponentInChildren<Light>();
        // The dial's watched value scales the light. A value of 0.25 gives intensity 0.5, a
        // quarter of the set 2, and 0 turns the light off.
        PhysicalInputValue dial = toys.GetComponentInChildren<PhysicalInputDial>().GetWatched();
        dial.Set(0.25f);
        PlayerLoop.RunFrame();
        Assert.Equal(0.5f, light.intensity);
        dial.Set(0);
        PlayerLoop.RunFrame();
        Assert.False(light.enabled);

        // The mount is tilted 30 degrees. After one frame the stabilized lamp's local rotation is
        // more than 5 degrees off, and within 40 more frames it has eased back to under 0.1.
        Transform m = toys.Find("Mount");
        m.Rotate(0, 0, 30);
        PlayerLoop.RunFrame();
        Assert.True(Quaternion.Angle(Quaternion.identity, m.Find("Lamp").localRotation) > 5);
        PlayerLoop.RunFrames(40);
        Assert.True(Quaternion.Angle(Quaternion.identity, m.Find("Lamp").localRotation) < 0.1f);
        Assert.Empty(errors);
    }

    [Fact]
    public void ResetterReturnsStraysAndResetsOnLoadSpotlightBrightnessInLayout()
    {
        // The spotlight template under Toys/ carries a brightness sync child; loading the layout
        // is expected to rebuild the spotlight from it.
        GameObject spotTemplate = Resources.CreatePrefab("Toys/Spotlight");
        Prefabs.Body(spotTemplate, true);
        Prefabs.Box(spotTemplate, Vector3.one, Vector3.zero);
        spotTemplate.AddComponent<Spotlight>().brightness = Prefabs.Child(spotTemplate.transform, "Brightness", Vector3.zero).AddComponent<PhysicalInputSync>();
        // The scene is loaded before the toys are built, since the load would clear them.
        RightHand();
        GameObject toyBox = new GameObject("ToyBox");
        // The toy box survives scene loads and holds the ball and a resetter with radius 10.
        toyBox.AddComponent<DontDestroy>();
        Transform ball = Body("Ball", new Vector3(0, 1, 0), Vector3.one).transform;
        ball.parent = toyBox.transform;
        RadiusResetter resetter = toyBox.AddComponent<RadiusResetter>();
        resetter.transforms = new[] { ball };
        resetter.radius = 10;
        Spotlight spot = Object.Instantiate(spotTemplate, new Vector3(0, 5, 35), Quaternion.identity).GetComponent<Spotlight>();
        PlayerLoop.RunFrame();

        // At x 20, outside the radius, the ball returns to its start (0,1,0) with zero velocity
        // within one frame. At x 3, inside the radius, it stays where it is.
        ball.position = new Vector3(20, 1, 0);
        ball.GetComponent<Rigidbody>().velocity = new Vector3(5, 0, 0);
        PlayerLoop.RunFrame();
        Assert.Equal(new Vector3(0, 1, 0), ball.position);
        Assert.Equal(Vector3.zero, ball.GetComponent<Rigidbody>().velocity);
        ball.position = new Vector3(3, 1, 0);
        PlayerLoop.RunFrame();
        Assert.Equal(new Vector3(3, 1, 0), ball.position);

        // Brightness 0.4 is saved in the layout. Reloading the scene resets the ball and removes
        // the spotlight, and loading the layout brings the spotlight back at its old place with
        // brightness 0.4.
        spot.brightness.value.Set(0.4f);
        SaveDictionary layout = SaveManager.instance.SerializeLayout();
        UnityEngine.SceneManagement.SceneManager.LoadScene(MainScene.Name);
        PlayerLoop.RunFrames(2);
        Assert.Equal(new Vector3(0, 1, 0), ball.position);
        Assert.False(spot);
        SaveManager.InitLoadLayout(layout, false);
        PlayerLoop.RunFrames(2);
        spot = Object.FindObjectOfType<Spotlight>();
        Assert.Equal(new Vector3(0, 5, 35), spot.transform.position);
        Assert.Equal(0.4f, spot.brightness.value.value);
        Assert.Empty(errors);
    }
}
