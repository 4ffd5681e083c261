using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// The building area of a table, on an object that holds a kinematic Rigidbody and a trigger
/// collider. Pieces whose colliders enter the trigger join the grid; loose pieces are watched
/// until they settle, then snapped to the grid's cells and frozen. While snapped batching is on,
/// snapped pieces are drawn through SnappedBatches kept under the grid.
/// </summary>
public class WorldGrid : MonoBehaviour
{
    /// <summary>
    /// The pieces whose primary grid this is, keyed by Spawnable.instanceID.
    /// </summary>
    public Dictionary<int, Spawnable> spawns = new Dictionary<int, Spawnable> ();

    /// <summary>
    /// The table that owns the grid. Table.Awake sets it; otherwise Start takes the nearest
    /// Spawnable above the grid.
    /// </summary>
    public Spawnable spawnable;

    /// <summary>
    /// Cell size for pieces that do not override their snap values.
    /// </summary>
    const float defaultSnapDis = 5f;

    /// <summary>
    /// Colliders handed to SetGrid and not yet to ClearGrid, with their pieces, so each collider
    /// is counted once however the trigger reports it.
    /// </summary>
    Dictionary<Collider, Spawnable> colliders = new Dictionary<Collider, Spawnable> ();

    List<SnappedBatch> batches = new List<SnappedBatch> ();

    void Start ()
    {
        if (!spawnable)
        {
            spawnable = GetComponentInParent<Spawnable> ();
        }
    }

    void OnTriggerEnter (Collider collider)
    {
        Spawnable spawn = GetSpawn (collider);
        if (spawn && !colliders.ContainsKey (collider))
        {
            // A piece that is already listed before any of its colliders came through here was
            // registered by hand with its origin collider (SaveManager does so on load), so that
            // collider is counted already.
            if (spawns.ContainsValue (spawn) && !colliders.ContainsValue (spawn))
            {
                colliders[spawn.originCollider] = spawn;
                if (collider == spawn.originCollider)
                {
                    return;
                }
            }
            colliders.Add (collider, spawn);
            spawn.SetGrid (this, collider);
        }
    }

    /// <summary>
    /// While the table is held its bodies stop colliding (Spawnable.Grab); the pieces ride along
    /// as the grid's children, so the contacts lost then are not exits.
    /// </summary>
    void OnTriggerExit (Collider collider)
    {
        Rigidbody body = GetComponent<Rigidbody> ();
        if (body && !body.detectCollisions)
        {
            return;
        }
        Spawnable spawn;
        if (colliders.TryGetValue (collider, out spawn))
        {
            colliders.Remove (collider);
            if (spawn)
            {
                spawn.ClearGrid (this, collider);
            }
        }
    }

    /// <summary>
    /// Tables and other world pieces never join a grid, nor does the grid's own table.
    /// </summary>
    Spawnable GetSpawn (Collider collider)
    {
        Spawnable spawn = collider.GetComponentInParent<Spawnable> ();
        if (!spawn || spawn is WorldSpawnable || spawn == spawnable)
        {
            return null;
        }
        return spawn;
    }

    /// <summary>
    /// Drops pieces that left the grid or were grabbed, keys the rest by their current
    /// instanceID (FromPropDict and Start change it after a loaded piece is listed), and snaps
    /// each loose piece once Sleeping says it has settled. Sleeping is called here once per
    /// physics step, as it must be.
    /// </summary>
    void FixedUpdate ()
    {
        List<Spawnable> pieces = new List<Spawnable> (spawns.Values);
        spawns.Clear ();
        foreach (Spawnable spawn in pieces)
        {
            if (spawn && spawn.grid == this)
            {
                spawns[spawn.instanceID] = spawn;
            }
        }
        // No exit may come for the colliders of a destroyed piece, so they are forgotten here.
        List<Collider> dead = new List<Collider> ();
        foreach (KeyValuePair<Collider, Spawnable> pair in colliders)
        {
            if (!pair.Value)
            {
                dead.Add (pair.Key);
            }
        }
        foreach (Collider collider in dead)
        {
            colliders.Remove (collider);
        }
        foreach (Spawnable spawn in new List<Spawnable> (spawns.Values))
        {
            if (spawn.snap && !spawn.snapped && spawn.body && !spawn.body.isKinematic && spawn.Sleeping ())
            {
                Snap (spawn, null);
                CreateUndoState (spawn);
            }
        }
    }

