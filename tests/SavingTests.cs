using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

// The saving jobs in the start's main scene: snapshots, autosave, the polaroid wall, start layout, undo,
// preferences, stats and scene switches.
public class SavingTests : IDisposable
{
    static readonly string saves = SaveManager.GetUserDirPath("saves/");
    static readonly string prefs = SaveManager.GetUserDirPath(PreferenceManager.prefsFileName);
    readonly List<string> errors = new List<string>();

    public SavingTests()
    {
        PlayerLoop.Reset();
        SteamVR_Controller.ResetAll();
        Application.logMessageReceived += OnLog;
        SceneLoader._loading = false;
        if (Directory.Exists(saves))
        {
            Directory.Delete(saves, true);
        }
        Directory.CreateDirectory(saves);
        File.Delete(prefs);
    }

    public void Dispose()
    {
        Application.logMessageReceived -= OnLog;
        PlayerLoop.Reset();
        File.Delete(prefs);
        Directory.Delete(saves, true);
        ResetPreferred();
    }

    // What the preferences switch, as a fresh start has it.
    static void ResetPreferred()
    {
        AudioListener.volume = 1;
        SnappedBatch.snappedBatchingEnabled = false;
        Hand.handPosValue = 0;
        Hint.hintsEnabled = true;
    }

    void OnLog(string message, string stack, LogType type)
    {
        if (type == LogType.Error || type == LogType.Exception)
        {
            lock (errors)
            {
                errors.Add(message);
            }
        }
    }

    static Transform Grid()
    {
        return Object.FindObjectOfType<Table>().GetComponentInChildren<WorldGrid>().transform;
    }

    // A piece released inside the table's grid, left to settle and snap.
    static Spawnable Place(string path, Vector3 gridPos, float yaw)
    {
        Spawnable piece = Object.Instantiate(Resources.Load<Spawnable>(path), Grid().TransformPoint(gridPos), Quaternion.Euler(0, yaw, 0));
        PlayerLoop.RunFrames(60);
        Assert.True(piece.snapped);
        return piece;
    }

    // The pieces on the tables' grids, with their local poses.
    static string Layout()
    {
        return string.Join("; ", Object.FindObjectsOfType<Spawnable>().Where(s => s.grid && s.enabled)
            .Select(s => s.spawnableName + " " + s.transform.localPosition + " " + s.transform.localEulerAngles).OrderBy(s => s));
    }

    // Runs frames (and lets the background writers work) until done, for at most ten seconds.
    static void RunUntil(Func<bool> done)
    {
        DateTime end = DateTime.Now.AddSeconds(10);
        while (!done() && DateTime.Now < end)
        {
            PlayerLoop.RunFrame();
            System.Threading.Thread.Sleep(5);
        }
        Assert.True(done());
    }

    // Waits for the background writer to append the layout to the file, and reads it.
    static SaveDictionary WaitForLayout(string file)
    {
        RunUntil(() =>
        {
            try
            {
                // Shared read, so the game's own append of the layout can open the file meanwhile.
                using (StreamReader reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    return reader.ReadToEnd().Contains(SaveManager.saveMarker);
                }
            }
            catch (IOException) { return false; } // not there yet, or not open to reading
        });
        System.Threading.Thread.Sleep(200);
        return SaveManager.LoadData(file).dict.Get<SaveDictionary>("l");
    }

    static SteamVR_Controller.Device Right
    {
        get { return SteamVR_Controller.Input((int)SteamVR_TrackedObject.EIndex.Device2); }
    }

    static Hand RightHand
    {
        get { return GameObject.Find("Controller (right)").GetComponentInChildren<Hand>(); }
    }

    // Moves the right wand so that the given point of its hand comes to world position at.
    static void MoveHand(Transform point, Vector3 at)
    {
        Transform controller = RightHand.transform.parent.parent;
        Right.SetPose(controller.parent.InverseTransformPoint(at - (point.position - controller.position)), controller.localRotation);
        PlayerLoop.RunFrames(2);
    }

