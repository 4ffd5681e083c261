using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Xunit;

public class ModelTests
{
    // A fresh main scene with empty models and workshop folders under the temp user folder (test.sh sets HOME).
    static void FreshScene()
    {
        PlayerLoop.Reset();
        Assert.StartsWith(Path.GetTempPath().TrimEnd('/') + "/", SaveManager.GetUserDirPath());
        foreach (string dir in new[] { ModelEditor.modelDir, ModelEditor.workshopDir })
        {
            if (Directory.Exists(SaveManager.GetUserDirPath(dir)))
            {
                Directory.Delete(SaveManager.GetUserDirPath(dir), true);
            }
        }
        Directory.CreateDirectory(SaveManager.GetUserDirPath(ModelEditor.modelDir));
        MainScene.Load();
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

    static Capsule[] ShelfCapsules(ModelEditor editor)
    {
        return editor.capsuleShelf.GetComponentsInChildren<Capsule>();
    }

    [Fact]
    public void J29_ObjAndFbxFilesLoadOntoTheModelShelf()
    {
        FreshScene();
        File.WriteAllText(SaveManager.GetUserDirPath(ModelEditor.modelDir + "Cube.obj"), CubeObj);
        File.WriteAllText(SaveManager.GetUserDirPath(ModelEditor.modelDir + "Tri.fbx"), TriFbx);
        File.WriteAllText(SaveManager.GetUserDirPath(ModelEditor.modelDir + "Broken.obj"), "v 1 2\n");
        File.WriteAllText(SaveManager.GetUserDirPath(ModelEditor.modelDir + "notes.txt"), "not a model");
        ModelEditor editor = BuildEditor();
        PlayerLoop.RunFrames(2);

        Capsule[] capsules = ShelfCapsules(editor);
        Assert.Equal(2, capsules.Length);
        Capsule cube = System.Array.Find(capsules, c => c.content.name == "Cube");
        Capsule tri = System.Array.Find(capsules, c => c.content.name == "Tri");
        Assert.True(cube && tri);
        Assert.EndsWith("Cube.obj", cube.path);
        Assert.Equal(36, cube.content.GetComponentInChildren<MeshFilter>().sharedMesh.triangles.Length);
        Assert.Equal(3, tri.content.GetComponentInChildren<MeshFilter>().sharedMesh.triangles.Length);
        Assert.Equal(LayerMask.NameToLayer("Toolbox"), cube.content.GetComponentInChildren<MeshFilter>().gameObject.layer);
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
    static SaveDictionary WaitForData(string dir, string marker, out string path)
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
                    if (data && data.ContainsKey("name")) { return data; }
                }
            }
            catch (System.Exception) { }
        }
        return null;
    }

    [Fact]
    public void J30_CapsuleDroppedOnTheEditorIsFittedExportedAndBackInTheInventoryNextStart()
    {
        FreshScene();
        File.WriteAllText(SaveManager.GetUserDirPath(ModelEditor.modelDir + "Cube.obj"), CubeObj);
        ModelEditor editor = BuildEditor();
        PhysicalInputValue exportButton = new PhysicalInputValue();
        PhysicalFuncTrigger export = editor.gameObject.AddComponent<PhysicalFuncTrigger>();
        export.funcName = "Export";
        export.Watch(exportButton);
        editor.importSnapInput = Prefabs.Slider(editor.transform, "ImportSnap", new Vector3(8, 1, 0), 4);
        PlayerLoop.RunFrames(2);

        // The capsule dropped into the editor: the model is set up on the platform at its imported size.
        ShelfCapsules(editor)[0].transform.position = editor.transform.position + Vector3.up * 5;
        PlayerLoop.RunFrames(2);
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
        exportButton.Set(1f);
        Assert.Empty(errors);
        string file;
        SaveDictionary data = WaitForData(SaveManager.GetUserDirPath(ModelEditor.workshopDir), ModelEditor.workshopMarker, out file);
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
}
