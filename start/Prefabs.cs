// The start's prefabs: the templates that the scene and the inventory load, built in code with the components
// and field values a prefab would hold. Missing art is blank: box meshes, one default material, silent clips.
using UnityEngine;

public static class Prefabs
{
    // Resources paths. The inventory's sections are the folders; the rest are loaded by path.
    public const string TablePath = "Tables/Table";
    public const string TrackPath = "Tracks/TrackStraight";
    public const string LocomotivePath = "Trains/Locomotive";
    public const string CarPath = "Trains/Boxcar";
    public const string PolaroidPath = "Polaroid";
    public const string SaveCameraPath = "SaveCamera";
    public const string WheelAudioSourcePath = "WheelAudioSource";
    public const string ExplosionPath = "Explosion";
    public const string RemotePlayerPath = "RemotePlayer";
    public const string FirePath = "Fire";
    public const string RemotePath = "Remote";
    // The signal box and its blocks: outside the inventory's sections, so its drawers stay as they are; the
    // inventory still finds them by name, as a loaded layout needs.
    public const string SignalsFolder = "Signals";
    public static readonly System.Type[] SignalBlocks =
    {
        typeof(SignalBlockSetThrottle), typeof(SignalBlockSetBrake), typeof(SignalBlockSetLights),
        typeof(SignalBlockSetSwitchDir), typeof(SignalBlockWait), typeof(SignalBlockSetBell),
        typeof(SignalBlockSetWhistle), typeof(SignalBlockSetDoors), typeof(SignalBlockDecouple)
    };
    // Prefabs the scene's inventory instantiates.
    public const string DrawerPath = "Inventory/Drawer";
    public const string FillerDrawerPath = "Inventory/FillerDrawer";
    public const string PagePath = "Inventory/Page";
    public const string PageGroupPath = "Inventory/PageGroup";

    public static readonly string[] Sections = { "Tables", "Tracks", "Trains" };
    public static readonly string[] Pieces = { "Table", "TrackStraight", "Locomotive", "Boxcar" };

    public static Material material;
    // MeshFonts reads a font's characters from its mesh name ("name_caps_chars"): this font has none.
    public static Mesh blankFont;

    // Empties the registry and registers every template anew.
    public static void Register()
    {
        Resources.Clear();
        material = new Material(Shader.Find("Standard"));
        material.name = "Default";
        blankFont = new Mesh();
        blankFont.name = "Blank_true_";

        BuildTable();
        BuildTrack();
        BuildRailcar<Locomotive>(LocomotivePath, true);
        BuildRailcar<Railcar>(CarPath, false);
        BuildPolaroid();
        BuildSaveCamera();
        AudioSource wheels = Resources.CreatePrefab(WheelAudioSourcePath).AddComponent<AudioSource>();
        wheels.clip = Clip("Wheels");
        wheels.loop = true;
        BuildExplosion();
        BuildRemotePlayer();
        BuildFire();
        BuildRemote();
        BuildSignalBox();
        foreach (System.Type block in SignalBlocks)
        {
            BuildSignalBlock(block);
        }
        BuildDrawer(DrawerPath, true);
        BuildDrawer(FillerDrawerPath, false);
        Resources.CreatePrefab(PagePath).AddComponent<InventoryPage>();
        BuildPageGroup();
    }

    static void BuildTable()
    {
        GameObject root = Resources.CreatePrefab(TablePath);
        Shape(Child(root.transform, "Top", Vector3.zero), new Vector3(50, 2, 50), new Vector3(0, -1, 0));
        GameObject grid = Child(root.transform, "Grid", Vector3.zero);
        // The grid's volume lets rays through to the table top.
        grid.layer = LayerMask.NameToLayer("Ignore Raycast");
        Body(grid, true);
        BoxCollider area = grid.AddComponent<BoxCollider>();
        area.isTrigger = true;
        area.size = new Vector3(50, 15, 50);
        area.center = new Vector3(0, 7.5f, 0);
        grid.AddComponent<WorldGrid>();
        Body(root, true);
        Box(root, new Vector3(50, 2, 50), new Vector3(0, -1, 0));
        root.AddComponent<Table>();
    }

