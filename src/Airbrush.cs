/*
 * Paints vertex colors onto the mesh the brush points at, and samples them back as an eyedropper.
 * While a FixedJoint is attached, Update casts a ray forward, keeps the hit in hitInfo, sizes the
 * laser and places the marker; every frame it also copies the current values into color and the
 * bottle's material. Painting reads hitInfo, refines it with a per-triangle test, and PaintMesh
 * writes color into vertex colors, a painted flag into uv2.y, metallic and gloss into uv3, and
 * translucency and emission into uv4, then records the paint on the owning Spawnable.
 */
using System.Collections.Generic;
using UnityEngine;

public class Airbrush : MonoBehaviour
{
    public Transform hitMarker;
    public Transform laser;
    public Renderer bottle;

    /// <summary>
    /// Distance used to park the hit marker far below the scene when nothing is hit.
    /// </summary>
    const float infinity = 10000;
    /// <summary>
    /// Last ray hit, read by the paint and eyedropper methods. On frames without a FixedJoint no
    /// ray is cast, so it keeps its previous value.
    /// </summary>
    RaycastHit hitInfo = new RaycastHit();

    /// <summary>
    /// Working paint color. Update assigns only r, g and b from the values; the eyedropper path
    /// sets all four channels, alpha included, from a vertex color.
    /// </summary>
    Color color;

    public PhysicalInput red;
    public PhysicalInput green;
    public PhysicalInput blue;
    public PhysicalInput metallic;
    public PhysicalInput gloss;
    public PhysicalInput translucency;
    public PhysicalInput emission;
    public PhysicalInput autoToggle;

    /// <summary>
    /// One PhysicalInputValue per setting, which Start hands to the matching input. The code reads
    /// them as floats, and reads valueAuto as a bool.
    /// </summary>
    PhysicalInputValue valueRed = new PhysicalInputValue(0, 0);
    PhysicalInputValue valueGreen = new PhysicalInputValue(0, 0);
    PhysicalInputValue valueBlue = new PhysicalInputValue(0, 0);
    PhysicalInputValue valueMetallic = new PhysicalInputValue(0, 0);
    PhysicalInputValue valueGloss = new PhysicalInputValue(0, 0);
    PhysicalInputValue valueTranslucency = new PhysicalInputValue(0, 0);
    PhysicalInputValue valueEmission = new PhysicalInputValue(0, 0);
    PhysicalInputValue valueAuto = new PhysicalInputValue(0, 2);

    /// <summary>
    /// Gives each assigned input its value object. An input left unassigned is skipped, so its
    /// value stays at its constructed state unless SetPaint changes it.
    /// </summary>
    void Start()
    {
        if (red)
        {
            red.Watch(valueRed);
        }
        if (green)
        {
            green.Watch(valueGreen);
        }
        if (blue)
        {
            blue.Watch(valueBlue);
        }
        if (metallic)
        {
            metallic.Watch(valueMetallic);
        }
        if (gloss)
        {
            gloss.Watch(valueGloss);
        }
        if (translucency)
        {
            translucency.Watch(valueTranslucency);
        }
        if (emission)
        {
            emission.Watch(valueEmission);
        }
        if (autoToggle)
        {
            autoToggle.Watch(valueAuto);
        }
    }

