using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Valve.VR;
using Xunit;

// The player's jobs through the main scene's camera rig: the hands are driven by the SteamVR
// stand-in's devices (right hand = device 2, left hand = device 1); the rig is scaled 20.
public class PlayerTests
{
    static readonly List<string> errors = new List<string>();

    static void Log(string message, string stack, LogType type)
    {
        if (type == LogType.Error || type == LogType.Exception)
        {
            errors.Add(message);
        }
    }

    static void LoadMain()
    {
        Assert.StartsWith(Path.GetTempPath().TrimEnd('/') + "/", SaveManager.GetUserDirPath());
        PlayerLoop.Reset();
        SteamVR_Controller.ResetAll();
        Hand.handPosValue = 0;
        errors.Clear();
        Application.logMessageReceived -= Log;
        Application.logMessageReceived += Log;
        MainScene.Load();
        PlayerLoop.RunFrames(3);
    }

    static Hand GetHand(bool right = true)
    {
        var index = right ? SteamVR_TrackedObject.EIndex.Device2 : SteamVR_TrackedObject.EIndex.Device1;
        return Object.FindObjectsOfType<Hand>().First(h => h.GetComponentInParent<SteamVR_TrackedObject>().index == index);
    }

    static SteamVR_Controller.Device Device(Hand hand)
    {
        return SteamVR_Controller.Input((int)hand.GetComponentInParent<SteamVR_TrackedObject>().index);
    }

    // Poses the controller in tracking space (the rig's space): moved by delta, turned to rotation.
    static void Pose(Hand hand, Vector3 delta, Quaternion rotation)
    {
        Transform controller = hand.GetComponentInParent<SteamVR_TrackedObject>().transform;
        Device(hand).SetPose(controller.localPosition + delta, rotation);
    }

    static void Press(Hand hand, ulong button, bool down, int frames)
    {
        Device(hand).SetPress(button, down);
        PlayerLoop.RunFrames(frames);
    }

    static Rigidbody Block(string name, Vector3 position, bool kinematic = false)
    {
        GameObject go = new GameObject(name);
        go.transform.position = position;
        go.AddComponent<BoxCollider>().size = Vector3.one;
        Rigidbody body = go.AddComponent<Rigidbody>();
        body.isKinematic = kinematic;
        return body;
    }

    const ulong Trigger = SteamVR_Controller.ButtonMask.Trigger;
    const ulong Touchpad = SteamVR_Controller.ButtonMask.Touchpad;
    const ulong Menu = SteamVR_Controller.ButtonMask.ApplicationMenu;
    const ulong Grip = SteamVR_Controller.ButtonMask.Grip;

    // Receives the hand's use messages and a PhysicalFuncTrigger's calls.
    class Receiver : MonoBehaviour
    {
        public List<string> calls = new List<string>();
        void UsePrimary(Hand hand) { calls.Add("UsePrimary"); }
        void UsePrimaryContinuous(Hand hand) { calls.Add("UsePrimaryContinuous"); }
        void UseSecondary(Hand hand) { calls.Add("UseSecondary"); }
        void Changed(float value) { calls.Add("Changed " + value); }
        void On(float value) { calls.Add("On"); }
        void Off(float value) { calls.Add("Off"); }
        void Towards(Collider collider) { calls.Add("Towards " + collider.name); }
    }