    // The right hand reaches the target's collider from its +x side and squeezes the trigger.
    static Hand Hold(Collider target)
    {
        Bounds bounds = target.bounds;
        MoveHand(RightHand.palm, new Vector3(bounds.max.x - 1, bounds.center.y, bounds.center.z));
        Right.SetPress(SteamVR_Controller.ButtonMask.Trigger, true);
        PlayerLoop.RunFrames(2);
        Assert.True(target.attachedRigidbody.GetComponent<FixedJoint>());
        return RightHand;
    }

    static void Press(ulong button, int frames)
    {
        Right.SetPress(button, true);
        PlayerLoop.RunFrames(frames);
        Right.SetPress(button, false);
        PlayerLoop.RunFrames(2);
    }

    // A snapshot file as SaveLayoutToPNG writes it: the image, then the layout after the marker.
    static void WriteSnapshot(string path, SaveDictionary layout)
    {
        Utils.SaveImageThreadSafe(path, new byte[4 * 4 * 3], 4, 4);
        SaveDictionary.SaveToFile(layout, path, true, true, SaveManager.saveMarker);
    }

    // An image five pixels wide (rows of 15 bytes, padded to 16 in the bitmap) keeps its rows: red at the bottom.
    [Fact]
    public void SavedImageOfOddWidthKeepsItsRows()
    {
        byte[] bytes = new byte[5 * 2 * 3];
        for (int i = 0; i < 5; i++)
        {
            bytes[i * 3] = 255;
            bytes[15 + i * 3 + 2] = 255;
        }
        Utils.SaveImageThreadSafe(saves + "odd.png", bytes, 5, 2);
        Texture2D image = new Texture2D(2, 2);
        Assert.True(image.LoadImage(File.ReadAllBytes(saves + "odd.png")));
        Assert.Equal(Enumerable.Repeat(Color.red, 5).Concat(Enumerable.Repeat(Color.blue, 5)), image.GetPixels().Select(c => new Color(c.r, c.g, c.b)));
    }

    [Fact]
    public void LayoutSavedThenLoadedBackIntoEmptySceneKeepsPieces()
    {
        MainScene.Load();
        PlayerLoop.RunFrames(5);
        Place(Prefabs.TrackPath, new Vector3(6, 1, 11), 80);
        Place(Prefabs.TrackPath, new Vector3(-9, 2, 3), 10);
        string before = Layout();

        SaveDictionary scene = SceneSaveManager.instance.SaveScene();
        SaveManager.RemoveSpawnablesStatic();
        // The table goes, pieces and all, before the removal comes to it; the load below must not wait for it forever.
        Object.DestroyImmediate(Object.FindObjectOfType<Table>().gameObject);
        RunUntil(() => Object.FindObjectsOfType<Spawnable>().Length == 0);
        SaveManager.InitLoadLayout(scene);
        PlayerLoop.RunFrame();
        RunUntil(() => !SaveManager.loadingLayout);

        Assert.Equal("TrackStraight (-10.0, 0.0, 5.0) (0.0, 0.0, 0.0); TrackStraight (5.0, 0.0, 10.0) (0.0, 90.0, 0.0)", before);
        Assert.Equal(before, Layout());
        Assert.Empty(errors);
    }

