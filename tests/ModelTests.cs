using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Xunit;

public class ModelTests : System.IDisposable
{
    // Folders under the temp user folder (test.sh sets HOME) that the tests fill; the Workshop store is one of them.
    static readonly string[] Folders = { ModelEditor.modelDir, ModelEditor.workshopDir, "saves/", "steam-workshop/", "steam-empty/" };
    static readonly string Store = SaveManager.GetUserDirPath("steam-workshop/");

    // Each test starts on a fresh main scene with these folders empty, and leaves them empty.
    public ModelTests()
    {
        PlayerLoop.Reset();
        Assert.StartsWith(Path.GetTempPath().TrimEnd('/') + "/", SaveManager.GetUserDirPath());
        Dispose();
        Steamworks.SteamUGC.WorkshopDir = Store;
        Directory.CreateDirectory(SaveManager.GetUserDirPath(ModelEditor.modelDir));
        MainScene.Load();
    }

    public void Dispose()
    {
        PlayerLoop.Reset();
        Steamworks.SteamUGC.WorkshopDir = null;
        foreach (string dir in Folders)
        {
            if (Directory.Exists(SaveManager.GetUserDirPath(dir)))
            {
                Directory.Delete(SaveManager.GetUserDirPath(dir), true);
            }
        }
    }

    // The model editor as its prefab holds it: a capsule template (a volume to fit content into, an anchor), a
    // shelf, a build platform, a thumbnail camera and target.
    static ModelEditor BuildEditor()
    {
        GameObject template = Resources.CreatePrefab("ModelCapsule");
        Prefabs.Shape(Prefabs.Child(template.transform, "Volume", Vector3.zero), Vector3.one * 2, Vector3.up);
        Capsule capsule = template.AddComponent<Capsule>();
        capsule.contentVolume = template.transform.GetChild(0);
        capsule.contentAnchor = Prefabs.Child(template.transform, "Anchor", Vector3.zero).transform;
        Prefabs.Body(template, false);
        template.AddComponent<BoxCollider>().size = Vector3.one * 2;

        GameObject go = new GameObject("ModelEditor");
        go.transform.position = new Vector3(0, 0, -40);
        ModelEditor editor = go.AddComponent<ModelEditor>();
        editor.material = Prefabs.material;
        editor.modelCapsulePrefab = capsule;
        editor.capsuleShelf = Prefabs.Child(go.transform, "Shelf", new Vector3(0, 20, 10)).transform;
        editor.buildPlatform = Prefabs.Child(go.transform, "Platform", Vector3.zero).transform;
        BoxCollider drop = Prefabs.Box(go, new Vector3(10, 10, 10), new Vector3(0, 5, 0));
        drop.isTrigger = true;
        editor.thumbCamera = Prefabs.Child(go.transform, "ThumbCamera", new Vector3(0, 5, -10)).AddComponent<Camera>();
        editor.thumbTarget = new RenderTexture(64, 64, 24);
        editor.thumbWidth = editor.thumbHeight = 64;
        editor.hideable = editor.buildPlatform;
        editor.importSnapInput = Prefabs.Slider(go.transform, "ImportSnap", new Vector3(8, 1, 0), 4);
        return editor;
    }

    // The editor with the cube from the models folder set up on it, as when its capsule is dropped into it.
    static ModelEditor EditorWithCube(string obj = CubeObj)
    {
        File.WriteAllText(SaveManager.GetUserDirPath(ModelEditor.modelDir + "Cube.obj"), obj);
        ModelEditor editor = BuildEditor();
        PlayerLoop.RunFrames(2);
        editor.capsuleShelf.GetComponentInChildren<Capsule>().transform.position = editor.transform.position + Vector3.up * 5;
        PlayerLoop.RunFrames(2);
        return editor;
    }

    const string CubeObj = "o Cube\nv -1 -1 -1\nv 1 -1 -1\nv 1 1 -1\nv -1 1 -1\nv -1 -1 1\nv 1 -1 1\nv 1 1 1\nv -1 1 1\n" +
        "f 1 4 3 2\nf 5 6 7 8\nf 1 2 6 5\nf 2 3 7 6\nf 3 4 8 7\nf 4 1 5 8\n";

