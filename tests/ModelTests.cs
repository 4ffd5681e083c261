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
}