    void Update()
    {
        // The laser and marker are reset every frame, so they show nothing unless this frame's ray
        // hits: the laser gets length 0 and the marker moves 10000 units down.
        if (laser)
        {
            float dist = 0;
            laser.localScale = new Vector3(
                laser.localScale.x,
                laser.localScale.y,
                dist
            );
        }
        if (hitMarker)
        {
            hitMarker.position = new Vector3(0, -infinity, 0);
        }
        // A ray is cast only while a FixedJoint is attached to this object.
        FixedJoint joint = GetComponent<FixedJoint>();
        if (joint)
        {
            Vector3 direction = transform.forward;
            // The ray starts one unit ahead of the brush along its forward axis, so surfaces
            // closer than that are not hit.
            if (Physics.Raycast(transform.position + transform.forward, direction, out hitInfo))
            {
                if (laser)
                {
                    // Length is measured in the brush's local space. With a uniform brush scale of
                    // 2, a hit 4 world units straight ahead gives a laser z-scale of 2.
                    float dist = transform.InverseTransformPoint(hitInfo.point).magnitude;
                    laser.localScale = new Vector3(
                        laser.localScale.x,
                        laser.localScale.y,
                        dist
                    );
                }
                if (hitMarker)
                {
                    hitMarker.position = hitInfo.point;
                }
            }
        }

        // Each value converts implicitly to a float here. The bottle previews the current paint,
        // with emission being the color scaled by the emission value.
        color.r = valueRed;
        color.g = valueGreen;
        color.b = valueBlue;
        bottle.material.color = color;
        bottle.material.SetFloat("_Metallic", valueMetallic);
        bottle.material.SetFloat("_Glossiness", valueGloss);
        bottle.material.SetFloat("_Translucency", valueTranslucency);
        bottle.material.SetColor("_EmissionColor", color * valueEmission);
    }

    /// <summary>
    /// Changes only the values. Update copies them into color and the bottle on the next frame, and
    /// painting reads color, so a color loaded here is used for painting only after that frame.
    /// </summary>
    void SetPaint(float r, float g, float b, float metallic, float gloss, float transluceny, float emission)
    {
        valueRed.Set(r);
        valueGreen.Set(g);
        valueBlue.Set(b);
        valueMetallic.Set(metallic);
        valueGloss.Set(gloss);
        valueTranslucency.Set(transluceny);
        valueEmission.Set(emission);
    }