    // An ASCII FBX holding one triangle.
    const string TriFbx = "; FBX 6.1.0 project file\nObjects:  {\n\tModel: \"Model::Tri\", \"Mesh\" {\n\t\tProperties60:  {\n" +
        "\t\t\tProperty: \"Lcl Translation\", \"Lcl Translation\", \"A+\",0,0,0\n" +
        "\t\t\tProperty: \"Lcl Rotation\", \"Lcl Rotation\", \"A+\",0,0,0\n" +
        "\t\t\tProperty: \"Lcl Scaling\", \"Lcl Scaling\", \"A+\",1,1,1\n\t\t}\n" +
        "\t\tVertices: 0,0,0,1,0,0,0,1,0\n\t\tPolygonVertexIndex: 0,1,-3\n" +
        "\t\tLayerElementNormal: 0 {\n\t\t\tNormals: 0,0,1,0,0,1,0,0,1\n\t\t}\n\t}\n}\n";

    [Fact]
    public void ObjAndFbxFilesLoadOntoTheModelShelf()
    {
        File.WriteAllText(SaveManager.GetUserDirPath(ModelEditor.modelDir + "Cube.obj"), CubeObj);
        File.WriteAllText(SaveManager.GetUserDirPath(ModelEditor.modelDir + "Tri.fbx"), TriFbx);
        File.WriteAllText(SaveManager.GetUserDirPath(ModelEditor.modelDir + "Broken.obj"), "v 1 2\n");
        File.WriteAllText(SaveManager.GetUserDirPath(ModelEditor.modelDir + "notes.txt"), "not a model");
        ModelEditor editor = BuildEditor();
        PlayerLoop.RunFrames(2);

        Capsule[] capsules = editor.capsuleShelf.GetComponentsInChildren<Capsule>();
        Assert.Equal(2, capsules.Length);
        Capsule cube = System.Array.Find(capsules, c => c.content.name == "Cube");
        Capsule tri = System.Array.Find(capsules, c => c.content.name == "Tri");
        Assert.True(cube && tri);
        Assert.EndsWith("Cube.obj", cube.path);
        Assert.Equal(36, cube.content.GetComponentInChildren<MeshFilter>().sharedMesh.triangles.Length);
        Assert.Equal(3, tri.content.GetComponentInChildren<MeshFilter>().sharedMesh.triangles.Length);
        Assert.Equal(LayerMask.NameToLayer("Toolbox"), cube.content.GetComponentInChildren<MeshFilter>().gameObject.layer);

        // Setting the same content again fits it as before.
        Vector3 anchor = tri.contentAnchor.localPosition;
        Assert.NotEqual(0f, anchor.x);
        tri.SetContent(tri.content);
        Near(anchor, tri.contentAnchor.localPosition);
    }

    // A binary FBX node { name, properties, child nodes... }, properties int, long, double, string, double[] or int[];
    // from version 7500 on the header fields are 64 bit and the empty record ending a child list is 25 bytes.
    static void WriteNode(BinaryWriter w, bool wide, object[] node)
    {
        long start = w.BaseStream.Position;
        w.Write(new byte[wide ? 24 : 12]);
        w.Write((byte)((string)node[0]).Length);
        w.Write(System.Text.Encoding.ASCII.GetBytes((string)node[0]));
        object[] props = (object[])node[1];
        long propStart = w.BaseStream.Position;
        foreach (object p in props)
        {
            if (p is int) { w.Write((byte)'I'); w.Write((int)p); }
            else if (p is long) { w.Write((byte)'L'); w.Write((long)p); }
            else if (p is double) { w.Write((byte)'D'); w.Write((double)p); }
            else if (p is string) { byte[] b = System.Text.Encoding.UTF8.GetBytes((string)p); w.Write((byte)'S'); w.Write(b.Length); w.Write(b); }
            else if (p is double[]) { double[] a = (double[])p; w.Write((byte)'d'); w.Write(a.Length); w.Write(0); w.Write(a.Length * 8); foreach (double d in a) w.Write(d); }
            else { int[] a = (int[])p; w.Write((byte)'i'); w.Write(a.Length); w.Write(0); w.Write(a.Length * 4); foreach (int i in a) w.Write(i); }
        }
        long propEnd = w.BaseStream.Position;
        for (int i = 2; i < node.Length; i++) WriteNode(w, wide, (object[])node[i]);
        if (node.Length > 2) w.Write(new byte[wide ? 25 : 13]);
        long end = w.BaseStream.Position;
        w.BaseStream.Position = start;
        if (wide) { w.Write(end); w.Write((long)props.Length); w.Write(propEnd - propStart); }
        else { w.Write((uint)end); w.Write((uint)props.Length); w.Write((uint)(propEnd - propStart)); }
        w.BaseStream.Position = end;
    }

