using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// The train jobs in the main scene, with track laid on its table.
public class TrainTests : System.IDisposable
{
    // Leaves no scene and no pressed buttons behind for the tests that follow.
    public void Dispose()
    {
        PlayerLoop.Reset();
        SteamVR_Controller.ResetAll();
    }

    // The main scene, with a straight line of track pieces laid along z on its table (z 12.5 to 12.5 + 5 * pieces).
    static void Line(int pieces)
    {
        Assert.True(SaveManager.GetUserDirPath().StartsWith(Path.GetTempPath().TrimEnd('/') + "/"));
        PlayerLoop.Reset();
        SteamVR_Controller.ResetAll();
        MainScene.Load();
        for (int i = 0; i < pieces; i++)
        {
            Object.Instantiate(Resources.Load<GameObject>(Prefabs.TrackPath), new Vector3(0, 0, 15 + i * 5), Quaternion.identity);
        }
    }

    // A locomotive or car on the line's rails.
    static T Car<T>(string path, float z, float yaw = 0) where T : Railcar
    {
        return Object.Instantiate(Resources.Load<T>(path), new Vector3(0, 0.5f, z), Quaternion.Euler(0, yaw, 0));
    }

    static Hand GetHand(string side)
    {
        return GameObject.Find("Controller (" + side + ")").GetComponentInChildren<Hand>();
    }

    static SteamVR_Controller.Device Device(Hand hand)
    {
        return SteamVR_Controller.Input((int)hand.GetComponentInParent<SteamVR_TrackedObject>().index);
    }

    // Poses the hand's controller (turned by rot in the rig) so that a part of the hand is at a spot.
    static SteamVR_Controller.Device Place(Hand hand, Transform part, Vector3 target, Quaternion rot)
    {
        SteamVR_Controller.Device device = Device(hand);
        Transform controller = hand.transform.parent.parent;
        device.SetPose(controller.localPosition, rot);
        device.SetPose(controller.parent.InverseTransformPoint(target - (part.position - controller.position)), rot);
        return device;
    }

    // Points the right hand's laser (its attach point's up) at a spot.
    static SteamVR_Controller.Device Aim(Vector3 target)
    {
        Hand hand = GetHand("right");
        Vector3 from = hand.attachPoint.position;
        Transform rig = hand.transform.parent.parent.parent;
        return Place(hand, hand.attachPoint.transform, from, Quaternion.FromToRotation(Vector3.up, rig.InverseTransformDirection(target - from)));
    }

    static void Press(SteamVR_Controller.Device device, ulong buttons, bool down, int frames)
    {
        device.SetPress(buttons, down);
        PlayerLoop.RunFrames(frames);
    }

    [Fact]
    public void LocomotiveDrivesAtThrottleSpeedOnPoweredRails()
    {
        Line(6);
        Locomotive loco = Car<Locomotive>(Prefabs.LocomotivePath, 20);
        int derails = Stats.GetStat<int>("derailCount");
        loco.speed.Set(0.75f);
        loco.brakeForce.Set(1);
        PlayerLoop.RunSeconds(0.5f);
        Assert.Equal(0, loco.currentSpeed);

        // Throttle 0.75 is 0.5^3 * 50 = 6.25 a second; the wheels' pull overshoots it by less than one step's gain.
        loco.brakeForce.Set(0);
        PlayerLoop.RunSeconds(1);
        float speed = loco.currentSpeed;
        PlayerLoop.RunSeconds(0.5f);
        Assert.InRange(speed, 6.25f, 7.5f);
        Assert.Equal(speed, loco.currentSpeed, 3);
        Assert.Equal(Vector3.zero, loco.body.angularVelocity);
        Assert.False(loco.derailed);

        // Off the end of the line.
        PlayerLoop.RunSeconds(3);
        Assert.True(loco.derailed);
        Assert.Equal(derails + 1, Stats.GetStat<int>("derailCount"));
    }