    // The handheld camera, held, snaps the table on the touchpad.
    [Fact]
    public void SnapshotWritesImageWithLayoutAndPolaroid()
    {
        MainScene.Load();
        SaveManager wall = Object.FindObjectOfType<SaveManager>();
        wall.savesDisplayed = 1;
        PlayerLoop.RunFrames(5);
        Place(Prefabs.TrackPath, new Vector3(5, 1, 10), 0);
        Hold(Object.FindObjectOfType<SaveCamera>().GetComponent<Collider>());

        Press(SteamVR_Controller.ButtonMask.Touchpad, 2);
        string first = null;
        RunUntil(() => (first = Directory.GetFiles(saves).FirstOrDefault()) != null);
        Assert.EndsWith(".png", first);
        Assert.Single(WaitForLayout(first).Get<SaveDictionary>(0).Get<SaveDictionary>("g").Get<SaveDictionary>("Grid"));
        Assert.True(new Texture2D(2, 2).LoadImage(File.ReadAllBytes(first)));
        Assert.Equal(1, wall.saveAnchor.childCount);
        Transform polaroid = wall.saveAnchor.GetChild(0);
        Assert.Equal("Polaroid0", polaroid.name);
        Assert.Equal(1024, polaroid.GetComponentInChildren<Renderer>().material.mainTexture.width);

        // A second snapshot puts its polaroid first; the first one, past savesDisplayed, is archived.
        Press(SteamVR_Controller.ButtonMask.Touchpad, 2);
        string archived = Path.ChangeExtension(first, ".loco");
        Assert.True(WaitForLayout(archived));
        RunUntil(() => Directory.GetFiles(saves, "*.png").Length == 1);
        Assert.False(File.Exists(first));
        Assert.True(polaroid == null);
        Assert.Equal("Polaroid0", wall.saveAnchor.GetChild(0).name);
        Assert.Empty(errors);
    }

    // The repeating autosave, restored (pieces and scene values) when the scene loads again.
    [Fact]
    public void AutosaveRestoredWhenSceneLoadsAgain()
    {
        Prefabs.Register();
        SceneManager.RegisterScene(MainScene.Name, () =>
        {
            MainScene.Build();
            GameObject sceneSave = SceneManager.GetActiveScene().GetRootGameObjects().First(g => g.name == "SceneSaveManager");
            Prefabs.Child(sceneSave.transform, "Lights", Vector3.zero).AddComponent<PhysicalInputSync>();
        });
        SceneManager.LoadSceneNow(MainScene.Name);
        Object.FindObjectOfType<SaveManager>().autoSaveInterval = 1;
        PlayerLoop.RunFrames(5);
        Place(Prefabs.TrackPath, new Vector3(6, 1, 11), 80);
        Place(Prefabs.TrackPath, new Vector3(-9, 2, 3), 10);
        GameObject.Find("Lights").GetComponent<PhysicalInputSync>().value.Set(0.25f);
        string before = Layout();

        // Twice: a SaveManager left behind by the first load would restore the layout a second time.
        string auto = saves + "auto_Main.loco";
        for (int load = 0; load < 2; load++)
        {
            File.Delete(auto);
            PlayerLoop.RunSeconds(1);
            Assert.True(WaitForLayout(auto));
            SceneManager.LoadScene(MainScene.Name);
            PlayerLoop.RunFrame();
            Assert.Equal(0.25f, GameObject.Find("Lights").GetComponent<PhysicalInputSync>().value.value);
            RunUntil(() => !SaveManager.loadingLayout);
            Assert.Equal(before, Layout());
        }
        Assert.Empty(errors);
    }

    // A piece moved on the grid goes back where it was when the hand pokes the toolbox's undo button.
    [Fact]
    public void UndoButtonPutsMovedPieceBack()
    {
        MainScene.Load();
        PlayerLoop.RunFrames(5);
        Spawnable piece = Place(Prefabs.TrackPath, new Vector3(5, 1, 10), 0);
        string placed = Layout();

        // The hand takes the piece and puts it down elsewhere (the test moves it with the hand, as the joint would).
        Hand hand = Hold(piece.GetComponentInChildren<BoxCollider>());
        Vector3 offset = piece.transform.position - hand.attachPoint.position;
        MoveHand(hand.attachPoint.transform, Grid().TransformPoint(new Vector3(-10, 1, -5)) - offset);
        piece.transform.position = hand.attachPoint.position + offset;
        Right.SetPress(SteamVR_Controller.ButtonMask.Trigger, false);
        PlayerLoop.RunFrames(60);
        Assert.True(piece.snapped);
        Assert.Equal("TrackStraight (-10.0, 0.0, -5.0) (0.0, 0.0, 0.0)", Layout());

        // Pointing (the trigger held away from anything), the hand pokes the undo button down.
        Transform button = GameObject.Find("UndoButton").transform;
        MoveHand(hand.pokeCollider.transform, button.position + Vector3.up * 6);
        Right.SetPress(SteamVR_Controller.ButtonMask.Trigger, true);
        PlayerLoop.RunFrames(2);
        MoveHand(hand.pokeCollider.transform, button.position - button.up * 0.5f);
        PlayerLoop.RunFrames(10);

        Assert.Equal(placed, Layout());
        Assert.Empty(errors);
    }

