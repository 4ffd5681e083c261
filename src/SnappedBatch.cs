/*
 * Merges the meshes of child MeshRenderers into one combined mesh, drawn by a single renderer on
 * this object, and hides each original. If no mesh is assigned, Start creates the mesh, filter and
 * renderer. It then passes every other child renderer to AddRenderer and pushes the result with
 * UpdateMesh. Geometry lives in fixed-size arrays filled from index zero, with vertCount and
 * triCount marking the used prefix. renderers and meshIndices are parallel lists recording which
 * slice each source owns. UpdateRenderer rewrites one slice's colors and extra UVs in place, and
 * RemoveRenderer closes the gap a slice leaves and shifts later slices down.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

    public class SnappedBatch : MonoBehaviour
    {
        public static int maxVertsPerMesh = 5000;
        public static bool snappedBatchingEnabled;

        public bool enableBatching = true;
        public Material material;
        public Mesh mesh;
        private MeshFilter filter;
        private MeshRenderer renderer;
        /// <summary>
        /// renderers[i] and meshIndices[i] describe the same source: AddRenderer appends to both,
        /// and RemoveRenderer removes from both at one index, so the two lists must stay in step.
        /// </summary>
        public List<MeshRenderer> renderers = new List<MeshRenderer>();
        /// <summary>
        /// RemoveRenderer edits entries in place through the list indexer, which compiles only
        /// because MeshIndices is a class rather than a struct.
        /// </summary>
        public List<MeshIndices> meshIndices = new List<MeshIndices>();

        protected const int maxTriCount = 66000;
        /// <summary>
        /// The batch stays under 65000 vertices, below the 65535 that a new Mesh's default 16-bit
        /// index format can address; 66000 indices is 22000 triangles.
        /// </summary>
        protected const int maxVertCount = 65000;
        /// <summary>
        /// The whole arrays, not just the used prefix, go to the mesh. Unused index entries
        /// therefore stay 0 and form zero-area triangles on vertex 0. NonSerialized keeps these
        /// large buffers out of the saved scene.
        /// </summary>
        [NonSerialized]
        public int[] tris = new int[maxTriCount];
        [NonSerialized]
        public Vector3[] verts = new Vector3[maxVertCount];
        [NonSerialized]
        public Vector3[] norms = new Vector3[maxVertCount];
        [NonSerialized]
        public Vector4[] tans = new Vector4[maxVertCount];
        [NonSerialized]
        public Color[] colors = new Color[maxVertCount];
        [NonSerialized]
        public Vector2[] uv = new Vector2[maxVertCount];
        [NonSerialized]
        public Vector2[] uv2 = new Vector2[maxVertCount];
        [NonSerialized]
        public Vector2[] uv3 = new Vector2[maxVertCount];
        [NonSerialized]
        public Vector2[] uv4 = new Vector2[maxVertCount];
        /// <summary>
        /// The next free slot in the vertex arrays and in tris; only AddRenderer advances them.
        /// </summary>
        public int vertCount;
        public int triCount;
        public virtual void Start()
        {
            // Only when no mesh is assigned are the counters reset and a mesh, MeshFilter and
            // MeshRenderer created, with the renderer drawing the combined mesh using material.
            if (!mesh)
            {
                vertCount = 0;
                triCount = 0;
                mesh = new Mesh();
                filter = gameObject.AddComponent<MeshFilter>();
                filter.mesh = mesh;
                renderer = gameObject.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = material;
            }

            bool added = false;
            // GetComponentsInChildren includes this object itself, so the batch's own renderer is
            // skipped below rather than fed into itself.
            MeshRenderer[] renderers = GetComponentsInChildren<MeshRenderer>();
            foreach (var newRenderer in renderers)
            {
                if (newRenderer != renderer)
                {
                    // A source that would overflow either buffer is left visible and logged;
                    // smaller sources after it are still tried.
                    if (AddRenderer(newRenderer)) added = true;
                    else
                    {
                        Debug.Log("reached capacity");
                    }

                }
            }
            // The mesh is rebuilt once after all sources are added, not once per source.
            if(added) UpdateMesh(true);
        }

        public virtual void OnDisable()
        {
            // Disabling the batch hides the combined renderer and shows every original that still
            // exists, so the scene looks the same either way; OnEnable does the reverse.
            if (renderer)
            {
                renderer.enabled = false;
            }
            foreach (var original in renderers)
            {
                if (original)
                {
                    original.enabled = true;
                }
            }
        }

        public virtual void OnEnable()
        {
            if (renderer)
            {
                renderer.enabled = true;
            }
            foreach (var original in renderers)
            {
                if (original)
                {
                    original.enabled = false;
                }
            }
        }

        public void OnValidate()
        {
            // Runs in the editor when an inspector value changes. Every SnappedBatch in the scene
            // is enabled or disabled to match this one's enableBatching, which fires their
            // OnEnable or OnDisable.
            if (enableBatching)
            {
                SnappedBatch[] batches = FindObjectsOfType<SnappedBatch>();
                foreach (var batch in batches) batch.enabled = true;
            }
            else
            {
                SnappedBatch[] batches = FindObjectsOfType<SnappedBatch>();
                foreach (var batch in batches) batch.enabled = false;
            }

        }

        //Update the batches mesh
        public virtual void UpdateMesh(bool all = true)
        {
            // With all false, only colors and uv2 to uv4 are pushed, for callers whose positions,
            // normals, uv and triangles are unchanged. RecalculateBounds runs only with all,
            // because only positions affect bounds.
            if (all)
            {
                // Vertices go in before triangles; on a fresh mesh the index buffer would
                // otherwise refer to vertices that do not exist yet.
                mesh.vertices = verts;
                mesh.normals = norms;
                mesh.uv = uv;
                mesh.triangles = tris;
                mesh.RecalculateBounds();
            }

            mesh.colors = colors;
            mesh.uv2 = uv2;
            mesh.uv3 = uv3;
            mesh.uv4 = uv4;
            // The combined renderer shows only while at least one source is batched.
            renderer.enabled = renderers.Count > 0;
        }

        //Add a renderer to the batch
        public virtual bool AddRenderer(MeshRenderer newRenderer)
        {

            // Returns false and changes nothing when the renderer has no MeshFilter or its mesh
            // would not fit.
            MeshFilter newFilter = newRenderer.GetComponent<MeshFilter>();
            if (newFilter)
            {

                Mesh newMesh = newFilter.mesh;
                Vector3[] newVerts = newMesh.vertices;
                int[] newTris = newMesh.triangles;
                // The test is strictly less than: at vertCount 64000 a 1000-vertex mesh is
                // refused, because 65000 is not below 65000, while a 999-vertex mesh fits.
                if (vertCount + newVerts.Length < maxVertCount && triCount + newTris.Length < maxTriCount)
                {

                        Vector3[] newNorms = newMesh.normals;
                        Vector4[] newTans = newMesh.tangents;
                        Color[] newColors = newMesh.colors;
                        Vector2[] newUv = newMesh.uv;
                        Vector2[] newUv2 = newMesh.uv2;
                        Vector2[] newUv3 = newMesh.uv3;
                        Vector2[] newUv4 = newMesh.uv4;
                        // Colors are copied only when there is exactly one per vertex; otherwise
                        // every vertex of this source gets white.
                        bool newHasColors = newColors.Length == newVerts.Length;

                        // Missing or short UV channels are replaced with zero-filled arrays of the
                        // vertex count, so the copy loop below can index every channel for every
                        // vertex.
                        if (newUv.Length < newVerts.Length)
                        {
                            newUv = new Vector2[newVerts.Length];
                        }



                        if (newUv2.Length < newVerts.Length)
                        {
                            newUv2 = new Vector2[newVerts.Length];
                        }

                        if (newUv3.Length < newVerts.Length)
                        {
                            newUv3 = new Vector2[newVerts.Length];
                        }
                        if (newUv4.Length < newVerts.Length)
                        {
                            newUv4 = new Vector2[newVerts.Length];
                        }


                    renderers.Add(newRenderer);
                    // The record is built before the counters advance, so it holds this source's
                    // start positions; the bone start is 0 in this class.
                    meshIndices.Add(new MeshIndices(triCount, newTris.Length, vertCount, newVerts.Length, 0));

                    for (int i = 0; i < newTris.Length; i++)
                    {
                        // Each source's indices are offset by the vertices before it: a source
                        // added at vertCount 120 with triangle (0,1,2) is stored as (120,121,122).
                        tris[triCount++] = vertCount + newTris[i];
                    }

                    for (int i = 0; i < newVerts.Length; i++)
                    {
                        // Positions go from the source's local space to world space and then into
                        // this object's local space, so the mesh drawn under this transform puts
                        // each vertex where the original drew it. Normals take the same route as
                        // directions, which ignores position and scale.
                        verts[vertCount] = transform.InverseTransformPoint(newRenderer.transform.TransformPoint(newVerts[i]));
                        norms[vertCount] = transform.InverseTransformDirection(newRenderer.transform.TransformDirection(newNorms[i]));
                        colors[vertCount] = newHasColors ? newColors[i] : Color.white;
                        uv[vertCount] = newUv[i];
                        uv2[vertCount] = newUv2[i];
                            uv3[vertCount] = newUv3[i];
                            uv4[vertCount] = newUv4[i];
                            vertCount++;
                    }


                    newRenderer.enabled = false;
                    return true;
                }

            }

            return false;
        }

        //Update part of the mesh when we update a renderer
        public virtual bool UpdateRenderer(MeshRenderer newRenderer)
        {
            // Refreshes only colors and uv2 to uv4; positions, normals, uv and triangles keep what
            // AddRenderer stored. The loop writes newVerts.Length entries from vertStart, so the
            // source mesh must keep its vertex count. Returns false for a renderer that is not
            // batched.
            int renderIndex = renderers.IndexOf(newRenderer);
            if (renderIndex > -1)
            {
                MeshIndices meshIndex = meshIndices[renderIndex];

                MeshFilter newFilter = newRenderer.GetComponent<MeshFilter>();
                Mesh newMesh = newFilter.mesh;
                int[] newTris = newMesh.triangles;

                Vector3[] newVerts = newMesh.vertices;

                Color[] newColors = newMesh.colors;
                Vector2[] newUv2 = newMesh.uv2;

                Vector2[] newUv3 = newMesh.uv3;
                Vector2[] newUv4 = newMesh.uv4;

                if (newUv2.Length < newVerts.Length)
                {
                    newUv2 = new Vector2[newVerts.Length];
                }
                if (newUv3.Length < newVerts.Length)
                {
                    newUv3 = new Vector2[newVerts.Length];
                }
                if (newUv4.Length < newVerts.Length)
                {
                    newUv4 = new Vector2[newVerts.Length];
                }
                for (int i = 0; i < newVerts.Length; i++)
                {
                    colors[meshIndex.vertStart + i] = newColors.Length == newVerts.Length ? newColors[i] : Color.white;
                    uv2[meshIndex.vertStart + i] = newUv2[i];
                    uv3[meshIndex.vertStart + i] = newUv3[i];
                    uv4[meshIndex.vertStart + i] = newUv4[i];

                }


                // The channels go straight to the mesh, as with UpdateMesh(false), but the
                // renderer's enabled state is left alone.
                mesh.colors = colors;
                mesh.uv2 = uv2;
                mesh.uv3 = uv3;
                mesh.uv4 = uv4;

                return true;

            }

            return false;
        }

        //Remove renderer from batch, shifts the list around a bit
        public virtual bool RemoveRenderer(MeshRenderer original)
        {
            int renderIndex = renderers.IndexOf(original);

            if (renderIndex > -1)
            {
                // The original is shown again, then both buffers are compacted over the removed
                // slice.
                original.enabled = true;

                MeshIndices meshIndex = meshIndices[renderIndex];

                // Trace: source A owns tris 0..5 and verts 0..3, source B owns tris 6..11 and
                // verts 4..7, and triCount is 12. Removing A gives sourceStart 6 and movedTriCount
                // 6, so tris[i] = tris[6+i] - 4 for i from 0 to 5, matching B's vertices, which
                // move down by 4 below.
                int sourceStart = meshIndex.triStart + meshIndex.triCount;
                int movedTriCount = triCount - sourceStart;

                // Looping to the larger count also zeroes slots the moved data does not reach when
                // the removed slice is longer, and each vacated source slot is zeroed. Every entry
                // from the new triCount to the old one ends up 0.
                for (int i = 0, max = Mathf.Max(movedTriCount, meshIndex.triCount); i < max; i++)
                {

                    if (i < movedTriCount)
                    {
                        tris[meshIndex.triStart + i] = tris[sourceStart + i] - meshIndex.vertCount;
                        tris[sourceStart + i] = 0;
                    }
                    else
                    {
                        tris[meshIndex.triStart + i] = 0;
                    }
                }

                triCount -= meshIndex.triCount;

                sourceStart = meshIndex.vertStart + meshIndex.vertCount;


                // Every vertex after the slice moves down by the slice's vertex count. The copy
                // runs in ascending order, so each source slot is read before it can be
                // overwritten.
                for (int i = 0; i < vertCount - sourceStart; i++)
                {
                    int newIndex = meshIndex.vertStart + i;
                    int oldIndex = sourceStart + i;

                    verts[newIndex] = verts[oldIndex]; 
                    norms[newIndex] = norms[oldIndex]; 
                    colors[newIndex] = colors[oldIndex];
                    uv[newIndex] = uv[oldIndex]; 
                    uv2[newIndex] = uv2[oldIndex]; 
                        uv3[newIndex] = uv3[oldIndex];
                        uv4[newIndex] = uv4[oldIndex];
                }

                vertCount -= meshIndex.vertCount;

                // Only entries starting after the removed slice shift down by its counts; the
                // removed entry is then dropped at the same index from both lists.
                for (int i = 0; i < renderers.Count; i++)
                {
                    if (meshIndices[i].triStart > meshIndex.triStart)
                    {
                        meshIndices[i].triStart -= meshIndex.triCount;
                        meshIndices[i].vertStart -= meshIndex.vertCount;
                    }
                }

                // This method does not push the arrays to the mesh; UpdateMesh(true) does that.
                renderers.RemoveAt(renderIndex);
                meshIndices.RemoveAt(renderIndex);
                return true;
            }
            return false;

        }


    }