    [Fact]
    public void CarLiftedOffPoweredRailsByAHandDoesNotDerail()
    {
        Line(6);
        Railcar car = Car<Railcar>(Prefabs.CarPath, 25);
        int derails = Stats.GetStat<int>("derailCount");
        Hand left = GetHand("left");
        Place(left, left.palm, car.transform.TransformPoint(0, 2.5f, 0), Quaternion.identity);
        PlayerLoop.RunFrames(5);
        Assert.True(car.powered);
        Press(Device(left), SteamVR_Controller.ButtonMask.Trigger, true, 2);
        Assert.Same(car.gameObject, left.grabTarget);
        // Lifted 5 above the rails (the joint would carry it with the hand).
        car.transform.position += new Vector3(0, 5, 0);
        PlayerLoop.RunFrames(10);
        Assert.False(car.powered);
        Assert.False(car.derailed);
        Assert.Equal(derails, Stats.GetStat<int>("derailCount"));
    }

    [Fact]
    public void CoupledTrainSharesControlsAndDecouplesFromTheEnd()
    {
        Line(9);
        // A locomotive, a boxcar and a second locomotive facing back, their couplings touching.
        Locomotive a = Car<Locomotive>(Prefabs.LocomotivePath, 20);
        Railcar car = Car<Railcar>(Prefabs.CarPath, 31);
        Locomotive b = Car<Locomotive>(Prefabs.LocomotivePath, 42, 180);
        PlayerLoop.RunSeconds(3);
        Assert.Same(car.backCoupling, a.frontCoupling.connectedCoupling);
        Assert.Same(b.frontCoupling, car.frontCoupling.connectedCoupling);
        int joints = 0;
        foreach (Railcar r in new Railcar[] { a, car, b })
        {
            foreach (ConfigurableJoint joint in r.GetComponents<ConfigurableJoint>())
            {
                // Reeled in: each anchor at its car's coupling point.
                Assert.Equal(new Vector3(0, 1, 5.5f), Vector3.Scale(joint.anchor, new Vector3(1, 1, Mathf.Sign(joint.anchor.z))));
                Assert.Equal(new Vector3(0, 1, 5.5f), Vector3.Scale(joint.connectedAnchor, new Vector3(1, 1, Mathf.Sign(joint.connectedAnchor.z))));
                joints++;
            }
        }
        Assert.Equal(2, joints);

        a.speed.Set(0.75f);
        a.brakeForce.Set(0.5f);
        a.switchDir.Set(1);
        a.lightsEnabled.Set(1);
        a.doorsOpen.Set(1);
        a.doorsOpenLeft.Set(0.5f);
        a.bellValue.Set(1);
        a.whistleValue.Set(1);
        PlayerLoop.RunFrames(2);
        // The reversed locomotive takes the mirrored throttle and steering, and A's left is its right.
        Assert.Equal(0.25f, b.speed.value);
        Assert.Equal(new[] { 0.5f, 0.5f }, new[] { car.brakeForce.value, b.brakeForce.value });
        Assert.Equal(new[] { 1f, 0f }, new[] { car.switchDir.value, b.switchDir.value });
        Assert.Equal(new[] { 1f, 1f }, new[] { car.lightsEnabled.value, b.lightsEnabled.value });
        Assert.Equal(new[] { 1f, 1f }, new[] { car.doors[1].value, b.doorsOpen.value });
        Assert.Equal(new[] { 0.5f, 0.5f, 0f }, new[] { car.doorsOpenLeft.value, b.doorsOpenRight.value, b.doorsOpenLeft.value });
        // The bell rings once (a one-shot under it) and the whistle blows, on the locomotive they were set on.
        Assert.Equal(1, a.bell.transform.childCount);
        Assert.True(a.whistle.isPlaying);
        a.whistleValue.Set(0.5f);
        PlayerLoop.RunFrames(2);
        Assert.False(a.whistle.isPlaying);

        // Decoupling toward the front drops the far end of the train first, then the next car.
        a.decoupleFront.Set(1);
        PlayerLoop.RunFrames(2);
        Assert.Same(car.backCoupling, a.frontCoupling.connectedCoupling);
        Assert.Null(b.frontCoupling.connectedCoupling);
        Assert.Empty(b.GetComponents<ConfigurableJoint>());
        a.speed.Set(1);
        a.decoupleFront.Set(0);
        PlayerLoop.RunFrames(2);
        Assert.Equal(0.25f, b.speed.value);
        a.decoupleFront.Set(1);
        PlayerLoop.RunFrames(2);
        Assert.Null(a.frontCoupling.connectedCoupling);
        Assert.Null(car.backCoupling.connectedCoupling);
    }

