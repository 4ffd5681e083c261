// The building jobs in the start's main scene, with the right hand on the SteamVR stand-in's device 2.
// A joint is data only, so where the hand carries what it holds, the test moves the held object with it.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class BuildingTests
{
    /// <summary>
    /// Button masks for the device's SetPress: the trigger grabs and lets go, the touchpad copies a
    /// held piece or works a held tool, grip deletes, and the menu button takes a colour.
    /// </summary>
    const ulong Trigger = SteamVR_Controller.ButtonMask.Trigger;
    const ulong Touchpad = SteamVR_Controller.ButtonMask.Touchpad;
    const ulong Grip = SteamVR_Controller.ButtonMask.Grip;
    const ulong Menu = SteamVR_Controller.ButtonMask.ApplicationMenu;

    /// <summary>
    /// Error and exception messages logged since the last LoadMain; each test ends by asserting it
    /// is empty, so any error the scene logs fails the test.
    /// </summary>
    static readonly List<string> errors = new List<string>();

    static void Log(string message, string stack, LogType type)
    {
        // Warnings and plain log messages are not recorded.
        if (type == LogType.Error || type == LogType.Exception)
        {
            errors.Add(message);
        }
    }

    // The main scene, with extra prefabs registered before it is built, run for a few frames. The user folder
    // is the temp HOME that test.sh gives Mono.
    static void LoadMain(System.Action register = null)
    {
        // The workshop tests write and delete files under this folder, so the test stops before
        // loading anything if it does not lie inside the temp folder.
        Assert.StartsWith(Path.GetTempPath().TrimEnd('/') + "/", SaveManager.GetUserDirPath());
        // The frame loop and the controllers are static, so what an earlier test left in them is
        // reset before the scene loads.
        PlayerLoop.Reset();
        SteamVR_Controller.ResetAll();
        errors.Clear();
        // Removing before adding keeps exactly one Log subscribed however many tests run in this
        // process; without it each error would be recorded once per earlier LoadMain.
        Application.logMessageReceived -= Log;
        Application.logMessageReceived += Log;
        Prefabs.Register();
        // The extra prefabs are built after Prefabs.Register because they use it: PaintRegions
        // loads the registered track prefab, and BuildLandTable uses Prefabs.Child, Body, Box and
        // material.
        if (register != null)
        {
            register();
        }
        MainScene.Register();
        SceneManager.LoadSceneNow(MainScene.Name);
        // Three frames let the loaded scene run before the test looks up its objects.
        PlayerLoop.RunFrames(3);
    }

    static Hand RightHand()
    {
        // The hand whose tracked object is Device2; First throws if the scene has none.
        return Object.FindObjectsOfType<Hand>().First(h => h.GetComponentInParent<SteamVR_TrackedObject>().index == SteamVR_TrackedObject.EIndex.Device2);
    }

    static SteamVR_Controller.Device Device(Hand hand)
    {
        // The tracked object's index, cast to int, picks the controller that the test drives.
        return SteamVR_Controller.Input((int)hand.GetComponentInParent<SteamVR_TrackedObject>().index);
    }

    static void Press(Hand hand, ulong button, bool down, int frames = 2)
    {
        // The button state is set on the device and then frames run, so the hand's per-frame
        // update sees it; two frames by default.
        Device(hand).SetPress(button, down);
        PlayerLoop.RunFrames(frames);
    }

    // Poses the controller, upright in the rig, so that the palm is at point.
    static void PalmTo(Hand hand, Vector3 point)
    {
        Transform controller = hand.GetComponentInParent<SteamVR_TrackedObject>().transform;
        // The palm's current offset from the controller is subtracted from point, and the result
        // is made local to the rig, the controller's parent. For example, with the palm 0.1 below
        // the controller, point (0, 1, 0) poses the controller at world (0, 1.1, 0). The offset is
        // read at the present rotation, so the palm lands exactly only if the controller is
        // already upright.
        Device(hand).SetPose(controller.parent.InverseTransformPoint(point - (hand.palm.position - controller.position)), Quaternion.identity);
    }

    // Moves the hand to point, and what it holds with it.
    static void Carry(Hand hand, Vector3 point)
    {
        // Read before the pose changes, so the held object keeps its place relative to the palm;
        // grabTarget must be set, so call this only while something is held.
        Vector3 offset = hand.grabTarget.transform.position - hand.palm.position;
        PalmTo(hand, point);
        hand.grabTarget.transform.position = point + offset;
    }

    static void Grab(Hand hand, Vector3 point)
    {
        PalmTo(hand, point);
        // Two frames at the new pose pass before the trigger goes down, so the press happens with
        // the palm already at point.
        PlayerLoop.RunFrames(2);
        Press(hand, Trigger, true);
    }

    // The hand grabs the inventory's display copy of the piece.
    static Spawnable TakeFromInventory(Hand hand, string piece)
    {
        // The grab point is the centre of the spawner's box collider; what the hand then holds is
        // read back as its Spawnable.
        Spawner spawner = Object.FindObjectsOfType<Spawner>().First(s => s.spawnable.spawnableName == piece);
        Grab(hand, spawner.GetComponent<BoxCollider>().bounds.center);
        return hand.grabTarget.GetComponent<Spawnable>();
    }

    // A track piece let go over a grid, at a local position; it settles and snaps there.
    static Spawnable PlaceTrack(WorldGrid grid, Vector3 local)
    {
        GameObject track = Resources.Load<GameObject>(Prefabs.TrackPath);
        // Placed at the grid's rotation and left to fall; 20 frames give it time to settle, and
        // the assertion fails the test if it has not snapped.
        Spawnable piece = ((GameObject)Object.Instantiate(track, grid.transform.TransformPoint(local), grid.transform.rotation)).GetComponent<Spawnable>();
        PlayerLoop.RunFrames(20);
        Assert.True(piece.snapped);
        return piece;
    }

    // A hand tool: a body to grab and nothing else.
    static GameObject Tool(string name, Vector3 position)
    {
        GameObject tool = new GameObject(name);
        tool.transform.position = position;
        Prefabs.Box(tool, Vector3.one, Vector3.zero);
        Prefabs.Body(tool, true);
        return tool;
    }

    // The track's paint regions (uv2.x): sleepers 0.25, rails 0.5.
    static void PaintRegions()
    {
        foreach (MeshFilter filter in Resources.Load<GameObject>(Prefabs.TrackPath).GetComponentsInChildren<MeshFilter>())
        {
            // Each part gets 8 uv2 entries, matching the 8 vertices per part that the batching
            // test's counts show; any part not named Rails counts as sleepers.
            filter.sharedMesh.uv2 = Enumerable.Repeat(new Vector2(filter.name == "Rails" ? 0.5f : 0.25f, 0), 8).ToArray();
        }
    }

    static Color[] Colors(Spawnable piece, string part)
    {
        // The shared mesh's colours; an unpainted part's mesh has none, so this is then empty.
        return piece.transform.Find(part).GetComponent<MeshFilter>().sharedMesh.colors;
    }

    // A custom plate as ModelEditor.Export writes it into the user's workshop folder.
    static string WriteWorkshopModel(string name, Vector3 size)
    {
        Mesh mesh = Prefabs.BoxMesh(size, new Vector3(0, size.y / 2, 0));
        SaveDictionary meshData = new SaveDictionary(true);
        meshData.Add("verts", Utils.FlattenVectorArray(mesh.vertices));
        meshData.Add("norms", Utils.FlattenVectorArray(mesh.normals));
        meshData.Add("tris", mesh.triangles);
        foreach (string key in new[] { "colors", "uv1", "uv2", "uv3", "uv4" })
        {
            meshData.Add(key, new float[0]);
        }
        SaveDictionary model = new SaveDictionary(false) { { "n", name }, { "p", Vector3.zero }, { "r", Quaternion.identity }, { "s", Vector3.one } };
        model.Add("mesh", meshData);
        model.Add("children", new SaveDictionary(false));
        SaveDictionary models = new SaveDictionary(false);
        models.Add(model);
        SaveDictionary data = new SaveDictionary(false) { { "name", name }, { "snap", true }, { "snapOver", false }, { "useGrid", true }, { "scenery", true } };
        data.Add("models", models);
        string path = SaveManager.GetUserDirPath(ModelEditor.workshopDir + name + ModelEditor.workshopExtension);
        // Saved with the workshop marker into the user folder; the path is returned so the test
        // can delete the file in its finally block.
        SaveDictionary.SaveToFile(data, path, true, true, ModelEditor.workshopMarker);
        return path;
    }

    [Fact]
    public void InventoryShelvesEveryPieceAndTurnsPagesByItsControl()
    {
        string[] plates = { "PlateA", "PlateB", "PlateC" };
        // Three plates of 24 by 24; each fills a page of the workshop drawer, as the assertions
        // below check.
        string[] files = plates.Select(p => WriteWorkshopModel(p, new Vector3(24, 2, 24))).ToArray();
        try
        {
            LoadMain();
            // Every built-in piece and each plate must have a spawnable, marked custom exactly for
            // the plates, and exactly one spawner shelving it (Single throws otherwise),
            // kinematic, with a box collider and the Pinch tag.
            foreach (string piece in Prefabs.Pieces.Concat(plates))
            {
                Spawnable spawnable = Inventory.instance.GetSpawnable(piece);
                Assert.True(spawnable != null, piece);
                Assert.Equal(plates.Contains(piece), spawnable.custom);
                Spawner spawner = Inventory.instance.GetComponentsInChildren<Spawner>(true).Single(s => s.spawnable == spawnable);
                Assert.True(spawner.GetComponent<Rigidbody>().isKinematic && spawner.GetComponent<BoxCollider>() && spawner.CompareTag("Pinch"));
            }
            InventoryPageGroup[] groups = Inventory.instance.GetComponentsInChildren<InventoryPageGroup>();
            // The drawers in order, the workshop one last and named by the workshop folder, with
            // one DynamicDrawer for each.
            Assert.Equal(new[] { "Tables", "Tracks", "Trains", ModelEditor.workshopDir }, groups.Select(g => g.name));
            Assert.Equal(groups.Length, Object.FindObjectsOfType<DynamicDrawer>().Length);

            // One plate fills a page: the workshop drawer has three, and its page control shows.
            InventoryPageGroup workshop = groups[3];
            InventoryPage[] pages = workshop.GetComponentsInChildren<InventoryPage>(true);
            PhysicalInputSlider control = (PhysicalInputSlider)workshop.pageInput;
            Assert.Equal(3, pages.Length);
            Assert.True(control.gameObject.activeInHierarchy);
            Assert.Equal(new[] { true, false, false }, pages.Select(p => p.gameObject.activeSelf));

            Hand hand = RightHand();
            Grab(hand, control.handle.position);
            Assert.Same(control.handle.gameObject, hand.grabTarget);
            // The control's local origin is its midpoint: half its length along x reaches the last
            // page, and back at the origin, after letting go and 40 frames, its value is 0.5 and
            // the middle of the three pages shows.
            Carry(hand, control.transform.TransformPoint(new Vector3(control.length / 2, 0, 0)));
            PlayerLoop.RunFrames(2);
            Assert.Equal(new[] { false, false, true }, pages.Select(p => p.gameObject.activeSelf));
            Carry(hand, control.transform.TransformPoint(Vector3.zero));
            Press(hand, Trigger, false, 40);
            Assert.Equal(0.5f, control.value, 3);
            Assert.Equal(new[] { false, true, false }, pages.Select(p => p.gameObject.activeSelf));
            Assert.Empty(errors);
        }
        finally
        {
            // Deleted even when an assertion fails, so later tests do not find these plates in the
            // workshop folder.
            foreach (string file in files)
            {
                File.Delete(file);
            }
        }
    }

    // The workshop drawer's pages have no name, so turning them by its page control leaves its label.
    [Fact]
    public void WorkshopDrawerKeepsItsLabelWhenItsPagesTurn()
    {
        string[] files = { WriteWorkshopModel("PlateA", new Vector3(24, 2, 24)), WriteWorkshopModel("PlateB", new Vector3(24, 2, 24)) };
        try
        {
            LoadMain();
            InventoryPageGroup workshop = Inventory.instance.GetComponentsInChildren<InventoryPageGroup>().Last();
            Assert.Equal(ModelEditor.workshopDir, workshop.label.text);
            // The page is turned through the control's watched value, with no hand involved.
            workshop.pageInput.GetWatched().Set(1);
            Assert.Equal(ModelEditor.workshopDir, workshop.label.text);
            Assert.Empty(errors);
        }
        finally
        {
            foreach (string file in files)
            {
                File.Delete(file);
            }
        }
    }

    // The model on the workshop drawer's second page, saved again smaller, moves to the first page and the
    // emptied page goes; the next model gets a page of its own.
    [Fact]
    public void WorkshopDrawerDropsAnEmptiedPageAndMakesANewOneForTheNextModel()
    {
        // Two 12 by 12 plates that the drawer puts on separate pages, since its second page holds
        // one of them; the third slot is filled with PlateC below.
        string[] files = { WriteWorkshopModel("PlateA", new Vector3(12, 2, 12)), WriteWorkshopModel("PlateB", new Vector3(12, 2, 12)), null };
        try
        {
            LoadMain();
            InventoryPageGroup workshop = Inventory.instance.GetComponentsInChildren<InventoryPageGroup>().Last();
            // The name of the model shelved on the second page; this is the one saved again at 4
            // by 4.
            string moved = workshop.GetComponentsInChildren<InventoryPage>(true)[1].GetComponentInChildren<Spawner>(true).spawnable.spawnableName;
            File.Delete(files.First(f => f.Contains(moved)));
            files[2] = WriteWorkshopModel("PlateC", new Vector3(24, 2, 24));
            foreach (string file in new[] { WriteWorkshopModel(moved, new Vector3(4, 2, 4)), files[2] })
            {
                // Each file is read back and handed to the inventory as a workshop item, with a
                // frame after each; the last argument is true for the re-saved model and false for
                // PlateC.
                Inventory.instance.AddWorkshopItem(SaveDictionary.ReadFromFile(file, ModelEditor.workshopMarker, true), ModelEditor.workshopDir, file != files[2]);
                PlayerLoop.RunFrames(1);
            }
            InventoryPage[] pages = workshop.GetComponentsInChildren<InventoryPage>(true);
            // First page: the unmoved 12 by 12 plate plus the 4 by 4 one, 2 spawners; second page:
            // PlateC at 24 by 24 alone, 1. The emptied page is gone, so there are just two pages.
            Assert.Equal(new[] { 2, 1 }, pages.Select(p => p.GetComponentsInChildren<Spawner>(true).Length));
            Assert.Empty(errors);
        }
        finally
        {
            foreach (string file in files)
            {
                File.Delete(file);
            }
        }
    }

    [Fact]
    public void HandTakesALivePieceFromTheSpawner()
    {
        LoadMain();
        Hand hand = RightHand();
        Spawner spawner = Object.FindObjectsOfType<Spawner>().First(s => s.spawnable.spawnableName == "TrackStraight");
        Vector3 shelved = spawner.transform.position;
        // The spawn count before the take, to check that one take adds exactly one.
        int spawned = Stats.GetStat<int>(Stats.StatNames.SPAWN_COUNT);

        Spawnable held = TakeFromInventory(hand, "TrackStraight");

        // The held piece is a new, enabled, non-kinematic object without a Spawner, jointed to the
        // hand's attach point; the spawner stays on its shelf at its old position, with no joint.
        Assert.True(held && held.enabled && !held.GetComponent<Spawner>());
        Assert.Equal("TrackStraight", held.name);
        Assert.False(held.body.isKinematic);
        Assert.Same(hand.attachPoint, held.GetComponent<FixedJoint>().connectedBody);
        Assert.True(spawner && !spawner.GetComponent<FixedJoint>());
        Assert.Equal(shelved, spawner.transform.position);
        Assert.Equal(spawned + 1, Stats.GetStat<int>(Stats.StatNames.SPAWN_COUNT));
        Assert.Empty(errors);
    }

    [Fact]
    public void ReleasedPieceJoinsTheGridSnapsAndFreezesAndThawsWhenTakenAgain()
    {
        LoadMain();
        Hand hand = RightHand();
        WorldGrid grid = Object.FindObjectOfType<WorldGrid>();
        Spawnable piece = TakeFromInventory(hand, "TrackStraight");
        // Let go at (7.3, 3, -11.6) on the grid and turned 37 degrees, it ends at (5, 0, -10) with
        // no turn: x and z go to multiples of 5 and it rests at the grid's height.
        Carry(hand, grid.transform.TransformPoint(new Vector3(7.3f, 3, -11.6f)));
        piece.transform.rotation = grid.transform.rotation * Quaternion.Euler(0, 37, 0);
        Press(hand, Trigger, false, 20);

        Assert.Same(grid.transform, piece.transform.parent);
        // The grid keys its spawns by the piece's instance ID.
        Assert.Same(piece, grid.spawns[piece.instanceID]);
        Assert.True(piece.snapped && piece.body.isKinematic);
        Assert.Equal(new Vector3(5, 0, -10), piece.transform.localPosition);
        Assert.Equal(0, Quaternion.Angle(Quaternion.identity, piece.transform.localRotation), 2);

        Press(hand, Trigger, false, 1);
        Grab(hand, piece.transform.position);
        Assert.Same(piece.gameObject, hand.grabTarget);
        // Grabbing a snapped piece at once unsnaps it, makes its body dynamic, clears its grid and
        // takes it off the grid's transform; the grid's spawns empty within two frames.
        Assert.False(piece.snapped || piece.body.isKinematic || piece.grid);
        Assert.NotSame(grid.transform, piece.transform.parent);
        PlayerLoop.RunFrames(2);
        Assert.Empty(grid.spawns);
        Assert.Empty(errors);
    }

    // A piece whose body is set before its Start, as a grid sets it for a piece that touches it first, pops in to
    // its own size.
    [Fact]
    public void PieceWithItsBodySetBeforeStartPopsInToItsSize()
    {
        LoadMain();
        // Instantiated 40 up, with its body assigned directly before its first frame.
        Spawnable piece = ((GameObject)Object.Instantiate(Resources.Load<GameObject>(Prefabs.TrackPath), new Vector3(0, 40, 0), Quaternion.identity)).GetComponent<Spawnable>();
        piece.body = piece.GetComponent<Rigidbody>();
        PlayerLoop.RunFrames(1);
        piece.StartPopIn();
        PlayerLoop.RunSeconds(1);
        Assert.Equal(Vector3.one, piece.transform.localScale);
        Assert.Empty(errors);
    }

    [Fact]
    public void HeldPieceIsCopiedAndDeletedAndBinsRemoveLoosePieces()
    {
        LoadMain();
        Hand hand = RightHand();
        WorldGrid grid = Object.FindObjectOfType<WorldGrid>();
        Spawnable held = TakeFromInventory(hand, "TrackStraight");
        Carry(hand, grid.transform.TransformPoint(new Vector3(-10, 3, 10)));
        // A touchpad press and release while holding a piece copies it; 20 frames let the copy
        // fall onto the grid under (-10, 3, 10).
        Press(hand, Touchpad, true);
        Press(hand, Touchpad, false, 20);

        // The copy is a live piece of its own: it joins the grid under it and snaps.
        Spawnable copy = Object.FindObjectsOfType<Spawnable>().Single(s => s != held && s.spawnableName == "TrackStraight");
        Assert.False(copy.GetComponent<FixedJoint>());
        Assert.True(copy.snapped && copy.grid == grid);
        Assert.Same(held.gameObject, hand.grabTarget);

        // Grip held for half a second deletes the held piece.
        Press(hand, Grip, true, 20);
        Assert.True(held);
        PlayerLoop.RunFrames(10);
        Assert.False(held);
        Assert.True(copy);
        // Both buttons go up so that the next TakeFromInventory's trigger press is a new one.
        Press(hand, Grip, false);
        Press(hand, Trigger, false);

        // The trash can is a trigger box with its active value at 1.
        GameObject can = Tool("TrashCan", new Vector3(40, 10, 0));
        can.GetComponent<BoxCollider>().isTrigger = true;
        can.AddComponent<TrashCan>().activeValue.value = 1;
        // The shredder is a trigger box powered through a PhysicalInputSync whose only input is
        // the Shredder; the power is set to 1 after one frame.
        GameObject shredderBox = Tool("Shredder", new Vector3(-40, 10, 0));
        shredderBox.GetComponent<BoxCollider>().isTrigger = true;
        PhysicalInputSync power = shredderBox.AddComponent<PhysicalInputSync>();
        power.inputs = new PhysicalInput[] { shredderBox.AddComponent<Shredder>() };
        PlayerLoop.RunFrames(1);
        power.value.Set(1);
        foreach (GameObject bin in new[] { can, shredderBox })
        {
            // For each bin a fresh piece is taken, carried to the bin's centre and let go; within
            // three frames it must be gone, and the bin's name tells which one failed.
            Spawnable loose = TakeFromInventory(hand, "TrackStraight");
            Carry(hand, bin.transform.position);
            PlayerLoop.RunFrames(1);
            Press(hand, Trigger, false, 3);
            Assert.False(loose, bin.name);
        }
        // The shredder deletes custom pieces' models only: the shelf keeps its track.
        Assert.Contains(Object.FindObjectsOfType<Spawner>(), s => s.spawnable.spawnableName == "TrackStraight");
        Assert.Empty(errors);
    }

    [Fact]
    public void VacuumPullsInLoosePiecesWithinRangeAndRemovesThem()
    {
        LoadMain();
        Hand hand = RightHand();
        // The tool is at (0, 30, -40) with its nozzle 1 along its z. The near piece is 29 from the
        // nozzle, inside the range of 60; the far one is 79 away, outside it.
        GameObject tool = Tool("Vacuum", new Vector3(0, 30, -40));
        Vacuum vacuum = tool.AddComponent<Vacuum>();
        vacuum.nozzle = Prefabs.Child(tool.transform, "Nozzle", new Vector3(0, 0, 1)).transform;
        vacuum.powerSync = tool.AddComponent<PhysicalInputSync>();
        vacuum.radius = 4;
        vacuum.range = 60;
        GameObject track = Resources.Load<GameObject>(Prefabs.TrackPath);
        Spawnable near = ((GameObject)Object.Instantiate(track, new Vector3(0, 30, -10), Quaternion.identity)).GetComponent<Spawnable>();
        Spawnable far = ((GameObject)Object.Instantiate(track, new Vector3(0, 30, 40), Quaternion.identity)).GetComponent<Spawnable>();
        Grab(hand, tool.transform.position);
        Assert.Same(tool, hand.grabTarget);

        // The touchpad is held down without running frames; the loop then runs up to 60 frames
        // until the near piece is destroyed, keeping its last scale before that.
        Device(hand).SetPress(Touchpad, true);
        float scale = 1;
        for (int i = 0; i < 60 && near; i++)
        {
            scale = near.transform.localScale.x;
            PlayerLoop.RunFrame();
        }
        Assert.False(near);
        // One pull per piece: it shrinks with its distance to the nozzle, to under half near the end.
        Assert.InRange(scale, 0.3f, 0.5f);
        Assert.Equal(new Vector3(0, 30, 40), far.transform.position);
        // The power follows the touchpad: 1 while it is held, 0 three frames after release.
        Assert.Equal(1, vacuum.powerSync.value.value);
        Press(hand, Touchpad, false, 3);
        Assert.Equal(0, vacuum.powerSync.value.value);
        // A pull whose piece is gone meanwhile ends.
        System.Collections.IEnumerator pull = vacuum.VacuumUp(far.body);
        Assert.True(pull.MoveNext());
        Object.DestroyImmediate(far.gameObject);
        Assert.False(pull.MoveNext());
        Assert.Empty(errors);
    }

    [Fact]
    public void AirbrushPaintsRegionsRecordsThePaintAndPicksItUp()
    {
        // PaintRegions runs before the scene is built, so the placed track's meshes carry the
        // paint regions.
        LoadMain(PaintRegions);
        Hand hand = RightHand();
        Spawnable piece = PlaceTrack(Object.FindObjectOfType<WorldGrid>(), new Vector3(5, 1, -10));
        // The brush starts 6 above the piece and 1.5 to its left; Euler(90, 0, 0) turns its z axis
        // to point straight down.
        GameObject tool = Tool("Airbrush", piece.transform.position + new Vector3(-1.5f, 6, 0));
        tool.transform.rotation = Quaternion.Euler(90, 0, 0);
        Airbrush brush = tool.AddComponent<Airbrush>();
        brush.bottle = Prefabs.Shape(Prefabs.Child(tool.transform, "Bottle", Vector3.zero), Vector3.one, Vector3.zero);
        // Four plain inputs act as the red, green and blue dials and the auto switch; after one
        // frame red is set to 1 and green to 0.5 while blue stays 0, so the paint is (1, 0.5, 0)
        // with alpha 0.
        PhysicalInput[] inputs = new PhysicalInput[4];
        for (int i = 0; i < 4; i++)
        {
            inputs[i] = Prefabs.Child(tool.transform, "Input" + i, Vector3.zero).AddComponent<PhysicalInput>();
        }
        brush.red = inputs[0];
        brush.green = inputs[1];
        brush.blue = inputs[2];
        brush.autoToggle = inputs[3];
        PlayerLoop.RunFrames(1);
        brush.red.GetWatched().Set(1);
        brush.green.GetWatched().Set(0.5f);
        Grab(hand, tool.transform.position);

        // One shot on the sleepers' region.
        Press(hand, Touchpad, true);
        Press(hand, Touchpad, false);
        // A single shot leaves one paint record, named by the part and holding its region's u of
        // 0.25.
        Paint paint = piece.paints.Single();
        Assert.Equal("Sleepers", paint.name);
        Assert.Equal(0.25f, paint.u);
        Assert.All(Colors(piece, "Sleepers"), c => Assert.Equal(new Color(1, 0.5f, 0, 0), c));
        Assert.Empty(Colors(piece, "Rails"));

        // In auto mode it paints while the touchpad is held: over the rails, in another colour.
        brush.autoToggle.GetWatched().Set(1);
        // Red 0, green still 0.5, blue 1 give the rails' (0, 0.5, 1, 0); the hand then moves 1.5
        // to the right, over the rails.
        brush.red.GetWatched().Set(0);
        brush.blue.GetWatched().Set(1);
        Carry(hand, hand.palm.position + new Vector3(1.5f, 0, 0));
        PlayerLoop.RunFrame();
        Press(hand, Touchpad, true, 1);
        MeshFilter rails = piece.transform.Find("Rails").GetComponent<MeshFilter>();
        // The rails' mesh after the first auto frame; the next two frames must paint into this
        // same mesh, not a new copy.
        Mesh painted = rails.sharedMesh;
        Press(hand, Touchpad, true, 2);
        Press(hand, Touchpad, false);
        // The auto run over the rails adds one record to the sleepers' shot, two in all.
        Assert.Equal(2, piece.paints.Count);
        Assert.All(Colors(piece, "Rails"), c => Assert.Equal(new Color(0, 0.5f, 1, 0), c));
        // Each frame's paint goes into the rails' one copy of their mesh.
        Assert.Same(painted, rails.sharedMesh);

        // A part of two materials keeps both parts of its mesh when painted.
        int[] tris = painted.triangles;
        // The first 6 indices, two triangles, go to submesh 0 and the rest to submesh 1; painting
        // the rails' region (u 0.5) directly must keep both submeshes and the second's triangles.
        painted.subMeshCount = 2;
        painted.SetTriangles(tris.Take(6).ToArray(), 0);
        painted.SetTriangles(tris.Skip(6).ToArray(), 1);
        Airbrush.PaintMesh(rails.GetComponent<MeshRenderer>(), new Vector2(0.5f, 0), new Color(0, 0.5f, 1, 0), 0, 0, 0, 0);
        Assert.Equal(2, rails.sharedMesh.subMeshCount);
        Assert.Equal(tris.Skip(6), rails.sharedMesh.GetTriangles(1));

        // The eyedropper takes the sleepers' colour back.
        Carry(hand, hand.palm.position - new Vector3(1.5f, 0, 0));
        PlayerLoop.RunFrame();
        // Back over the sleepers, the menu button sets the dials to the sleepers' (1, 0.5, 0).
        Press(hand, Menu, true);
        Assert.Equal(new[] { 1, 0.5f, 0 }, new[] { brush.red, brush.green, brush.blue }.Select(i => i.GetWatched().value));

        // A fresh track, after one frame, takes the painted piece's properties; equal colours show
        // the paint is saved and restored.
        Spawnable loaded = ((GameObject)Object.Instantiate(Resources.Load<GameObject>(Prefabs.TrackPath))).GetComponent<Spawnable>();
        PlayerLoop.RunFrames(1);
        loaded.FromPropDict(piece.ToPropDict());
        Assert.Equal(Colors(piece, "Sleepers"), Colors(loaded, "Sleepers"));
        Assert.Equal(Colors(piece, "Rails"), Colors(loaded, "Rails"));
        Assert.Empty(errors);
    }

    const string LandTablePath = "Tables/LandTable";

    // A deformable table: its top is a grid of vertices 5 apart, with up along the mesh's z.
    static void BuildLandTable()
    {
        // The top sits 15 below the root, and its rotation turns the mesh's z to world up, so
        // vertices at z 15 lie at the root's height.
        GameObject root = Resources.CreatePrefab(LandTablePath);
        GameObject top = Prefabs.Child(root.transform, "Top", new Vector3(0, -15, 0));
        top.transform.localRotation = Quaternion.Euler(-90, 0, 0);
        Vector3[] verts = new Vector3[121];
        List<int> tris = new List<int>();
        for (int i = 0; i < verts.Length; i++)
        {
            // An 11 by 11 grid: i % 11 steps x and i / 11 steps y by 5 from -25, so vertex 0 is at
            // (-25, -25) and vertex 120 at (25, 25).
            verts[i] = new Vector3(i % 11 * 5 - 25, i / 11 * 5 - 25, 15);
            if (i % 11 < 10 && i / 11 < 10)
            {
                // Each of the 10 by 10 cells gets two triangles; for i = 0 they are (0, 11, 1) and
                // (1, 11, 12).
                tris.AddRange(new[] { i, i + 11, i + 1, i + 1, i + 11, i + 12 });
            }
        }
        Mesh mesh = new Mesh();
        mesh.vertices = verts;
        mesh.triangles = tris.ToArray();
        mesh.uv2 = new Vector2[verts.Length];
        mesh.RecalculateNormals();
        top.AddComponent<MeshFilter>().sharedMesh = mesh;
        top.AddComponent<MeshRenderer>().sharedMaterial = Prefabs.material;
        MeshCollider surface = top.AddComponent<MeshCollider>();
        GameObject grid = Prefabs.Child(root.transform, "Grid", Vector3.zero);
        Prefabs.Body(grid, true);
        // The grid's trigger box is 50 by 15 by 50 with its centre 7.5 up; Box returns the
        // collider, so it can be made a trigger here.
        Prefabs.Box(grid, new Vector3(50, 15, 50), new Vector3(0, 7.5f, 0)).isTrigger = true;
        grid.AddComponent<WorldGrid>();
        Prefabs.Body(root, true);
        DeformableTable table = root.AddComponent<DeformableTable>();
        table.deformFilter = top.GetComponent<MeshFilter>();
        table.deformCollider = surface;
    }

    static float[] Heights(DeformableTable table)
    {
        // World heights of every top vertex; mesh gives the filter's own copy of its mesh, made on
        // the first read.
        return table.deformFilter.mesh.vertices.Select(v => table.deformFilter.transform.TransformPoint(v).y).ToArray();
    }

    [Fact]
    public void LandbrushRaisesAndLowersTheTableWithItsPiecesAndTheShapeIsSaved()
    {
        LoadMain(BuildLandTable);
        Hand hand = RightHand();
        // The table stands at x 100; a track placed at its grid's centre settles at height 0.
        DeformableTable table = ((GameObject)Object.Instantiate(Resources.Load<GameObject>(LandTablePath), new Vector3(100, 0, 0), Quaternion.identity)).GetComponent<DeformableTable>();
        PlayerLoop.RunFrames(1);
        Spawnable piece = PlaceTrack(table.GetComponentInChildren<WorldGrid>(), new Vector3(0, 1, 0));
        Assert.Equal(0, piece.transform.localPosition.y, 3);

        // The brush starts 3 above the table's centre, with its radius marker 3 below it, at the
        // top.
        GameObject tool = Tool("Landbrush", new Vector3(100, 3, 0));
        tool.AddComponent<ParticleSystem>();
        Landbrush brush = tool.AddComponent<Landbrush>();
        brush.radiusVis = Prefabs.Child(tool.transform, "Radius", new Vector3(0, -3, 0)).transform;
        brush.valueRadius.Set(0.11f);
        brush.valueFalloff.Set(0.4f);
        Grab(hand, tool.transform.position);
        // Two strokes with the touchpad down: 10 up, then 5 down, for a net rise of 5.
        foreach (float stroke in new[] { 10f, -5f })
        {
            Press(hand, Touchpad, true);
            Carry(hand, hand.palm.position + Vector3.up * stroke);
            PlayerLoop.RunFrames(2);
            Press(hand, Touchpad, false);
        }

        // Under the brush the top rose by 10 and came down by 5; the edge stayed; the piece went with it.
        float[] heights = Heights(table);
        Assert.Equal(5, heights.Max(), 3);
        // Vertex 0 is a corner, outside the brush, so it stays at 0.
        Assert.Equal(0, heights[0], 3);
        Vector3 raised = piece.transform.localPosition;
        // Compared through ToString, so only the printed precision counts.
        Assert.Equal(new Vector3(0, 5, 0).ToString(), raised.ToString());

        // The scene is saved, its pieces removed and the layout loaded again; the loop runs at
        // least one frame and stops when loading ends, or after 50.
        SaveDictionary layout = SceneSaveManager.instance.SaveScene();
        SaveManager.RemoveSpawnablesImediateStatic();
        PlayerLoop.RunFrames(1);
        SaveManager.InitLoadLayout(layout, false);
        for (int i = 0; i < 50 && (i == 0 || SaveManager.loadingLayout); i++)
        {
            PlayerLoop.RunFrame();
        }
        DeformableTable loaded = Object.FindObjectOfType<DeformableTable>();
        Assert.NotSame(table, loaded);
        Assert.Equal(heights, Heights(loaded));
        Spawnable loadedPiece = loaded.GetComponentInChildren<WorldGrid>().spawns.Values.Single();
        Assert.Equal(raised, loadedPiece.transform.localPosition);
        Assert.Empty(errors);
    }

    [Fact]
    public void SnappedPiecesAreBatchedWhileBatchingIsOn()
    {
        LoadMain(PaintRegions);
        Hand hand = RightHand();
        WorldGrid grid = Object.FindObjectOfType<WorldGrid>();
        // Batching is switched back off in finally so the setting does not carry into other tests.
        PreferenceManager.instance.ToggleBatching(1);
        try
        {
            Spawnable a = PlaceTrack(grid, new Vector3(-10, 1, 0));
            Spawnable b = PlaceTrack(grid, new Vector3(10, 1, 0));
            SnappedBatch batch = grid.GetComponentInChildren<SnappedBatch>();
            MeshRenderer[] parts = a.GetComponentsInChildren<MeshRenderer>().Concat(b.GetComponentsInChildren<MeshRenderer>()).ToArray();
            // The batch holds a's two parts, then b's; two parts of 8 vertices per piece give 32.
            // The batch draws them, and the parts' own renderers are off.
            Assert.Equal(parts, batch.renderers);
            Assert.Equal(32, batch.vertCount);
            Assert.True(batch.GetComponent<MeshRenderer>().enabled);
            Assert.All(parts, r => Assert.False(r.enabled));

            // Repainting a piece recolours its part of the batch.
            Airbrush.PaintMesh(parts[0], new Vector2(0.25f, 0), Color.red, 0, 0, 0, 0);
            Assert.All(batch.colors.Take(8), c => Assert.Equal(Color.red, c));
            // An unpainted part, with no colours, is updated white.
            Assert.True(batch.UpdateRenderer(parts[1]));
            // The next 8, the second part's, come out white.
            Assert.All(batch.colors.Skip(8).Take(8), c => Assert.Equal(Color.white, c));

            // A piece taken off leaves the batch and shows again.
            Grab(hand, b.transform.position);
            // Grabbing b takes it off the grid: the batch keeps a's two parts, 16 vertices, and
            // b's renderers show again.
            Assert.Equal(parts.Take(2), batch.renderers);
            Assert.Equal(16, batch.vertCount);
            Assert.All(b.GetComponentsInChildren<MeshRenderer>(), r => Assert.True(r.enabled));

            PreferenceManager.instance.ToggleBatching(0);
            // Turning batching off hides the batch and shows a's parts.
            Assert.False(batch.GetComponent<MeshRenderer>().enabled);
            Assert.All(a.GetComponentsInChildren<MeshRenderer>(), r => Assert.True(r.enabled));
            Assert.Empty(errors);
        }
        finally
        {
            PreferenceManager.instance.ToggleBatching(0);
        }
    }

    // A car under batching draws its parts through a skinned batch, a bone per part, each where its part is; an
    // unpainted part, with no colours, is updated white.
    [Fact]
    public void CarPartsAreBatchedWhereTheyAreWhileBatchingIsOn()
    {
        LoadMain();
        PreferenceManager.instance.ToggleBatching(1);
        try
        {
            Railcar car = Object.Instantiate(Resources.Load<Railcar>(Prefabs.CarPath), new Vector3(0, 40, 0), Quaternion.identity);
            // Scaled to 2, so the placement check below covers a scaled car.
            car.transform.localScale = Vector3.one * 2;
            PlayerLoop.RunFrames(3);
            SnappedBatchDynamic batch = car.GetComponentInChildren<SnappedBatchDynamic>();
            MeshRenderer body = batch.renderers[0];
            Vector3 corner = body.transform.TransformPoint(body.GetComponent<MeshFilter>().sharedMesh.vertices[0]);
            // Vertex 0 of the batch, taken through its bind pose and then its bone's current
            // matrix, must land within 0.001 of where the body's own mesh puts its vertex 0 in the
            // world.
            Assert.InRange(Vector3.Distance(corner, batch.bones[0].localToWorldMatrix.MultiplyPoint(batch.bindPoses[0].MultiplyPoint(batch.verts[0]))), 0, 0.001f);
            Assert.True(batch.UpdateRenderer(body));
            Assert.Equal(Color.white, batch.colors[0]);
            Assert.Empty(errors);
        }
        finally
        {
            PreferenceManager.instance.ToggleBatching(0);
        }
    }
}