    static object[] N(string name, object[] props, params object[] children)
    {
        List<object> node = new List<object> { name, props };
        node.AddRange(children);
        return node.ToArray();
    }

    // A binary FBX of the given version holding one triangle named name, its model moved to (1, 2, 3) by a
    // property list that starts with another property.
    static byte[] BinFbx(int version, string name)
    {
        MemoryStream ms = new MemoryStream();
        BinaryWriter w = new BinaryWriter(ms);
        w.Write(System.Text.Encoding.ASCII.GetBytes("Kaydara FBX Binary  \0\x1a\0"));
        w.Write(version);
        object[] none = new object[0];
        WriteNode(w, version >= 7500, N("Creator", new object[] { "test" }));
        WriteNode(w, version >= 7500, N("Objects", none,
            N("Geometry", new object[] { 10L, name + "\0\x01Geometry", "Mesh" },
                N("Vertices", new object[] { new double[] { 0, 0, 0, 1, 0, 0, 0, 1, 0 } }),
                N("PolygonVertexIndex", new object[] { new[] { 0, 1, -3 } }),
                N("LayerElementNormal", new object[] { 0 }, N("Version", new object[] { 101 }), N("Name", new object[] { "" }),
                    N("MappingInformationType", new object[] { "ByPolygonVertex" }), N("ReferenceInformationType", new object[] { "Direct" }),
                    N("Normals", new object[] { new double[] { 0, 0, 1, 0, 0, 1, 0, 0, 1 } }))),
            N("Model", new object[] { 20L, name + "\0\x01Model", "Mesh" }, N("Version", new object[] { 232 }),
                N("Properties70", none,
                    N("P", new object[] { "RotationActive", "bool", "", "", 1 }),
                    N("P", new object[] { "Lcl Translation", "Lcl Translation", "", "A", 1.0, 2.0, 3.0 })))));
        WriteNode(w, version >= 7500, N("Connections", none,
            N("C", new object[] { "OO", 10L, 20L }), N("C", new object[] { "OO", 20L, 0L })));
        w.Write(new byte[version >= 7500 ? 25 : 13]);
        return ms.ToArray();
    }

    [Fact]
    public void FbxFilesLoadInEitherBinaryHeaderWidthWithUnicodeNamesAndInAnyLocale()
    {
        string path = SaveManager.GetUserDirPath(ModelEditor.modelDir + "Tri.fbx");
        foreach (int version in new[] { 7400, 7500 })
        {
            File.WriteAllBytes(path, BinFbx(version, "Zug\u00e9"));
            Transform tri = FBXLoader.Load(path).GetChild(0);
            Assert.Equal("Zug\u00e9", tri.name);
            Assert.Equal(new Vector3(1, 2, 3), tri.localPosition);
            Assert.Equal(3, tri.GetComponent<MeshFilter>().sharedMesh.triangles.Length);
        }

        // An ASCII file read where the decimal separator is a comma.
        System.Globalization.CultureInfo culture = System.Threading.Thread.CurrentThread.CurrentCulture;
        System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        try
        {
            File.WriteAllText(path, TriFbx.Replace("A+\",1,1,1", "A+\",1.5,1.5,1.5"));
            Assert.Equal(Vector3.one * 1.5f, FBXLoader.Load(path).GetChild(0).localScale);
        }
        finally
        {
            System.Threading.Thread.CurrentThread.CurrentCulture = culture;
        }
    }