    [Fact]
    public void HeadOnCrashIgnitesAndHarderExplodes()
    {
        // Throttles for about 17 and 27 units a second: the first ignites, the second also explodes.
        foreach (float throttle in new[] { 0.842f, 0.907f })
        {
            Line(7);
            Locomotive loco = Car<Locomotive>(Prefabs.LocomotivePath, 17);
            // A boxcar standing on the table past the end of the line.
            Railcar car = Object.Instantiate(Resources.Load<Railcar>(Prefabs.CarPath), new Vector3(0, 0, 53), Quaternion.identity);
            int fires = Stats.GetStat<int>("fireCount");
            int explosions = Stats.GetStat<int>("explosionCount");
            loco.speed.Set(throttle);
            // The engine's part: the hit, when the bodies meet.
            Collider a = loco.GetComponent<BoxCollider>();
            Collider b = car.GetComponent<BoxCollider>();
            while (!a.bounds.Intersects(b.bounds))
            {
                PlayerLoop.RunFrame();
            }
            Vector3 point = new Vector3(0, 2.5f, car.transform.position.z - 5);
            loco.SendMessage("OnCollisionEnter", new Collision(b, car.body.velocity - loco.body.velocity, new ContactPoint(point, Vector3.back, a, b)));
            PlayerLoop.RunFrame();

            Assert.Same(loco.transform, loco.flammable.fire.transform.parent);
            Assert.Equal(fires + 1, Stats.GetStat<int>("fireCount"));
            Assert.Equal(explosions + (throttle > 0.9f ? 1 : 0), Stats.GetStat<int>("explosionCount"));
            Assert.Equal(throttle > 0.9f ? 1 : 0, Object.FindObjectsOfType<ParticleSystem>().Length - 1);
        }
    }

    [Fact]
    public void RideATrainWithSmoothedViewAndEject()
    {
        Line(6);
        Locomotive loco = Car<Locomotive>(Prefabs.LocomotivePath, 25);
        Transform eject = Prefabs.BuildCab(loco.transform).transform.Find("Eject");
        PlayerLoop.RunFrames(5);
        // Point at the train and press the touchpad.
        SteamVR_Controller.Device device = Aim(loco.transform.TransformPoint(0, 2.5f, 0));
        Press(device, SteamVR_Controller.ButtonMask.Trigger, true, 2);
        Press(device, SteamVR_Controller.ButtonMask.Touchpad, true, 2);
        Press(device, SteamVR_Controller.ButtonMask.Trigger | SteamVR_Controller.ButtonMask.Touchpad, false, 30);
        CameraRig rig = CameraRig.instance;
        Assert.Same(loco.rideAnchor, rig.anchor);
        Assert.Same(loco.rideAnchor, rig.transform.parent);
        Assert.True(loco.riding);
        Assert.InRange(Vector3.Distance(loco.rideAnchor.position, rig.transform.position), 0, 0.01f);
        // The seat stays at its height above the car while the view eases.
        Assert.Equal(4.5f, loco.rideAnchor.position.y, 3);

        // A jolt of 2 ahead is taken up by the view, which then eases back.
        loco.transform.position += new Vector3(0, 0, 2);
        PlayerLoop.RunFrame();
        Assert.InRange(loco.rideAnchor.position.z, 26, 26.5f);
        PlayerLoop.RunFrames(30);
        Assert.Equal(27, loco.rideAnchor.position.z, 2);

        // Press the cab's eject button with a pointing finger.
        Hand hand = GetHand("right");
        Press(device, SteamVR_Controller.ButtonMask.Trigger, true, 0);
        Place(hand, hand.pokeCollider.transform, eject.TransformPoint(0, 0.3f, 0), Quaternion.identity);
        PlayerLoop.RunFrames(2);
        Place(hand, hand.pokeCollider.transform, eject.TransformPoint(0, -0.75f, 0), Quaternion.identity);
        PlayerLoop.RunFrames(2);
        Press(device, SteamVR_Controller.ButtonMask.Trigger, false, 30);
        Assert.Null(rig.anchor);
        Assert.Null(rig.transform.parent);
        Assert.False(loco.riding);
        Assert.Equal(20, rig.transform.localScale.x, 1);
    }

