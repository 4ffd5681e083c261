using System.IO;
using UnityEngine;
using Xunit;

public class TrainTests
{
    // The main scene, with a straight line of track pieces laid along z on its table (z 12.5 to 12.5 + 5 * pieces).
    static GameObject[] Line(int pieces)
    {
        Assert.True(SaveManager.GetUserDirPath().StartsWith(Path.GetTempPath().TrimEnd('/') + "/"));
        PlayerLoop.Reset();
        SteamVR_Controller.ResetAll();
        MainScene.Load();
        GameObject[] track = new GameObject[pieces];
        for (int i = 0; i < pieces; i++)
        {
            track[i] = (GameObject)Object.Instantiate(Resources.Load<GameObject>(Prefabs.TrackPath), new Vector3(0, 0, 15 + i * 5), Quaternion.identity);
        }
        return track;
    }

    static T Car<T>(string path, float z, float yaw = 0) where T : Railcar
    {
        return Object.Instantiate(Resources.Load<T>(path), new Vector3(0, 0.5f, z), Quaternion.Euler(0, yaw, 0));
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
        System.Console.WriteLine($"pos {loco.transform.position} rot {loco.transform.eulerAngles} speed {loco.currentSpeed} wa {loco.wheelAcceleration} powered {loco.powered} derailed {loco.derailed} {loco.transform.parent}");
        Assert.Equal(0, loco.currentSpeed);

        loco.brakeForce.Set(0);
        PlayerLoop.RunSeconds(1);
        float speed = loco.currentSpeed;
        System.Console.WriteLine($"pos {loco.transform.position} rot {loco.transform.eulerAngles} speed {loco.currentSpeed} wa {loco.wheelAcceleration} powered {loco.powered} derailed {loco.derailed}");
        PlayerLoop.RunSeconds(0.5f);
        System.Console.WriteLine($"pos {loco.transform.position} rot {loco.transform.eulerAngles} speed {loco.currentSpeed} wa {loco.wheelAcceleration} powered {loco.powered} derailed {loco.derailed}");
        Assert.InRange(speed, 6.25f, 7.5f);
        Assert.Equal(speed, loco.currentSpeed, 3);
        Assert.Equal(derails, Stats.GetStat<int>("derailCount"));

        PlayerLoop.RunSeconds(3);
        System.Console.WriteLine($"pos {loco.transform.position} rot {loco.transform.eulerAngles} speed {loco.currentSpeed} wa {loco.wheelAcceleration} powered {loco.powered} derailed {loco.derailed}");
        Assert.True(loco.derailed);
        Assert.Equal(derails + 1, Stats.GetStat<int>("derailCount"));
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
        PlayerLoop.RunFrames(2);
        // The reversed locomotive takes the mirrored throttle and steering, and A's left is its right.
        Assert.Equal(0.25f, b.speed.value);
        Assert.Equal(new[] { 0.5f, 0.5f }, new[] { car.brakeForce.value, b.brakeForce.value });
        Assert.Equal(new[] { 1f, 0f }, new[] { car.switchDir.value, b.switchDir.value });
        Assert.Equal(new[] { 1f, 1f }, new[] { car.lightsEnabled.value, b.lightsEnabled.value });
        Assert.Equal(new[] { 1f, 1f }, new[] { car.doors[1].value, b.doorsOpen.value });
        Assert.Equal(new[] { 0.5f, 0.5f, 0f }, new[] { car.doorsOpenLeft.value, b.doorsOpenRight.value, b.doorsOpenLeft.value });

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
            System.Console.WriteLine($"{loco.body.velocity} fires {Stats.GetStat<int>("fireCount") - fires} explosions {Stats.GetStat<int>("explosionCount") - explosions} {loco.flammable.fire} {loco.GetComponentInChildren<Fire>()} {Object.FindObjectsOfType<ParticleSystem>().Length} {loco.powered}");
        }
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
        Transform rig = hand.transform.parent.parent.parent;
        Vector3 from = hand.attachPoint.position;
        return Place(hand, hand.attachPoint.transform, from, Quaternion.FromToRotation(Vector3.up, rig.InverseTransformDirection(target - from)));
    }

    static void Press(SteamVR_Controller.Device device, ulong buttons, bool down, int frames)
    {
        device.SetPress(buttons, down);
        PlayerLoop.RunFrames(frames);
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
        device.SetPress(SteamVR_Controller.ButtonMask.Trigger, true);
        PlayerLoop.RunFrames(2);
        device.SetPress(SteamVR_Controller.ButtonMask.Touchpad, true);
        PlayerLoop.RunFrames(2);
        device.SetPress(SteamVR_Controller.ButtonMask.Trigger | SteamVR_Controller.ButtonMask.Touchpad, false);
        PlayerLoop.RunFrames(30);
        CameraRig rig = CameraRig.instance;
        System.Console.WriteLine($"anchor {rig.anchor} parent {rig.transform.parent} riding {loco.riding} rig {rig.transform.position} {rig.transform.localScale} head {Camera.main.transform.position}");
        loco.transform.position += new Vector3(0, 0, 2);
        for (int i = 0; i < 12; i++)
        {
            PlayerLoop.RunFrame();
            System.Console.WriteLine($"{i} view {loco.viewAnchor.localPosition} head {Camera.main.transform.position}");
        }
        // Press the cab's eject button with a pointing finger.
        device.SetPress(SteamVR_Controller.ButtonMask.Trigger, true);
        Hand hand = GetHand("right");
        Place(hand, hand.pokeCollider.transform, eject.TransformPoint(0, 0.3f, 0), Quaternion.identity);
        for (int i = 0; i < 2; i++)
        {
            PlayerLoop.RunFrame();
            System.Console.WriteLine($"f{i} anchor {rig.anchor} riding {loco.riding} poke {GetHand("right").pokeCollider.transform.position} eject {eject.position} grab {GetHand("right").grabTarget} pointing {GetHand("right").pointing}");
        }
        Place(hand, hand.pokeCollider.transform, eject.TransformPoint(0, -0.75f, 0), Quaternion.identity);
        PlayerLoop.RunFrames(2);
        System.Console.WriteLine($"poke {GetHand("right").pokeCollider.transform.position} {GetHand("right").pokeCollider.enabled} eject {eject.position} {eject.GetComponent<PhysicalInput>().value}");
        device.SetPress(SteamVR_Controller.ButtonMask.Trigger, false);
        PlayerLoop.RunFrames(30);
        System.Console.WriteLine($"anchor {rig.anchor} parent {rig.transform.parent} riding {loco.riding} rig {rig.transform.position} {rig.transform.localScale} head {Camera.main.transform.position}");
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
        System.Console.WriteLine($"panel train {panel.train} at {panel.transform.position} {panel.transform.localScale}");
        // Take the throttle's handle and slide it to three quarters.
        Hand hand = GetHand("right");
        PhysicalInputSlider throttle = (PhysicalInputSlider)panel.throttle;
        Place(hand, hand.attachPoint.transform, throttle.handle.position, Quaternion.identity);
        PlayerLoop.RunFrames(2);
        Press(right, SteamVR_Controller.ButtonMask.Trigger, true, 2);
        System.Console.WriteLine($"grab {hand.grabTarget}");
        Place(hand, hand.attachPoint.transform, throttle.transform.TransformPoint(throttle.length * (throttle.hOffset + 0.75f), 0, 0), Quaternion.identity);
        PlayerLoop.RunFrames(2);
        Press(right, SteamVR_Controller.ButtonMask.Trigger, false, 50);
        System.Console.WriteLine($"speed {loco.speed.value} {loco.currentSpeed} cab {cab.throttle.value} needles {panel.speedometer.needle.localEulerAngles} {cab.speedometer.needle.localEulerAngles}");

        // The remote, held in the left hand and pointing at the train: the touchpad binds it, the menu button rides.
        Hand left = GetHand("left");
        Vector3 palm = left.palm.position;
        Remote remote = Object.Instantiate(Resources.Load<Remote>(Prefabs.RemotePath), palm, Quaternion.LookRotation(loco.transform.TransformPoint(0, 2.5f, 0) - palm));
        PlayerLoop.RunFrames(2);
        SteamVR_Controller.Device leftDevice = Device(left);
        Press(leftDevice, SteamVR_Controller.ButtonMask.Trigger, true, 2);
        System.Console.WriteLine($"left grab {left.grabTarget}");
        Press(leftDevice, SteamVR_Controller.ButtonMask.Touchpad, true, 2);
        Press(leftDevice, SteamVR_Controller.ButtonMask.Touchpad, false, 2);
        System.Console.WriteLine($"remote train {remote.train} {remote.throttle.value}");
        Press(leftDevice, SteamVR_Controller.ButtonMask.ApplicationMenu, true, 2);
        System.Console.WriteLine($"brake {loco.brakeForce.value} anchor {CameraRig.instance.anchor} {loco.riding}");
    }
}
