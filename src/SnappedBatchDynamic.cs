/*
 * Batches child meshes into one skinned mesh so that each source can keep moving. Every added
 * renderer gets its own bone Transform under this object, and all of its vertices are weighted
 * fully to that bone. LateUpdate copies each original's position, rotation and scale onto its bone
 * every frame, so the hidden originals still drive their part of the combined mesh. bones and
 * bindPoses are kept in step with renderers and meshIndices, so index i in all four belongs to the
 * same source. Start only prepares the mesh; sources enter through AddRenderer.
 */
using System;
using UnityEngine;

public class SnappedBatchDynamic : SnappedBatch
{
    public SkinnedMeshRenderer renderer;
    /// <summary>
    /// One bone per source, so at most 30 sources fit, however much vertex room is left.
    /// </summary>
    public const int maxBoneCount = 30;
    public static int dynamicCount = 0; //incremented so that multiple meshes wont be equal
    public int boneCount = 0;
    public Transform[] bones = new Transform[maxBoneCount];
    public Matrix4x4[] bindPoses = new Matrix4x4[maxBoneCount];
    public BoneWeight[] weights = new BoneWeight[maxVertCount];

    public override void Start()
    {
        //Create mesh if none is assigned
        if (!mesh)
        {
            vertCount = 0;
            triCount = 0;
            mesh = new Mesh();
            mesh.name = "batch" + dynamicCount++;
            renderer = gameObject.AddComponent<SkinnedMeshRenderer>();
            renderer.sharedMesh = mesh;
            renderer.sharedMaterial = material;
            // Keeps skinning running while the renderer is judged offscreen, so parts whose bones
            // have moved far away are still updated.
            renderer.updateWhenOffscreen = true;
        }
        else
        {
            // An assigned mesh is copied and given to the renderer already set on this component,
            // so edits never touch the assigned asset; either way the mesh gets a name numbered by
            // dynamicCount.
            mesh = Instantiate(mesh);
            mesh.name = "batch" + dynamicCount++;
            renderer.sharedMesh = mesh;
        }
    }