    [Fact]
    public void PanelCabAndRemoteDriveTheTrain()
    {
        Line(6);
        Locomotive loco = Car<Locomotive>(Prefabs.LocomotivePath, 25);
        TrainControls cab = Prefabs.BuildCab(loco.transform);
        TrainControlPanel panel = Object.FindObjectOfType<TrainControlPanel>();
        PlayerLoop.RunFrames(5);
        // Summon the panel: point at the train and press the menu button.
        SteamVR_Controller.Device right = Aim(loco.transform.TransformPoint(0, 2.5f, 0));
        Press(right, SteamVR_Controller.ButtonMask.Trigger, true, 2);
        Press(right, SteamVR_Controller.ButtonMask.ApplicationMenu, true, 2);
        Press(right, SteamVR_Controller.ButtonMask.Trigger | SteamVR_Controller.ButtonMask.ApplicationMenu, false, 10);
        Assert.Same(loco, panel.train);

        // Take the throttle's handle and slide it to three quarters.
        Hand hand = GetHand("right");
        PhysicalInputSlider throttle = (PhysicalInputSlider)panel.throttle;
        Place(hand, hand.attachPoint.transform, throttle.handle.position, Quaternion.identity);
        PlayerLoop.RunFrames(2);
        Press(right, SteamVR_Controller.ButtonMask.Trigger, true, 2);
        Place(hand, hand.attachPoint.transform, throttle.transform.TransformPoint(throttle.length * (throttle.hOffset + 0.75f), 0, 0), Quaternion.identity);
        PlayerLoop.RunFrames(2);
        Press(right, SteamVR_Controller.ButtonMask.Trigger, false, 50);
        Assert.Equal(0.75f, loco.speed.value, 3);
        // The cab's throttle shows it; both speedometers read the speed over 50 on their 270 degrees.
        Assert.Equal(0.75f, cab.throttle.value, 3);
        Assert.InRange(loco.currentSpeed, 6.25f, 7.5f);
        Assert.Equal(270 * loco.currentSpeed / 50, panel.speedometer.needle.localEulerAngles.z, 2);
        Assert.Equal(270 * loco.currentSpeed / 50, cab.speedometer.needle.localEulerAngles.z, 2);

        // The remote, held in the left hand and pointing at the train: the touchpad binds it, the menu button rides.
        Hand left = GetHand("left");
        Vector3 palm = left.palm.position;
        Remote remote = Object.Instantiate(Resources.Load<Remote>(Prefabs.RemotePath), palm, Quaternion.LookRotation(loco.transform.TransformPoint(0, 2.5f, 0) - palm));
        PlayerLoop.RunFrames(2);
        SteamVR_Controller.Device leftDevice = Device(left);
        Press(leftDevice, SteamVR_Controller.ButtonMask.Trigger, true, 2);
        Assert.Same(remote.gameObject, left.grabTarget);
        Press(leftDevice, SteamVR_Controller.ButtonMask.Touchpad, true, 2);
        Press(leftDevice, SteamVR_Controller.ButtonMask.Touchpad, false, 2);
        Assert.Same(loco, remote.train);
        Assert.Same(loco.speed, remote.throttle.GetWatched());
        Assert.Equal(0.75f, remote.throttle.value, 3);
        Press(leftDevice, SteamVR_Controller.ButtonMask.ApplicationMenu, true, 2);
        Assert.Same(loco.rideAnchor, CameraRig.instance.anchor);
    }