    /// <summary>
    /// Puts the piece on the grid: its position in cells of snapDis (5 unless overrideSnapValues)
    /// when useGrid is set, upright and turned in snapRot steps, resting on the highest support
    /// under its footprint, then frozen there. A frozen (kinematic) piece keeps its pose, so
    /// snapping twice is harmless. With a collision, the piece snaps only if it touched the table
    /// or a snapped piece of this grid, and the change is recorded for undo.
    /// </summary>
    public void Snap (Spawnable spawn, Collision collision)
    {
        if (!spawn || !spawn.snap)
        {
            return;
        }
        if (collision != null && !IsSupport (spawn, collision.collider))
        {
            return;
        }
        if (!spawn.body)
        {
            spawn.body = spawn.GetComponent<Rigidbody> ();
            if (!spawn.body)
            {
                return;
            }
        }

        Vector3 position = transform.InverseTransformPoint (spawn.transform.position);
        Quaternion rotation = Quaternion.Inverse (transform.rotation) * spawn.transform.rotation;
        if (spawn.useGrid)
        {
            float cell = spawn.overrideSnapValues ? spawn.snapDis : defaultSnapDis;
            position.x = Mathf.Round (position.x / cell) * cell;
            position.z = Mathf.Round (position.z / cell) * cell;
        }
        float yaw = rotation.eulerAngles.y;
        if (spawn.snapRot > 0f)
        {
            yaw = Mathf.Round (yaw / spawn.snapRot) * spawn.snapRot;
        }
        rotation = Quaternion.Euler (0f, yaw, 0f);
        position.y = RestingHeight (spawn, position, rotation);

        // Freeze takes a pose in the piece's parent, which is normally this grid.
        Transform parent = spawn.transform.parent;
        if (parent != transform)
        {
            position = transform.TransformPoint (position);
            rotation = transform.rotation * rotation;
            if (parent)
            {
                position = parent.InverseTransformPoint (position);
                rotation = Quaternion.Inverse (parent.rotation) * rotation;
            }
        }
        spawn.Freeze (position, rotation);

        RemoveFromBatch (spawn);
        if (SnappedBatch.snappedBatchingEnabled)
        {
            AddToBatch (spawn);
        }

        if (collision != null)
        {
            CreateUndoState (spawn);
        }
    }

    /// <summary>
    /// Frees a snapped piece: it leaves the grid's batch and thaws. boundCells is not used.
    /// </summary>
    public void UnSnap (Spawnable spawn, List<List<GameObject>> boundCells)
    {
        RemoveFromBatch (spawn);
        spawn.Thaw ();
    }

