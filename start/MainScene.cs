// The start's main scene, registered as code and built the way the game's scene holds it: the camera rig with
// two Vive wands and their hands, the head camera (the local player as others see it), a table, the inventory,
// the save wall, the preferences, the multiplayer manager, the toolbox and the train control panel.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class MainScene
{
    public const string Name = "Main";

    // Names of the PreferenceManager's syncs; the saved preferences are keyed by them. Each is named after the
    // PreferenceManager function that acts on its value.
    public static readonly string[] PreferenceSyncs = { "ToggleBatching", "ToggleHints", "SetHandPos", "SetVolume", "ToggleFog" };

    public static void Register()
    {
        SceneManager.RegisterScene(Name, Build);
    }

    // Registers the prefabs and the scene, and loads the scene (its objects awake; Start comes with the first frame).
    public static void Load()
    {
        Prefabs.Register();
        Register();
        SceneManager.LoadSceneNow(Name);
    }

    // The scene's contents; run by the scene manager while it loads the scene. The multiplayer manager, the camera
    // rig, the save wall and the scene load detector are kept across scenes, as the game keeps them, so that they
    // see each later scene load (SaveManager restores the scene's autosave then); a later load finds them.
    public static void Build()
    {
        bool kept = Object.FindObjectOfType<SaveManager>();
        new GameObject("SteamManager").AddComponent<SteamManager>();

        // MultiplayerManager finds its network managers on its own object in Awake.
        MultiplayerManager multiplayerManager = null;
        if (!kept)
        {
            GameObject multiplayer = new GameObject("MultiplayerManager");
            multiplayer.AddComponent<NetworkManagerUnity>();
            multiplayerManager = multiplayer.AddComponent<MultiplayerManager>();
            multiplayerManager.remotePlayerPrefab = Resources.Load<RemotePlayer>(Prefabs.RemotePlayerPath);
        }

        GameObject preferences = new GameObject("PreferenceManager");
        foreach (string name in PreferenceSyncs)
        {
            PhysicalInputSync sync = Prefabs.Child(preferences.transform, name, Vector3.zero).AddComponent<PhysicalInputSync>();
            sync.steps = name == "SetVolume" ? 0 : name == "SetHandPos" ? 3 : 2;
            sync.value.value = name == "SetVolume" ? 1 : 0;
        }
        preferences.AddComponent<PreferenceManager>();

        PhysicalInputButton undoButton = null;
        if (!kept)
        {
            multiplayerManager.localPlayer = BuildCameraRig(out undoButton);
        }

        // The table stands for the first layout; a later load of the scene restores the scene's autosaved layout,
        // tables and all.
        if (!kept)
        {
            GameObject table = (GameObject)Object.Instantiate(Resources.Load<GameObject>(Prefabs.TablePath), new Vector3(0, 0, 35), Quaternion.identity);
            table.name = "Table";
        }

        BuildInventory();
        SceneSaveManager sceneSave = new GameObject("SceneSaveManager").AddComponent<SceneSaveManager>();
        if (!kept)
        {
            BuildSaveWall(sceneSave, undoButton);
            GameObject detector = new GameObject("SceneLoadDetector");
            detector.AddComponent<SceneLoadDetector>();
            detector.AddComponent<DontDestroy>();
        }
    }

    // The camera rig, with the toolbox's undo button; returns what MultiplayerManager sends as the local player:
    // the head, its hands and the rig's scale.
    static RemotePlayer BuildCameraRig(out PhysicalInputButton undo)
    {
        GameObject rig = new GameObject("CameraRig");
        rig.transform.localScale = Vector3.one * 20;

        GameObject head = Prefabs.Child(rig.transform, "Camera (head)", new Vector3(0, 1.7f, 0));
        head.tag = "MainCamera";
        head.AddComponent<Camera>();
        head.AddComponent<AudioListener>();
        head.AddComponent<SteamVR_TrackedObject>().index = SteamVR_TrackedObject.EIndex.Hmd;
        head.AddComponent<ScreenFade>();

        Hand left = BuildController(rig.transform, "Controller (left)", SteamVR_TrackedObject.EIndex.Device1, -0.25f);
        Hand right = BuildController(rig.transform, "Controller (right)", SteamVR_TrackedObject.EIndex.Device2, 0.25f);

        // The toolbox holds the handheld camera; the hands summon it and the train control panel.
        GameObject toolbox = Prefabs.Child(rig.transform, "Toolbox", new Vector3(-0.6f, 0.9f, 0.5f));
        toolbox.transform.localScale = Vector3.one * 0.05f;
        Prefabs.Shape(toolbox, new Vector3(8, 1, 5), Vector3.zero);
        GameObject tools = Prefabs.Child(toolbox.transform, "Tools", new Vector3(0, 2, 0));
        GameObject saveCamera = (GameObject)Object.Instantiate(Resources.Load<GameObject>(Prefabs.SaveCameraPath), tools.transform);
        saveCamera.name = "SaveCamera";
        // The undo button: the hand's poke presses its cap down.
        GameObject undoButton = Prefabs.Child(toolbox.transform, "UndoButton", new Vector3(3, 0.5f, 1.5f));
        Transform cap = Prefabs.Child(undoButton.transform, "Cap", Vector3.zero).transform;
        Prefabs.Shape(cap.gameObject, new Vector3(1, 0.4f, 1), new Vector3(0, 0.2f, 0));
        BoxCollider press = Prefabs.Box(undoButton, new Vector3(1, 1.5f, 1), new Vector3(0, -0.25f, 0));
        press.isTrigger = true;
        undo = undoButton.AddComponent<PhysicalInputButton>();
        undo.button = cap;
        undo.travelDistance = 0.4f;
        Prefabs.Box(toolbox, new Vector3(8, 1, 5), Vector3.zero);
        Prefabs.Body(toolbox, true);
        // Summoned a hand's length from the controller; popping in grows it to its own scale.
        Toolbox box = toolbox.AddComponent<Toolbox>();
        box.popCurve = AnimationCurve.EaseInOut(0, 0, 1, 0.05f);
        box.handOfffset = 0.3f;
        box.hideWhenMinimized = new[] { tools };

        GameObject panel = Prefabs.Child(rig.transform, "TrainControlPanel", new Vector3(0.6f, 0.9f, 0.5f));
        panel.transform.localScale = Vector3.one * 0.05f;
        Prefabs.Shape(panel, new Vector3(10, 1, 6), Vector3.zero);
        PhysicalInputSlider throttle = Prefabs.Slider(panel.transform, "Throttle", new Vector3(0, 1, 2), 8);
        PhysicalInputSlider brake = Prefabs.Slider(panel.transform, "Brake", new Vector3(0, 1, 0), 8);
        PhysicalInputSlider steering = Prefabs.Slider(panel.transform, "Steering", new Vector3(0, 1, -2), 8);
        GameObject speedometer = Prefabs.Child(panel.transform, "Speedometer", new Vector3(4, 1, 0));
        Transform needle = Prefabs.Child(speedometer.transform, "Needle", Vector3.zero).transform;
        Prefabs.Shape(needle.gameObject, new Vector3(0.1f, 1, 0.1f), new Vector3(0, 0.5f, 0));
        PhysicalGauge gauge = speedometer.AddComponent<PhysicalGauge>();
        gauge.needle = needle;
        Prefabs.Box(panel, new Vector3(10, 1, 6), Vector3.zero);
        Prefabs.Body(panel, true);
        TrainControlPanel controls = panel.AddComponent<TrainControlPanel>();
        controls.popCurve = AnimationCurve.EaseInOut(0, 0, 1, 0.05f);
        controls.handOfffset = 0.3f;
        controls.throttle = throttle;
        controls.brake = brake;
        controls.steering = steering;
        controls.speedometer = gauge;
        controls.highlightMaterial = Prefabs.material;

        // The rig's scale and rotation values, which two-hand drags set: each one's trigger applies it to the rig.
        CameraRig cameraRig = rig.AddComponent<CameraRig>();
        cameraRig.buildScale = rig.transform.localScale;
        cameraRig.buildScaleInput = RigValue(rig, "SetBuildScale", Mathf.Sqrt((cameraRig.buildScale.x - 1) / (cameraRig.maxBuildScale - 1)));
        cameraRig.rideScaleInput = RigValue(rig, "SetRideScale", 0);
        cameraRig.roomRotationInput = RigValue(rig, "SetRotation", 0);
        cameraRig.rideRotationInput = RigValue(rig, "SetRideRotation", 0);

        RemotePlayer player = head.AddComponent<RemotePlayer>();
        player.root = rig.transform;
        player.handLeft = left.transform;
        player.handRight = right.transform;
        return player;
    }

    static PhysicalInput RigValue(GameObject rig, string changeFunc, float value)
    {
        PhysicalFuncTrigger trigger = rig.AddComponent<PhysicalFuncTrigger>();
        trigger.changeFunc = changeFunc;
        trigger.Watch(new PhysicalInputValue(value));
        return trigger;
    }

    // A Vive wand tracked as device index, with its hand under the first of three pose anchors.
    static Hand BuildController(Transform rig, string name, SteamVR_TrackedObject.EIndex index, float x)
    {
        GameObject controller = Prefabs.Child(rig, name, new Vector3(x, 1.1f, 0.3f));
        controller.AddComponent<SteamVR_TrackedObject>().index = index;
        // ViveWandInput is internal to the game's assembly; a scene names it by type all the same.
        controller.AddComponent(typeof(Hand).Assembly.GetType("ViveWandInput", true));

        List<Transform> anchors = new List<Transform>();
        for (int i = 0; i < 3; i++)
        {
            anchors.Add(Prefabs.Child(controller.transform, "PoseAnchor" + i, new Vector3(0, -0.02f * i, -0.05f * i)).transform);
        }

        GameObject hand = Prefabs.Child(anchors[0], "Hand", Vector3.zero);
        GameObject palm = Prefabs.Child(hand.transform, "Palm", new Vector3(0, -0.03f, 0.05f));
        SphereCollider palmTrigger = palm.AddComponent<SphereCollider>();
        palmTrigger.isTrigger = true;
        palmTrigger.radius = 0.08f;
        GameObject attach = Prefabs.Child(hand.transform, "AttachPoint", new Vector3(0, -0.03f, 0.05f));
        Prefabs.Body(attach, true);
        GameObject poke = Prefabs.Child(hand.transform, "Poke", new Vector3(0, 0, 0.12f));
        poke.tag = "PressButtons";
        SphereCollider pokeCollider = poke.AddComponent<SphereCollider>();
        pokeCollider.isTrigger = true;
        pokeCollider.radius = 0.01f;
        GameObject model = Prefabs.Child(hand.transform, "HandModel", Vector3.zero);
        Prefabs.Shape(model, new Vector3(0.08f, 0.04f, 0.15f), new Vector3(0, 0, 0.05f));
        Animator animator = model.AddComponent<Animator>();

        Prefabs.Body(hand, true);
        Hand h = hand.AddComponent<Hand>();
        h.palm = palm.transform;
        h.attachPoint = attach.GetComponent<Rigidbody>();
        h.pokeCollider = pokeCollider;
        h.handRenderer = model.GetComponent<MeshRenderer>();
        h.handAnimator = animator;
        h.posAnchors = anchors;
        h.highlightMaterial = Prefabs.material;
        h.destroyMaterial = Prefabs.material;
        return h;
    }

    // The inventory: one section per Resources folder, a cabinet that grows a drawer per page group.
    static void BuildInventory()
    {
        GameObject inventory = new GameObject("Inventory");
        inventory.transform.position = new Vector3(-60, 0, 30);
        inventory.transform.rotation = Quaternion.Euler(0, -90, 0);

        GameObject cabinet = Prefabs.Child(inventory.transform, "Drawers", new Vector3(0, 40, 0));
        Transform drawerAnchor = Prefabs.Child(cabinet.transform, "DrawerAnchor", Vector3.zero).transform;
        GameObject mid = Prefabs.Child(cabinet.transform, "MidSection", Vector3.zero);
        Prefabs.Shape(mid, new Vector3(26, 1, 12), new Vector3(0, -0.5f, -6));
        GameObject bottom = Prefabs.Child(cabinet.transform, "BaseSection", Vector3.zero);
        Prefabs.Shape(bottom, new Vector3(26, 2, 12), new Vector3(0, -1, -6));
        DynamicDrawers drawers = cabinet.AddComponent<DynamicDrawers>();
        drawers.drawerAnchor = drawerAnchor;
        drawers.midSection = mid.transform;
        drawers.baseSection = bottom.transform;
        drawers.drawerPrefab = Resources.Load<DynamicDrawer>(Prefabs.DrawerPath);
        drawers.fillerDrawerPrefab = Resources.Load<DynamicDrawer>(Prefabs.FillerDrawerPath);

        Inventory shelf = inventory.AddComponent<Inventory>();
        shelf.pagePrefab = Resources.Load<InventoryPage>(Prefabs.PagePath);
        shelf.pageGroupPrefab = Resources.Load<InventoryPageGroup>(Prefabs.PageGroupPath);
        shelf.workshopMaterial = Prefabs.material;
        shelf.drawers = drawers;
        foreach (string name in Prefabs.Sections)
        {
            InventorySection section = new InventorySection(name);
            shelf.rootSection.children.Add(section);
            shelf.sections.Add(name, section);
        }
    }

    // The save wall: SaveManager lays the polaroids out under its anchor and loads the layout of a polaroid
    // dropped into its trigger; the page control turns its pages. The scene's SceneSaveManager saves and loads.
    // The toolbox's undo button reaches SaveManager.ApplyUndoState through a shared value.
    static void BuildSaveWall(SceneSaveManager sceneSave, PhysicalInputButton undoButton)
    {
        GameObject wall = new GameObject("SaveWall");
        wall.transform.position = new Vector3(60, 30, 30);
        wall.transform.rotation = Quaternion.Euler(0, 90, 0);
        Prefabs.Shape(wall, new Vector3(60, 50, 1), new Vector3(0, 0, 1));
        Transform anchor = Prefabs.Child(wall.transform, "PolaroidAnchor", new Vector3(0, 20, 0)).transform;
        PhysicalInputSlider pageControl = Prefabs.Slider(wall.transform, "PageControl", new Vector3(0, -27, 0), 20);
        BoxCollider drop = Prefabs.Box(wall, new Vector3(60, 50, 10), new Vector3(0, 0, -5));
        drop.isTrigger = true;

        SaveManager save = wall.AddComponent<SaveManager>();
        save.saveAnchor = anchor;
        save.polaroidTemplate = Resources.Load<Transform>(Prefabs.PolaroidPath);
        save.savePageInput = pageControl;
        save.sceneSaveManager = sceneSave;
        save.workshopMaterial = Prefabs.material;
        wall.AddComponent<DontDestroy>();

        PhysicalFuncTrigger undo = wall.AddComponent<PhysicalFuncTrigger>();
        undo.funcName = "ApplyUndoState";
        undoButton.gameObject.AddComponent<PhysicalInputSync>().inputs = new PhysicalInput[] { undoButton, undo };
    }
}