    // The held remote's menu button rides the bound train with no error, and that held press summons no toolbox
    // once the trigger lets go; a later press does.
    [Fact]
    public void RemoteRideKeepsTheHeldMenuPressFromTheToolbox()
    {
        Line(6);
        Locomotive loco = Car<Locomotive>(Prefabs.LocomotivePath, 25);
        PlayerLoop.RunFrames(5);
        Hand left = GetHand("left");
        Vector3 palm = left.palm.position;
        Object.Instantiate(Resources.Load<Remote>(Prefabs.RemotePath), palm, Quaternion.LookRotation(loco.transform.TransformPoint(0, 2.5f, 0) - palm));
        PlayerLoop.RunFrames(2);
        SteamVR_Controller.Device device = Device(left);
        Press(device, SteamVR_Controller.ButtonMask.Trigger, true, 2);
        Press(device, SteamVR_Controller.ButtonMask.Touchpad, true, 2);
        Press(device, SteamVR_Controller.ButtonMask.Touchpad, false, 2);
        var errors = new List<string>();
        Application.LogCallback log = (message, stack, type) => { if (type == LogType.Error || type == LogType.Exception) errors.Add(message); };
        Application.logMessageReceived += log;
        Press(device, SteamVR_Controller.ButtonMask.ApplicationMenu, true, 2);
        Press(device, SteamVR_Controller.ButtonMask.Trigger, false, 60);
        Application.logMessageReceived -= log;
        Assert.Same(loco.rideAnchor, CameraRig.instance.anchor);
        Assert.Empty(errors);
        Assert.False(Toolbox.instance.gameObject.activeSelf);
        Press(device, SteamVR_Controller.ButtonMask.ApplicationMenu, false, 2);
        Press(device, SteamVR_Controller.ButtonMask.ApplicationMenu, true, 2);
        Assert.True(Toolbox.instance.gameObject.activeSelf);
    }

    [Fact]
    public void LocomotiveNetFormKeepsBodyVelocityAndBell()
    {
        Line(6);
        Locomotive a = Car<Locomotive>(Prefabs.LocomotivePath, 20);
        Locomotive b = Car<Locomotive>(Prefabs.LocomotivePath, 30);
        PlayerLoop.RunFrames(2);
        a.body.velocity = new Vector3(0, 0, 3);
        a.speed.Set(0.75f);
        a.bellValue.Set(1);
        a.whistleValue.Set(1);
        b.FromNetPropDict(new SaveDictionary(a.ToNetPropDict(7).Flatten()));
        Assert.Equal(a.transform.position, b.transform.position);
        Assert.Equal(new Vector3(0, 0, 3), b.body.velocity);
        Assert.Equal(new[] { 0.75f, 1, 1 }, new[] { b.speed.value, b.bellValue.value, b.whistleValue.value });
    }

    [Fact]
    public void SignalBoxRunsItsChainAndKeepsItInTheLayout()
    {
        Line(9);
        // Two locomotives coupled, and a signal box beside the line at 35.
        Locomotive loco = Car<Locomotive>(Prefabs.LocomotivePath, 27);
        Locomotive second = Car<Locomotive>(Prefabs.LocomotivePath, 16);
        SignalBox box = Object.Instantiate(Resources.Load<SignalBox>(Prefabs.SignalsFolder + "/SignalBox"), new Vector3(4, 0, 35), Quaternion.identity);
        PlayerLoop.RunFrames(5);
        // Each block dropped onto the socket on top of the chain: throttle to stop, full brake, lights on, switch
        // right, wait 0.6 s, bell, whistle, open the doors, decouple all behind.
        float[] values = { 0.5f, 1, 1, 1, 0.02f, 0.5f, 0.1f };
        Socket top = box.socket;
        for (int i = 0; i < Prefabs.SignalBlocks.Length; i++)
        {
            System.Type type = Prefabs.SignalBlocks[i];
            SignalBlock block = (SignalBlock)Object.Instantiate(Resources.Load(Prefabs.SignalsFolder + "/" + type.Name, type), top.transform.position, Quaternion.identity);
            PlayerLoop.RunFrames(2);
            Assert.Same(top, block.GetComponent<Socketable>().socket);
            top = block.socket;
            if (block is SignalBlockSingle)
            {
                ((SignalBlockSingle)block).value.Set(values[i]);
            }
        }
        box.GetComponentInChildren<SignalBlockSetDoors>().middle.Set(1);
        box.GetComponentInChildren<SignalBlockDecouple>().decoupleTrains.Set(1);
        Assert.Same(second.frontCoupling, loco.backCoupling.connectedCoupling);

        loco.speed.Set(0.75f);
        bool whistled = false;
        bool rang = false;
        for (int i = 0; i < 200; i++)
        {
            PlayerLoop.RunFrame();
            whistled |= loco.whistle.isPlaying;
            rang |= loco.bell.transform.childCount > 0;
        }
        Assert.Equal(new[] { 0.5f, 1, 1, 1, 1 }, new[] { loco.speed.value, loco.brakeForce.value, loco.lightsEnabled.value, loco.switchDir.value, loco.doorsOpen.value });
        Assert.Equal(new[] { 0.5f, 1, 1 }, new[] { second.speed.value, second.brakeForce.value, second.doorsOpen.value });
        Assert.True(whistled && rang);
        Assert.Null(loco.backCoupling.connectedCoupling);

        // The blocks are kept with the layout and socket back in order on loading.
        SaveDictionary layout = SaveManager.instance.SerializeLayout();
        PlayerLoop.Reset();
        MainScene.Load();
        PlayerLoop.RunFrames(2);
        SaveManager.InitLoadLayout(layout, false);
        PlayerLoop.RunFrames(20);
        box = Object.FindObjectOfType<SignalBox>();
        List<SignalBlock> chain = new List<SignalBlock>();
        box.socket.socketable.GetComponent<SignalBlock>().GetSequence(chain);
        Assert.Equal(Prefabs.SignalBlocks, chain.ConvertAll(b => b.GetType()).ToArray());
        Assert.Equal(0.02f, ((SignalBlockSingle)chain[4]).value.value);
        Assert.Equal(1, chain[8].GetComponent<SignalBlockDecouple>().decoupleTrains.value);
    }

