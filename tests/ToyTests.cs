using System;
using System.Collections.Generic;
using UnityEngine;
using Valve.VR;
using WindowsInput;
using Xunit;

// The toys (J36-J42): each set up as the game's scene holds it, run through the player loop.
public class ToyTests : IDisposable
{
    readonly List<string> errors = new List<string>();

    public ToyTests()
    {
        PlayerLoop.Reset();
        SteamVR_Controller.ResetAll();
        Input.ResetAxes();
        Prefabs.Register();
        Application.logMessageReceived += OnLog;
    }

    public void Dispose()
    {
        Application.logMessageReceived -= OnLog;
        PlayerLoop.Reset();
    }

    void OnLog(string message, string stack, LogType type)
    {
        if (type == LogType.Error || type == LogType.Exception)
        {
            errors.Add(message);
        }
    }

    static GameObject Body(string name, Vector3 pos, Vector3 size, bool kinematic = false)
    {
        GameObject go = new GameObject(name);
        go.transform.position = pos;
        Prefabs.Body(go, kinematic);
        Prefabs.Box(go, size, Vector3.zero);
        return go;
    }

    static Collision Hit(Collider other, Vector3 relativeVelocity, Vector3 point, Vector3 normal)
    {
        return new Collision(other, relativeVelocity, new ContactPoint(point, normal, null, other));
    }

    // The fire template Flammable loads: a crackling trigger that burns for life seconds.
    static Fire FirePrefab(float life)
    {
        GameObject go = Resources.CreatePrefab("Fire");
        go.AddComponent<SphereCollider>().isTrigger = true;
        go.AddComponent<AudioSource>();
        Fire fire = go.AddComponent<Fire>();
        fire.life = life;
        return fire;
    }

    // Loads the main scene (before the toys are built: a scene load clears the objects) and gives its right hand.
    static Hand RightHand()
    {
        MainScene.Register();
        UnityEngine.SceneManagement.SceneManager.LoadSceneNow(MainScene.Name);
        PlayerLoop.RunFrame();
        return GameObject.Find("Controller (right)").GetComponentInChildren<Hand>();
    }

    // Lays go in the hand's palm (offset from it) and grips it with the trigger.
    static void Hold(Hand hand, GameObject go, Vector3 offset = default(Vector3))
    {
        go.transform.position = hand.palm.position + offset;
        PlayerLoop.RunFrame();
        SteamVR_Controller.Input(2).SetPress(SteamVR_Controller.ButtonMask.Trigger, true);
        PlayerLoop.RunFrame();
        Assert.Same(go, hand.grabTarget);
    }

