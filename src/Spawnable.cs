/*
 * Manages a placeable physics object that tracks the WorldGrid objects it touches, freezes as
 * kinematic when snapped, holds per-part paints, animates its appearance and removal, and converts
 * itself to and from SaveDictionary data for saves and multiplayer. Start caches the Rigidbody,
 * adds a small origin trigger, builds the snap vertex cache shared by instances with the same
 * spawnableName, and registers with MultiplayerManager. SetGrid and ClearGrid keep per-grid
 * collider counts that choose the current grid and parent, and losing the last grid thaws the
 * object. Collisions record touching bodies and request snapping; UnSnap, Grab and OnDestroy undo
 * those links.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Collections;

public class Spawnable : MonoBehaviour
{
    /// <summary>
    /// Of these, only scenery is read here: Start swaps snapRot for the 45-degree scenerySnapRot
    /// when it is set.
    /// </summary>
    public bool snapOver, scenery, editable;

    /// <summary>
    /// Not serialized, so each instance starts with it null and UpdateSpawnableName derives it from
    /// the GameObject name; it keys the static snappableVerts and snappableMinMax caches and is
    /// saved as "n".
    /// </summary>
    [System.NonSerialized]
    public string spawnableName;

    /// <summary>
    /// Set from GetInstanceID in Start but overwritten by FromPropDict with the saved value; it is
    /// the key under which this object is stored in a grid's spawns.
    /// </summary>
    public int instanceID;

    [Header("Spawnable Properties")]
    public bool snap = true;
    public bool custom, useGrid = true;

    /// <summary>
    /// The grid currently used for snapping and parenting; SetGrid and ClearGrid prefer the first
    /// grid reached by the origin collider.
    /// </summary>
    public WorldGrid grid;

    /// <summary>
    /// snapped is set by Freeze and cleared by Thaw; the popping flags are set by the PopIn and
    /// PopOut coroutines.
    /// </summary>
    public bool snapped, poppingIn, poppingOut, excludeFromDemo;

    public bool useUpdateReliable;

    /// <summary>
    /// Made non-convex by Freeze and convex again by Thaw, since Unity only lets a non-kinematic
    /// Rigidbody use convex mesh colliders.
    /// </summary>
    public List<MeshCollider> concaveColliders = new List<MeshCollider>();

    float sleepTimer;
    /// <summary>
    /// Thresholds for Sleeping: seconds of accumulated stillness, largest move between calls, and
    /// largest turn in degrees.
    /// </summary>
    float sleepTime = 0.25f, sleepDis = 0.1f, sleepAng = 0.5f;

    public bool overrideSnapValues;
    /// <summary>
    /// snapRot is replaced in Start for scenery pieces, so the set value only holds for other
    /// pieces.
    /// </summary>
    public float snapDis = 5f, snapRot = 90f;

    float scenerySnapRot = 45f;

    /// <summary>
    /// Child transforms whose local pose is saved and sent under "st" and matched back by transform
    /// name, so their names must differ.
    /// </summary>
    public Transform[] saveTransforms;

    Vector3 oldSleepPos = Vector3.zero;
    Quaternion oldSleepRot = Quaternion.identity;

    public Rigidbody body;

    /// <summary>
    /// Small trigger sphere added in Start when none is assigned; SetGrid treats a registration
    /// through it as the object's origin being inside that grid.
    /// </summary>
    public SphereCollider originCollider;

    /// <summary>
    /// Grids that contain the origin collider, in registration order; the first entry becomes the
    /// current grid.
    /// </summary>
    List<WorldGrid> grids = new List<WorldGrid> ();

    /// <summary>
    /// Counts how many of this object's colliders are registered with one grid; the entry is
    /// dropped when the count returns to zero.
    /// </summary>
    class GridCounter : System.IEquatable<GridCounter>
    {
        public WorldGrid grid;
        public Transform parent;
        public int count;

        public GridCounter (WorldGrid grid, Transform parent)
        {
            this.grid = grid;
            this.parent = parent;
        }

        /// <summary>
        /// Equality looks only at the grid, so two counters for the same grid are equal whatever
        /// their counts.
        /// </summary>
        public bool Equals (GridCounter other)
        {
            return other.grid == grid;
        }
        public override int GetHashCode ()
        {
            return grid.gameObject.GetHashCode();
        }

        /// <summary>
        /// Both operators change the counter in place and return the same instance, so counter++ on
        /// a local variable still updates the entry held in gridCounters.
        /// </summary>
        public static GridCounter operator ++ (GridCounter counter)
        {
            counter.count++;
            return counter;
        }
        public static GridCounter operator -- (GridCounter counter)
        {
            counter.count--;
            return counter;
        }
    }

    List<GridCounter> gridCounters = new List<GridCounter> ();

    /// <summary>
    /// Rigidbodies this object has collided with and not yet left, capped at maxBodies with the
    /// oldest dropped first; UnSnap uses it to unlink neighbours.
    /// </summary>
    public List<Rigidbody> bodies = new List<Rigidbody> ();
    List<List<GameObject>> boundCells;

    const int maxBodies = 10;

    /// <summary>
    /// Shared across all instances and keyed by spawnableName, so each kind of piece computes its
    /// snap points once. The lists hold root-local vertices pulled toward their mesh centre and
    /// merged in the XZ plane; the min/max pair holds the unmoved bounds.
    /// </summary>
    public static Dictionary<string, List<Vector3>> snappableVerts = new Dictionary<string, List<Vector3>> ();
    public static Dictionary<string, Vector3[]> snappableMinMax = new Dictionary<string, Vector3[]> ();

    /// <summary>
    /// A vertex 1 unit from its mesh centre ends up 0.9 units from it.
    /// </summary>
    static float snappableVertScale = 0.9f;

    protected SaveDictionary materials = new SaveDictionary (false);

    List<Vector2> materialKeys = new List<Vector2> ();

    public List<Paint> paints = new List<Paint> ();

    /// <summary>
    /// Looked up once and cached, so PhysicalInputSync components added later are not seen.
    /// </summary>
    PhysicalInputSync[] _syncs;
    PhysicalInputSync[] syncs
    {
        get
        {
            if (_syncs == null)
            {
                _syncs = GetComponents<PhysicalInputSync> ();
            }
            return _syncs;
        }
    }

    public int syncCount {get {return syncs.Length;}}

    /// <summary>
    /// PopIn and PopOut multiply it by the animation progress and set it back at the end.
    /// </summary>
    public Vector3 initScale;

    /// <summary>
    /// popIn is kept so StartPopOut can stop a spawn animation that is still running.
    /// </summary>
    IEnumerator popIn, popOut;

    public virtual void Start ()
    {
        // Unity's runtime instance id; loading a save replaces it through FromPropDict.
        instanceID = GetInstanceID ();
        // initScale is captured on the first Start only, so a later Start during a pop animation
        // keeps the full scale that the animations scale from.
        if (!body)
        {
            body = GetComponent<Rigidbody> ();
        }
        if (initScale == Vector3.zero)
        {
            initScale = transform.localScale;
        }
        // The 0.1-radius trigger marks the object's origin for grid membership without pushing
        // other bodies.
        if (!originCollider)
        {
            originCollider = gameObject.AddComponent<SphereCollider> ();
            originCollider.radius = 0.1f;
            originCollider.isTrigger = true;
        }
        // Scenery always uses 45 degrees here, whatever snapRot was set to.
        snapRot = scenery? scenerySnapRot : snapRot;
        UpdateSpawnableName();
        // Builds the shared snap cache only if no instance with this name has done so yet.
        UpdateVertList();
        MultiplayerManager.AddSpawn(this);
    }

    /// <summary>
    /// Runs only while the name is null or empty, so an assigned name is kept. It cuts the
    /// GameObject name at the first space, or else at the first '(': "Wall (3)" gives "Wall",
    /// "Wall(Clone)" gives "Wall", and "Wall" stays unchanged.
    /// </summary>
    public void UpdateSpawnableName ()
    {
        if (spawnableName == null || spawnableName == string.Empty)
        {
            spawnableName = name;
            int index = spawnableName.IndexOf (' ');
            if (index == -1)
            {
                index = spawnableName.IndexOf ('(');
            }
            if (index != -1)
            {
                spawnableName = spawnableName.Substring (0, index);
            }
        }
    }

    /// <summary>
    /// Passing update as true discards the cached entries for this name and rebuilds them from this
    /// instance's meshes; otherwise an existing entry is reused as is.
    /// </summary>
    public void UpdateVertList (bool update = false)
    {
        UpdateSpawnableName ();
        if (update)
        {
            snappableVerts.Remove (spawnableName);
            snappableMinMax.Remove (spawnableName);
        }

        if (!snappableVerts.ContainsKey (spawnableName))
        {
            List<Vector3> tSnappableVerts = new List<Vector3>();
            // The list goes into the cache before it is filled, so the entry exists even when snap
            // is false, staying empty with zero bounds.
            snappableVerts.Add(spawnableName, tSnappableVerts);
            // Bounds start at the origin, so they always contain the root pivot: vertices with x
            // from 1 to 3 give min.x 0 and max.x 3.
            Vector3 min = new Vector3 ();
            Vector3 max = new Vector3 ();
            if (snap)
            {
                MeshFilter [] filters = GetComponentsInChildren<MeshFilter> ();
                foreach (MeshFilter filter in filters)
                {
                    Mesh mesh = filter.sharedMesh;
                    if (mesh)
                    {
                        Vector3 meshCenter = mesh.bounds.center;
                        Vector3[] meshVertices = mesh.vertices;
                        foreach (Vector3 vertex in meshVertices)
                        {
                            // Each vertex is moved 10% toward its mesh's bounds centre, then taken
                            // from the child's local space through world space into this root's
                            // local space; bounds use the unmoved vertex.
                            Vector3 scaledVertex = (vertex - meshCenter) * snappableVertScale + meshCenter;
                            tSnappableVerts.Add (transform.InverseTransformPoint (filter.transform.TransformPoint (scaledVertex)));
                            Vector3 vertPos = transform.InverseTransformPoint (filter.transform.TransformPoint (vertex));
                            min = Vector3.Min (min, vertPos);
                            max = Vector3.Max (max, vertPos);
                        }
                    }
                }
                // Merges snap points that share a column: every later point whose squared XZ
                // distance to point i is under 2 is removed and point i keeps the lower y. For
                // example (0,5,0) absorbs (1,2,0), squared distance 1, and becomes (0,2,0), while
                // (1,2,1) is kept because its squared distance is exactly 2. The pass is quadratic
                // in vertex count.
                for (int i = 0; i < tSnappableVerts.Count; i++)
                {
                    Vector3 svI = tSnappableVerts[i];
                    int j = i + 1;
                    while (j < tSnappableVerts.Count)
                    {
                        Vector3 svJ = tSnappableVerts[j];
                        float dx = Mathf.Abs (svJ.x - svI.x), dz = Mathf.Abs (svJ.z - svI.z);
                        float dist = dx * dx + dz * dz;
                        if (dist < 2f)
                        {
                            svI.y = Mathf.Min (svI.y, svJ.y);
                            tSnappableVerts.RemoveAt (j);
                        }
                        else
                        {
                            j++;
                        }
                    }
                    // Vector3 is a struct, so the lowered copy must be written back into the list.
                    tSnappableVerts[i] = svI;
                }
            }
            Vector3[] tMinMax = { min, max };
            snappableMinMax.Add(spawnableName, tMinMax);
        }
    }

    public void SetParent (Transform parent)
    {
        transform.parent = parent;
    }

    /// <summary>
    /// Each call adds one to that grid's count. A registration through the origin collider makes
    /// the first grid in grids current, so if the origin enters A and then B, A stays current;
    /// other colliders only set a grid when none is set. The object is then stored in the grid's
    /// spawns and moved under the grid unless its parent is something other than a grid.
    /// </summary>
    public void SetGrid (WorldGrid grid, Collider collider)
    {
        GridCounter counter = gridCounters.Find (x => x.grid == grid);
        if (counter == null)
        {
            counter = new GridCounter (grid, grid.transform);
            gridCounters.Add (counter);
        }
        counter++;
        if (collider == originCollider)
        {
            if (!grids.Contains (grid))
            {
                grids.Add (grid);
            }
            this.grid = grids[0];

        }
        else if (!this.grid)
        {
            this.grid = grid;
        }
        this.grid.spawns[instanceID] = this;
        if (!transform.parent || transform.parent.GetComponent<WorldGrid> ())
        {
            SetParent (this.grid.transform);
        }
    }
    /// <summary>
    /// Reverses one SetGrid call. The grid's spawns entry is removed when its count reaches zero,
    /// or at once when the origin collider left. A remaining grid then becomes current, origin
    /// grids first, and the object is reparented to it and unsnapped; with none left it leaves the
    /// old grid's hierarchy and thaws. Returns the resulting grid or null; a grid never registered
    /// changes nothing.
    /// </summary>
    public WorldGrid ClearGrid (WorldGrid grid, Collider collider)
    {
        GridCounter counter = gridCounters.Find (x => x.grid == grid);
        if (counter != null)
        {
            counter--;
            if (counter.count == 0)
            {
                gridCounters.Remove (counter);
                grid.spawns.Remove (instanceID);
            }
            if (collider == originCollider)
            {
                grids.Remove (grid);
                grid.spawns.Remove (instanceID);
            }
            if (grids.Count > 0 || gridCounters.Count > 0)
            {
                if (grids.Count > 0)
                {
                    this.grid = grids[0];
                }
                else if (gridCounters.Count > 0)
                {
                    this.grid = gridCounters[0].grid;
                }
                if (!transform.parent || transform.parent.GetComponent<WorldGrid> ())
                {
                    SetParent (this.grid.transform);
                }
                UnSnap ();
            }
            else
            {
                if (transform.parent == this.grid.transform)
                {
                    SetParent (null);
                }
                this.grid = null;
                Thaw ();
            }
        }
        return this.grid;
    }

    /// <summary>
    /// Forgets every registration at once without decrementing counts, removing spawns entries or
    /// thawing.
    /// </summary>
    public void ClearGrids ()
    {
        grids.Clear ();
        gridCounters.Clear ();
        if (grid && transform.parent == grid.transform)
        {
            SetParent (null);
        }
        grid = null;
    }

    /// <summary>
    /// Each call compares the local pose with the pose from the previous call. A move over 0.1
    /// resets the timer, a turn over 0.5 degrees only pauses it, and once 0.25 s of still calls add
    /// up it returns true; at 60 frames per second that takes about 15 still calls.
    /// </summary>
    public bool Sleeping ()
    {
        if (!body)
        {
            body = GetComponent<Rigidbody> ();
        }
        Vector3 pos = transform.localPosition;
        Quaternion rot = transform.localRotation;
        float dis = (pos - oldSleepPos).magnitude;
        float ang = Quaternion.Angle (rot, oldSleepRot);
        oldSleepPos = pos;
        oldSleepRot = rot;
        if (dis > sleepDis)
        {
            sleepTimer = 0f;
            return false;
        }
        else
        {
            if (ang <= sleepAng)
            {
                sleepTimer += Time.deltaTime;
            }
            if (sleepTimer >= sleepTime)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Also invoked by name from FromPropDict, so its name and empty parameter list are relied on.
    /// </summary>
    public void Snap ()
    {
        if (grid)
        {
            grid.Snap (this, null);
        }
    }

    /// <summary>
    /// Does nothing unless the object snaps and has a grid. Otherwise the grid unsnaps it,
    /// destroyed bodies are dropped, and this body is removed from every touching Spawnable's list
    /// before this list is cleared, so neither side keeps the link.
    /// </summary>
    public void UnSnap ()
    {
        if (snap && grid)
        {
            grid.UnSnap (this, boundCells);
            bodies.RemoveAll (item => item == null);
            foreach (Rigidbody body in bodies)
            {
                Spawnable spawn = body.GetComponent<Spawnable> ();
                if (spawn)
                {
                    spawn.RemoveBody (this.body);
                }
            }
            bodies.Clear ();
        }
    }

    /// <summary>
    /// The pose is applied only while the body is still dynamic, so freezing an already kinematic
    /// body keeps its current pose.
    /// </summary>
    public void Freeze (Vector3 position, Quaternion rotation)
    {
        if (!body.isKinematic)
        {
            transform.localPosition = position;
            transform.localRotation = rotation;
        }
        if (!body)
        {
            body = GetComponent<Rigidbody> ();
        }
        body.isKinematic = true;

        // Disabled colliders are left as they are.
        foreach (MeshCollider meshCollider in concaveColliders)
        {
            if (meshCollider.enabled)
            {
                meshCollider.convex = false;
            }
        }

        snapped = true;
        // Marks it inactive in MultiplayerManager; Thaw marks it active again.
        MultiplayerManager.SetInactive (this);
    }

    /// <summary>
    /// Has no effect when snap is false, so such pieces are never unfrozen here.
    /// </summary>
    public virtual void Thaw ()
    {
        if (snap)
        {
            foreach (MeshCollider meshCollider in concaveColliders)
            {
                if (meshCollider && meshCollider.enabled)
                {
                    meshCollider.convex = true;
                }
            }

            if (body)
            {
                body.isKinematic = false;
            }
            snapped = false;
            MultiplayerManager.SetActive (this);
        }
    }

    protected virtual void OnDestroy ()
    {
        // Unsnapping first removes this body from neighbours' lists before the multiplayer
        // registration is dropped.
        UnSnap ();
        MultiplayerManager.RemoveSpawn (this);
    }

    void OnCollisionEnter (Collision collision)
    {
        if (collision.rigidbody)
        {
            bodies.Add (collision.rigidbody);
            if (bodies.Count > maxBodies)
            {
                // Keeps the newest ten: an eleventh body removes the one at index 0.
                bodies.RemoveRange (0, bodies.Count - maxBodies);
            }
            // Only a dynamic, snappable object with a grid asks the grid to snap on impact.
            if (snap && grid && body && !body.isKinematic)
            {
                grid.Snap (this, collision);
            }
        }
    }
    void OnCollisionExit (Collision collision)
    {
        if (collision.rigidbody)
        {
            bodies.Remove (collision.rigidbody);
        }
    }

    /// <summary>
    /// Unity calls this when a joint on this object breaks; Release turns child collisions back on.
    /// </summary>
    void OnJointBreak (float force)
    {
        Release ();
    }

    public void RemoveBody (Rigidbody rb)
    {
        bodies.RemoveAll (x => x == rb);
    }

    /// <summary>
    /// Builds a name from the ancestors between go and this root, joined without separators: "Door"
    /// under "Frame" under the root gives "FrameDoor". The walk stops at the root or after 100
    /// ancestors. Paints and renderers are matched by this name.
    /// </summary>
    protected virtual string ObjectName (GameObject go)
    {
        string name = go.name;
        Transform trans = go.transform.parent;
        for (int count = 0; count < 100 && trans && trans != transform; trans = trans.parent, count++)
        {
            name = trans.name + name;
        }
        return name;
    }

    public void SetRendererMaterial (Material mat)
    {
        Renderer[] renderers = GetComponentsInChildren<Renderer> ();
        for (int i = 0; i < renderers.Length; i++)
        {
            renderers[i].sharedMaterial = mat;
        }
    }

    /// <summary>
    /// A paint is found by object name and u coordinate only, so a second colour at the same u
    /// replaces the first. Afterwards the grid's batched copy is refreshed and
    /// MultiplayerManager.UpdateOnce is called.
    /// </summary>
    public virtual void SetMaterial (GameObject go, Vector2 uv, Color color, float metallic, float gloss, float translucency, float emission)
    {
        string name = ObjectName (go);
        Paint paint = paints.Find (p => p.name == name && p.u == uv.x);
        if (!paint)
        {
            paint = new Paint (name, uv, color, metallic, gloss, translucency, emission);
            paints.Add (paint);
        }
        else
        {
            paint.Update (color, metallic, gloss, translucency, emission);
        }
        if (grid)
        {
            grid.UpdateBatchedSpawnable (this);
        }

        MultiplayerManager.UpdateOnce(this);
    }
    /// <summary>
    /// Same matching per incoming paint, but unmatched paints are added as the given objects, the
    /// grid refresh runs once per paint, and MultiplayerManager.UpdateOnce is not called.
    /// </summary>
    public virtual void SetMaterial (GameObject go, List<Paint> newPaints)
    {
        string name = ObjectName (go);
        for (int i = 0; i < newPaints.Count; i++)
        {
            Paint newPaint = newPaints[i];
            Paint paint = paints.Find (p => p.name == name && p.u == newPaint.u);
            if (!paint)
            {
                paints.Add (newPaint);
            }
            else
            {
                paint.Update (newPaint);
            }
            if (grid)
            {
                grid.UpdateBatchedSpawnable (this);
            }
        }
    }

    protected virtual void ApplyPaint (SaveDictionary props)
    {
        // Paints only when the dictionary has a "paints" entry; otherwise renderers stay as they
        // are.
        SaveDictionary paintList = props.Get<SaveDictionary> ("paints");
        if (paintList)
        {
            Renderer[] renderers = GetComponentsInChildren<Renderer> ();
            ApplyPaint (paintList, renderers);
        }
    }
    protected virtual void ApplyPaint (SaveDictionary paintList, Renderer[] renderers)
    {
        if (paintList)
        {
            // Entries may be Paint objects or nested SaveDictionaries turned into paints; they are
            // grouped by target object name.
            Dictionary<string, List<Paint>> paintDict = new Dictionary<string, List<Paint>> ();
            for (int i = 0; i < paintList.Count; i++)
            {
                Paint paint = paintList.Get<Paint> (i);
                if (!paint)
                {
                    paint = new Paint (paintList.Get<SaveDictionary> (i));
                }
                if (paint)
                {
                    if (!paintDict.ContainsKey (paint.name))
                    {
                        paintDict.Add (paint.name, new List<Paint> ());
                    }
                    paintDict[paint.name].Add (paint);
                }
            }
            Dictionary<string, Renderer> rendererDict = new Dictionary<string, Renderer> ();
            foreach (Renderer rend in renderers)
            {
                // Renderers that belong to a nested Spawnable are skipped.
                Spawnable mySpawn = rend.GetComponentInParent<Spawnable> ();
                if (mySpawn == this)
                {
                    string name = ObjectName (rend.gameObject);
                    // The first renderer per name is painted; later ones with the same name are
                    // logged and left unpainted.
                    if (!rendererDict.ContainsKey (name))
                    {
                        rendererDict.Add (name, rend);
                        if (paintDict.ContainsKey (name))
                        {
                            Airbrush.PaintMesh (rend, paintDict[name]);
                        }
                    }
                    else
                    {
                        Debug.LogWarning (gameObject.name + " has mutltiple children with the same name.");
                    }
                }
            }
        }
    }

    /// <summary>
    /// Detaches from all grids and, when the root body still detects collisions, turns them off on
    /// every child Rigidbody. Returns true in every case here.
    /// </summary>
    public virtual bool Grab (Collider collider)
    {
        UnSnap ();
        ClearGrids ();
        if (body && body.detectCollisions)
        {
            Rigidbody[] bodies = GetComponentsInChildren<Rigidbody> ();
            foreach (Rigidbody rb in bodies)
            {
                rb.detectCollisions = false;
            }
        }
        return true;
    }

    /// <summary>
    /// Turns child collisions back on only when the root body has them off, mirroring Grab.
    /// </summary>
    public virtual void Release ()
    {
        if (body && !body.detectCollisions)
        {
            Rigidbody[] bodies = GetComponentsInChildren<Rigidbody> ();
            foreach (Rigidbody rb in bodies)
            {
                rb.detectCollisions = true;
            }
        }
    }

    public virtual void PreCopy ()
    {
    }
    public virtual void PostCopy ()
    {
    }
    public virtual void Activate (Hand hand) { }

    /// <summary>
    /// The stored handle lets StartPopOut stop this animation.
    /// </summary>
    public void StartPopIn (float popTime = 0.25f)
    {
        popIn = PopIn (popTime);
        StartCoroutine (popIn);
    }
    public virtual IEnumerator PopIn (float popTime = 0.25f)
    {
        poppingOut = false;
        // With snapped batching or a multiplayer connection the coroutine ends at once without
        // touching scale or pose.
        if(!SnappedBatch.snappedBatchingEnabled && !MultiplayerManager.connected)
        {
            poppingIn = true;

            // Dynamic pieces are those that neither snap nor are WorldSpawnable; their bodies are
            // held kinematic during the pop.
            bool nonKinematic = (!snap && !(this is WorldSpawnable));
            float nkDelay = 0.5f;

            float initTime = Time.time;
            float progress = 0f;

            float minScale = 0.001f;
            float scale = 0f;

            Vector3 initPos = transform.localPosition;
            // The offset direction is the object's up in parent space, because it is added to the
            // local position; without a parent it is world down.
            Vector3 up = transform.parent? 
                transform.parent.InverseTransformDirection(transform.up) : -Vector3.up;

            List<Rigidbody> nkBodies = new List<Rigidbody>(GetComponentsInChildren<Rigidbody>());
            // Only bodies that were dynamic are collected, so kinematic ones stay kinematic
            // afterwards.
            nkBodies.RemoveAll(b => b.isKinematic); 

            if(nonKinematic)
            {
                for(int i = 0; i < nkBodies.Count; i++)
                {
                    nkBodies[i].isKinematic = true;
                }
                // Dynamic pieces wait 0.5 s first: progress stays 0, so the object sits at minimum
                // scale 100 units along up, then grows. With popTime 0.25, 0.625 s after start
                // progress is 0.5, giving half scale and a 50-unit offset.
                initTime += nkDelay;
            }
            var parts = GetComponentsInChildren<ParticleSystem>();
            // Particle emission is off while scaling and turned back on at the end.
            foreach(var part in parts)
            {
                var emission = part.emission;
                emission.enabled = false;
            }
            
            while(progress < 1f)
            {
                scale = Mathf.Clamp(progress, minScale, 1f);
                transform.localScale = initScale * scale;  
                transform.localPosition = initPos + (up * 100f * (1f-progress));
                yield return null;
                progress = Mathf.Clamp01((Time.time - initTime) / popTime);
            }
            transform.localScale = initScale;
            transform.localPosition = initPos;

            if(nonKinematic)
            {
                for(int i = 0; i < nkBodies.Count; i++)
                {
                    //briefly set collisions to false to pop it out of colliders
                    nkBodies[i].detectCollisions = 
                        !nkBodies[i].detectCollisions;   
                }
                // After 0.25 s each body turns dynamic and its collision flag is flipped back to
                // its starting value.
                yield return new WaitForSeconds(0.25f);
                for(int i = 0; i < nkBodies.Count; i++)
                {
                    nkBodies[i].isKinematic = false;
                    nkBodies[i].detectCollisions = 
                        !nkBodies[i].detectCollisions;
                }
            }

            foreach(var part in parts)
            {
                var emission = part.emission;
                emission.enabled = true;
            }

            poppingIn = false;
        }
    }

    public void StartPopOut (float popTime = 0.25f)
    {
        // Stops a running spawn animation so the two do not both write the scale.
        if(popIn != null)
        {
            StopCoroutine(popIn);
        }
        StartCoroutine(PopOut(popTime));
    }

    public virtual IEnumerator PopOut (float popTime = 0.25f)
    {
        poppingIn = false;
        poppingOut = true;

        if (!SnappedBatch.snappedBatchingEnabled && !MultiplayerManager.connected)
        {
            // Disabling this component does not stop the coroutine already running; all bodies
            // become kinematic without collisions and every child collider, the origin trigger
            // included, is destroyed.
            enabled = false;
            Rigidbody[] nkBodies = GetComponentsInChildren<Rigidbody> ();
            for (int i = 0; i < nkBodies.Length; i++)
            {
                nkBodies[i].isKinematic = true;
                nkBodies[i].detectCollisions = false;
            }
            var colliders = GetComponentsInChildren<Collider> ();
            for (int i = 0; i < colliders.Length; i++)
            {
                Destroy (colliders[i]);
            }

            // As in PopIn, the piece's up is expressed in parent space, since it is added to the
            // local position.
            Vector3 up = transform.parent? transform.parent.InverseTransformDirection(transform.up) : -Vector3.up;

            // Drops grid registrations and detaches it from its grid parent, without thawing.
            ClearGrids ();
            float initTime = Time.time;
            float progress = 1f;

            float minScale = 0.0001f;
            float scale = 1f;

            Vector3 initPos = transform.localPosition;
            while (progress > 0f)
            {
                scale = Mathf.Clamp (progress, minScale, 1f);
                transform.localScale = initScale * scale;
                transform.localPosition = initPos + (up * 100f * (1f - progress));
                yield return null;
                // Progress is not clamped, so the last frame may go slightly below 0 while scale
                // stays at least minScale. With popTime 0.25, after 0.1 s progress is 0.6, giving
                // 0.6 scale and a 40-unit offset.
                progress = 1f - ((Time.time - initTime) / popTime);
            }
        }
        // Runs either way, so without the animation the object is destroyed at once.
        Destroy (gameObject);
    }

    /// <summary>
    /// Save format: "n" name, "i" id, "p" and "r" local pose, "s" snapped as 1 or 0, and "paints",
    /// "sp", "st" and "custom" entries written only when there is data for them.
    /// </summary>
    public virtual SaveDictionary ToPropDict ()
    {
        UpdateSpawnableName();
        SaveDictionary props = new SaveDictionary (false);
        props.Add ("n", spawnableName);
        props.Add ("i", instanceID);
        props.Add ("p", transform.localPosition);
        props.Add ("r", transform.localRotation);
        props.Add ("s", snapped ? 1 : 0);

        SaveDictionary paintDict = new SaveDictionary (false);
        foreach (Paint paint in paints)
        {
            paintDict.Add (paint);
        }
        if (paintDict.Count > 0)
        {
            props.Add ("paints", paintDict);
        }

        if (syncs.Length > 0)
        {
            SaveDictionary spawnProps = new SaveDictionary (false);
            foreach(PhysicalInputSync sync in syncs)
            {
                // Each sync is keyed by the name of its first input, so two syncs whose first
                // inputs share a name collide.
                string name = sync.inputs[0].name;
                spawnProps.Add (name, sync.value.value);
            }
            props.Add ("sp", spawnProps);
        }

        if (saveTransforms.Length > 0)
        {
            SaveDictionary stDict = new SaveDictionary (false);
            foreach (Transform st in saveTransforms)
            {
                SaveDictionary stInfo = new SaveDictionary (false);
                stInfo.Add ("p", st.localPosition);
                stInfo.Add ("r", st.localRotation);
                stDict.Add (st.name, stInfo);
            }
            props.Add ("st", stDict);
        }

        // "custom" holds the Inventory data stored for this name; FromPropDict does not read it
        // back.
        if (Inventory.instance)
        {
            SaveDictionary spawnData = Inventory.instance.GetSpawnData (spawnableName);
            if (spawnData)
            {
                props.Add ("custom", spawnData);
            }
        }

        return props;
    }

    /// <summary>
    /// Restores the id, local pose, paints, sync values and saved child poses; "n" and "custom" are
    /// not read here.
    /// </summary>
    public virtual void FromPropDict (SaveDictionary props)
    {
        instanceID = props.Get<int> ("i");
        transform.localPosition = props.Get<Vector3> ("p");
        transform.localRotation = props.Get<Quaternion> ("r");
        // A snapped piece turns kinematic at once and snaps 0.1 s later through Invoke by name, so
        // a renamed Snap would fail only at run time.
        if (props.Get<bool> ("s"))
        {
            body.isKinematic = true;
            Invoke ("Snap", 0.1f);
        }

        ApplyPaint (props);

        SaveDictionary spawnProps = props.Get<SaveDictionary> ("sp");
        if (spawnProps)
        {
            foreach (PhysicalInputSync sync in syncs)
            {
                string name = sync.inputs[0].name;
                if (spawnProps.ContainsKey (name))
                {
                    float value = spawnProps.Get<float> (name);
                    sync.value.Set(value);
                }
            }
        }

        SaveDictionary stDict = props.Get<SaveDictionary> ("st");
        if (stDict)
        {
            foreach (Transform st in saveTransforms)
            {
                string name = st.name;
                if (stDict.ContainsKey (name))
                {
                    SaveDictionary stInfo = stDict.Get<SaveDictionary> (name);
                    st.localPosition = stInfo.Get<Vector3> ("p");
                    st.localRotation = stInfo.Get<Quaternion> ("r");
                }
            }
        }
    }

    /// <summary>
    /// Creates a dictionary of the Spawnable's values to be passed to other clients in a multiplayer lobby
    /// </summary>
    public virtual SaveDictionary ToNetPropDict (int netId)
    {
        // World pose is always sent; the snapped flag and a pose relative to the grid's spawnable
        // go only when the grid belongs to a spawnable.
        SaveDictionary propDict = new SaveDictionary (false);
        propDict.Add ("ni", netId);
        propDict.Add ("p", transform.position);
        propDict.Add ("r", transform.rotation);
        if (grid && grid.spawnable)
        {
            // The parent goes as its network id so the receiver can look up its own copy.
            propDict.Add ("pni", MultiplayerManager.GetNetworkId (grid.spawnable.GetInstanceID ()));
            propDict.Add ("lp", grid.spawnable.transform.InverseTransformPoint (transform.position));
            propDict.Add ("lr", Quaternion.Inverse (grid.spawnable.transform.rotation) * transform.rotation);
            propDict.Add ("s", snapped);
        }
        if (body)
        {
            propDict.Add ("bv", body.velocity);
            propDict.Add ("bav", body.angularVelocity);
        }
        SaveDictionary paintDict = new SaveDictionary (false);
        foreach (Paint paint in paints)
        {
            paintDict.Add (paint);
        }
        if (paintDict.Count > 0)
        {
            propDict.Add ("paints", paintDict);
        }
        if (syncs.Length > 0)
        {
            SaveDictionary spawnProps = new SaveDictionary (false);
            foreach(PhysicalInputSync sync in syncs)
            {
                string name = sync.inputs[0].name;
                spawnProps.Add (name, sync.value.value);
            }
            propDict.Add ("sp", spawnProps);
        }
        if (saveTransforms.Length > 0)
        {
            SaveDictionary stDict = new SaveDictionary (false);
            foreach (Transform st in saveTransforms)
            {
                SaveDictionary stInfo = new SaveDictionary (false);
                stInfo.Add ("p", st.localPosition);
                stInfo.Add ("r", st.localRotation);
                stDict.Add (st.name, stInfo);
            }
            propDict.Add ("st", stDict);
        }
        return propDict;
    }

    /// <summary>
    /// Uses the relative pose when the parent spawn resolves on this client, else the world pose.
    /// </summary>
    public virtual void FromNetPropDict (SaveDictionary props)
    {
        Vector3 pos;
        Quaternion rot;
        Spawnable parentSpawn = null;
        if (props.ContainsKey ("pni"))
        {
            parentSpawn = MultiplayerManager.GetNetworkSpawn (props.Get<int> ("pni"));
        }
        if (parentSpawn)
        {
            pos = parentSpawn.transform.TransformPoint (props.Get<Vector3> ("lp"));
            rot = parentSpawn.transform.rotation * props.Get<Quaternion> ("lr");
        }
        else
        {
            pos = props.Get<Vector3> ("p");
            rot = props.Get<Quaternion> ("r");
        }
        // Position is applied together with velocity only when more than 0.5 units off, and
        // rotation with angular velocity only when more than 1 degree off; a 0.3-unit gap leaves
        // local physics running.
        if (Vector3.Distance (transform.position, pos) > 0.5f)
        {
            transform.position = pos;
            body.velocity = props.Get<Vector3> ("bv");
        }
        if (Quaternion.Angle (transform.rotation, rot) > 1f)
        {
            transform.rotation = rot;
            body.angularVelocity = props.Get<Vector3> ("bav");
        }
        // The sender writes "s" only when its grid belongs to a spawnable.
        if (props.Get<bool> ("s"))
        {
            Snap ();
        }
        ApplyPaint (props);
        SaveDictionary spawnProps = props.Get<SaveDictionary> ("sp");
        if (spawnProps)
        {
            foreach(PhysicalInputSync sync in syncs)
            {
                string name = sync.inputs[0].name;
                if (spawnProps.ContainsKey (name))
                {
                    float value = spawnProps.Get<float> (name);
                    sync.value.Set(value);
                }
            }
        }
        SaveDictionary stDict = props.Get<SaveDictionary> ("st");
        if (stDict)
        {
            foreach (Transform st in saveTransforms)
            {
                string name = st.name;
                if (stDict.ContainsKey (name))
                {
                    SaveDictionary stInfo = stDict.Get<SaveDictionary> (name);
                    st.localPosition = stInfo.Get<Vector3> ("p");
                    st.localRotation = stInfo.Get<Quaternion> ("r");
                }
            }
        }
    }
}