    [Fact]
    public void BellBlockRingsInFourSteps()
    {
        // Value 0.5 rings 1 + 2 times, a full value 1 + 4 times.
        foreach (float value in new[] { 0.5f, 1 })
        {
            Line(9);
            Locomotive loco = Car<Locomotive>(Prefabs.LocomotivePath, 27);
            SignalBox box = Object.Instantiate(Resources.Load<SignalBox>(Prefabs.SignalsFolder + "/SignalBox"), new Vector3(4, 0, 35), Quaternion.identity);
            SignalBlockSetBell bell = Object.Instantiate(Resources.Load<SignalBlockSetBell>(Prefabs.SignalsFolder + "/SignalBlockSetBell"), box.socket.transform.position, Quaternion.identity);
            PlayerLoop.RunFrames(5);
            Assert.Same(box.socket, bell.GetComponent<Socketable>().socket);
            bell.value.Set(value);
            loco.speed.Set(0.75f);
            int rings = 0;
            for (int i = 0; i < 400; i++)
            {
                bool ready = loco.bellReady;
                PlayerLoop.RunFrame();
                rings += ready && !loco.bellReady ? 1 : 0;
            }
            Assert.Equal(value == 1 ? 5 : 3, rings);
        }
    }

    // A socket on a stand with no body, that neither parents nor ejects its part, holds the part by a joint.
    [Fact]
    public void SocketWithoutABodyHoldsItsPartByAJoint()
    {
        Line(0);
        Socket socket = Zone("Stand", new Vector3(10, 1, 30), Vector3.one).AddComponent<Socket>();
        socket.type = "Part";
        socket.jointBreakForce = 500;
        GameObject part = Piece("Part", new Vector3(15, 1, 30), Vector3.one, false);
        part.AddComponent<Socketable>().type = "Part";
        PlayerLoop.RunFrames(2);
        part.transform.position = socket.transform.position;
        PlayerLoop.RunFrames(2);
        Assert.Same(socket, part.GetComponent<Socketable>().socket);
        Assert.Equal(500, part.GetComponent<ConfigurableJoint>().breakForce);
    }

    static GameObject Piece(string name, Vector3 pos, Vector3 size, bool kinematic)
    {
        GameObject go = new GameObject(name);
        go.transform.position = pos;
        Prefabs.Shape(go, size, Vector3.zero);
        Prefabs.Box(go, size, Vector3.zero);
        Prefabs.Body(go, kinematic);
        return go;
    }

    static GameObject Zone(string name, Vector3 pos, Vector3 size)
    {
        BoxCollider zone = Prefabs.Box(new GameObject(name), size, Vector3.zero);
        zone.transform.position = pos;
        zone.isTrigger = true;
        return zone.gameObject;
    }