    /// <summary>
    /// Copies the piece's paint into the batch. Only renderers whose mesh has a colour per vertex
    /// are refreshed, since the batch copies colours vertex by vertex.
    /// </summary>
    public void UpdateBatchedSpawnable (Spawnable spawn)
    {
        if (batches.Count == 0)
        {
            return;
        }
        foreach (MeshRenderer renderer in spawn.GetComponentsInChildren<MeshRenderer> (true))
        {
            MeshFilter filter = renderer.GetComponent<MeshFilter> ();
            if (filter && filter.sharedMesh && filter.sharedMesh.colors.Length >= filter.sharedMesh.vertexCount)
            {
                foreach (SnappedBatch batch in batches)
                {
                    if (batch && batch.UpdateRenderer (renderer))
                    {
                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// The table carries a piece, and so do the snapped pieces of this grid unless the piece
    /// snaps over them (snapOver).
    /// </summary>
    bool IsSupport (Spawnable spawn, Collider collider)
    {
        if (!collider)
        {
            return false;
        }
        Spawnable owner = collider.GetComponentInParent<Spawnable> ();
        if (owner && owner == spawnable)
        {
            return true;
        }
        return !spawn.snapOver && owner && owner != spawn && owner.snapped && owner.grid == this;
    }

    /// <summary>
    /// The grid-space height at which the piece's lowest point (snappableMinMax) rests on the
    /// highest support found straight below its footprint (snappableVerts), cast from just above
    /// the piece's current top. With no support below, the piece keeps its height.
    /// </summary>
    float RestingHeight (Spawnable spawn, Vector3 position, Quaternion rotation)
    {
        spawn.UpdateVertList ();
        List<Vector3> verts = Spawnable.snappableVerts[spawn.spawnableName];
        Vector3[] minMax = Spawnable.snappableMinMax[spawn.spawnableName];
        Vector3 scale = spawn.transform.localScale;
        if (verts.Count == 0)
        {
            verts = new List<Vector3> { Vector3.zero };
        }

        float top = position.y + minMax[1].y * scale.y + 0.01f;
        float height = 0f;
        bool found = false;
        foreach (Vector3 vert in verts)
        {
            Vector3 point = position + rotation * Vector3.Scale (vert, scale);
            Vector3 origin = transform.TransformPoint (new Vector3 (point.x, top, point.z));
            // RaycastAll is not sorted, so the nearest support is picked here.
            RaycastHit[] hits = Physics.RaycastAll (origin, -transform.up, Mathf.Infinity, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            float nearest = Mathf.Infinity;
            Vector3 hitPoint = Vector3.zero;
            foreach (RaycastHit hit in hits)
            {
                if (hit.distance < nearest && IsSupport (spawn, hit.collider))
                {
                    nearest = hit.distance;
                    hitPoint = hit.point;
                }
            }
            if (nearest < Mathf.Infinity)
            {
                float surface = transform.InverseTransformPoint (hitPoint).y;
                height = found ? Mathf.Max (height, surface) : surface;
                found = true;
            }
        }
        return found ? height - minMax[0].y * scale.y : position.y;
    }

    /// <summary>
    /// Records an undo state for a piece that settled, with the keys SaveManager.ApplyUndoState
    /// reads. Nothing is recorded while a layout is loading.
    /// </summary>
    void CreateUndoState (Spawnable spawn)
    {
        if (SaveManager.instance && spawnable && !SaveManager.loadingLayout)
        {
            SaveDictionary diff = new SaveDictionary (false);
            diff.Add ("tableID", spawnable.instanceID);
            diff.Add ("tableName", spawnable.name);
            diff.Add ("gridName", name);
            diff.Add ("spawn", spawn.ToPropDict ());
            SaveManager.instance.CreateUndoState (diff);
        }
    }

    /// <summary>
    /// One batch per material, a new one once a batch is full. Renderers of nested pieces and
    /// moving parts (under a SnappedBatchDynamicMarker) and hidden renderers stay out, since a
    /// batch bakes its vertices where they are now.
    /// </summary>
    void AddToBatch (Spawnable spawn)
    {
        List<SnappedBatch> changed = new List<SnappedBatch> ();
        foreach (MeshRenderer renderer in spawn.GetComponentsInChildren<MeshRenderer> ())
        {
            if (!renderer.enabled || !renderer.GetComponent<MeshFilter> () || renderer.GetComponentInParent<Spawnable> () != spawn || renderer.GetComponentInParent<SnappedBatchDynamicMarker> ())
            {
                continue;
            }
            SnappedBatch target = null;
            foreach (SnappedBatch batch in batches)
            {
                if (batch && batch.material == renderer.sharedMaterial && batch.AddRenderer (renderer))
                {
                    target = batch;
                    break;
                }
            }
            if (!target)
            {
                target = new GameObject ("Batch").AddComponent<SnappedBatch> ();
                target.transform.parent = transform;
                target.transform.localPosition = Vector3.zero;
                target.transform.localRotation = Quaternion.identity;
                target.transform.localScale = Vector3.one;
                target.material = renderer.sharedMaterial;
                target.Start ();
                batches.Add (target);
                if (!target.AddRenderer (renderer))
                {
                    continue;
                }
            }
            if (!changed.Contains (target))
            {
                changed.Add (target);
            }
        }
        foreach (SnappedBatch batch in changed)
        {
            batch.UpdateMesh (true);
        }
    }

    void RemoveFromBatch (Spawnable spawn)
    {
        if (batches.Count == 0)
        {
            return;
        }
        List<SnappedBatch> changed = new List<SnappedBatch> ();
        foreach (MeshRenderer renderer in spawn.GetComponentsInChildren<MeshRenderer> (true))
        {
            foreach (SnappedBatch batch in batches)
            {
                if (batch && batch.RemoveRenderer (renderer))
                {
                    if (!changed.Contains (batch))
                    {
                        changed.Add (batch);
                    }
                    break;
                }
            }
        }
        foreach (SnappedBatch batch in changed)
        {
            batch.UpdateMesh (true);
            // UpdateMesh shows the batch whenever it holds renderers; a batch switched off by the
            // preference must stay hidden.
            if (!batch.enabled)
            {
                batch.OnDisable ();
            }
        }
    }
}