    static void BuildTrack()
    {
        GameObject root = Resources.CreatePrefab(TrackPath);
        GameObject sleepers = Child(root.transform, "Sleepers", Vector3.zero);
        Shape(sleepers, new Vector3(5, 0.25f, 5), new Vector3(0, 0.125f, 0));
        Box(sleepers, new Vector3(5, 0.25f, 5), new Vector3(0, 0.125f, 0));
        GameObject rails = Child(root.transform, "Rails", Vector3.zero);
        rails.layer = LayerMask.NameToLayer("Rails");
        Shape(rails, new Vector3(1.5f, 0.25f, 5), new Vector3(0, 0.375f, 0));
        Box(rails, new Vector3(1.5f, 0.25f, 5), new Vector3(0, 0.375f, 0));
        Body(root, false);
        root.AddComponent<Spawnable>();
    }

    // A locomotive or a car: body, ride and view anchors, a coupling at each end, four wheels; the locomotive
    // has powered wheels, a bell and a whistle, the car sliding doors.
    static T BuildRailcar<T>(string path, bool locomotive) where T : Railcar
    {
        GameObject root = Resources.CreatePrefab(path);
        Shape(Child(root.transform, "Body", Vector3.zero), new Vector3(3, 3, 10), new Vector3(0, 2.5f, 0));
        // The view anchor rests at the car's origin (Railcar eases it back there); the ride anchor on it is the seat.
        Transform view = Child(root.transform, "ViewAnchor", Vector3.zero).transform;
        Transform ride = Child(view, "RideAnchor", new Vector3(0, 4, 0)).transform;
        Coupling front = MakeCoupling(root.transform, "FrontCoupling", 5.5f);
        Coupling back = MakeCoupling(root.transform, "BackCoupling", -5.5f);
        foreach (Vector3 pos in new[] { new Vector3(-1.2f, 0.5f, 3.5f), new Vector3(1.2f, 0.5f, 3.5f), new Vector3(-1.2f, 0.5f, -3.5f), new Vector3(1.2f, 0.5f, -3.5f) })
        {
            GameObject wheel = Child(root.transform, "Wheel", pos);
            Shape(wheel, new Vector3(0.3f, 1, 1), Vector3.zero);
            wheel.AddComponent<SphereCollider>().radius = 0.5f;
            if (locomotive)
            {
                wheel.AddComponent<WheelPowered>();
            }
            else
            {
                wheel.AddComponent<WheelPassive>();
            }
        }
        AudioSource bell = null;
        AudioSource whistle = null;
        if (locomotive)
        {
            bell = Child(root.transform, "Bell", new Vector3(0, 4, 3)).AddComponent<AudioSource>();
            bell.clip = Clip("Bell");
            bell.playOnAwake = false;
            whistle = Child(root.transform, "Whistle", new Vector3(0, 4, 4)).AddComponent<AudioSource>();
            whistle.clip = Clip("Whistle");
            whistle.playOnAwake = false;
        }

        // The car's sliding doors, one a side, sliding along the car; they open together.
        PhysicalInput[] doors = new PhysicalInput[locomotive ? 0 : 2];
        for (int i = 0; i < doors.Length; i++)
        {
            doors[i] = Slider(root.transform, i == 0 ? "DoorLeft" : "DoorRight", new Vector3(i == 0 ? -1.6f : 1.6f, 2.5f, 0), 4);
            doors[i].transform.localRotation = Quaternion.Euler(0, 90, 0);
        }

        Body(root, false);
        Box(root, new Vector3(3, 3, 10), new Vector3(0, 2.5f, 0));
        T car = root.AddComponent<T>();
        car.doors = doors;
        car.snap = false;
        car.useGrid = false;
        // The centre of mass at axle height, so the wheels' pull does not pitch the car.
        car.centerOfMass = new Vector3(0, 0.5f, 0);
        car.rideAnchor = ride;
        car.viewAnchor = view;
        car.frontCoupling = front;
        car.backCoupling = back;
        Locomotive loco = car as Locomotive;
        if (loco)
        {
            loco.bell = bell;
            loco.whistle = whistle;
            loco.engineAmbientSound = Clip("Engine");
        }
        return car;
    }