    // A turntable with a Powerable, turning one degree a step.
    static Turntable PoweredTurntable(Vector3 pos)
    {
        GameObject table = Piece("Turntable", pos, new Vector3(5, 0.5f, 5), false);
        table.AddComponent<Powerable>();
        GameObject axle = Prefabs.Child(table.transform, "Axle", new Vector3(0, 0.5f, 0));
        Prefabs.Box(axle, new Vector3(5, 0.25f, 1), Vector3.zero);
        Prefabs.Body(axle, true);
        Turntable turntable = table.AddComponent<Turntable>();
        turntable.axle = axle.transform;
        turntable.turnSpeed = 1;
        return turntable;
    }

    // A power source whose reach is 8 wide around pos.
    static PowerSource Source(Vector3 pos, bool powered)
    {
        PowerSource power = Zone("PowerSource", pos, new Vector3(8, 2, 8)).AddComponent<PowerSource>();
        power.powerLight = power.gameObject.AddComponent<Light>();
        power.powered = powered;
        return power;
    }

    [Fact]
    public void TrackSidePieces()
    {
        Line(9);
        // A locomotive whose rod (a piston) follows a crank pin on its first wheel, running through a tunnel.
        Locomotive loco = Car<Locomotive>(Prefabs.LocomotivePath, 20);
        Transform pin = Prefabs.Child(loco.GetComponentInChildren<Wheel>().transform, "CrankPin", new Vector3(0, 0.3f, 0)).transform;
        Piston piston = Prefabs.Child(loco.transform, "Cylinder", new Vector3(-1.2f, 0.5f, 1.5f)).AddComponent<Piston>();
        piston.target = pin;
        piston.piston = Prefabs.Child(piston.transform, "Piston", Vector3.zero).transform;
        piston.shaft = Prefabs.Child(piston.piston, "Shaft", Vector3.zero).transform;
        Zone("Tunnel", new Vector3(0, 2, 30), new Vector3(4, 4, 5)).AddComponent<Tunnel>();
        // A turntable on the table, in a power source's reach.
        Turntable turntable = PoweredTurntable(new Vector3(-15, 0.25f, 25));
        Powerable powerable = turntable.GetComponent<Powerable>();
        GameObject axle = turntable.axle.gameObject;
        PowerSource power = Source(new Vector3(-15, 1, 25), true);
        // A walker in a magnetic rail's pull.
        GameObject walkerBody = Piece("Walker", new Vector3(15, 1, 25), new Vector3(2, 2, 3), false);
        walkerBody.SetActive(false);
        WalkerLeg[] legs = new WalkerLeg[2];
        for (int i = 0; i < 2; i++)
        {
            legs[i] = Prefabs.Child(walkerBody.transform, "Leg", new Vector3(i == 0 ? -0.8f : 0.8f, -1, 0)).AddComponent<WalkerLeg>();
            legs[i].leftLeg = i == 0;
            legs[i].wheel = Prefabs.Body(Prefabs.Child(legs[i].transform, "Foot", Vector3.zero), true);
        }
        Walker walker = walkerBody.AddComponent<Walker>();
        walker.snap = false;
        walkerBody.SetActive(true);
        Zone("MagneticRail", new Vector3(15, 1, 25), new Vector3(4, 4, 4)).AddComponent<MagneticRail>();
        // A road car on a road with a turn at 35.
        Piece("Road", new Vector3(20, -0.25f, 35), new Vector3(6, 0.5f, 40), true).layer = LayerMask.NameToLayer("Road");
        Zone("RoadTurn", new Vector3(20, 1, 35), new Vector3(6, 2, 4)).tag = "RoadTurn";
        GameObject carBody = Piece("RoadCar", new Vector3(20, 0, 20), new Vector3(3, 2, 6), false);
        carBody.SetActive(false);
        foreach (Vector3 pos in new[] { new Vector3(-1.2f, 0.5f, 2), new Vector3(1.2f, 0.5f, 2), new Vector3(-1.2f, 0.5f, -2), new Vector3(1.2f, 0.5f, -2) })
        {
            GameObject wheel = Prefabs.Child(carBody.transform, "Wheel", pos);
            wheel.AddComponent<SphereCollider>().radius = 0.5f;
            wheel.AddComponent<WheelPoweredCar>();
        }
        Locomotive roadCar = carBody.AddComponent<Locomotive>();
        roadCar.snap = false;
        roadCar.useGrid = false;
        roadCar.centerOfMass = new Vector3(0, 0.5f, 0);
        carBody.SetActive(true);
        PlayerLoop.RunFrames(30);
        Assert.True(turntable.snapped);
        Assert.True(axle.GetComponent<Rigidbody>().detectCollisions);
        Assert.True(powerable.powerSource && power.powerLight.enabled);
        Assert.True(walker.body.velocity.y < -1);

        // Dial step 5 of 9 is 90 degrees, reached at one degree a step.
        turntable.rot.Set(0.625f);
        loco.speed.Set(0.75f);
        walker.speed.Set(0.75f);
        roadCar.speed.Set(0.75f);
        roadCar.switchDir.Set(1);
        List<float> strokes = new List<float>();
        for (int i = 0; i < 150; i++)
        {
            PlayerLoop.RunFrame();
            // The rod keeps its length as the piston follows the pin.
            Assert.Equal(1, (piston.transform.InverseTransformPoint(pin.position) - piston.piston.localPosition).magnitude, 3);
            strokes.Add(piston.piston.localPosition.z);
            if (i == 50)
            {
                Assert.Equal("TunnelDefault", LayerMask.LayerToName(loco.GetComponent<BoxCollider>().gameObject.layer));
            }
        }
        Assert.InRange(strokes.Max() - strokes.Min(), 0.5f, 0.65f);
        Assert.Equal("Default", LayerMask.LayerToName(loco.GetComponent<BoxCollider>().gameObject.layer));
        Assert.Equal(90, axle.transform.localEulerAngles.y, 3);
        // The walker's legs turned with its speed, in step; steering puts the left one in mirror phase.
        Assert.InRange(Quaternion.Angle(Quaternion.AngleAxis(walker.cycleRight * 360, Vector3.right), legs[1].wheel.transform.localRotation), 0, 0.01f);
        Assert.Equal(walker.cycleLeft, walker.cycleRight);
        walker.switchDir.Set(1);
        PlayerLoop.RunFrames(3);
        Assert.Equal(1 - walker.cycleRight, walker.cycleLeft);
        // The road car ran on the road and turned right at the turn.
        Assert.InRange(roadCar.transform.eulerAngles.y, 45, 135);
        Assert.True(roadCar.body.velocity.x > 5);
    }

