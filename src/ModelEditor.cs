/*
 * Lets the user pick an imported model or an editable spawnable, set its size and pivot height on
 * a build platform, and save it as a workshop item. Start fills a shelf with capsules for the
 * newest files in the user's model folder that a registered loader can read. It also wires the
 * scale, origin and snap values to SetModelScale, SetModelOrigin and SetSnapping. OnTriggerEnter
 * takes a capsule's content or a spawnable and passes it to SetUpModel, which clones it under
 * modelOrigin. Export then captures a thumbnail and serializes that hierarchy. It writes the image
 * and the data to one file on a background thread.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using UnityEngine.SceneManagement;


/// <summary>
/// A loader builds a model from the file at path with the given material and returns its root;
/// Start puts that root into a capsule.
/// </summary>
public delegate Transform ModelLoadingDelegate(string path, Material material);

public class ModelEditor : MonoBehaviour {

    public static string modelDir = "models/";

    public static string workshopDir = "workshop/";
    public static string workshopExtension = ".png";

    public static string workshopMarker = "model=";

    /// <summary>
    /// Keys carry the leading dot, as Path.GetExtension returns it; the default comparer is
    /// case-sensitive, so a file ending in ".FBX" finds no loader and gets no capsule.
    /// </summary>
    public static Dictionary<string, ModelLoadingDelegate> loaders = new Dictionary<string, ModelLoadingDelegate>() {
	{ ".fbx", FBXLoader.Load },
        { ".obj", OBJLoader.Load },
    };

    public Material material;
    public Capsule modelCapsulePrefab;
    public Transform capsuleShelf;
    public Transform buildPlatform;

    public int maxModels = 10;
    public float maxModelSize = 4f;
    public float spacing = 5f;

    public Camera thumbCamera;
    public RenderTexture thumbTarget;
    public int thumbWidth = 1024;
    public int thumbHeight = 1024;
    public float maxBuildSize = 50f;

    public PhysicalInputValue modelScale = new PhysicalInputValue(0.5f);
    public PhysicalInput modelScaleInput;
    PhysicalFuncTrigger scaleSync;

    public PhysicalInputValue originPos = new PhysicalInputValue(0.5f);
    public PhysicalInput originPosInput;
    PhysicalFuncTrigger originSync;

    public PhysicalInputValue importSnap = new PhysicalInputValue(1f, 2);
    public PhysicalInput importSnapInput;
    PhysicalFuncTrigger importSnapSync;

    public PhysicalInputValue exportSnap = new PhysicalInputValue(1f, 2);
    public PhysicalInput exportSnapInput;

    /// <summary>
    /// Originals loaded in Start, keyed by their object names; SetUpModel copies the chosen name
    /// onto modelOrigin so RefreshMeshes can find the reference again.
    /// </summary>
    Dictionary<string, Transform> models = new Dictionary<string, Transform>();
    /// <summary>
    /// modelOrigin is a pivot under buildPlatform that SetModelScale scales, and modelRoot is the
    /// working clone under it that SetModelOrigin moves vertically.
    /// </summary>
    Transform modelOrigin;
    Transform modelRoot;
    string modelName;
    /// <summary>
    /// Set by OnTriggerEnter: true only when a custom spawnable was taken and its name kept in
    /// modelName.
    /// </summary>
    bool update;

    public Transform hideable;
    /// <summary>
    /// While set, Show does nothing, so only ManualShow can bring the hideable back.
    /// </summary>
    bool manuallyHidden;
    Texture2D thumb;

    void Start() {
        Utils.DontDestroyOnLoad(gameObject);
        SceneManager.sceneLoaded += OnSceneLoaded;

        // thumb capture target setup
        thumbCamera.targetTexture = thumbTarget;
        // The CPU-side copy for thumbnails matches thumbTarget's size, has no mipmaps and holds
        // RGB24.
        thumb = new Texture2D(thumbTarget.width, thumbTarget.height, TextureFormat.RGB24, false);

        // model scale trigger setup
        scaleSync = gameObject.AddComponent<PhysicalFuncTrigger>();
        // The string must match the method name here exactly.
        scaleSync.changeFunc = "SetModelScale";
        scaleSync.Watch(modelScale);

        // model origin trigger setup
        originSync = gameObject.AddComponent<PhysicalFuncTrigger>();
        originSync.changeFunc = "SetModelOrigin";
        originSync.Watch(originPos);

        // physical controls setup
        if(modelScaleInput) {
            modelScaleInput.Watch(modelScale);
        }

        if(originPosInput) {
            originPosInput.Watch(originPos);
        }

        if(importSnapInput) {
            importSnapInput.Watch(importSnap);

            // import snap trigger setup
            importSnapSync = gameObject.AddComponent<PhysicalFuncTrigger>();
            // This trigger exists only when an import snap input is assigned; exportSnap has no
            // trigger and is read only when Export runs.
            importSnapSync.changeFunc = "SetSnapping";
            importSnapSync.Watch(importSnap);
        }

        if(exportSnapInput) {
            exportSnapInput.Watch(exportSnap);
        }

        // setup defaults
        modelOrigin = new GameObject().transform;
        modelOrigin.parent = buildPlatform;
        modelOrigin.localPosition = Vector3.zero;
        modelOrigin.localRotation = Quaternion.identity;

        // setup models
        float start = -(spacing * maxModels) * 0.5f;
        string path = SaveManager.GetUserDirPath(modelDir);
        Directory.CreateDirectory(path);
        DirectoryInfo dir = new DirectoryInfo(path);
        FileInfo[] files = dir.GetFiles("*", SearchOption.TopDirectoryOnly);
        // Newest files come first, so the maxModels most recently created loadable files are the
        // ones shown.
        Array.Sort<FileInfo>(files, delegate(FileInfo a, FileInfo b) { return b.CreationTime.CompareTo(a.CreationTime); });
        // i walks every file, but count only moves when a model loads, so skipped or failed files
        // leave no gap on the shelf.
        for(int i = 0, count = 0; i < files.Length && count < maxModels; i++) {

            string name = files[i].Name;
            string type = Path.GetExtension(name);
            if(loaders.ContainsKey(type)) {

                Capsule item = Instantiate(modelCapsulePrefab);
                item.path = files[i].FullName;
                item.transform.parent = capsuleShelf;
                item.transform.localPosition = new Vector3(start + (spacing * count), 0f, 0f);
                item.transform.localRotation = Quaternion.identity;
                item.transform.localScale = Vector3.one;

                try {
                    Transform modelInstance = loaders[type](files[i].FullName, material);
                    modelInstance.localPosition = Vector3.zero;
                    modelInstance.localRotation = Quaternion.identity;

                    item.SetContent(modelInstance);
                    // A second model with the same name makes Add throw, so the catch below
                    // destroys that capsule and its slot is reused.
                    models.Add(modelInstance.name, modelInstance);

                    Transform[] transforms = item.GetComponentsInChildren<Transform>();
                    foreach(Transform t in transforms) {
                        // The capsule and everything under it go on the "Toolbox" layer.
                        t.gameObject.layer = LayerMask.NameToLayer("Toolbox");
                    }

                    count++;
                }
                catch(Exception ex) {
                    Debug.Log(ex.Message + " " + ex.Source);
                    Destroy(item.gameObject);
                }
            }
        }
    }

    public void SetModelScale(float modelScale) {
        if(modelOrigin && modelRoot) {
            // The floor keeps the division safe. If max is 8 and maxModelSize is 4, a value of 2
            // gives a scale of 2 × 4 / 8 = 1, the model's own size.
            modelScale = Mathf.Max(0.001f, modelScale);
            modelOrigin.localScale = Vector3.one;
            Bounds bounds = Utils.GetTransformWorldBounds(modelOrigin, buildPlatform);
            float max = Mathf.Max(bounds.size.x, bounds.size.y, bounds.size.z);
            modelOrigin.localScale = Vector3.one * modelScale * (maxModelSize / max);
            bounds = Utils.GetTransformWorldBounds(modelOrigin, buildPlatform);
            // The platform shrinks only when the model is too large for maxBuildSize: with 50, a
            // centre distance of 20 and extents of 30 give 50 / 100 = 0.5; smaller models clamp to
            // 1.
            float buildScale = Mathf.Clamp01(maxBuildSize / ((bounds.center.magnitude + bounds.extents.magnitude) * 2f));
            Vector3 center = -bounds.center;
            center.x = 0f;
            // Only the height is moved: the platform rises by the model's lowest point so the
            // bottom sits level, and that offset is scaled along with the platform.
            center.y = -bounds.min.y;
            center.z = 0f;
            buildPlatform.localPosition = center * buildScale;
            buildPlatform.localScale = Vector3.one * buildScale;
        }
    }

    public void SetModelOrigin(float verticalPos) {
        if(modelOrigin && modelRoot) {
            Bounds bounds = Utils.GetTransformWorldBounds(modelRoot, modelOrigin);
            // verticalPos 0.5 centres the model on the origin, 0 raises it by extents.y so its
            // bottom sits there, and 1 puts its top there.
            modelRoot.localPosition = new Vector3(0f, modelRoot.localPosition.y - bounds.center.y + bounds.extents.y * (0.5f - verticalPos) * 2f, 0f);
            bounds = Utils.GetTransformWorldBounds(modelOrigin, buildPlatform);
            float buildScale = Mathf.Clamp01(maxBuildSize / ((bounds.center.magnitude + bounds.extents.magnitude) * 2f));
            Vector3 center = -bounds.center;
            center.x = 0f;
            center.y = -bounds.min.y;
            center.z = 0f;
            buildPlatform.localPosition = center * buildScale;
            buildPlatform.localScale = Vector3.one * buildScale;
        }
    }

    void SetUpModel(Transform modelRef) {
        if(modelRoot) {
            Destroy(modelRoot.gameObject);
        }

        // Reset first so the bounds below are measured without the previous model's platform
        // scale.
        buildPlatform.localScale = Vector3.one;

        modelOrigin.localPosition = Vector3.zero;
        // RefreshMeshes looks up the reference model by this name.
        modelOrigin.name = modelRef.name;

        modelRoot = Instantiate(modelRef);
        modelRoot.parent = modelOrigin;
        modelRoot.localPosition = Vector3.zero;
        modelRoot.localRotation = Quaternion.identity;

        Bounds bounds = Utils.GetTransformWorldBounds(modelRoot, modelRoot);
        float max = Mathf.Max(bounds.size.x, bounds.size.y, bounds.size.z);
        // This value makes SetModelScale give a scale of 1, so the clone starts at its own size.
        modelScale.Set(max / maxModelSize);

        bounds = Utils.GetTransformWorldBounds(modelRoot, modelOrigin);
        // This inverts SetModelOrigin's formula: a model whose bottom sits at the origin has
        // centre.y equal to extents.y, which gives 0.
        originPos.Set(0.5f - (bounds.center.y / bounds.extents.y) / 2f);

        // remove the prop while keeping the visible transform structure
        Destroy(modelRoot.GetComponent<Spawnable>());

        Transform[] transforms = modelRoot.GetComponentsInChildren<Transform>();
        foreach(Transform t in transforms) {
            Collider c = t.GetComponent<Collider>();
            if(c) { c.enabled = false; }
            // Each transform gets a MeshCollider; only transforms whose names lack "_SubMesh" also
            // become kinematic rigidbodies with a StaticGrabbable that snaps to buildPlatform.
            t.gameObject.AddComponent<MeshCollider>();
            if(!t.name.Contains("_SubMesh")) {
                Rigidbody r = t.GetComponent<Rigidbody>();
                if(!r) { r = t.gameObject.AddComponent<Rigidbody>(); }
                r.isKinematic = true;
                StaticGrabbable g = t.GetComponent<StaticGrabbable>();
                if(!g) { g = t.gameObject.AddComponent<StaticGrabbable>(); }
                g.enableLocking = false;
                g.enableSnapping = importSnap == 1f;
                g.snapDis = 5f;
                g.snapRot = 15f;
                g.snappingParent = buildPlatform;
            }
        }
    }

    public void SetSnapping(float value) {
        // Only exactly 0 or 1 changes anything; values in between are ignored.
        if(value == 0 || value == 1) {
            bool snap = value == 1;
            if(modelRoot) {
                StaticGrabbable[] grabbables = modelRoot.GetComponentsInChildren<StaticGrabbable>();
                foreach(StaticGrabbable g in grabbables) {
                    g.enableSnapping = snap;
                }
            }
        }
    }

    void OnTriggerEnter(Collider collider) {
        // Trigger colliders are ignored, so only solid objects entering start an edit.
        if(!collider.isTrigger) {

            Capsule capsule = collider.GetComponentInParent<Capsule>();
            Spawnable spawnable = collider.GetComponentInParent<Spawnable>();
            if(capsule || (spawnable && spawnable.enabled)) {

                Transform modelRef = null;
                modelName = System.Guid.NewGuid().ToString(); // just generate a new name by default
                update = false;

                if(capsule && capsule.content) { // modelCapsule contains a model
                    Destroy(capsule.GetComponent<FixedJoint>());
                    modelRef = capsule.content;
                }
                else if(spawnable && spawnable.enabled && !spawnable.snapped && spawnable.editable) { // model object
                    // Disabling it stops later contacts from this object in the same frame from
                    // passing the check above.
                    spawnable.enabled = false;
                    if(spawnable.custom) {
                        modelRef = spawnable.transform.GetChild(0);
                        modelName = spawnable.spawnableName;
                        update = true;
                    }
                    else {
                        modelRef = spawnable.transform;
                    }
                    // Destroy is deferred to the end of the frame, so modelRef still exists when
                    // SetUpModel clones it below.
                    Destroy(spawnable.gameObject);
                }

                if(modelRef) {
                    SetUpModel(modelRef);
                }
            }
        }
    }

    public void RefreshMeshes() {

        // Requires a loaded model; modelRoot must be set before this is called.
        // modelRoot is a clone; modelOrigin carries the loaded model's own name.
        if(models.ContainsKey(modelOrigin.name)) {

            Transform modelRef = models[modelOrigin.name];
            MeshFilter[] filters = modelRoot.GetComponentsInChildren<MeshFilter>();
            List<MeshFilter> referenceFilters = new List<MeshFilter>(modelRef.GetComponentsInChildren<MeshFilter>());
            foreach(MeshFilter filter in filters) {
                Mesh targetMesh = filter.mesh;

                // Meshes are paired by MeshFilter name, taking the first match; a filter with no
                // match keeps its mesh.
                MeshFilter referenceFilter = referenceFilters.Find(f => f.name == filter.name);
                if(referenceFilter) {
                    Mesh refMesh = referenceFilter.mesh;

                    targetMesh.vertices = refMesh.vertices;
                    targetMesh.normals = refMesh.normals;
                    targetMesh.colors = refMesh.colors;
                    targetMesh.uv = refMesh.uv;
                    targetMesh.uv2 = refMesh.uv2;
                    targetMesh.uv3 = refMesh.uv3;
                    targetMesh.uv4 = refMesh.uv4;
                    targetMesh.triangles = refMesh.triangles;
                }
            }
        }
    }

    private SaveDictionary SerializeTransform(Transform current) {

        SaveDictionary transformDict = new SaveDictionary(false);
        transformDict.Add("n", current.name);
        transformDict.Add("p", current.localPosition);
        transformDict.Add("r", current.localRotation);
        transformDict.Add("s", current.localScale);
        // The count includes current itself and, with the default overload, only active
        // transforms.
        Transform[] transforms = current.GetComponentsInChildren<Transform>();
        // Small hierarchies are stored node by node; more than ten transforms, counting current
        // itself, are merged into one mesh to keep the save flat.
        if(transforms.Length <= 10) {

            MeshRenderer meshRenderer = current.GetComponent<MeshRenderer>();
            if(meshRenderer) {

                MeshFilter meshFilter = current.GetComponent<MeshFilter>();
                Mesh mesh = meshFilter.mesh;

                SaveDictionary renderDict = new SaveDictionary(true);
                renderDict.Add("verts", Utils.FlattenVectorArray(mesh.vertices));
                renderDict.Add("norms", Utils.FlattenVectorArray(mesh.normals));
                renderDict.Add("tris", mesh.triangles);
                renderDict.Add("colors", Utils.FlattenVectorArray(mesh.colors));
                renderDict.Add("uv1", Utils.FlattenVectorArray(mesh.uv));
                renderDict.Add("uv2", Utils.FlattenVectorArray(mesh.uv2));
                renderDict.Add("uv3", Utils.FlattenVectorArray(mesh.uv3));
                renderDict.Add("uv4", Utils.FlattenVectorArray(mesh.uv4));
                transformDict.Add("mesh", renderDict);
            }

            SaveDictionary childDicts = new SaveDictionary(false);
            // Each child has fewer transforms than its parent, so once a node is at ten or fewer
            // the recursion never reaches the merged branch.
            foreach(Transform t in current) {
                childDicts.Add(SerializeTransform(t));
            }
            transformDict.Add("children", childDicts);
        }
        else {
            List<Vector3> combinedVertices = new List<Vector3>();
            List<Vector3> combinedNormals = new List<Vector3>();
            List<int> combinedTriangles = new List<int>();
            List<Color> combinedColors = new List<Color>();
            List<Vector2> combinedUV1 = new List<Vector2>();
            List<Vector2> combinedUV2 = new List<Vector2>();
            List<Vector2> combinedUV3 = new List<Vector2>();
            List<Vector2> combinedUV4 = new List<Vector2>();
            foreach(Transform t in transforms) {
                Renderer renderer = t.GetComponent<Renderer>();
                if(renderer) {
                    MeshFilter meshFilter = t.GetComponent<MeshFilter>();
                    Mesh mesh = meshFilter.mesh;

                    int currentIndex = combinedVertices.Count;

                    Vector3[] verts = mesh.vertices;
                    foreach(Vector3 v in verts) {
                        // Each vertex goes through world space into current's local space, so the
                        // merged mesh keeps each part's placement.
                        combinedVertices.Add(current.InverseTransformPoint(t.TransformPoint(v)));
                    }

                    Vector3[] norms = mesh.normals;
                    foreach(Vector3 n in norms) {
                        combinedNormals.Add(current.InverseTransformDirection(t.TransformDirection(n)));
                    }

                    int[] tris = mesh.triangles;
                    foreach(int i in tris) {
                        // Indices are shifted by the vertices already added: after a 4-vertex
                        // mesh, index 2 of the next mesh becomes 6.
                        combinedTriangles.Add(currentIndex + i);
                    }

                    // Colour and UV lists are kept in step with the vertex list once any mesh has
                    // them: meshes without them get white and zero.
                    AddInStep(combinedColors, mesh.colors, currentIndex, verts.Length, Color.white);
                    AddInStep(combinedUV1, mesh.uv, currentIndex, verts.Length, Vector2.zero);
                    AddInStep(combinedUV2, mesh.uv2, currentIndex, verts.Length, Vector2.zero);
                    AddInStep(combinedUV3, mesh.uv3, currentIndex, verts.Length, Vector2.zero);
                    AddInStep(combinedUV4, mesh.uv4, currentIndex, verts.Length, Vector2.zero);
                }
            }

            SaveDictionary renderDict = new SaveDictionary(true);
            renderDict.Add("verts", Utils.FlattenVectorArray(combinedVertices.ToArray()));
            renderDict.Add("norms", Utils.FlattenVectorArray(combinedNormals.ToArray()));
            renderDict.Add("tris", combinedTriangles.ToArray());
            renderDict.Add("colors", Utils.FlattenVectorArray(combinedColors.ToArray()));
            renderDict.Add("uv1", Utils.FlattenVectorArray(combinedUV1.ToArray()));
            renderDict.Add("uv2", Utils.FlattenVectorArray(combinedUV2.ToArray()));
            renderDict.Add("uv3", Utils.FlattenVectorArray(combinedUV3.ToArray()));
            renderDict.Add("uv4", Utils.FlattenVectorArray(combinedUV4.ToArray()));
            transformDict.Add("mesh", renderDict);
        }
        return transformDict;
    }

    // Appends a mesh's values, whose vertices start at start, to list; a mesh without them adds count
    // fills, as do the meshes before start once a later one has them. A list no mesh fills stays empty.
    static void AddInStep<T>(List<T> list, T[] values, int start, int count, T fill) {
        // Example: A has 4 vertices and no colours, so it adds nothing; B has 3 with colours, so 4
        // whites come first, then its 3; C has 2 without, adding 2 whites for 9 in all.
        if(values.Length == 0 && list.Count == 0) { return; }
        while(list.Count < start) { list.Add(fill); }
        for(int i = 0; i < count; i++) { list.Add(values.Length > 0 ? values[i] : fill); }
    }

    public void Export() {

        string exportPath = SaveManager.GetUserDirPath(workshopDir + modelName + workshopExtension);

        // setup object to capture
        Bounds b = Utils.GetTransformWorldBounds(modelOrigin);
        float size = b.extents.magnitude;
        float distance = Vector3.Distance(thumbCamera.transform.position, modelOrigin.position);
        // The field of view just fits a sphere of radius size: a radius of 5 at a distance of 5
        // gives 2 × 45° = 90°.
        thumbCamera.fieldOfView = Mathf.Atan2(size, distance) * Mathf.Rad2Deg * 2f;
        thumbCamera.transform.LookAt(b.center, thumbCamera.transform.parent.up);

        // capture thumbnail
        thumbCamera.Render();
        RenderTexture.active = thumbTarget;
        // Reads what thumbCamera just rendered into thumbTarget; the active render texture is
        // reset right after.
        thumb.ReadPixels(new Rect(0, 0, thumbWidth, thumbHeight), 0, 0);
        RenderTexture.active = null;
        // Pixels are copied out on the main thread; the worker below only receives plain bytes and
        // the SaveDictionary.
        byte[] bytes = thumb.GetRawTextureData();

        SaveDictionary spawnData = new SaveDictionary(false);

        spawnData.Add("name", modelName);
        spawnData.Add("snap", true);
        spawnData.Add("snapOver", false);
        spawnData.Add("useGrid", exportSnap == 1f);
        spawnData.Add("scenery", true);

        SaveDictionary modelDicts = new SaveDictionary(false);
        modelDicts.Add(SerializeTransform(modelOrigin));
        spawnData.Add("models", modelDicts);

        // The item is added to the inventory right away, before the worker has written the file.
        if(Inventory.instance) {
            Inventory.instance.AddWorkshopItem(spawnData, workshopDir, true);
        }

        BackgroundWorker bw = new BackgroundWorker();
        bw.DoWork += delegate (object o, DoWorkEventArgs args) {
            // The image is written first, then the save data goes to the same path with
            // workshopMarker.
            Utils.SaveImageThreadSafe(exportPath, bytes, thumbWidth, thumbHeight);
            SaveDictionary.SaveToFile(spawnData, exportPath, true, true, workshopMarker);
        };
        bw.RunWorkerAsync();
    }

    public static void DeleteWorkshopItem(string modelName) {

        string exportPath = SaveManager.GetUserDirPath(workshopDir + modelName + workshopExtension);

        // The inventory entry is removed before the file is deleted; a failed delete is only
        // logged.
        Inventory.instance.RemoveWorkshopItem(modelName);
        try {
            File.Delete(exportPath);
        }
        catch(Exception e) {
            Debug.Log(e.Message);
        }
    }

    public static void DeleteModel(Capsule capsule) {
        try {
            File.Delete(capsule.path);
        }
        catch(Exception e) {
            Debug.Log(e.Message);
        }
        // The capsule is destroyed whether or not the file delete succeeded.
        Destroy(capsule.gameObject);
    }

    public void Upload() {
    }

    public void Hide() {
        // Hide always takes effect; Show respects manuallyHidden.
        hideable.gameObject.SetActive(false);
    }

    public void Show() {
        if(!manuallyHidden) {
            hideable.gameObject.SetActive(true);
        }
    }

    public void ManualHide() {
        manuallyHidden = true;
        Hide();
    }

    public void ManualShow() {
        manuallyHidden = false;
        Show();
    }

    public void OnSceneLoaded(Scene scene, LoadSceneMode mode) {
        // Each scene load hides the editor until ManualShow is called.
        ManualHide();
    }

}