    // A locomotive's on-board controls: throttle and brake, a speedometer, and an eject button whose value a
    // trigger on the cab shares, to call TrainControls.Eject. Not on the registered locomotive: the inventory's
    // display copy of it (a Spawnable that never starts, so without a body) would run TrainControls.Update.
    public static TrainControls BuildCab(Transform parent)
    {
        GameObject cab = Child(parent, "Cab", new Vector3(0, 3, 2.5f));
        cab.transform.localScale = Vector3.one * 0.25f;
        TrainControls controls = cab.AddComponent<TrainControls>();
        controls.throttle = Slider(cab.transform, "Throttle", new Vector3(0, 0, 1.5f), 4);
        controls.brake = Slider(cab.transform, "Brake", new Vector3(0, 0, -1.5f), 4);
        GameObject speedometer = Child(cab.transform, "Speedometer", new Vector3(4, 0, 0));
        Transform needle = Child(speedometer.transform, "Needle", Vector3.zero).transform;
        Shape(needle.gameObject, new Vector3(0.1f, 1, 0.1f), new Vector3(0, 0.5f, 0));
        controls.speedometer = speedometer.AddComponent<PhysicalGauge>();
        controls.speedometer.needle = needle;
        PhysicalFuncTrigger eject = cab.AddComponent<PhysicalFuncTrigger>();
        eject.funcName = "Eject";
        PhysicalInputSync sync = cab.AddComponent<PhysicalInputSync>();
        sync.inputs = new PhysicalInput[] { Button(cab.transform, "Eject", new Vector3(-4, 0, 0)), eject };
        return controls;
    }

    static Coupling MakeCoupling(Transform parent, string name, float z)
    {
        GameObject go = Child(parent, name, new Vector3(0, 1, z));
        go.AddComponent<SphereCollider>().isTrigger = true;
        return go.AddComponent<Coupling>();
    }

    static void BuildPolaroid()
    {
        GameObject root = Resources.CreatePrefab(PolaroidPath);
        Shape(Child(root.transform, "Photo", Vector3.zero), new Vector3(8, 10, 0.2f), Vector3.zero);
        Body(root, true);
        Box(root, new Vector3(8, 10, 0.2f), Vector3.zero);
        root.AddComponent<Polaroid>();
    }

    // The handheld camera: a lens camera that renders only while held, a flash and a screen that open.
    static void BuildSaveCamera()
    {
        GameObject root = Resources.CreatePrefab(SaveCameraPath);
        Shape(Child(root.transform, "Body", Vector3.zero), new Vector3(4, 3, 2), Vector3.zero);
        Transform flash = Child(root.transform, "Flash", new Vector3(0, 1.5f, 0)).transform;
        GameObject screen = Child(root.transform, "Screen", new Vector3(0, -1.5f, -1));
        Material screenMat = new Material(material);
        screenMat.name = "SaveCameraScreen";
        Shape(screen, new Vector3(4, 3, 0.1f), new Vector3(0, 1.5f, 0)).sharedMaterial = screenMat;
        Camera lens = Child(root.transform, "Lens", new Vector3(0, 0, 1)).AddComponent<Camera>();
        lens.enabled = false;
        Body(root, true);
        Box(root, new Vector3(4, 3, 2), Vector3.zero);
        SaveCamera camera = root.AddComponent<SaveCamera>();
        camera.screenMat = screenMat;
        camera.flash = flash;
        camera.screen = screen.transform;
        camera.openSpeed = 0.1f;
        camera.flashOpenAngle = -90;
        camera.screenOpenAngle = 90;
    }

    static void BuildExplosion()
    {
        GameObject root = Resources.CreatePrefab(ExplosionPath);
        root.AddComponent<ParticleSystem>();
        root.AddComponent<AudioSource>().clip = Clip("Explosion");
    }

    // Another player's avatar, in the player's own units (MultiplayerManager scales it by the player's scale): a
    // head, two hands with the animators that take their poses, and a name tag above the head.
    static void BuildRemotePlayer()
    {
        GameObject root = Resources.CreatePrefab(RemotePlayerPath);
        GameObject head = Child(root.transform, "Head", Vector3.zero);
        Shape(head, new Vector3(0.2f, 0.25f, 0.25f), Vector3.zero);
        Transform[] hands = new Transform[2];
        for (int i = 0; i < 2; i++)
        {
            hands[i] = Child(root.transform, i == 0 ? "HandLeft" : "HandRight", Vector3.zero).transform;
            GameObject model = Child(hands[i], "HandModel", Vector3.zero);
            Shape(model, new Vector3(0.08f, 0.04f, 0.15f), new Vector3(0, 0, 0.05f));
            model.AddComponent<Animator>();
        }
        Label(root.transform, "NameTag", new Vector3(0, 0.25f, 0));
        RemotePlayer player = root.AddComponent<RemotePlayer>();
        player.root = head.transform;
        player.handLeft = hands[0];
        player.handRight = hands[1];
    }