    [Fact]
    public void PowerSourceTakesNoTableAsAPiece()
    {
        Line(0);
        // A turntable out of reach of a source switched on elsewhere on the table.
        Turntable turntable = PoweredTurntable(new Vector3(-15, 0.25f, 25));
        PowerSource power = Source(new Vector3(15, 1, 25), true);
        PlayerLoop.RunFrames(30);
        Assert.True(turntable.snapped && power.powerLight.enabled);
        Assert.False(turntable.GetComponent<Powerable>().powerSource);
    }

    [Fact]
    public void TurntableTurnsOnlyWhileItsSourceIsOn()
    {
        Line(0);
        Turntable turntable = PoweredTurntable(new Vector3(-15, 0.25f, 25));
        PowerSource power = Source(new Vector3(-15, 1, 25), false);
        PlayerLoop.RunFrames(30);
        // Dial step 5 of 9 is 90 degrees: no turn while the source is off, then one degree a step.
        turntable.rot.Set(0.625f);
        PlayerLoop.RunFrames(20);
        Assert.Equal(0, turntable.axle.localEulerAngles.y);
        power.powered = true;
        PlayerLoop.RunFrames(100);
        Assert.Equal(90, turntable.axle.localEulerAngles.y, 3);
        // Raised so that only the axle stays in reach, the turntable keeps its power; raised clear, it loses it.
        Powerable powerable = turntable.GetComponent<Powerable>();
        power.transform.position += new Vector3(0, 0.75f, 0);
        PlayerLoop.RunFrames(2);
        Assert.True(powerable.powerSource);
        power.transform.position += new Vector3(0, 5, 0);
        PlayerLoop.RunFrames(2);
        Assert.False(powerable.powerSource);
    }
}