    /// <summary>
    /// Finds which renderer and which uv2 coordinate the brush ray actually crosses. Each triangle
    /// is tested in world space against a ray from the brush position along forward, and the
    /// nearest hit is kept. The result is the uv2 of that triangle's corner closest to the hit
    /// point. If no triangle is hit, hitRenderer stays null and hitUV keeps hitInfo.textureCoord.
    /// </summary>
    void GetHitFilterUV(Renderer[] renderers, out Renderer hitRenderer, out Vector2 hitUV)
    {
        hitRenderer = null;
        hitUV = hitInfo.textureCoord;
        Vector3 closestHit = hitInfo.point;

        float closestDist = float.PositiveInfinity;
        Transform xf;
        Vector3 hitPos;
        Vector3 v1;
        Vector3 v2;
        Vector3 v3;
        Vector3 scale = Vector3.one, scaleInv;
        Ray ray = new Ray();
        Plane plane = new Plane();
        Vector3 uv;
        foreach (Renderer r in renderers)
        {
            // Static-batched renderers are skipped, as are renderers with no MeshFilter or no
            // mesh.
            if (r.isPartOfStaticBatch)
            {
                continue;
            }
            Mesh mesh;
            if (r is SkinnedMeshRenderer)
            {
                mesh = ((SkinnedMeshRenderer)r).sharedMesh;
            }
            else
            {
                MeshFilter mf = r.GetComponent<MeshFilter>();
                if (!mf)
                {
                    continue;
                }
                mesh = mf.sharedMesh;
            }
            if (!mesh)
            {
                continue;
            }
            Vector3[] vertices = mesh.vertices;
            int[] triangles = mesh.triangles;
            Vector2[] uvs = mesh.uv2;
            xf = r.transform;
            scale.x = 1f / xf.localScale.x;
            scale.y = 1f / xf.localScale.y;
            scale.z = 1f / xf.localScale.z;
            // This ray starts at the brush itself, unlike the raycast in Update, which starts one
            // unit ahead.
            ray.origin = transform.position;
            ray.direction = transform.forward;
            for (int j = 0; j < triangles.Length; j += 3)
            {
                v1 = xf.TransformPoint(vertices[triangles[j]]);
                v2 = xf.TransformPoint(vertices[triangles[j + 1]]);
                v3 = xf.TransformPoint(vertices[triangles[j + 2]]);
                plane.Set3Points(v1, v2, v3);
                int ti = triangles[j];
                // Triangles whose first vertex has no uv2 entry are skipped; with an empty uv2
                // array, every triangle is skipped.
                if (ti >= uvs.Length)
                {
                    continue;
                }
                Vector2 uv0 = uvs[ti];
                float rayDist = float.PositiveInfinity;
                // Plane.Raycast fails when the ray is parallel to the plane or meets it behind the
                // origin, so only planes in front are tested further.
                if (plane.Raycast(ray, out rayDist))
                {
                    hitPos = ray.GetPoint(rayDist);

                    // Test a 3D hit after testing the plane
                    float aDist = Vector3.Dot(Vector3.Cross(plane.normal, v2 - v1), hitPos - v1);
                    float bDist = Vector3.Dot(Vector3.Cross(plane.normal, v3 - v2), hitPos - v2);
                    float cDist = Vector3.Dot(Vector3.Cross(plane.normal, v1 - v3), hitPos - v3);
                    // Set3Points builds the normal from the same vertex order as the edges, so
                    // each edge's cross product with the normal points into the triangle whatever
                    // the winding. If all three dot products are zero or more, the point lies
                    // inside the triangle or on an edge.
                    if ((aDist >= 0) && (bDist >= 0) && (cDist >= 0))
                    {
                        // Only a nearer triangle replaces the current result, so across all
                        // renderers the front-most surface wins.
                        if (rayDist < closestDist)
                        {
                            closestDist = rayDist;
                            hitRenderer = r;
                            
                            // Pick the closest vertex UV
                            float closestUVDist = float.PositiveInfinity;
                            // Uses the uv2 of the nearest of the three corners rather than an
                            // interpolated value, so the result always equals one vertex's stored
                            // uv2. The exact comparisons in UseSecondary and PaintMesh match
                            // against such stored values.
                            for (int k=0; k<3; k++) {
                                int ti2 = triangles[j + k];
                                Vector3 offset = r.transform.TransformPoint(vertices[ti2]) - hitPos;
                                float magnitude = offset.magnitude;
                                if (magnitude < closestUVDist) {
                                    closestUVDist = magnitude;
                                    uv0 = uvs[ti2];
                                }
                            }
                            hitUV = uv0;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns the renderers under the hit collider. If there are none, falls back to every
    /// renderer under the nearest parent Spawnable, unless that Spawnable is a Table. The result
    /// can be empty.
    /// </summary>
    Renderer[] GetColliderRenderers(Collider collider)
    {
        Renderer[] renderers = collider.GetComponentsInChildren<Renderer>();
        if (renderers.Length == 0)
        {
            Spawnable spawnable = collider.GetComponentInParent<Spawnable>();
            if (spawnable && !(spawnable is Table))
            {
                // Light switch, path switch & newly spawned spawnables need this look up
                renderers = spawnable.GetComponentsInChildren<Renderer>();
            }
        }
        return renderers;
    }

    /// <summary>
    /// Paints only when the triangle test finds a renderer. The first paint on a Spawnable whose
    /// paint list is still empty adds one to the paintCount stat.
    /// </summary>
    void UsePrimaryPrivate(Hand hand)
    {
        // Paint physical world furnature
        if (hitInfo.collider)
        {
            Renderer[] renderers = GetColliderRenderers(hitInfo.collider);
            if (renderers.Length > 0)
            {
                Renderer hitRenderer;
                Vector2 hitUV;
                GetHitFilterUV(renderers, out hitRenderer, out hitUV);
                if (hitRenderer)
                {
                    Spawnable spawnable = hitRenderer.GetComponentInParent<Spawnable>();
                    if (spawnable && spawnable.paints.Count == 0)
                    {
                        Stats.IncrementStat("paintCount", 1);
                    }
                    PaintMesh(hitRenderer, hitUV, color, valueMetallic, valueGloss, valueTranslucency, valueEmission);
                    return;
                }
            }
        }
    }

    public void UsePrimary(Hand hand)
    {
        // Painting runs here only with the auto toggle off, and in UsePrimaryContinuous only with
        // it on, so each press goes through exactly one of the two.
        if (!(bool)valueAuto)
        {
            UsePrimaryPrivate(hand);
        }
    }

    public void UsePrimaryContinuous(Hand hand)
    {
        if ((bool)valueAuto)
        {
            UsePrimaryPrivate(hand);
        }
    }

    /// <summary>
    /// Eyedropper: first looks for a Paint recorded on the Spawnable for this renderer name and uv;
    /// failing that, it reads the mesh's own vertex color, uv3 and uv4 at the matching vertex.
    /// </summary>
    public void UseSecondary(Hand hand)
    {
        // Eye droper
        if (hitInfo.collider)
        {
            Renderer[] renderers = GetColliderRenderers(hitInfo.collider);
            if (renderers.Length > 0)
            {
                Renderer renderer;
                Vector2 uv;
                GetHitFilterUV(renderers, out renderer, out uv);
                if (renderer)
                {
                    Spawnable spawnable = renderer.GetComponentInParent<Spawnable>();
                    if (spawnable)
                    {
                        // The float comparisons are exact: name, u and v must all be equal.
                        Paint paint = spawnable.paints.Find(p =>
                             p.name == renderer.name &&
                             p.u == uv.x &&
                             p.v == uv.y
                         );
                        if (paint)
                        {
                            SetPaint(
                                paint.r, paint.g, paint.b,
                                paint.metallic,
                                paint.gloss,
                                paint.translucency,
                                paint.emission);
                            return;
                        }
                    }
                    // Swatch color
                    Mesh mesh = null;
                    SkinnedMeshRenderer skinned = null;
                    MeshFilter mf = null;
                    if (renderer is SkinnedMeshRenderer)
                    {
                        skinned = (SkinnedMeshRenderer)renderer;
                        mesh = skinned.sharedMesh;
                    }
                    else
                    {
                        mf = renderer.GetComponent<MeshFilter>();
                        mesh = mf.sharedMesh;
                    }
                    // Without vertex colors on the mesh, the eyedropper changes nothing.
                    Color[] colors = mesh.colors;
                    if (colors.Length > 0)
                    {
                        Vector2[] uv2 = mesh.uv2;
                        Vector2[] uv2Meta = mesh.uv3;
                        Vector2[] uv2Trans = mesh.uv4;
                        // Takes the first vertex whose uv2 equals the hit uv under Unity's
                        // tolerant Vector2 equality. Missing uv3 or uv4 entries read as 0.
                        for (int i = 0; i < uv2.Length; i++)
                        {
                            if (uv2[i] == uv)
                            {
                                this.color = colors[i];
                                float metallic = (i < uv2Meta.Length) ? uv2Meta[i].x : 0;
                                float gloss = (i < uv2Meta.Length) ? uv2Meta[i].y : 0;
                                float translucency = (i < uv2Trans.Length) ? uv2Trans[i].x : 0;
                                float emission = (i < uv2Trans.Length) ? uv2Trans[i].y : 0;
                                SetPaint(
                                    this.color.r,
                                    this.color.g,
                                    this.color.b,
                                    metallic,
                                    gloss,
                                    translucency,
                                    emission);
                                break;
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Reapplies a list of stored paints to a renderer. A vertex gets a Paint only when its uv2.x
    /// exactly equals that Paint's u. Any array shorter than uv2 is replaced by a zeroed one, so
    /// unpainted vertices then carry zero color and zero material values. If two paints share a u,
    /// Dictionary.Add throws; the catch only logs, the new colors are not written, and SetMaterial
    /// still runs.
    /// </summary>
    public static void PaintMesh(Renderer renderer, List<Paint> paints)
    {
        Mesh mesh = null;
        SkinnedMeshRenderer skinned = null;
        MeshFilter mf = null;
        if (renderer is SkinnedMeshRenderer)
        {
            skinned = (SkinnedMeshRenderer)renderer;
            mesh = skinned.sharedMesh;
        }
        else
        {
            mf = renderer.GetComponent<MeshFilter>();
            mesh = mf.sharedMesh;
        }
        Color[] colors = mesh.colors;
        Vector2[] uv2 = mesh.uv2;
        Vector2[] uv2Meta = mesh.uv3;
        Vector2[] uv2Trans = mesh.uv4;
        if (colors.Length < uv2.Length)
        {
            colors = new Color[uv2.Length];
        }
        if (uv2Meta.Length < uv2.Length)
        {
            uv2Meta = new Vector2[uv2.Length];
        }
        if (uv2Trans.Length < uv2.Length)
        {
            uv2Trans = new Vector2[uv2.Length];
        }
        try
        {
            // The renderer's own copy of the mesh is painted (a new mesh for a skinned one), so the
            // shared source asset is not modified and painting again reuses the copy.
            Mesh mesh2 = mf ? mf.mesh : new Mesh();
            mesh2.vertices = mesh.vertices;
            mesh2.subMeshCount = mesh.subMeshCount;
            for (int s = 0; s < mesh.subMeshCount; s++)
            {
                mesh2.SetTriangles(mesh.GetTriangles(s), s);
            }
            mesh2.normals = mesh.normals;
            mesh2.tangents = mesh.tangents;
            mesh2.uv = mesh.uv;
            mesh2.uv2 = mesh.uv2;
            mesh2.boneWeights = mesh.boneWeights;
            mesh2.bindposes = mesh.bindposes;
            Dictionary<float, Paint> paintUVx = new Dictionary<float, Paint>();
            for (int j = 0; j < paints.Count; j++)
            {
                paintUVx.Add(paints[j].u, paints[j]);
            }
            for (int i = 0; i < colors.Length; i++)
            {
                if (paintUVx.ContainsKey(uv2[i].x))
                {
                    Paint paint = paintUVx[uv2[i].x];
                    if (paint)
                    {
                        colors[i].r = paint.r;
                        colors[i].g = paint.g;
                        colors[i].b = paint.b;
                        // Setting uv2.y to 1 marks the vertex as painted. Only y changes, so uv2.x
                        // still identifies the region.
                        uv2[i].y = 1f;
                        uv2Meta[i].x = paint.metallic;
                        uv2Meta[i].y = paint.gloss;
                        uv2Trans[i].x = paint.translucency;
                        uv2Trans[i].y = paint.emission;
                    }
                }
            }
            // Save the color to the mesh
            mesh2.colors = colors;
            mesh2.uv2 = uv2;
            mesh2.uv3 = uv2Meta;
            mesh2.uv4 = uv2Trans;
            if (mf)
            {
                mf.mesh = mesh2;
            }
            else
            {
                skinned.sharedMesh = mesh2;
            }
        }
        catch(System.Exception e)
        {
            Debug.LogError(e.Message);
        }
        // Paint on a flexible track node is recorded on the Spawnable above the track's start
        // node, instead of the node's own parent.
        Spawnable spawnable = renderer.GetComponentInParent<Spawnable>();
        FlexiTrackNode flexiNode = renderer.GetComponentInParent<FlexiTrackNode>();
        if (flexiNode && flexiNode.start)
        {
            spawnable = flexiNode.start.GetComponentInParent<Spawnable>();
        }
        if (spawnable)
        {
            spawnable.SetMaterial(renderer.gameObject, paints);
        }
    }

    /// <summary>
    /// Paints every vertex whose uv2.x matches targetUV.x, so a whole region sharing one u value
    /// changes at once; uv2.y is not compared. The Spawnable then receives the same arguments so
    /// the paint can be kept.
    /// </summary>
    public static void PaintMesh(Renderer renderer, Vector2 targetUV, Color color, float metallic, float gloss, float translucency, float emission)
    {
        Mesh mesh = null;
        SkinnedMeshRenderer skinned = null;
        MeshFilter mf = null;
        if (renderer is SkinnedMeshRenderer)
        {
            skinned = (SkinnedMeshRenderer)renderer;
            mesh = skinned.sharedMesh;
        }
        else
        {
            mf = renderer.GetComponent<MeshFilter>();
            mesh = mf.sharedMesh;
        }
        Color[] colors = mesh.colors;
        Vector2[] uv2 = mesh.uv2;
        Vector2[] uv2Meta = mesh.uv3;
        Vector2[] uv2Trans = mesh.uv4;
        if (colors.Length < uv2.Length)
        {
            colors = new Color[uv2.Length];
        }
        if (uv2Meta.Length < uv2.Length)
        {
            uv2Meta = new Vector2[uv2.Length];
        }
        if (uv2Trans.Length < uv2.Length)
        {
            uv2Trans = new Vector2[uv2.Length];
        }
        // Metallic and gloss go into uv3, and translucency and emission into uv4, one pair per
        // painted vertex.
        Vector2 uv2Meta2 = new Vector2(metallic, gloss);
        Vector2 uv2Trans2 = new Vector2(translucency, emission);
        try
        {
            // Geometry, UVs and skinning data are copied first, so a new mesh built for a skinned
            // renderer is complete before it replaces sharedMesh.
            Mesh mesh2 = mf ? mf.mesh : new Mesh();
            mesh2.vertices = mesh.vertices;
            mesh2.subMeshCount = mesh.subMeshCount;
            for (int s = 0; s < mesh.subMeshCount; s++)
            {
                mesh2.SetTriangles(mesh.GetTriangles(s), s);
            }
            mesh2.normals = mesh.normals;
            mesh2.tangents = mesh.tangents;
            mesh2.uv = mesh.uv;
            mesh2.uv2 = mesh.uv2;
            mesh2.boneWeights = mesh.boneWeights;
            mesh2.bindposes = mesh.bindposes;
            // Both sides are scaled by 256 and allowed to differ by 0.01, so |Δu| must be about
            // 0.000039 or less. With targetUV.x at 0.5 the target is 128, and a vertex at 0.50003
            // gives 128.0077, a difference of 0.0077, so it matches.
            float targetUVx = targetUV.x * 256.0f;
            for (int i = 0; i < colors.Length; i++)
            {
                if (Mathf.Abs(uv2[i].x * 256.0f - targetUVx) <= 0.01f)
                {
                    colors[i] = color;
                    uv2[i].y = 1; // Uses this paint
                    uv2Meta[i] = uv2Meta2;
                    uv2Trans[i] = uv2Trans2;
                }
            }
            // Save the color to the mesh
            mesh2.colors = colors;
            mesh2.uv2 = uv2;
            mesh2.uv3 = uv2Meta;
            mesh2.uv4 = uv2Trans;
            if (mf)
            {
                mf.mesh = mesh2;
            }
            else
            {
                skinned.sharedMesh = mesh2;
            }
        }
        catch (System.Exception e)
        {
            Debug.LogError(e.Message);
        }
        Spawnable spawnable = renderer.GetComponentInParent<Spawnable>();
        FlexiTrackNode flexiNode = renderer.GetComponentInParent<FlexiTrackNode>();
        if (flexiNode && flexiNode.start)
        {
            spawnable = flexiNode.start.GetComponentInParent<Spawnable>();
        }
        if (spawnable)
        {
            spawnable.SetMaterial(renderer.gameObject, targetUV, color, metallic, gloss, translucency, emission);
        }
    }

    /// <summary>
    /// new Color(r, g, b) has alpha 1, whereas the color passed from UsePrimaryPrivate has its
    /// alpha left unassigned by Update.
    /// </summary>
    public static void PaintMesh(Renderer renderer, Vector2 targetUV, float r, float g, float b, float metallic, float gloss, float translucency, float emission)
    {
        PaintMesh(renderer, targetUV, new Color(r, g, b), metallic, gloss, translucency, emission);
    }
}