    [Fact]
    public void J38_StruckMatchLightsFireSpreadsAndBurnsOut()
    {
        FirePrefab(1f);
        GameObject match = Body("Match", Vector3.zero, new Vector3(0.2f, 0.2f, 0.2f));
        MatchHead head = match.AddComponent<MatchHead>();
        GameObject log = Body("Log", new Vector3(0, 0, 0.6f), new Vector3(1, 1, 0.5f));
        Flammable wood = log.AddComponent<Flammable>();
        wood.ignitionHeat = 5;
        GameObject box = Body("Box", new Vector3(0, -1, 0), new Vector3(1, 0.5f, 1), true);
        PlayerLoop.RunFrame();

        // A straight-on tap does nothing; a strike sliding along the box lights the match where it touched.
        match.SendMessage("OnCollisionEnter", Hit(box.GetComponent<Collider>(), new Vector3(0, 3, 0), new Vector3(0, -0.1f, 0), Vector3.up));
        Assert.False(head.fire);
        match.SendMessage("OnCollisionEnter", Hit(box.GetComponent<Collider>(), new Vector3(4, 0.5f, 0), new Vector3(0, -0.1f, 0), Vector3.up));
        Assert.True(head.fire);
        Assert.Same(match.transform, head.fire.transform.parent);
        Assert.Equal(new Vector3(0, -0.1f, 0), head.fire.transform.position);

        // The match's fire overlaps the log and heats it one step at a time until it catches.
        PlayerLoop.RunFrames(4);
        Assert.False(wood.fire);
        PlayerLoop.RunFrames(2);
        Assert.True(wood.fire);
        Assert.Same(log.transform, wood.fire.transform.parent);

        // Taken away, the match burns out after the fire's life; so does the log.
        match.transform.position = new Vector3(0, 0, -50);
        PlayerLoop.RunSeconds(1.1f);
        Assert.False(head.fire);
        Assert.False(wood.fire);
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<Fire>());
        Assert.Empty(errors);
    }

    [Fact]
    public void J38_ExplosiveExplodesOnlyOnHardHeadOnHit()
    {
        Fire fire = FirePrefab(0);
        GameObject barrel = Body("Barrel", Vector3.zero, Vector3.one);
        Explosive explosive = barrel.AddComponent<Explosive>();
        explosive.firePrefab = fire;
        explosive.explosionPrefab = Resources.Load<Transform>(Prefabs.ExplosionPath);
        GameObject wall = Body("Wall", new Vector3(0, 0, 1), Vector3.one, true);
        PlayerLoop.RunFrame();

        barrel.SendMessage("OnCollisionEnter", Hit(wall.GetComponent<Collider>(), new Vector3(0, 0, 5), new Vector3(0, 0, 0.5f), Vector3.forward));
        barrel.SendMessage("OnCollisionEnter", Hit(wall.GetComponent<Collider>(), new Vector3(12, 0, 2), new Vector3(0, 0, 0.5f), Vector3.forward));
        PlayerLoop.RunFrame();
        Assert.True(barrel);
        Assert.Null(GameObject.Find("Explosion(Clone)"));

        barrel.SendMessage("OnCollisionEnter", Hit(wall.GetComponent<Collider>(), new Vector3(0, 0, 12), new Vector3(0, 0, 0.5f), Vector3.forward));
        PlayerLoop.RunFrame();
        Assert.False(barrel);
        Assert.NotNull(GameObject.Find("Explosion(Clone)"));
        Assert.Empty(errors);
    }

    [Fact]
    public void J38_ExtinguisherFoamAndWaterPutFiresOut()
    {
        Fire firePrefab = FirePrefab(0);
        GameObject foamTemplate = Resources.CreatePrefab("Foam");
        SphereCollider foamBall = foamTemplate.AddComponent<SphereCollider>();
        foamBall.isTrigger = true;
        foamBall.radius = 0.25f;
        Prefabs.Body(foamTemplate, false);
        foamTemplate.AddComponent<ExtinguisherFoam>().scaleOverTime = AnimationCurve.Linear(0, 1, 1, 1);

        Hand hand = RightHand();
        GameObject extinguisher = Body("Extinguisher", Vector3.zero, Vector3.one);
        Extinguisher spray = extinguisher.AddComponent<Extinguisher>();
        spray.foamPrefab = foamTemplate.GetComponent<Rigidbody>();
        spray.nozzle = Prefabs.Child(extinguisher.transform, "Nozzle", new Vector3(0, 0, 1)).transform;
        Hold(hand, extinguisher);

        // A burning crate ahead of the nozzle, a burning raft falling into water.
        GameObject crate = Body("Crate", spray.nozzle.position + new Vector3(1.5f, 0, 3), new Vector3(6, 2, 2));
        Flammable crateFire = crate.AddComponent<Flammable>();
        crateFire.firePrefab = firePrefab;
        crateFire.Ignite();
        GameObject water = new GameObject("Water");
        water.transform.position = new Vector3(100, 0, 0);
        water.AddComponent<MeshFilter>().sharedMesh = Prefabs.BoxMesh(new Vector3(20, 1, 20), Vector3.zero);
        Prefabs.Box(water, new Vector3(20, 4, 20), Vector3.zero).isTrigger = true;
        water.AddComponent<Water>().buoyantForce = 20;
        GameObject raft = Body("Raft", new Vector3(100, 0, 0), Vector3.one);
        raft.GetComponent<Rigidbody>().velocity = new Vector3(0, -5, 0);
        Flammable raftFire = raft.AddComponent<Flammable>();
        raftFire.firePrefab = firePrefab;
        raftFire.Ignite();

        // The touchpad sprays foam from the nozzle, two blobs a second; swept across the crate, each blob
        // sticks to it and dampens its fire, and the fifth puts it out.
        SteamVR_Controller.Input(2).SetPress(SteamVR_Controller.ButtonMask.Touchpad, true);
        for (int i = 0; i < 5; i++)
        {
            PlayerLoop.RunSeconds(0.5f);
            extinguisher.transform.position += new Vector3(0.6f, 0, 0);
        }
        Assert.True(crateFire.fire);
        PlayerLoop.RunSeconds(0.5f);
        Assert.False(crateFire.fire);
        ExtinguisherFoam blob = UnityEngine.Object.FindObjectOfType<ExtinguisherFoam>();
        Vector3 offset = blob.transform.position - crate.transform.position;
        crate.transform.position += new Vector3(0, 0, 5);
        PlayerLoop.RunFrame();
        Assert.Equal(offset, blob.transform.position - crate.transform.position);

        // The water slowed the raft's fall, lifts it and put its fire out.
        Assert.True(raft.GetComponent<Rigidbody>().velocity.y > 0);
        Assert.True(raft.transform.position.y > -2);
        Assert.False(raftFire.fire);
        Assert.Empty(errors);
    }

    // A cartridge: its casing fires (by the shared value its PhysicalFuncTrigger watches) a shell that sits in it.
    static Munition Cartridge(string name, Vector3 pos, float fuse, PhysicalInputSync trigger)
    {
        GameObject casing = Body(name, pos, new Vector3(0.5f, 0.5f, 1));
        GameObject shell = Prefabs.Child(casing.transform, "Shell", new Vector3(0, 0, 0.5f));
        Prefabs.Box(shell, new Vector3(0.4f, 0.4f, 0.5f), Vector3.zero);
        Prefabs.Body(shell, true);
        Shell head = shell.AddComponent<Shell>();
        head.fuseLength = fuse;
        head.detSpawn = Resources.Load<GameObject>(Prefabs.ExplosionPath);
        Munition munition = casing.AddComponent<Munition>();
        munition.shell = head;
        casing.AddComponent<PhysicalFuncTrigger>().funcName = "Fire";
        trigger.inputs = new PhysicalInput[] { casing.GetComponent<PhysicalFuncTrigger>() };
        return munition;
    }

    [Fact]
    public void J37_FiredShellsDetonateOnFuseOrHardImpactAndCasingsGo()
    {
        PhysicalInputSync triggerA = new GameObject("TriggerA").AddComponent<PhysicalInputSync>();
        PhysicalInputSync triggerB = new GameObject("TriggerB").AddComponent<PhysicalInputSync>();
        Munition fused = Cartridge("Fused", Vector3.zero, 1, triggerA);
        Munition impact = Cartridge("Impact", new Vector3(10, 0, 0), 0, triggerB);
        Shell fusedShell = fused.shell;
        Shell impactShell = impact.shell;
        GameObject wall = Body("Wall", new Vector3(10, 0, 20), Vector3.one, true);
        PlayerLoop.RunFrame();
        Assert.True(fusedShell.GetComponent<Collider>().isTrigger);

        // Unfired, a shell ignores hits; fired, it flies out of its casing.
        impactShell.SendMessage("OnCollisionEnter", Hit(wall.GetComponent<Collider>(), new Vector3(0, 0, 20), Vector3.zero, Vector3.back));
        triggerA.value.Set(1);
        triggerB.value.Set(1);
        PlayerLoop.RunSeconds(0.5f);
        Assert.Null(fused.shell);
        Assert.Null(fusedShell.transform.parent);
        Assert.False(fusedShell.GetComponent<Collider>().isTrigger);
        Assert.True(fusedShell.transform.position.z > 2);
        Assert.True(impactShell.transform.position.z > 2);
        Assert.Null(GameObject.Find("Explosion(Clone)"));

        // The fused one goes off after its fuse; the other only on a hit faster than detVel.
        PlayerLoop.RunSeconds(0.55f);
        Assert.False(fusedShell);
        Assert.Single(UnityEngine.Object.FindObjectsOfType<ParticleSystem>());
        impactShell.SendMessage("OnCollisionEnter", Hit(wall.GetComponent<Collider>(), new Vector3(0, 0, 0.5f), Vector3.zero, Vector3.back));
        PlayerLoop.RunFrame();
        Assert.True(impactShell);
        impactShell.SendMessage("OnCollisionEnter", Hit(wall.GetComponent<Collider>(), new Vector3(0, 0, 20), Vector3.zero, Vector3.back));
        PlayerLoop.RunFrame();
        Assert.False(impactShell);
        Assert.Equal(2, UnityEngine.Object.FindObjectsOfType<ParticleSystem>().Length);

        // The spent casings are cleared away after destroyAfter.
        Assert.True(fused && impact);
        PlayerLoop.RunSeconds(9);
        Assert.False(fused);
        Assert.False(impact);
        Assert.Empty(errors);
    }

    // A box of side size with its own vertices and uv per face (as the art's meshes have).
    static Mesh UvBox(float size)
    {
        List<Vector3> verts = new List<Vector3>();
        List<Vector2> uvs = new List<Vector2>();
        List<int> tris = new List<int>();
        foreach (Vector3 n in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
        {
            Vector3 u = new Vector3(n.y, n.z, n.x);
            Vector3 v = Vector3.Cross(n, u);
            int b = verts.Count;
            for (int i = 0; i < 4; i++)
            {
                verts.Add((n + u * (i % 2 * 2 - 1) + v * (i / 2 * 2 - 1)) * size / 2);
                uvs.Add(new Vector2(i % 2, i / 2));
            }
            tris.AddRange(new[] { b, b + 2, b + 1, b + 1, b + 2, b + 3 });
        }
        Mesh mesh = new Mesh();
        mesh.vertices = verts.ToArray();
        mesh.uv = uvs.ToArray();
        mesh.triangles = tris.ToArray();
        mesh.RecalculateNormals();
        return mesh;
    }

    // Moves the right controller by delta (world units) over the given frames.
    static void Swing(Hand hand, Vector3 delta, int frames)
    {
        Transform controller = hand.transform.parent.parent;
        Vector3 step = controller.parent.InverseTransformVector(delta) / frames;
        for (int i = 0; i < frames; i++)
        {
            SteamVR_Controller.Input(2).SetPose(controller.localPosition + step, controller.localRotation);
            PlayerLoop.RunFrame();
        }
    }

    [Fact]
    public void J36_BatDentsAndSlicesPinataResetButtonHangsANewOne()
    {
        GameObject text = Resources.CreatePrefab("DamageText");
        text.AddComponent<TextMesh>();
        Prefabs.Body(text, false);
        text.AddComponent<DamageText>();
        GameObject puff = Resources.CreatePrefab("ConfettiPuff");
        puff.AddComponent<ParticleSystem>();
        puff.AddComponent<ConfettiPuff>();
        GameObject candy = Resources.CreatePrefab("Candy");
        Prefabs.Box(candy, new Vector3(0.2f, 0.2f, 0.2f), Vector3.zero);
        Prefabs.Body(candy, false);
        candy.AddComponent<Candy>();
        GameObject template = Resources.CreatePrefab("Pinata");
        template.AddComponent<MeshFilter>().sharedMesh = UvBox(4);
        template.AddComponent<MeshRenderer>().sharedMaterial = Prefabs.material;
        template.AddComponent<MeshCollider>().convex = true;
        Prefabs.Body(template, false);
        template.AddComponent<ConfigurableJoint>().anchor = new Vector3(0, 2, 0);
        Pinata pinataTemplate = template.AddComponent<Pinata>();
        pinataTemplate.damageText = text.GetComponent<DamageText>();
        pinataTemplate.confettiPuff = puff.transform;
        pinataTemplate.candies = new[] { candy.transform };
        pinataTemplate.hitSounds = new[] { Prefabs.Clip("Hit") };
        pinataTemplate.sliceSounds = new[] { Prefabs.Clip("Slice") };

        // The bat in the right hand, the piñata hanging from its anchor beside it, the reset button under the
        // left hand's finger.
        Hand hand = RightHand();
        Hand left = GameObject.Find("Controller (left)").GetComponentInChildren<Hand>();
        GameObject bat = Body("Bat", Vector3.zero, new Vector3(0.5f, 8, 0.5f));
        MeleeWeapon weapon = bat.AddComponent<MeleeWeapon>();
        weapon.length = 4;
        Hold(hand, bat);
        Vector3 batStart = bat.transform.position;
        Rigidbody anchor = Body("PinataAnchor", hand.palm.position + new Vector3(8, 10, 0), Vector3.one, true).GetComponent<Rigidbody>();
        GameObject hung = UnityEngine.Object.Instantiate(template, anchor.position + new Vector3(0, -4, 0), Quaternion.identity);
        hung.GetComponent<ConfigurableJoint>().connectedBody = anchor;
        Pinata pinata = hung.GetComponent<Pinata>();
        GameObject resetButton = new GameObject("ResetButton");
        resetButton.transform.position = left.pokeCollider.transform.position + new Vector3(0, 0.5f, 0);
        Transform cap = Prefabs.Child(resetButton.transform, "Cap", Vector3.zero).transform;
        Prefabs.Box(cap.gameObject, new Vector3(1, 0.6f, 1), new Vector3(0, -0.3f, 0)).isTrigger = true;
        PhysicalInputButton press = cap.gameObject.AddComponent<PhysicalInputButton>();
        press.button = cap;
        press.travelDistance = 0.5f;
        PinataResetButton reset = resetButton.AddComponent<PinataResetButton>();
        reset.reset = press;
        reset.pinata = template;
        reset.pinataAnchor = anchor;
        reset.stick = bat.transform;
        PlayerLoop.RunSeconds(0.5f);

        // A swing at about 100 units a second dents it and shows the damage.
        Vector3[] before = pinata.mesh.vertices;
        Swing(hand, new Vector3(2, 0, 0), 1);
        Assert.InRange(weapon.speed, 90, 110);
        hung.SendMessage("OnCollisionEnter", Hit(bat.GetComponent<Collider>(), weapon.velocity, hung.transform.position, Vector3.left));
        DamageText shown = UnityEngine.Object.FindObjectOfType<DamageText>();
        Assert.Equal("-" + Mathf.RoundToInt(weapon.speed * weapon.damage), shown.GetComponent<TextMesh>().text);
        Assert.True(pinata.health < 100);
        Assert.NotEqual(before, pinata.mesh.vertices);
        PlayerLoop.RunSeconds(1.1f);
        Assert.False(shown);

        // A fast swing slices it in two, through the contact point; candy and confetti fall out.
        Swing(hand, new Vector3(8, 0, 0), 1);
        Assert.True(weapon.speed > 380);
        hung.SendMessage("OnCollisionEnter", Hit(bat.GetComponent<Collider>(), weapon.velocity, hung.transform.position + new Vector3(0, 0.5f, 0), Vector3.left));
        PlayerLoop.RunFrame();
        Pinata[] pieces = UnityEngine.Object.FindObjectsOfType<Pinata>();
        Assert.Equal(2, pieces.Length);
        Assert.Equal(20, UnityEngine.Object.FindObjectsOfType<Candy>().Length);
        Assert.NotNull(UnityEngine.Object.FindObjectOfType<ConfettiPuff>());
        foreach (Pinata piece in pieces)
        {
            Assert.Same(piece.mesh, piece.GetComponent<MeshCollider>().sharedMesh);
            Assert.InRange(piece.mesh.bounds.size.z, 1.9f, 2.1f);
        }
        Assert.Equal(0, pieces[0].mesh.bounds.center.z + pieces[1].mesh.bounds.center.z, 1);

        // The left hand's finger presses the reset button: the pieces and candy go, the bat is put back and a
        // new piñata hangs from the anchor.
        SteamVR_Controller.Input(2).SetPress(SteamVR_Controller.ButtonMask.Trigger, false);
        SteamVR_Controller.Input(1).SetPress(SteamVR_Controller.ButtonMask.Trigger, true);
        PlayerLoop.RunFrames(3);
        Assert.Equal(1f, press.value);
        PlayerLoop.RunFrame();
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<Candy>());
        pieces = UnityEngine.Object.FindObjectsOfType<Pinata>();
        Assert.Single(pieces);
        Assert.Equal(100, pieces[0].health);
        Assert.Same(anchor, pieces[0].GetComponent<ConfigurableJoint>().connectedBody);
        Assert.Equal(batStart, bat.transform.position);
        Assert.Empty(errors);
    }

    [Fact]
    public void J39_MouseAndKeysFlyMothItStopsAtWallsRidesBodiesRestsOnGrid()
    {
        GameObject table = UnityEngine.Object.Instantiate(Resources.Load<GameObject>(Prefabs.TablePath));
        Transform grid = table.GetComponentInChildren<WorldGrid>().transform;
        GameObject moth = new GameObject("Moth");
        moth.transform.position = new Vector3(0, 3, 0);
        moth.AddComponent<SphereCollider>().isTrigger = true;
        Prefabs.Body(moth, true);
        Moth fly = moth.AddComponent<Moth>();
        fly.cameraAnchor = Prefabs.Child(moth.transform, "CameraAnchor", Vector3.zero).transform;
        fly.model = Prefabs.Child(moth.transform, "Model", Vector3.zero).transform;
        fly.speed = 0.02f;
        GameObject wall = Body("Wall", new Vector3(0, 3, 12), new Vector3(2, 6, 2), true);
        Prefabs.Shape(wall, new Vector3(2, 6, 2), Vector3.zero);
        GameObject cart = Body("Cart", new Vector3(10, 3, 10.5f), new Vector3(2, 2, 2));
        Prefabs.Shape(cart, new Vector3(2, 2, 2), Vector3.zero);
        PlayerLoop.RunFrame();
        Assert.Same(grid, moth.transform.parent);

        // Forward flies along the view, into the wall ahead: it stops at its face.
        Input.SetAxis("Vertical", 1);
        PlayerLoop.RunFrames(100);
        Vector3 pos = moth.transform.position;
        Assert.True(pos.z > 10 && pos.z < 11 && Mathf.Abs(pos.x) < 0.01f && Mathf.Abs(pos.y - 3) < 0.01f, pos.ToString());

        // The mouse turns the view right, toward the cart: the moth lands on it and rides along.
        Input.SetAxis("Mouse X", 90);
        PlayerLoop.RunFrame();
        Input.SetAxis("Mouse X", 0);
        PlayerLoop.RunFrames(100);
        Assert.Same(cart.transform, moth.transform.parent);
        Input.SetAxis("Vertical", 0);
        PlayerLoop.RunFrames(50);
        cart.GetComponent<Rigidbody>().velocity = new Vector3(0, 0, -1);
        Vector3 onCart = cart.transform.InverseTransformPoint(moth.transform.position);
        PlayerLoop.RunFrames(50);
        Assert.True(cart.transform.position.z < 10);
        Assert.True(Vector3.Distance(onCart, cart.transform.InverseTransformPoint(moth.transform.position)) < 0.01f);
        Assert.Empty(errors);
    }

    [Fact]
    public void J40_HeldPlanetSpinsWithHandCoastsAndPullsBodiesInItsField()
    {
        Hand hand = RightHand();
        GameObject planet = new GameObject("Planet");
        planet.AddComponent<SphereCollider>().radius = 2;
        Prefabs.Body(planet, true).angularDrag = 0.5f;
        SphereCollider field = Prefabs.Child(planet.transform, "Field", Vector3.zero).AddComponent<SphereCollider>();
        field.isTrigger = true;
        field.radius = 15;
        Planet globe = planet.AddComponent<Planet>();
        Hold(hand, planet, new Vector3(0, 0, 1.5f));
        Rigidbody near = Body("Near", planet.transform.position + new Vector3(10, 0, 0), Vector3.one).GetComponent<Rigidbody>();
        Rigidbody far = Body("Far", planet.transform.position + new Vector3(30, 0, 0), Vector3.one).GetComponent<Rigidbody>();

        // With the touchpad down, the planet turns as the hand moves round it, then stays put while the hand does.
        Vector3 from = hand.attachPoint.position - planet.transform.position;
        SteamVR_Controller.Input(2).SetPress(SteamVR_Controller.ButtonMask.Touchpad, true);
        PlayerLoop.RunFrame();
        Swing(hand, new Vector3(1, 0, 0), 5);
        Vector3 to = hand.attachPoint.position - planet.transform.position;
        Assert.True(Quaternion.Angle(Quaternion.FromToRotation(from, to), planet.transform.rotation) < 0.5f);
        Quaternion held = planet.transform.rotation;
        PlayerLoop.RunFrames(2);
        Assert.True(Quaternion.Angle(held, planet.transform.rotation) < 0.01f);

        // Let go of the touchpad after a last turn, it coasts on, slowing.
        Swing(hand, new Vector3(0.2f, 0, 0), 1);
        float last = Quaternion.Angle(held, planet.transform.rotation);
        SteamVR_Controller.Input(2).SetPress(SteamVR_Controller.ButtonMask.Touchpad, false);
        PlayerLoop.RunFrame();
        Quaternion a = planet.transform.rotation;
        PlayerLoop.RunFrame();
        float step = Quaternion.Angle(a, planet.transform.rotation);
        Assert.InRange(step, last * 0.9f, last);

        // Its pull draws bodies inside its field toward it, and only those.
        Assert.True(Vector3.Dot(near.velocity, planet.transform.position - near.position) > 0);
        Assert.Equal(Vector3.zero, far.velocity);
        Assert.Empty(errors);
    }

    // A control of the boombox: a shared value that a PhysicalFuncTrigger on it watches (as the train's own controls
    // are watched), calling func when it turns on or change with each new value.
    static PhysicalInputValue Control(GameObject target, string func, string change)
    {
        PhysicalFuncTrigger trigger = target.AddComponent<PhysicalFuncTrigger>();
        trigger.funcName = func;
        trigger.changeFunc = change;
        PhysicalInputValue value = new PhysicalInputValue();
        trigger.Watch(value);
        return value;
    }

    static void Press(PhysicalInputValue button)
    {
        button.Set(1);
        button.Set(0);
        PlayerLoop.RunFrame();
    }

    [Fact]
    public void J41_BoomboxPlaysTapeInTurnControlsActOtherChannelsPressMediaKeys()
    {
        GameObject boombox = Body("BoomBox", Vector3.zero, new Vector3(4, 2, 1), true);
        AudioSource speaker = boombox.AddComponent<AudioSource>();
        Socket slot = Prefabs.Child(boombox.transform, "TapeSlot", new Vector3(0, 1.5f, 0)).AddComponent<Socket>();
        slot.type = "Tape";
        slot.setParent = true;
        Prefabs.Box(slot.gameObject, new Vector3(1, 1, 1), Vector3.zero).isTrigger = true;
        BoomBox player = boombox.AddComponent<BoomBox>();
        PhysicalInputValue playPause = Control(boombox, "PlayPause", null);
        PhysicalInputValue next = Control(boombox, "Next", null);
        PhysicalInputValue prev = Control(boombox, "Prev", null);
        PhysicalInputValue volume = Control(boombox, null, "SetVolume");
        PhysicalInputValue channel = Control(boombox, null, "SetChannel");

        GameObject tape = Body("Tape", new Vector3(5, 0, 0), new Vector3(0.8f, 0.2f, 0.5f));
        tape.AddComponent<Socketable>().type = "Tape";
        MusicTape music = tape.AddComponent<MusicTape>();
        music.songs = new[] { AudioClip.Create("A", 44100, 1, 44100, false), AudioClip.Create("B", 22050, 1, 44100, false), AudioClip.Create("C", 88200, 1, 44100, false) };
        PlayerLoop.RunFrames(5);
        Assert.False(speaker.isPlaying);

        // The tape put in the slot plays its first song, then the next when it ends.
        tape.transform.position = slot.transform.position;
        PlayerLoop.RunFrames(2);
        Assert.Same(slot.transform, tape.transform.parent);
        Assert.Same(music.songs[0], speaker.clip);
        Assert.True(speaker.isPlaying);
        PlayerLoop.RunSeconds(1.05f);
        Assert.Same(music.songs[1], speaker.clip);
        Assert.True(speaker.isPlaying);

        // Play/pause pauses and resumes; next and previous skip; the volume control sets the volume.
        Press(playPause);
        Assert.False(speaker.isPlaying);
        PlayerLoop.RunSeconds(1);
        Assert.Same(music.songs[1], speaker.clip);
        Press(playPause);
        Assert.True(speaker.isPlaying);
        Press(next);
        Assert.Same(music.songs[2], speaker.clip);
        Press(next);
        Assert.Same(music.songs[0], speaker.clip);
        Press(prev);
        Assert.Same(music.songs[2], speaker.clip);
        volume.Set(0.3f);
        Assert.Equal(0.3f, speaker.volume);

        // On the other channel, the tape stops and the buttons press the media keys.
        InputSimulator.KeyPresses.Clear();
        channel.Set(1);
        Press(playPause);
        Assert.False(speaker.isPlaying);
        Press(next);
        Press(prev);
        Assert.Equal(new[] { VirtualKeyCode.MEDIA_PLAY_PAUSE, VirtualKeyCode.MEDIA_NEXT_TRACK, VirtualKeyCode.MEDIA_PREV_TRACK }, InputSimulator.KeyPresses.ToArray());
        Assert.Same(music.songs[2], speaker.clip);

        // Back on the tape's channel, playing on, the tape taken out stops it.
        channel.Set(0);
        Press(playPause);
        Assert.True(speaker.isPlaying);
        slot.Eject();
        PlayerLoop.RunFrame();
        Assert.False(speaker.isPlaying);
        Assert.Null(speaker.clip);
        Assert.Empty(errors);
    }

    [Fact]
    public void J42_SetUpToysJoinSpringSagEaseTurnAimAndDim()
    {
        // The toys as a prefab holds them, set up when the copy wakes.
        Transform set = Resources.CreatePrefab("ToySet").transform;
        PhysicsChain chain = Prefabs.Child(set, "Chain", Vector3.zero).AddComponent<PhysicsChain>();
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
        SoftBody soft = jelly.AddComponent<SoftBody>();
        soft.strength = 30;
        GameObject ropeGo = Prefabs.Child(set, "Rope", Vector3.zero);
        ropeGo.AddComponent<LineRenderer>();
        Rope rope = ropeGo.AddComponent<Rope>();
        rope.anchors = new[] { Prefabs.Child(set, "PostA", new Vector3(-10, 5, 0)).transform, Prefabs.Child(set, "PostB", new Vector3(10, 5, 0)).transform };
        Transform mount = Prefabs.Child(set, "Mount", new Vector3(0, 10, 0)).transform;
        Prefabs.Child(mount, "Lamp", new Vector3(0, -1, 0)).AddComponent<Stabilizer>();
        Rotator fan = Prefabs.Child(set, "Fan", new Vector3(0, 0, 5)).AddComponent<Rotator>();
        fan.speed = AnimationCurve.Linear(0, 2, 1, 2);
        LookAt eye = Prefabs.Child(set, "Eye", new Vector3(0, 0, -5)).AddComponent<LookAt>();
        eye.target = fan.transform;
        GameObject lamp = Prefabs.Child(set, "Spot", new Vector3(0, 3, 0));
        Light light = lamp.AddComponent<Light>();
        light.intensity = 2;
        PhysicalInputDial dial = Prefabs.Child(lamp.transform, "Dial", Vector3.zero).AddComponent<PhysicalInputDial>();
        dial.handle = dial.transform;
        LightDimmer dimmer = lamp.AddComponent<LightDimmer>();
        dimmer.light = light;
        dimmer.dial = dial;

        Transform toys = UnityEngine.Object.Instantiate(set);
        PlayerLoop.RunFrame();

        // The chain's links hang free, each jointed to the one before; every pair of the soft body's bodies is
        // sprung; the first link's centre of mass is set.
        PhysicsChain c = toys.GetComponentInChildren<PhysicsChain>();
        Assert.Null(c.links[0].GetComponent<Joint>());
        for (int i = 1; i < 3; i++)
        {
            Assert.Null(c.links[i].transform.parent);
            ConfigurableJoint joint = c.links[i].GetComponent<ConfigurableJoint>();
            Assert.Same(c.links[i - 1], joint.connectedBody);
            Assert.Equal(ConfigurableJointMotion.Locked, joint.xMotion);
            Assert.Equal(ConfigurableJointMotion.Limited, joint.angularYMotion);
            Assert.Equal(-15, joint.lowAngularXLimit.limit);
        }
        Assert.Equal(new Vector3(0, -0.5f, 0), c.links[0].centerOfMass);
        SpringJoint[] springs = toys.Find("Jelly").GetComponentsInChildren<SpringJoint>();
        Assert.Equal(6, springs.Length);
        Assert.All(springs, s => Assert.Equal(30, s.spring));

        // The rope sags between its posts.
        LineRenderer line = toys.Find("Rope").GetComponent<LineRenderer>();
        Assert.Equal(5, line.positionCount);
        Assert.Equal(new Vector3(-10, 5, 0), line.GetPosition(0));
        Assert.Equal(new Vector3(10, 5, 0), line.GetPosition(4));
        Assert.InRange(line.GetPosition(2).y, 3, 4.9f);

        // The fan turns two degrees a frame, the eye follows it, the dial dims the light and at zero puts it out.
        Transform f = toys.Find("Fan");
        f.position += new Vector3(3, 0, 0);
        PlayerLoop.RunFrames(10);
        Assert.Equal(22, f.localEulerAngles.z, 2);
        Assert.True(Vector3.Angle(toys.Find("Eye").forward, f.position - toys.Find("Eye").position) < 0.01f);
        Light l = toys.GetComponentInChildren<Light>();
        toys.GetComponentInChildren<PhysicalInputDial>().GetWatched().Set(0.25f);
        PlayerLoop.RunFrame();
        Assert.Equal(0.5f, l.intensity);
        toys.GetComponentInChildren<PhysicalInputDial>().GetWatched().Set(0);
        PlayerLoop.RunFrame();
        Assert.False(l.enabled);

        // Turned with its mount, the lamp swings off and eases back.
        Transform m = toys.Find("Mount");
        m.Rotate(0, 0, 30);
        PlayerLoop.RunFrame();
        Transform stabilized = m.Find("Lamp");
        Assert.True(Quaternion.Angle(Quaternion.identity, stabilized.localRotation) > 5);
        PlayerLoop.RunFrames(40);
        Assert.True(Quaternion.Angle(Quaternion.identity, stabilized.localRotation) < 0.1f);
        Assert.Empty(errors);
    }

    [Fact]
    public void J42_ResetterReturnsStraysAndResetsOnLoadSpotlightBrightnessSaved()
    {
        GameObject spotTemplate = Resources.CreatePrefab("Toys/Spotlight");
        Prefabs.Body(spotTemplate, true);
        Prefabs.Box(spotTemplate, Vector3.one, Vector3.zero);
        PhysicalInputSync brightness = Prefabs.Child(spotTemplate.transform, "Brightness", Vector3.zero).AddComponent<PhysicalInputSync>();
        spotTemplate.AddComponent<Spotlight>().brightness = brightness;
        RightHand();

        GameObject toyBox = new GameObject("ToyBox");
        toyBox.AddComponent<DontDestroy>();
        Transform ball = Body("Ball", new Vector3(0, 1, 0), Vector3.one).transform;
        ball.parent = toyBox.transform;
        RadiusResetter resetter = toyBox.AddComponent<RadiusResetter>();
        resetter.transforms = new[] { ball };
        resetter.radius = 10;
        Spotlight spot = UnityEngine.Object.Instantiate(spotTemplate, new Vector3(0, 5, 35), Quaternion.identity).GetComponent<Spotlight>();
        PlayerLoop.RunFrame();

        // A ball knocked out of range comes back at rest; one nudged within range stays, until a scene load.
        ball.position = new Vector3(20, 1, 0);
        ball.GetComponent<Rigidbody>().velocity = new Vector3(5, 0, 0);
        PlayerLoop.RunFrame();
        Assert.Equal(new Vector3(0, 1, 0), ball.position);
        Assert.Equal(Vector3.zero, ball.GetComponent<Rigidbody>().velocity);
        ball.position = new Vector3(3, 1, 0);
        PlayerLoop.RunFrame();
        Assert.Equal(new Vector3(3, 1, 0), ball.position);

        // The spotlight's brightness goes into the layout and comes back with it, after the scene is loaded anew.
        spot.brightness.value.Set(0.4f);
        SaveDictionary layout = SaveManager.instance.SerializeLayout();
        UnityEngine.SceneManagement.SceneManager.LoadScene(MainScene.Name);
        PlayerLoop.RunFrames(2);
        Assert.Equal(new Vector3(0, 1, 0), ball.position);
        Assert.False(spot);
        SaveManager.InitLoadLayout(layout, false);
        PlayerLoop.RunFrames(2);
        spot = UnityEngine.Object.FindObjectOfType<Spotlight>();
        Assert.Equal(new Vector3(0, 5, 35), spot.transform.position);
        Assert.Equal(0.4f, spot.brightness.value.value);
        Assert.Empty(errors);
    }
}