    //Revert all renderers
    public override void OnDisable()
    {
        // Same swap as the base class, but acting on the SkinnedMeshRenderer this class declares.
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

    //Disable all renderers
    public override void OnEnable()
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

    //Assign mesh to renderer
    public override void UpdateMesh( bool all = true)
    {
        // Bone weights and bind poses go out with the geometry. Unlike the base version, this
        // never changes the renderer's enabled state.
        if (all)
        {
            mesh.vertices = verts;
            mesh.normals = norms;
            mesh.uv = uv;
            mesh.triangles = tris;
            // weights has one entry per vertex slot and bindPoses one per bone slot; both are sent
            // at full size, like verts.
            mesh.boneWeights = weights;
            mesh.bindposes = bindPoses;
            mesh.RecalculateBounds();
        }
        
        mesh.colors = colors;
        mesh.uv2 = uv2;
        mesh.uv3 = uv3;
        mesh.uv4 = uv4;

    }

    //Add renderer to batch
    public override bool AddRenderer(MeshRenderer newRenderer)
    {
        MeshFilter newFilter = newRenderer.GetComponent<MeshFilter>();
        if (newFilter)
        {
            Mesh newMesh = newFilter.mesh;
            Vector3[] newVerts = newMesh.vertices;
            int[] newTris = newMesh.triangles;
            // The extra renderers.Count test caps sources at maxBoneCount, since each source needs
            // its own bone slot.
            if (vertCount + newVerts.Length < maxVertCount && triCount + newTris.Length < maxTriCount && renderers.Count < maxBoneCount)
            {
                Vector3[] newNorms = newMesh.normals;
                Vector4[] newTans = newMesh.tangents;
                Color[] newColors = newMesh.colors;
                Vector2[] newUv = newMesh.uv;
                Vector2[] newUv2 = newMesh.uv2;
                Vector2[] newUv3 = newMesh.uv3;
                Vector2[] newUv4 = newMesh.uv4;

                // A new GameObject named after the source becomes its bone, parented to this batch
                // and set to the source's world position and rotation.
                bones[boneCount] = new GameObject(newRenderer.name).transform;
                bones[boneCount].parent = transform;
                bones[boneCount].position = newRenderer.transform.position;
                bones[boneCount].rotation = newRenderer.transform.rotation;
                // Set under the batch, as LateUpdate sets it each frame.
                bones[boneCount].localScale = newRenderer.transform.localScale;

                // The bind pose maps a point from this batch's local space, where the vertices are
                // stored, into the bone's local space at the moment of adding. The part is drawn
                // unmoved until its bone moves.
                bindPoses[boneCount] = bones[boneCount].worldToLocalMatrix * transform.localToWorldMatrix;

                bool newHasColors = newColors.Length == newVerts.Length;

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
                // boneCount here equals this source's index in renderers, so a source's bone index
                // matches its list index.
                meshIndices.Add(new MeshIndices(triCount,newTris.Length,vertCount,newVerts.Length,boneCount));
                for (int i = 0; i < newTris.Length; i++)
                {
                    tris[triCount++] = vertCount + newTris[i];
                }

                for (int i = 0; i < newVerts.Length; i++)
                {
                    verts[vertCount] = transform.InverseTransformPoint(newRenderer.transform.TransformPoint(newVerts[i]));
                    norms[vertCount] = transform.InverseTransformDirection(newRenderer.transform.TransformDirection(newNorms[i]));
                    colors[vertCount] = newHasColors ? newColors[i] : Color.white;
                    uv[vertCount] = newUv[i];
                    uv2[vertCount] = newUv2[i];
                    uv3[vertCount] = newUv3[i];
                    uv4[vertCount] = newUv4[i];
                    // Each vertex follows only its own source's bone, at full weight.
                    weights[vertCount] = new BoneWeight()
                    {
                        boneIndex0 = boneCount,
                        weight0 = 1
                    };
                    vertCount++;
                }
                // The whole bones array is handed over, including empty slots at and past
                // boneCount.
                renderer.bones = bones;
                boneCount++;

                newRenderer.enabled = false;
                return true;
            }

        }
        return false;
    }

    //Update renderer without changing mesh
    public override bool UpdateRenderer(MeshRenderer newRenderer)
    {
        // Refreshes color and uv2 to uv4 as the base version does, but pushes them through
        // UpdateMesh(false), then disables the original again.
        int renderIndex = renderers.IndexOf(newRenderer);
        if (renderIndex > -1)
        {
            MeshIndices meshIndex = meshIndices[renderIndex];

            MeshFilter newFilter = newRenderer.GetComponent<MeshFilter>();
            Mesh newMesh = newFilter.mesh;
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
            

            UpdateMesh(false);

            newRenderer.enabled = false;
            return true;

        }
        return false;
    }
    //Remove a renderer from batch
    public override bool RemoveRenderer(MeshRenderer original)
    {
        int renderIndex = renderers.IndexOf(original);
        if (renderIndex > -1)
        {
            original.enabled = true;

            MeshIndices meshIndex = meshIndices[renderIndex];

            int sourceStart = meshIndex.triStart + meshIndex.triCount;
            int movedTriCount = triCount - sourceStart;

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
                // Every vertex after the slice belongs to a later source whose bone moves down one
                // slot below, so its bone index drops by one. Removing bone 1 of 3 turns weights
                // on bone 2 into bone 1.
                weights[newIndex] = weights[oldIndex];
                weights[newIndex].boneIndex0--;
            }

            vertCount -= meshIndex.vertCount;

            // The removed source's bone object is destroyed, then later bones and bind poses shift
            // down over its slot.
            Destroy(bones[meshIndex.boneStart].gameObject);

            sourceStart = meshIndex.boneStart + 1;

            for (int i = 0; i < boneCount - sourceStart; i++)
            {
                int newIndex = meshIndex.boneStart + i;
                int oldIndex = sourceStart + i;

                bones[newIndex] = bones[oldIndex];
                bindPoses[newIndex] = bindPoses[oldIndex];


            }
            boneCount--;
            // Reassigning the array makes the renderer use the new bone order.
            renderer.bones = bones;


            for (int i = 0; i < renderers.Count; i++)
            {
                if (meshIndices[i].triStart > meshIndex.triStart)
                {
                    meshIndices[i].triStart -= meshIndex.triCount;
                    meshIndices[i].vertStart -= meshIndex.vertCount;
                    // Later entries also move their bone start down one, matching the shift of
                    // bones.
                    meshIndices[i].boneStart--;
                }
            }

            renderers.RemoveAt(renderIndex);
            meshIndices.RemoveAt(renderIndex);
            return true;
        }
        return false;
    }

    //Make the bones follow
    public void LateUpdate()
    {
        // Relies on bones[i] belonging to renderers[i], which AddRenderer and RemoveRenderer keep
        // true.
        for (int i = 0; i < renderers.Count; i++)
        {
            bones[i].position = renderers[i].transform.position;
            bones[i].rotation = renderers[i].transform.rotation;
            bones[i].localScale = renderers[i].transform.localScale;
        }
    }
}

/// <summary>
/// A component with no members.
/// </summary>
public class SnappedBatchDynamicMarker : MonoBehaviour
{
}