    // Preferences act when changed, are written to prefs.cfg, and a new PreferenceManager reads them back.
    [Fact]
    public void PreferencesActAndAreRestoredOnRestart()
    {
        MainScene.Load();
        PlayerLoop.RunFrames(5);
        Hint.GetHintPrefs().Set("CameraRig/Controller (left)/Grab Hint", false);
        Fog fog = new GameObject("Fog").AddComponent<Fog>();
        fog.renderer = Prefabs.Shape(fog.gameObject, Vector3.one, Vector3.zero);
        fog.renderer.enabled = false;
        float[] values = { 1, 1, 1, 0.5f, 1 };
        for (int i = 0; i < 5; i++)
        {
            // As a settings control does when the hand lets go of it.
            PhysicalInputValue value = PreferenceManager.instance.transform.Find(MainScene.PreferenceSyncs[i]).GetComponent<PhysicalInputSync>().value;
            value.Set(values[i]);
            value.FinalizeValue();
        }
        Assert.True(File.Exists(prefs));
        Assert.True(fog.renderer.enabled);

        for (int restart = 0; restart < 2; restart++)
        {
            PlayerLoop.RunFrames(2);
            Assert.True(SnappedBatch.snappedBatchingEnabled);
            Assert.False(Hint.hintsEnabled);
            Assert.Equal("PoseAnchor2", RightHand.transform.parent.name);
            Assert.Equal(0.5f, AudioListener.volume);
            Assert.False(Hint.GetHintPrefs().Get<bool>("CameraRig/Controller (left)/Grab Hint", true));

            // A restart: the scene built anew, what the preferences switch back to its defaults.
            PlayerLoop.Reset();
            ResetPreferred();
            MainScene.Load();
        }
        Assert.Empty(errors);
    }

    // Copying a held piece (touchpad) counts a spawn, mirrored to Steam and written to stats.lmf a second later.
    [Fact]
    public void SpawnCountedWrittenAndMirroredToSteam()
    {
        MainScene.Load();
        PlayerLoop.RunFrames(5);
        Spawnable piece = Place(Prefabs.TrackPath, new Vector3(5, 1, 10), 0);
        int count = Stats.GetStat<int>(Stats.StatNames.SPAWN_COUNT) + 1;
        Hold(piece.GetComponentInChildren<BoxCollider>());

        Press(SteamVR_Controller.ButtonMask.Touchpad, 2);
        Assert.Equal(2, Object.FindObjectsOfType<Spawnable>().Count(s => s.spawnableName == "TrackStraight" && s.enabled));
        Assert.Equal(count, Stats.GetStat<int>(Stats.StatNames.SPAWN_COUNT));
        int steam;
        Assert.True(Steamworks.SteamUserStats.GetStat(Stats.StatNames.SPAWN_COUNT, out steam));
        Assert.Equal(count, steam);
        string file = SaveManager.GetUserDirPath(Stats.statsFileName);
        RunUntil(() =>
        {
            try
            {
                return SaveDictionary.ReadFromFile(file).Get<int>(Stats.StatNames.SPAWN_COUNT) == count;
            }
            catch (IOException)
            {
                return false;
            }
        });
        Assert.Empty(errors);
    }

    // Stats changed all the while the timer writes them: each write is whole, and the last value lands.
    [Fact]
    public void StatsChangedWhileWrittenAreWrittenWhole()
    {
        int count = Stats.GetStat<int>(Stats.StatNames.RIDE_COUNT);
        for (DateTime end = DateTime.Now.AddSeconds(2); DateTime.Now < end; count++)
        {
            Stats.IncrementStat(Stats.StatNames.RIDE_COUNT);
        }
        System.Threading.Thread.Sleep(1500);
        Assert.Equal(count, SaveDictionary.ReadFromFile(SaveManager.GetUserDirPath(Stats.statsFileName)).Get<int>(Stats.StatNames.RIDE_COUNT));
        Assert.Empty(errors);
    }