    // The trigger grabs the nearest grabbable body in the palm, touchpad and menu use it, letting go throws it.
    [Fact]
    public void HandGrabsUsesAndThrowsTheBodyInItsPalm()
    {
        LoadMain();
        Hand hand = GetHand();
        var device = Device(hand);
        Rigidbody ignored = Block("Ignored", hand.palm.position);
        ignored.gameObject.AddComponent<GrabbableIgnore>();
        Rigidbody block = Block("Block", hand.palm.position + new Vector3(0, 0, 1));
        block.gameObject.AddComponent<Grabbable>();
        Receiver uses = block.gameObject.AddComponent<Receiver>();
        PhysicalInputUsable usable = block.gameObject.AddComponent<PhysicalInputUsable>();
        usable.primary = new GameObject("Primary").AddComponent<PhysicalInputSync>();
        usable.secondary = new GameObject("Secondary").AddComponent<PhysicalInputSync>();
        PlayerLoop.RunFrames(2);
        Assert.Same(block.gameObject, typeof(Hand).GetField("highlightedGameObject", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(hand));

        Press(hand, Trigger, true, 2);
        Assert.Same(hand.attachPoint, block.GetComponent<FixedJoint>().connectedBody);
        Assert.Null(ignored.GetComponent<FixedJoint>());
        Assert.Contains(device.hapticPulses, p => p.durationMicroSec == 3999);

        Press(hand, Touchpad, true, 3);
        Assert.Equal(1f, usable.primary.value.value);
        Press(hand, Touchpad, false, 2);
        Assert.Equal(0f, usable.primary.value.value);
        Press(hand, Menu, true, 2);
        Press(hand, Menu, false, 1);
        Assert.Equal(new[] { "UsePrimary", "UsePrimaryContinuous", "UsePrimaryContinuous", "UsePrimaryContinuous", "UseSecondary" }, uses.calls);
        Assert.Equal(1f, usable.secondary.value.value);

        device.velocity = new Vector3(0, 0, 1);
        Press(hand, Trigger, false, 1);
        Assert.Null(block.GetComponent<FixedJoint>());
        Assert.Equal(new Vector3(0, 0, 20), block.velocity);
        Assert.Empty(errors);
    }

    // A static grabbable (the toolbox) stays put until the touchpad unlocks it, then follows the hand;
    // a LerpToParent part eases back home once let go; a LocalConstraint keeps its offset within its limits.
    [Fact]
    public void HeldAndReleasedPartsKeepTheirPlace()
    {
        LoadMain();
        Hand hand = GetHand();
        Transform toolbox = Toolbox.instance.transform;
        Vector3 start = toolbox.position;
        Pose(hand, (toolbox.position - hand.palm.position) / 20, Quaternion.identity);
        PlayerLoop.RunFrames(2);
        Press(hand, Trigger, true, 2);
        Pose(hand, new Vector3(0, 0.1f, 0), Quaternion.identity);
        PlayerLoop.RunFrames(2);
        Assert.Equal(start, toolbox.position);
        Press(hand, Touchpad, true, 1);
        Press(hand, Touchpad, false, 1);
        Pose(hand, new Vector3(0, 0.1f, 0), Quaternion.identity);
        PlayerLoop.RunFrames(2);
        Press(hand, Trigger, false, 3);
        // Unlocked, it keeps its grip offset: it has caught up with both moves of the hand.
        Assert.Equal(start.y + 4, toolbox.position.y, 3);

        GameObject holder = new GameObject("Holder");
        holder.transform.position = new Vector3(0, 0, -30);
        Rigidbody lid = Block("Lid", Vector3.zero, true);
        lid.transform.SetParent(holder.transform, false);
        lid.transform.localPosition = new Vector3(3, 0, 0);
        lid.gameObject.AddComponent<LerpToParent>();
        LocalConstraint slide = lid.gameObject.AddComponent<LocalConstraint>();
        slide.minPositionLimits = new Vector3(-1, 0, 0);
        slide.maxPositionLimits = new Vector3(1, 0, 0);
        PlayerLoop.RunFrames(2);
        Assert.Equal(new Vector3(3, 0, 0), lid.transform.localPosition);
        FixedJoint held = lid.gameObject.AddComponent<FixedJoint>();
        lid.transform.localPosition = new Vector3(6, 2, 0);
        PlayerLoop.RunFrames(1);
        Assert.Equal(new Vector3(4, 0, 0), lid.transform.localPosition);
        Object.Destroy(held);
        PlayerLoop.RunFrames(30);
        Assert.Equal(3, lid.transform.localPosition.x, 3);
        Assert.Empty(errors);
    }

    // A drawer let go while the hand pulls it stays where the hand left it.
    [Fact]
    public void DrawerStaysWhereItIsLetGo()
    {
        PlayerLoop.Reset();
        GameObject cabinet = new GameObject("Cabinet");
        Rigidbody drawer = Block("Drawer", Vector3.zero, true);
        drawer.transform.SetParent(cabinet.transform, false);
        drawer.gameObject.AddComponent<Drawer>();
        Rigidbody grip = new GameObject("Grip").AddComponent<Rigidbody>();
        grip.isKinematic = true;
        PlayerLoop.RunFrames(1);
        FixedJoint held = drawer.gameObject.AddComponent<FixedJoint>();
        held.connectedBody = grip;
        PlayerLoop.RunFrames(1);
        grip.transform.position = new Vector3(0, 0, 2);
        Object.Destroy(held);
        PlayerLoop.RunFrames(5);
        Assert.Equal(2, drawer.transform.localPosition.z, 3);
    }

    // With oncePerFrame, a direction sensor tells its target once when a body's two colliders
    // leave it in one frame.
    [Fact]
    public void DirectionSensorTellsItsTargetOncePerFrame()
    {
        PlayerLoop.Reset();
        GameObject gate = new GameObject("Gate");
        BoxCollider area = gate.AddComponent<BoxCollider>();
        area.isTrigger = true;
        DirectionSensor sensor = gate.AddComponent<DirectionSensor>();
        sensor.oncePerFrame = true;
        sensor.target = new GameObject("Target").transform;
        sensor.target.position = new Vector3(0, 0, 10);
        sensor.funcTowards = "Towards";
        Receiver receiver = sensor.target.gameObject.AddComponent<Receiver>();
        Rigidbody car = Block("Car", Vector3.zero, true);
        GameObject rear = new GameObject("Rear");
        rear.transform.SetParent(car.transform, false);
        rear.AddComponent<BoxCollider>();
        PlayerLoop.RunFrames(1);
        car.velocity = new Vector3(0, 0, 1);
        car.transform.position = new Vector3(0, 0, 5);
        PlayerLoop.RunFrames(1);
        Assert.Single(receiver.calls);
    }

    // A LocalConstraint with signed rotation limits keeps a turn inside them and stops one past them.
    [Fact]
    public void LocalConstraintKeepsTurnsWithinSignedLimits()
    {
        LoadMain();
        Rigidbody lid = Block("Lid", new Vector3(0, 0, -30), true);
        LocalConstraint hinge = lid.gameObject.AddComponent<LocalConstraint>();
        hinge.minRotationLimits = new Vector3(-30, 0, 0);
        hinge.maxRotationLimits = new Vector3(30, 0, 0);
        PlayerLoop.RunFrames(1);
        foreach (float turn in new[] { -10f, 20f, -50f, 50f })
        {
            lid.transform.localEulerAngles = new Vector3(turn, 0, 0);
            PlayerLoop.RunFrames(1);
            Assert.Equal(Mathf.Clamp(turn, -30, 30), Mathf.DeltaAngle(0, lid.transform.localEulerAngles.x), 3);
        }
        Assert.Empty(errors);
    }

    // A hand turns a lever; its shared value ticks per step, a lock key holds it, and letting go snaps it to a
    // step; the value's watcher (a light control) follows.
    [Fact]
    public void LeverTurnsASteppedSharedValue()
    {
        LoadMain();
        Hand hand = GetHand();
        var device = Device(hand);
        GameObject pivot = new GameObject("Lever");
        pivot.transform.position = hand.attachPoint.position - new Vector3(0, 5, 0);
        GameObject handle = new GameObject("Handle");
        handle.transform.SetParent(pivot.transform, false);
        handle.AddComponent<Rigidbody>().isKinematic = true;
        GameObject grip = new GameObject("Grip");
        grip.transform.SetParent(handle.transform, false);
        grip.transform.localPosition = new Vector3(0, 5, 0);
        grip.AddComponent<BoxCollider>().size = Vector3.one;
        PhysicalInputLever lever = pivot.AddComponent<PhysicalInputLever>();
        lever.handle = handle.transform;
        lever.maxRot = 90;
        PhysicalInput key = new GameObject("Key").AddComponent<PhysicalInput>();
        PhysicalLightControl lamp = new GameObject("Lamp").AddComponent<PhysicalLightControl>();
        lamp.lights = new[] { lamp.gameObject.AddComponent<Light>() };
        lamp.lights[0].intensity = 2;
        PhysicalInputSync sync = new GameObject("Sync").AddComponent<PhysicalInputSync>();
        sync.steps = 3;
        sync.inputs = new PhysicalInput[] { lever, lamp };
        sync.value.key = key;
        PlayerLoop.RunFrames(2);
        Assert.False(lamp.lights[0].enabled);

        Press(hand, Trigger, true, 2);
        int pulses = device.hapticPulses.Count;
        // Forward along the handle's arc in 10 steps, to 60 degrees.
        for (int i = 1; i <= 10; i++)
        {
            float a = i * 6 * Mathf.Deg2Rad;
            Vector3 target = pivot.transform.position + new Vector3(0, Mathf.Cos(a), Mathf.Sin(a)) * 5;
            Pose(hand, (target - hand.attachPoint.position) / 20, Quaternion.identity);
            PlayerLoop.RunFrames(1);
        }
        Assert.Equal(60 / 90f, sync.value.value, 2);
        Assert.Equal(pulses + 1, device.hapticPulses.Count);
        Assert.Equal(60, handle.transform.localEulerAngles.x, 1);
        Assert.Equal(2 * sync.value.value, lamp.lights[0].intensity, 3);

        key.value = 1;
        Pose(hand, new Vector3(0, -0.05f, -0.1f), Quaternion.identity);
        PlayerLoop.RunFrames(2);
        Assert.Equal(60 / 90f, sync.value.value, 2);
        key.value = 0;

        Press(hand, Trigger, false, 40);
        Assert.Equal(0.5f, sync.value.value);
        Assert.Equal(1, sync.value.step);
        Assert.True(lamp.lights[0].enabled);
        Assert.Equal(1, lamp.lights[0].intensity, 3);
        Assert.Empty(errors);
    }

    // A func trigger beside a lever on a synced value calls its receiver's methods on real changes.
    [Fact]
    public void FuncTriggerCallsItsReceiverOnChanges()
    {
        PlayerLoop.Reset();
        GameObject control = new GameObject("Control");
        PhysicalInputLever lever = control.AddComponent<PhysicalInputLever>();
        lever.handle = new GameObject("Handle").transform;
        lever.handle.SetParent(control.transform, false);
        PhysicalFuncTrigger trigger = control.AddComponent<PhysicalFuncTrigger>();
        trigger.changeFunc = "Changed";
        trigger.funcName = "On";
        trigger.lowFuncName = "Off";
        Receiver receiver = control.AddComponent<Receiver>();
        PhysicalInputSync sync = new GameObject("Sync").AddComponent<PhysicalInputSync>();
        sync.inputs = new PhysicalInput[] { lever };
        PlayerLoop.RunFrames(1);
        Assert.Same(sync.value, trigger.GetWatched());
        Assert.Empty(receiver.calls);

        sync.value.Set(0.5f);
        Assert.Equal(new[] { "Changed 0.5" }, receiver.calls);
        sync.value.Set(1);
        sync.value.Set(0.25f);
        Assert.Equal(new[] { "Changed 0.5", "Changed 1", "On", "Changed 0.25", "Off" }, receiver.calls);
    }

    // The hand's poke presses a button; its value turns the pages of a pagenator and fires a spawner, and a
    // removed page is destroyed.
    [Fact]
    public void PokedButtonTurnsPagesAndSpawns()
    {
        LoadMain();
        Hand hand = GetHand();
        Transform poke = hand.pokeCollider.transform;
        GameObject buttonBase = new GameObject("Button");
        buttonBase.transform.position = poke.position - new Vector3(0, 0, 6);
        GameObject cap = new GameObject("Cap");
        cap.transform.SetParent(buttonBase.transform, false);
        cap.AddComponent<BoxCollider>().size = new Vector3(2, 0.2f, 2);
        cap.AddComponent<Rigidbody>().isKinematic = true;
        PhysicalInputButton button = cap.AddComponent<PhysicalInputButton>();
        button.button = cap.transform;
        button.travelDistance = 0.5f;
        button.toggle = true;

        GameObject book = new GameObject("Book");
        PhysicalPagenator pagenator = book.AddComponent<PhysicalPagenator>();
        book.AddComponent<PhysicalFuncTrigger>().changeFunc = "SetActivePage";
        PhysicalSpawner spawner = new GameObject("Spawner").AddComponent<PhysicalSpawner>();
        spawner.spawnable = Resources.Load<GameObject>(Prefabs.PolaroidPath);
        PhysicalInputSync sync = new GameObject("Sync").AddComponent<PhysicalInputSync>();
        sync.inputs = new PhysicalInput[] { button, pagenator, spawner };
        PlayerLoop.RunFrames(1);
        Transform[] pages = new Transform[2];
        for (int i = 0; i < 2; i++)
        {
            pages[i] = new GameObject("Page" + i).transform;
            pagenator.AddPage(pages[i]);
        }
        pagenator.SetActivePage(0);

        // Point (trigger held, the poke is live), move over the button, then down through it.
        Press(hand, Trigger, true, 1);
        Pose(hand, new Vector3(0, 0.05f, -0.3f), Quaternion.identity);
        PlayerLoop.RunFrames(2);
        for (int i = 0; i < 10; i++)
        {
            Pose(hand, new Vector3(0, -0.008f, 0), Quaternion.identity);
            PlayerLoop.RunFrames(1);
        }
        Assert.Equal(1f, sync.value.value);
        Assert.Equal(new[] { false, true }, pages.Select(p => p.gameObject.activeSelf));
        Assert.Single(Object.FindObjectsOfType<Polaroid>());

        pagenator.RemovePage(pages[1]);
        PlayerLoop.RunFrames(1);
        Assert.True(pages[1] == null);
        Assert.Equal(0, sync.value.steps);
        Assert.Empty(errors);
    }

    // Turned from between the second and third of four pages straight to the last, a pagenator shows the last alone.
    [Fact]
    public void PagenatorJumpHidesPagesLeftBehind()
    {
        LoadMain();
        PhysicalPagenator pagenator = new GameObject("Book").AddComponent<PhysicalPagenator>();
        pagenator.Watch(new PhysicalInputValue(0));
        Transform[] pages = Enumerable.Range(0, 4).Select(i => new GameObject("Page" + i).transform).ToArray();
        foreach (Transform page in pages)
        {
            pagenator.AddPage(page);
        }
        pagenator.SetActivePage(0.5f);
        Assert.Equal(new[] { false, true, true, false }, pages.Select(p => p.gameObject.activeSelf));
        pagenator.SetActivePage(1);
        Assert.Equal(new[] { false, false, false, true }, pages.Select(p => p.gameObject.activeSelf));
    }

    // Touchpad held aims the teleport arc at the table, its release moves the rig there; grip drags the world,
    // two grips scale and then turn it through the rig's values; the overview anchor takes the rig.
    [Fact]
    public void TeleportDragScaleAndTurnTheView()
    {
        LoadMain();
        Hand hand = GetHand();
        Hand left = GetHand(false);
        CameraRig rig = CameraRig.instance;
        Pose(hand, Vector3.zero, Quaternion.Euler(45, 0, 0));
        Press(hand, Touchpad, true, 2);
        Assert.True(hand.teleporting);
        Vector3 target = hand.teleportPos;
        Assert.Equal(0, target.y, 3);
        Bounds table = Object.FindObjectOfType<Table>().GetComponent<BoxCollider>().bounds;
        Assert.True(table.Contains(target - new Vector3(0, 0.5f, 0)), target + " off " + table);
        Press(hand, Touchpad, false, 40);
        Assert.True(Vector3.Distance(new Vector3(target.x, 0, target.z), rig.transform.position) < 0.1f);

        Vector3 before = rig.transform.position;
        Press(hand, Grip, true, 2);
        Pose(hand, new Vector3(0.1f, 0, 0), Quaternion.identity);
        PlayerLoop.RunFrames(40);
        Assert.Equal(before.x - 2, rig.transform.position.x, 1);

        Pose(left, Vector3.zero, Quaternion.identity);
        Press(left, Grip, true, 2);
        for (int i = 0; i < 6; i++)
        {
            Pose(hand, new Vector3(0.05f, 0, 0), Quaternion.identity);
            PlayerLoop.RunFrames(1);
        }
        Assert.True(rig.buildScale.x < 10, "scale " + rig.buildScale);
        Assert.Equal(rig.buildScaleInput.value, Mathf.Sqrt((rig.buildScale.x - 1) / (rig.maxBuildScale - 1)), 3);
        Press(left, Grip, false, 1);
        Press(left, Grip, true, 2);
        for (int i = 0; i < 6; i++)
        {
            Pose(hand, new Vector3(0, 0, 0.05f), Quaternion.identity);
            PlayerLoop.RunFrames(1);
        }
        PlayerLoop.RunFrames(40);
        Assert.True(rig.roomRotationInput.value > 0.01f, "rotation " + rig.roomRotationInput.value);
        Assert.Equal(360 * rig.roomRotationInput.value, rig.transform.localEulerAngles.y, 0);

        Press(hand, Grip, false, 1);
        Press(left, Grip, false, 1);
        GameObject overview = new GameObject("Overview");
        overview.AddComponent<CameraRigOverviewAnchor>();
        PlayerLoop.RunFrames(60);
        Assert.Same(overview.transform, rig.transform.parent);
        Assert.True(Toolbox.instance.minimized);
        Assert.Empty(errors);
    }

    // Without a build scale input, two grips still scale the world through the rig's own scale.
    [Fact]
    public void TwoGripsScaleTheViewWithoutAScaleInput()
    {
        LoadMain();
        Hand hand = GetHand();
        Hand left = GetHand(false);
        CameraRig rig = CameraRig.instance;
        rig.buildScaleInput = null;
        Press(hand, Grip, true, 2);
        Press(left, Grip, true, 2);
        for (int i = 0; i < 6; i++)
        {
            Pose(hand, new Vector3(0.05f, 0, 0), Quaternion.identity);
            PlayerLoop.RunFrames(1);
        }
        Press(hand, Grip, false, 1);
        Press(left, Grip, false, 1);
        Assert.Empty(errors);
        Assert.True(rig.buildScale.x < 10, "scale " + rig.buildScale);
    }

    // Menu with an empty hand summons the toolbox a hand's length away (kept hidden when behind the view); menu
    // while pointing at a locomotive summons the train panel for it; riding minimizes and hides them.
    [Fact]
    public void MenuSummonsToolboxAndTrainPanel()
    {
        LoadMain();
        Hand hand = GetHand();
        Transform controller = hand.GetComponentInParent<SteamVR_TrackedObject>().transform;
        Toolbox toolbox = Toolbox.instance;
        TrainControlPanel panel = Object.FindObjectOfType<TrainControlPanel>();
        Pose(hand, new Vector3(0, 0, -0.6f), Quaternion.Euler(0, 180, 0));
        Press(hand, Menu, true, 60);
        Press(hand, Menu, false, 1);
        Assert.False(toolbox.gameObject.activeSelf);
        Pose(hand, new Vector3(0, 0, 0.6f), Quaternion.identity);
        Press(hand, Menu, true, 60);
        Press(hand, Menu, false, 1);
        Assert.True(toolbox.gameObject.activeSelf);
        Assert.Equal(0.3f * 20, Vector3.Distance(controller.position, toolbox.transform.position), 2);
        Assert.Equal(0.05f, toolbox.transform.localScale.x, 3);

        Pose(hand, Vector3.zero, Quaternion.Euler(90, 0, 0));
        PlayerLoop.RunFrames(1);
        GameObject loco = Object.Instantiate(Resources.Load<GameObject>(Prefabs.LocomotivePath), hand.attachPoint.position + new Vector3(0, -2.5f, 20), Quaternion.identity);
        PlayerLoop.RunFrames(1);
        Press(hand, Trigger, true, 1);
        Press(hand, Menu, true, 2);
        Press(hand, Menu, false, 1);
        Assert.Same(loco.GetComponent<Locomotive>(), panel.train);
        Assert.Same(panel.train.speed, panel.throttle.GetWatched());
        Assert.True(panel.gameObject.activeSelf);

        Press(hand, Touchpad, true, 2);
        Press(hand, Touchpad, false, 1);
        Press(hand, Trigger, false, 60);
        Assert.Same(panel.train.rideAnchor, CameraRig.instance.transform.parent);
        Assert.True(toolbox.minimized);
        Assert.False(toolbox.gameObject.activeSelf);
        Assert.False(panel.gameObject.activeSelf);
        Assert.Empty(errors);
    }

    // Menu pressed behind the view starts the toolbox popping out; held on while the hand turns into
    // view, it turns the toolbox back, which stays shown at full size.
    [Fact]
    public void ToolboxSummonedWhilePoppingOutStaysShown()
    {
        LoadMain();
        Hand hand = GetHand();
        Toolbox toolbox = Toolbox.instance;
        Assert.True(toolbox.gameObject.activeSelf);
        Pose(hand, new Vector3(0, 0, -0.6f), Quaternion.Euler(0, 180, 0));
        Press(hand, Menu, true, 5);
        Pose(hand, new Vector3(0, 0, 1.2f), Quaternion.identity);
        PlayerLoop.RunFrames(60);
        Press(hand, Menu, false, 1);
        Assert.True(toolbox.gameObject.activeSelf);
        Assert.Equal(0.05f, toolbox.transform.localScale.x, 3);
        Assert.Empty(errors);
    }

    // An active hint sends a guide sprite toward its target when out of view and leads its tooltip (with the
    // Vive text) there; grabbing the target completes it: the next hint turns on, and both are saved in the prefs.
    [Fact]
    public void HintCompletesOnGrabAndHandsOver()
    {
        UnityEngine.XR.XRDevice.SetDevice("Vive MV", true, 90);
        LoadMain();
        Hand hand = GetHand();
        Rigidbody block = Block("Block", hand.palm.position);
        ControllerTooltip tip = new GameObject("Tooltip").AddComponent<ControllerTooltip>();
        tip.text = Prefabs.Label(tip.transform, "Text", Vector3.zero);
        tip.textVive = "Pull the trigger";
        tip.textWMR = "Squeeze";
        Navi guide = Resources.CreatePrefab("Navi").AddComponent<Navi>();
        guide.initSpeed = 0.1f;
        guide.acceleration = 0.01f;
        Hint next = new GameObject("NextHint").AddComponent<Hint>();
        Hint hint = new GameObject("GrabHint").AddComponent<Hint>();
        hint.active = true;
        hint.target = block.transform;
        hint.highlightMaterial = Prefabs.material;
        hint.tooltip = tip;
        hint.attractor = guide;
        hint.nextHints = new[] { next };
        PlayerLoop.RunFrames(2);
        Assert.Equal("Pull the trigger", tip.text.text);
        Navi flying = Object.FindObjectOfType<Navi>();
        Assert.Same(block.transform, flying.target);
        float guideDistance = Vector3.Distance(flying.transform.position, block.position);
        float tipDistance = Vector3.Distance(tip.transform.position, tip.targetPos);
        PlayerLoop.RunFrames(100);
        Assert.True(Vector3.Distance(flying.transform.position, block.position) < guideDistance);
        Assert.True(Vector3.Distance(tip.transform.position, tip.targetPos) < tipDistance);

        Press(hand, Trigger, true, 2);
        Assert.False(hint.active);
        Assert.True(next.active && next.enabled);
        Assert.False(tip.gameObject.activeSelf);
        SaveDictionary saved = SaveDictionary.ReadFromFile(SaveManager.GetUserDirPath(PreferenceManager.prefsFileName), null, false).Get<SaveDictionary>("Hints");
        Assert.False(saved.Get<bool>("GrabHint"));
        Assert.True(saved.Get<bool>("NextHint"));
        Assert.Empty(errors);
        UnityEngine.XR.XRDevice.SetDevice("", false, 0);
    }

    // A hint with activateTriggers on a piece completes when the hand activates the piece (touchpad
    // while pointing at it); the piece's own Activate runs once, so the rig rides it.
    [Fact]
    public void HintCompletesWhenItsPieceIsActivated()
    {
        LoadMain();
        Hand hand = GetHand();
        Pose(hand, Vector3.zero, Quaternion.Euler(90, 0, 0));
        PlayerLoop.RunFrames(1);
        GameObject loco = Object.Instantiate(Resources.Load<GameObject>(Prefabs.LocomotivePath), hand.attachPoint.position + new Vector3(0, -2.5f, 20), Quaternion.identity);
        Hint hint = loco.AddComponent<Hint>();
        hint.active = true;
        hint.activateTriggers = true;
        hint.highlightMaterial = Prefabs.material;
        PlayerLoop.RunFrames(1);
        Press(hand, Trigger, true, 1);
        Press(hand, Touchpad, true, 2);
        Press(hand, Touchpad, false, 1);
        Press(hand, Trigger, false, 60);
        Assert.False(hint.active);
        Assert.Same(loco.GetComponent<Locomotive>().rideAnchor, CameraRig.instance.transform.parent);
        Assert.Empty(errors);
    }

    // Hints turned off in the preferences take a showing tooltip away with them.
    [Fact]
    public void HintsTurnedOffHideTheirTooltip()
    {
        LoadMain();
        ControllerTooltip tip = new GameObject("Tooltip").AddComponent<ControllerTooltip>();
        tip.text = Prefabs.Label(tip.transform, "Text", Vector3.zero);
        Hint hint = new GameObject("TooltipHint").AddComponent<Hint>();
        hint.active = true;
        hint.highlightMaterial = Prefabs.material;
        hint.tooltip = tip;
        PlayerLoop.RunFrames(2);
        Assert.True(tip.gameObject.activeSelf);
        PreferenceManager.instance.ToggleHints(1);
        PlayerLoop.RunFrames(1);
        Hint.hintsEnabled = true;
        Assert.False(tip.gameObject.activeSelf);
        Assert.Empty(errors);
    }

    // The Vive wand input is the hands' source: it reads its tracked device's buttons and pose and sends the
    // hand's haptic pulses to it.
    [Fact]
    public void ViveWandReadsItsTrackedDevice()
    {
        LoadMain();
        Hand hand = GetHand();
        var device = Device(hand);
        Vector3 before = hand.transform.position;
        device.SetPress(Grip | Menu, true);
        Pose(hand, new Vector3(0, 0.1f, 0), Quaternion.identity);
        PlayerLoop.RunFrames(1);
        Assert.True(hand.gripDown && hand.menuButtonDown && !hand.triggerDown && !hand.touchpadDown);
        Assert.Equal(before + new Vector3(0, 2, 0), hand.transform.position);
        hand.TriggerHapticPulse(700);
        Assert.Equal(EVRButtonId.k_EButton_SteamVR_Touchpad, device.hapticPulses.Last().buttonId);
        Assert.Equal(700, device.hapticPulses.Last().durationMicroSec);
        Assert.False(GetHand(false).gripDown);
    }

    // A controller instantiated from another is wholly active before its hand wakes: the hand's
    // Awake finds its palm's trigger, and the copy highlights the body in its palm like the original.
    [Fact]
    public void InstantiatedControllerWakesItsHandWithItsChildrenActive()
    {
        LoadMain();
        Hand hand = GetHand();
        Transform controller = hand.GetComponentInParent<SteamVR_TrackedObject>().transform;
        Rigidbody block = Block("Block", hand.palm.position);
        block.gameObject.AddComponent<Grabbable>();
        Hand copy = Object.Instantiate(controller.gameObject, controller.parent).GetComponentInChildren<Hand>();
        PlayerLoop.RunFrames(2);
        Assert.Same(block.gameObject, typeof(Hand).GetField("highlightedGameObject", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(copy));
        Assert.Empty(errors);
    }
}