    // The hand-held train remote: it binds its throttle, brake, steering, bell and whistle to the locomotive it
    // points at (forward, from the grip at its origin) and rides it. Its controls sit past the grip, out of the
    // holding palm's reach.
    static void BuildRemote()
    {
        GameObject root = Resources.CreatePrefab(RemotePath);
        Shape(root, new Vector3(1.5f, 0.5f, 6), new Vector3(0, 0, 1.5f));
        Transform panel = Child(root.transform, "Controls", new Vector3(0, 0.5f, 3.3f)).transform;
        panel.localScale = Vector3.one * 0.2f;
        Body(root, false);
        Box(root, new Vector3(1.5f, 0.5f, 6), new Vector3(0, 0, 1.5f));
        Remote remote = root.AddComponent<Remote>();
        remote.throttle = Slider(panel, "Throttle", new Vector3(0, 0, 4), 4);
        remote.brake = Slider(panel, "Brake", new Vector3(0, 0, 2), 4);
        remote.steering = Slider(panel, "Steering", new Vector3(0, 0, 0), 4);
        remote.bell = Button(panel, "Bell", new Vector3(-2, 0, -3));
        remote.whistle = Button(panel, "Whistle", new Vector3(0, 0, -3));
        remote.ride = Button(panel, "Ride", new Vector3(2, 0, -3));
    }

    // A signal box beside the track: a sensor across the track for the trains' origin colliders, and a socket on
    // top that takes the first block of its chain.
    static void BuildSignalBox()
    {
        GameObject root = Resources.CreatePrefab(SignalsFolder + "/SignalBox");
        Shape(root, new Vector3(2, 1, 2), new Vector3(0, 0.5f, 0));
        Box(Child(root.transform, "Sensor", new Vector3(-4, 1, 0)), new Vector3(4, 2, 1), Vector3.zero).isTrigger = true;
        Socket socket = SignalSocket(root.transform, new Vector3(0, 1.5f, 0));
        Body(root, false);
        Box(root, new Vector3(2, 1, 2), new Vector3(0, 0.5f, 0));
        root.AddComponent<SignalBox>().socket = socket;
    }

    // A block of a signal box's chain: it sockets onto a box or the block below, and holds a socket for the next.
    static void BuildSignalBlock(System.Type type)
    {
        GameObject root = Resources.CreatePrefab(SignalsFolder + "/" + type.Name);
        Shape(root, new Vector3(1.5f, 1, 1.5f), Vector3.zero);
        SignalSocket(root.transform, new Vector3(0, 1, 0));
        Body(root, false);
        Box(root, new Vector3(1.5f, 1, 1.5f), Vector3.zero);
        root.AddComponent<Socketable>().type = "SignalBlock";
        root.AddComponent(type);
    }

    static Socket SignalSocket(Transform parent, Vector3 localPosition)
    {
        GameObject go = Child(parent, "Socket", localPosition);
        SphereCollider trigger = go.AddComponent<SphereCollider>();
        trigger.isTrigger = true;
        trigger.radius = 0.25f;
        Socket socket = go.AddComponent<Socket>();
        socket.type = "SignalBlock";
        socket.setParent = true;
        return socket;
    }

    // The fire a Flammable lights: flames, a crackle, and a trigger that heats what it touches; it burns out.
    static void BuildFire()
    {
        GameObject root = Resources.CreatePrefab(FirePath);
        root.AddComponent<ParticleSystem>();
        AudioSource crackle = root.AddComponent<AudioSource>();
        crackle.clip = Clip("Fire");
        crackle.loop = true;
        SphereCollider heat = root.AddComponent<SphereCollider>();
        heat.isTrigger = true;
        heat.radius = 1;
        root.AddComponent<Fire>().life = 20;
    }