    // Logs errors and exceptions into a list while the test runs.
    static List<string> CatchErrors()
    {
        var errors = new List<string>();
        Application.logMessageReceived += (message, stack, type) =>
        {
            if (type == LogType.Error || type == LogType.Exception) { errors.Add(message); }
        };
        return errors;
    }

    // Waits for the one file that a background worker writes into dir, until it carries its appended data (read
    // with sharing, so that the worker can still append).
    static SaveDictionary WaitForData(string dir, string marker, string key, out string path)
    {
        path = null;
        for (int i = 0; i < 200; i++, System.Threading.Thread.Sleep(20))
        {
            string[] files = Directory.Exists(dir) ? Directory.GetFiles(dir) : new string[0];
            try
            {
                using (FileStream fs = new FileStream(path = files[0], FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    MemoryStream bytes = new MemoryStream();
                    fs.CopyTo(bytes);
                    SaveDictionary data = files.Length == 1 ? SaveDictionary.ReadFromBytes(bytes.ToArray(), marker) : null;
                    if (data && data.ContainsKey(key)) { return data; }
                }
            }
            catch (System.Exception) { }
        }
        return null;
    }

    [Fact]
    public void CapsuleDroppedOnTheEditorIsFittedExportedAndBackInTheInventoryNextStart()
    {
        // The capsule dropped into the editor: the model is set up on the platform at its imported size.
        ModelEditor editor = EditorWithCube();
        Transform origin = editor.buildPlatform.GetChild(0);
        Assert.Equal("Cube", origin.name);
        Assert.Equal(0.5f, editor.modelScale.value, 3);
        StaticGrabbable part = origin.GetComponentInChildren<StaticGrabbable>();
        Assert.True(part.enableSnapping);

        // The controls: scale to a largest side of 1, bottom on the origin, no snapping.
        editor.modelScale.Set(0.25f);
        editor.originPos.Set(0f);
        editor.importSnap.Set(0f);
        Bounds bounds = Utils.GetTransformWorldBounds(origin, origin.parent);
        Assert.Equal(1f, bounds.size.y, 3);
        Assert.Equal(0f, bounds.min.y, 3);
        Assert.False(part.enableSnapping);

        List<string> errors = CatchErrors();
        PhysicalInputValue exportButton = new PhysicalInputValue();
        PhysicalFuncTrigger export = editor.gameObject.AddComponent<PhysicalFuncTrigger>();
        export.funcName = "Export";
        export.Watch(exportButton);
        exportButton.Set(1f);
        Assert.Empty(errors);
        string file;
        SaveDictionary data = WaitForData(SaveManager.GetUserDirPath(ModelEditor.workshopDir), ModelEditor.workshopMarker, "name", out file);
        string name = data.Get<string>("name");
        Assert.Equal(name + ModelEditor.workshopExtension, Path.GetFileName(file));
        Assert.True(Inventory.instance.GetSpawnable(name).custom);
        errors.Clear(); // reading the file while it was written logged failures

        // The next start: the inventory reads the custom piece back from the workshop folder.
        PlayerLoop.Reset();
        MainScene.Load();
        PlayerLoop.RunFrames(2);
        Spawnable piece = Inventory.instance.GetSpawnable(name);
        Assert.True(piece && piece.custom);
        MeshFilter mesh = piece.GetComponentInChildren<MeshFilter>(true);
        Assert.Equal(36, mesh.sharedMesh.triangles.Length);
        Assert.Equal(1f, mesh.sharedMesh.bounds.size.y * mesh.transform.lossyScale.y, 3);
        Assert.Empty(errors);
    }

    [Fact]
    public void AModelOffItsPivotStaysPutRefreshesAndExportsWithPartsLackingColours()
    {
        // A cube from y = -1 to 3: the origin control reads where it sits, a quarter up, and it does not move.
        ModelEditor editor = EditorWithCube(CubeObj.Replace("v -1 1 ", "v -1 3 ").Replace("v 1 1 ", "v 1 3 "));
        Transform root = editor.buildPlatform.GetChild(0).GetChild(0);
        Assert.Equal(0.25f, editor.originPos.value, 3);
        Assert.Equal(0f, root.localPosition.y, 3);

        // Meshes changed in the editor are set back from the loaded model.
        Mesh mesh = root.GetComponentInChildren<MeshFilter>().mesh;
        Vector3[] verts = mesh.vertices;
        mesh.vertices = new Vector3[verts.Length];
        editor.RefreshMeshes();
        Assert.Equal(verts, root.GetComponentInChildren<MeshFilter>().mesh.vertices);

        // Ten coloured triangles join the cube, which has no colours: the merged export keeps colours per vertex.
        for (int i = 0; i < 10; i++)
        {
            Mesh tri = new Mesh();
            tri.vertices = new[] { Vector3.zero, Vector3.right, Vector3.up };
            tri.colors = new[] { Color.red, Color.red, Color.red };
            tri.triangles = new[] { 0, 1, 2 };
            tri.RecalculateNormals();
            GameObject part = new GameObject("Part");
            part.transform.SetParent(root, false);
            part.AddComponent<MeshFilter>().sharedMesh = tri;
            part.AddComponent<MeshRenderer>();
        }
        List<string> errors = CatchErrors();
        editor.Export();
        Assert.Empty(errors);
        string file;
        Mesh merged = Inventory.instance.GetSpawnable(WaitForData(SaveManager.GetUserDirPath(ModelEditor.workshopDir), ModelEditor.workshopMarker, "name", out file).Get<string>("name")).GetComponentInChildren<MeshFilter>(true).sharedMesh;
        Color[] colors = merged.colors;
        Assert.Equal(merged.vertexCount, colors.Length);
        Assert.Equal(Color.white, colors[0]);
        Assert.Equal(Color.red, colors[colors.Length - 1]);
    }

    [Fact]
    public void BoundsHoldTheMeshesInARotatedSpaceAndNotTheirPivots()
    {
        // A 2-unit cube whose mesh sits 6 above its object, itself 10 below the root.
        GameObject root = new GameObject("Root");
        GameObject part = new GameObject("Part");
        part.transform.SetParent(root.transform, false);
        part.transform.localPosition = Vector3.down * 10;
        Mesh mesh = new Mesh();
        mesh.vertices = new[] { new Vector3(-1, 5, -1), new Vector3(1, 7, 1), new Vector3(1, 5, -1) };
        mesh.triangles = new[] { 0, 1, 2 };
        mesh.RecalculateBounds();
        part.AddComponent<MeshFilter>().sharedMesh = mesh;
        part.AddComponent<MeshRenderer>();
        Bounds local = Utils.GetTransformBounds(root.transform);
        Assert.Equal(-5f, local.min.y, 3);

        // Seen from a space turned 45 degrees about y, the box spans the cube's diagonal both ways.
        GameObject space = new GameObject("Space");
        space.transform.rotation = Quaternion.Euler(0, 45, 0);
        Bounds turned = Utils.GetTransformWorldBounds(root.transform, space.transform);
        Assert.Equal(Mathf.Sqrt(8f), turned.size.x, 3);
        Assert.Equal(Mathf.Sqrt(8f), turned.size.z, 3);
    }

    // The Workshop station: a kinematic body with a trigger to place things in, an anchor they spin on, an upload
    // button (a value that a pressed button sets to 1).
    static Workshop BuildWorkshop(out PhysicalInputValue uploadButton)
    {
        GameObject go = new GameObject("Workshop");
        go.transform.position = new Vector3(40, 0, -40);
        Prefabs.Body(go, true);
        Prefabs.Box(go, Vector3.one * 10, Vector3.up * 5).isTrigger = true;
        go.AddComponent<AudioSource>();
        Workshop workshop = go.AddComponent<Workshop>();
        workshop.anchor = Prefabs.Child(go.transform, "Anchor", Vector3.up * 5).transform;
        uploadButton = new PhysicalInputValue();
        PhysicalFuncTrigger upload = go.AddComponent<PhysicalFuncTrigger>();
        upload.funcName = "Upload";
        upload.Watch(uploadButton);
        return workshop;
    }

    // Places a thing in the station, presses upload and lets the Steam results come in; returns the item's folder.
    static string Upload(Workshop workshop, PhysicalInputValue button, Transform thing)
    {
        thing.position = workshop.anchor.position;
        PlayerLoop.RunFrames(2);
        Assert.True(thing.GetComponent<FixedJoint>());
        button.Set(1f);
        button.Set(0f);
        PlayerLoop.RunFrames(5);
        Assert.False(thing.GetComponent<FixedJoint>());
        Assert.False(Directory.Exists(SaveManager.GetUserDirPath(ModelEditor.workshopDir + "upload/")));
        ulong size;
        string folder;
        uint stamp;
        Assert.True(Steamworks.SteamUGC.GetItemInstallInfo(new Steamworks.PublishedFileId_t(Steamworks.SteamUGC.GetNumSubscribedItems()), out size, out folder, 1024, out stamp));
        return Path.GetDirectoryName(folder);
    }

    [Fact]
    public void ALayoutAndACustomPieceAreUploadedToTheWorkshopAndComeBackWhenInstalled()
    {
        string file;
        EditorWithCube().Export();
        string piece = WaitForData(SaveManager.GetUserDirPath(ModelEditor.workshopDir), ModelEditor.workshopMarker, "name", out file).Get<string>("name");
        PhysicalInputValue button;
        Workshop workshop = BuildWorkshop(out button);
        SaveManager.instance.SaveLayoutToPNG(new byte[64 * 64 * 3], 64, 64);
        WaitForData(SaveManager.GetUserDirPath("saves/"), SaveManager.saveMarker, "v", out file);
        List<string> errors = CatchErrors();

        // The layout's polaroid, then a piece spawned from the inventory, placed in the station and uploaded.
        string layoutItem = Upload(workshop, button, SaveManager.instance.saveAnchor.GetChild(0));
        Assert.Equal(new[] { "title: Untitled Layout", "tags: Layout", "metadata: " + Path.GetFileName(file) },
            System.Array.FindAll(File.ReadAllLines(Path.Combine(layoutItem, "item.txt")), l => l.StartsWith("t") || l.StartsWith("m")));
        Assert.True(File.Exists(Path.Combine(layoutItem, "content/Layout_" + Path.GetFileName(file))));
        Assert.True(File.Exists(Path.Combine(layoutItem, "preview.jpg")));
        Spawner spawner = System.Array.Find(Object.FindObjectsOfType<Spawner>(), s => s.spawnable.spawnableName == piece);
        string modelItem = Upload(workshop, button, spawner.Spawn().transform);
        Assert.Contains("tags: Model", File.ReadAllLines(Path.Combine(modelItem, "item.txt")));
        Assert.True(File.Exists(Path.Combine(modelItem, "content/Model_" + piece + ModelEditor.workshopExtension)));
        Assert.Empty(errors);

        // A next start without the local files and with nothing subscribed yet; then both items get installed.
        PlayerLoop.Reset();
        Directory.Delete(SaveManager.GetUserDirPath("saves/"), true);
        Directory.Delete(SaveManager.GetUserDirPath(ModelEditor.workshopDir), true);
        Steamworks.SteamUGC.WorkshopDir = SaveManager.GetUserDirPath("steam-empty/");
        MainScene.Load();
        BuildWorkshop(out button);
        PlayerLoop.RunFrames(2);
        Assert.Equal(0, SaveManager.instance.saveAnchor.childCount);
        Assert.Null(Inventory.instance.GetSpawnable(piece));
        Steamworks.SteamUGC.WorkshopDir = Store;
        foreach (string item in new[] { layoutItem, modelItem })
        {
            Steamworks.SteamAPI.PostCallback(new Steamworks.ItemInstalled_t { m_unAppID = new Steamworks.AppId_t(0), m_nPublishedFileId = new Steamworks.PublishedFileId_t(ulong.Parse(Path.GetFileName(item))) });
        }
        PlayerLoop.RunFrames(2);
        Assert.Equal(1, SaveManager.instance.saveAnchor.childCount);
        Assert.True(Inventory.instance.GetSpawnable(piece).custom);
        Assert.Empty(errors);
    }

    // A font mesh named "name_caps_chars": glyph i is a unit-wide quad centred on x = 0 in row i (rows 2 deep).
    static Mesh Font(string name, string chars)
    {
        List<Vector3> verts = new List<Vector3>();
        List<int> tris = new List<int>();
        for (int i = 0; i < chars.Length; i++)
        {
            float y = -2 * i - 0.5f;
            verts.AddRange(new[] { new Vector3(-0.5f, y, 0), new Vector3(0.5f, y, 0), new Vector3(0.5f, y - 1, 0), new Vector3(-0.5f, y - 1, 0) });
            tris.AddRange(new[] { 4 * i, 4 * i + 1, 4 * i + 2, 4 * i, 4 * i + 2, 4 * i + 3 });
        }
        Mesh mesh = new Mesh();
        mesh.name = name + "_true_" + chars;
        mesh.vertices = verts.ToArray();
        mesh.triangles = tris.ToArray();
        mesh.RecalculateNormals();
        return mesh;
    }

    static void Near(Vector3 expected, Vector3 actual)
    {
        Assert.True(Vector3.Distance(expected, actual) < 1e-4f, expected + " expected, got " + actual);
    }

    [Fact]
    public void MeshTextLaysOutItsTextFromTheFontMeshAndAgainWhenItChanges()
    {
        // A controller tooltip whose text is in a two-glyph font.
        UnityEngine.XR.XRDevice.SetDevice("Vive MV", true, 90f);
        GameObject tip = new GameObject("Tooltip");
        MeshText text = Prefabs.Child(tip.transform, "Text", Vector3.zero).AddComponent<MeshText>();
        text.fontMesh = Font("Test", "AB");
        ControllerTooltip tooltip = tip.AddComponent<ControllerTooltip>();
        tooltip.text = text;
        tooltip.textVive = "AB A\nB";
        PlayerLoop.RunFrames(2);
        UnityEngine.XR.XRDevice.SetDevice("", false, 0f);

        Mesh mesh = text.GetComponent<MeshFilter>().sharedMesh;
        Assert.Equal("AB A\nB", text.text);
        Assert.Equal(4 * 6, mesh.triangles.Length);
        Assert.Equal(-2f, text.bottom);
        // "AB A" from x = 0 to 4 (a space is one wide), glyphs 1 high; the second line one lower.
        Near(new Vector3(0, -2.5f, 0), mesh.bounds.min);
        Near(new Vector3(4, -0.5f, 0), mesh.bounds.max);
        text.SetText("B");
        mesh = text.GetComponent<MeshFilter>().sharedMesh;
        Assert.Equal(6, mesh.triangles.Length);
        Near(new Vector3(0, -1.5f, 0), mesh.bounds.min);
        Near(new Vector3(1, -0.5f, 0), mesh.bounds.max);

        // The inventory's page labels show their section's name.
        Assert.Equal("Tables", Inventory.instance.GetPageGroup("Tables").label.text);

        // A text with no font mesh yet builds nothing.
        MeshText blank = new GameObject("Blank").AddComponent<MeshText>();
        blank.SetText("A");
        Assert.Null(blank.GetComponent<MeshFilter>().sharedMesh);
    }
}