    // The hand enters a scene loader's trigger: the layout is autosaved, the screen fades out, the other scene
    // loads and the loading flag clears; the kept objects survive, the scene's pieces do not.
    [Fact]
    public void SceneLoaderFadesToOtherSceneKeepingKeptObjects()
    {
        Prefabs.Register();
        MainScene.Register();
        SceneManager.RegisterScene("Yard", MainScene.Build);
        SceneManager.LoadSceneNow(MainScene.Name);
        PlayerLoop.RunFrames(5);
        Spawnable piece = Place(Prefabs.TrackPath, new Vector3(5, 1, 10), 0);
        SaveManager saveManager = SaveManager.instance;
        CameraRig rig = CameraRig.instance;
        GameObject portal = new GameObject("Portal");
        portal.transform.position = new Vector3(0, 40, -40);
        Prefabs.Box(portal, new Vector3(4, 4, 4), Vector3.zero).isTrigger = true;
        portal.AddComponent<SceneLoader>().sceneName = "Yard";
        PlayerLoop.RunFrame();

        MoveHand(RightHand.palm, portal.transform.position);
        Assert.True(SceneLoader.loading);
        PlayerLoop.RunSeconds(0.9f);
        Assert.Equal(MainScene.Name, SceneManager.GetActiveScene().name);
        PlayerLoop.RunSeconds(0.2f);

        Assert.Equal("Yard", SceneManager.GetActiveScene().name);
        Assert.False(SceneLoader.loading);
        Assert.True(piece == null);
        Assert.Same(saveManager, Object.FindObjectOfType<SaveManager>());
        Assert.Same(rig, Object.FindObjectOfType<CameraRig>());
        Assert.Single(Object.FindObjectsOfType<SceneLoadDetector>());
        Assert.Empty(Object.FindObjectsOfType<Table>());
        Assert.Single(WaitForLayout(saves + "auto_Main.loco"));
        Assert.Empty(errors);
    }

    // Saves in the folder become polaroids at start; the page control pages them; a held polaroid dropped into
    // the wall's trigger clears the table and loads its layout; one held with the grip is deleted with its file.
    [Fact]
    public void PolaroidWallPagesLoadsAndDeletesSaves()
    {
        MainScene.Load();
        PlayerLoop.RunFrames(5);
        Place(Prefabs.TrackPath, new Vector3(5, 1, 10), 90);
        string saved = Layout();
        SaveDictionary layout = SceneSaveManager.instance.SaveScene();
        for (int i = 0; i < 6; i++)
        {
            WriteSnapshot(saves + "2026010100000" + i + ".png", layout);
        }
        PlayerLoop.Reset();
        MainScene.Load();
        SaveManager wall = Object.FindObjectOfType<SaveManager>();
        wall.savesPerPage = 5;
        PlayerLoop.RunFrames(30);
        Assert.Equal(6, wall.saveAnchor.childCount);
        // Side by side, a polaroid's width (8) and padding (1) apart.
        Assert.Equal(9, Vector3.Distance(wall.saveAnchor.Find("Polaroid0").position, wall.saveAnchor.Find("Polaroid1").position), 3);
        Transform last = wall.saveAnchor.Find("Polaroid5");
        Assert.False(last.gameObject.activeSelf);

        // The hand slides the page control to its second page.
        Hand hand = Hold(wall.savePageInput.GetComponentInChildren<BoxCollider>());
        MoveHand(hand.attachPoint.transform, hand.attachPoint.position + wall.savePageInput.transform.right * 20);
        Right.SetPress(SteamVR_Controller.ButtonMask.Trigger, false);
        PlayerLoop.RunFrames(30);
        Assert.True(last.gameObject.activeSelf);
        Assert.False(wall.saveAnchor.Find("Polaroid0").gameObject.activeSelf);

        // A piece put on the table goes when the hand takes the polaroid off the wall and drops it back in.
        Place(Prefabs.TrackPath, new Vector3(-10, 1, -5), 0);
        Hold(last.GetComponent<Collider>());
        foreach (float x in new[] { 30f, 55f })
        {
            Vector3 offset = last.position - hand.attachPoint.position;
            MoveHand(hand.attachPoint.transform, new Vector3(x, last.position.y, last.position.z) - offset);
            last.position = hand.attachPoint.position + offset;
            PlayerLoop.RunFrames(2);
        }
        Right.SetPress(SteamVR_Controller.ButtonMask.Trigger, false);
        RunUntil(() => SaveManager.loadingLayout);
        RunUntil(() => !SaveManager.loadingLayout);
        Assert.Equal(saved, Layout());
        Assert.Single(Object.FindObjectsOfType<Table>());

        // Held with the grip for half a second, the polaroid goes with its file.
        PlayerLoop.RunFrames(30);
        Hold(last.GetComponent<Collider>());
        Press(SteamVR_Controller.ButtonMask.Grip, 30);
        Assert.True(last == null);
        Assert.Equal(5, wall.saveAnchor.childCount);
        Assert.Equal(5, Directory.GetFiles(saves).Length);
        Assert.Empty(errors);
    }