    // A drawer of the inventory cabinet: contents and label anchors, and (if it opens) a handle to pull.
    static void BuildDrawer(string path, bool opens)
    {
        GameObject root = Resources.CreatePrefab(path);
        Shape(Child(root.transform, "Front", Vector3.zero), new Vector3(25, 2, 0.5f), new Vector3(0, -1, 0));
        Transform container = Child(root.transform, "Container", new Vector3(0, -1, -1)).transform;
        Transform labelAnchor = Child(root.transform, "LabelAnchor", new Vector3(0, -1, 0.3f)).transform;
        if (opens)
        {
            GameObject handle = Child(root.transform, "Handle", new Vector3(0, -1, 0.5f));
            Shape(handle, new Vector3(5, 0.5f, 0.5f), Vector3.zero);
            Box(handle, new Vector3(5, 0.5f, 0.5f), Vector3.zero);
            Body(root, true);
            root.AddComponent<Drawer>();
        }
        DynamicDrawer drawer = root.AddComponent<DynamicDrawer>();
        drawer.container = container;
        drawer.labelAnchor = labelAnchor;
    }

    static void BuildPageGroup()
    {
        GameObject root = Resources.CreatePrefab(PageGroupPath);
        MeshText label = Label(root.transform, "Label", Vector3.zero);
        PhysicalInputSlider pageControl = Slider(root.transform, "PageControl", new Vector3(0, -27, 0), 20);
        InventoryPageGroup group = root.AddComponent<InventoryPageGroup>();
        group.pagePrefab = Resources.Load<InventoryPage>(PagePath);
        group.label = label;
        group.pageInput = pageControl;
    }

    // Building blocks, shared with the scene builder. Each new object is parented at once, so that under a
    // template nothing it gets wakes.

    public static GameObject Child(Transform parent, string name, Vector3 localPosition)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPosition;
        return go;
    }

    public static Rigidbody Body(GameObject go, bool kinematic)
    {
        Rigidbody body = go.AddComponent<Rigidbody>();
        body.isKinematic = kinematic;
        return body;
    }

    public static BoxCollider Box(GameObject go, Vector3 size, Vector3 center)
    {
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.center = center;
        return box;
    }

    public static MeshRenderer Shape(GameObject go, Vector3 size, Vector3 center)
    {
        go.AddComponent<MeshFilter>().sharedMesh = BoxMesh(size, center);
        MeshRenderer renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        return renderer;
    }

    // A text in the blank font: it keeps its text and draws nothing.
    public static MeshText Label(Transform parent, string name, Vector3 localPosition)
    {
        MeshText text = Child(parent, name, localPosition).AddComponent<MeshText>();
        text.fontMesh = blankFont;
        text.GetComponent<MeshRenderer>().sharedMaterial = material;
        return text;
    }

    // A slider control: the hand grabs its handle and moves it along x, over length units centred on the control.
    public static PhysicalInputSlider Slider(Transform parent, string name, Vector3 localPosition, float length)
    {
        GameObject go = Child(parent, name, localPosition);
        Shape(go, new Vector3(length, 0.5f, 0.5f), Vector3.zero);
        GameObject handle = Child(go.transform, "Handle", new Vector3(-length / 2, 0, 0));
        Shape(handle, new Vector3(1, 1, 1), Vector3.zero);
        Box(handle, new Vector3(1, 1, 1), Vector3.zero);
        Body(handle, true);
        PhysicalInputSlider slider = go.AddComponent<PhysicalInputSlider>();
        slider.handle = handle.transform;
        slider.length = length;
        slider.hOffset = -0.5f;
        return slider;
    }

    // A push button: a poke (a collider tagged PressButtons) pushed half a unit down into it presses it.
    public static PhysicalInputButton Button(Transform parent, string name, Vector3 localPosition)
    {
        GameObject go = Child(parent, name, localPosition);
        GameObject cap = Child(go.transform, "Cap", Vector3.zero);
        Shape(cap, new Vector3(1, 0.5f, 1), Vector3.zero);
        Box(go, new Vector3(1, 2, 1), new Vector3(0, -0.5f, 0)).isTrigger = true;
        PhysicalInputButton button = go.AddComponent<PhysicalInputButton>();
        button.button = cap.transform;
        button.travelDistance = 0.5f;
        return button;
    }

    public static Mesh BoxMesh(Vector3 size, Vector3 center)
    {
        Vector3 h = size * 0.5f;
        Vector3[] corners = new Vector3[8];
        for (int i = 0; i < 8; i++)
        {
            corners[i] = center + new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z);
        }
        Mesh mesh = new Mesh();
        mesh.name = "Box";
        mesh.vertices = corners;
        mesh.triangles = new[]
        {
            0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4,
            2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5
        };
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    // One second of silence.
    public static AudioClip Clip(string name)
    {
        return AudioClip.Create(name, 44100, 1, 44100, false);
    }
}