    // More snapshots than the wall shows: the newest get the polaroids, newest first.
    [Fact]
    public void PolaroidWallShowsNewestSaves()
    {
        MainScene.Load();
        PlayerLoop.RunFrames(5);
        for (int i = 0; i < 3; i++)
        {
            WriteSnapshot(saves + "2026010100000" + i + ".png", SceneSaveManager.instance.SaveScene());
            System.Threading.Thread.Sleep(50);
        }
        PlayerLoop.Reset();
        MainScene.Load();
        SaveManager wall = Object.FindObjectOfType<SaveManager>();
        wall.savesDisplayed = 2;
        PlayerLoop.RunFrames(2);
        Assert.Equal(new[] { "20260101000002.png", "20260101000001.png" },
            new[] { "Polaroid0", "Polaroid1" }.Select(n => wall.GetSaveFromPolaroid(wall.saveAnchor.Find(n).GetComponent<Polaroid>()).filename));
    }

    // A plain photo beside a snapshot gets no polaroid.
    [Fact]
    public void PolaroidWallSkipsPhotoWithoutLayout()
    {
        MainScene.Load();
        PlayerLoop.RunFrames(5);
        WriteSnapshot(saves + "20260101000000.png", SceneSaveManager.instance.SaveScene());
        Utils.SaveImageThreadSafe(saves + "beach.jpg", new byte[4 * 4 * 3], 4, 4);
        PlayerLoop.Reset();
        MainScene.Load();
        PlayerLoop.RunFrames(30);
        Assert.Equal(1, Object.FindObjectOfType<SaveManager>().saveAnchor.childCount);
    }

    // A StartLayoutLoader loads a layout from an image in its folder and rides along on a snapped rideable of it.
    [Fact]
    public void StartLayoutLoadsAndRidesOnItsRideable()
    {
        MainScene.Load();
        // The car snaps, as the rideables that a start layout rides on do.
        Resources.Load<Railcar>(Prefabs.CarPath).snap = true;
        PlayerLoop.RunFrames(5);
        Place(Prefabs.TrackPath, new Vector3(5, 1, 10), 0);
        Place(Prefabs.CarPath, new Vector3(-10, 1, -5), 0);
        string before = Layout();
        string start = saves + "start/";
        Directory.CreateDirectory(start);
        WriteSnapshot(start + "layout.png", SceneSaveManager.instance.SaveScene());
        SaveManager.RemoveSpawnablesStatic();
        RunUntil(() => Object.FindObjectsOfType<Spawnable>().Length == 0);

        StartLayoutLoader loader = new GameObject("StartLayoutLoader").AddComponent<StartLayoutLoader>();
        loader.path = start;
        PlayerLoop.RunFrames(2);

        Assert.Equal(before, Layout());
        Assert.Same(Object.FindObjectOfType<Railcar>().rideAnchor, loader.transform.parent);
        Assert.Empty(errors);
    }
}
