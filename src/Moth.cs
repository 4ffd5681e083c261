/*
 * Moves a mouse- and axis-controlled flyer one step per frame and stops it against the meshes of
 * trigger colliders it overlaps. OnTriggerEnter and OnTriggerExit keep the list of overlapped
 * colliders and the last grid found, and Update reads both each frame. For each overlapped
 * collider, Update may parent the flyer to a moving body, then casts a ray along its velocity
 * against that collider's triangles through GetColliderRenderers and GetHitFilterPoint. A hit
 * steps it back, zeroes its velocity and gives the up vector used to turn the model toward the
 * input direction.
 */
using System.Collections.Generic;
using UnityEngine;

public class Moth : MonoBehaviour
{
    public Transform cameraAnchor;
    public Transform model;

    private Rigidbody body;
    private WorldGrid grid;

    /// <summary>
    /// Longest ray distance, in world units, at which a mesh hit in GetHitFilterPoint counts as a
    /// collision.
    /// </summary>
    public float radius = 0.25f;

    public float speed = 1;

    /// <summary>
    /// Fraction of the remaining rotation covered each frame by the Slerp calls; at 0.25, a 90
    /// degree gap shrinks to 67.5 degrees after one frame.
    /// </summary>
    public float turnLerp = 0.25f;

    /// <summary>
    /// Share of velocity lost each frame. With speed 1, drag 0.1 and full input, velocity settles
    /// at 9 because (9 + 1) * 0.9 = 9, so the moth moves 10 units per frame; nothing here scales by
    /// frame time.
    /// </summary>
    public float drag = 0.1f;

    private Vector3 lookAngles = new Vector3();

    private Vector3 velocity = new Vector3();
    /// <summary>
    /// Trigger colliders currently overlapped, added on enter and removed on exit.
    /// </summary>
    private List<Collider> collisions = new List<Collider>();

    /// <summary>
    /// Body the moth is parented to while riding; null when it rides nothing.
    /// </summary>
    private Rigidbody riddenBody;

    // Use this for initialization
    void Start()
    {
        body = GetComponent<Rigidbody>();
    }

    // Update is called once per frame
    void Update()
    {
        // Turns the moth back toward its parent's orientation, so after being parented to a tilted
        // body it settles aligned with it.
        transform.localRotation = Quaternion.Slerp(transform.localRotation, Quaternion.identity, turnLerp);
        lookAngles.x -= Input.GetAxis("Mouse Y");
        lookAngles.y += Input.GetAxis("Mouse X");
        cameraAnchor.localEulerAngles = lookAngles;

        Vector3 flattenedVelocity = Vector3.zero;
        flattenedVelocity += cameraAnchor.forward * Input.GetAxis("Vertical");
        flattenedVelocity += cameraAnchor.right * Input.GetAxis("Horizontal");
        flattenedVelocity += cameraAnchor.up * Input.GetAxis("Fly");
        // Zero input stays zero, so the magnitude used below is either 0 or 1.
        flattenedVelocity.Normalize();

        Vector3 normal = transform.parent ? transform.parent.up : Vector3.up;
        foreach (Collider collider in collisions)
        {
            Vector3 relvelocity = velocity;
            Rigidbody hitbody = collider.GetComponentInParent<Rigidbody>();
            // A body is taken only while the moth rides nothing, and only if it is non-kinematic;
            // its velocity is subtracted from the ray direction on that frame alone.
            if (!riddenBody && hitbody && !hitbody.isKinematic)
            {
                relvelocity -= hitbody.velocity;
                riddenBody = hitbody;
                transform.parent = hitbody.transform;
            }

            Renderer[] renderers = GetColliderRenderers(collider);
            Vector3 pos;
            Vector3 hitNormal;
            if (GetHitFilterPoint(renderers, transform.position, relvelocity, out pos, out hitNormal))
            {
                Debug.DrawRay(pos, hitNormal, Color.red, 10, false);
                // Steps back by the current velocity and stops, and the surface normal becomes the
                // up vector for turning the model.
                transform.position -= velocity;
                velocity *= 0;
                normal = hitNormal;
            }
        }
        // grid is set only in OnTriggerEnter; until one is entered, a moth riding nothing keeps its
        // parent.
        if (!riddenBody && grid)
        {
            transform.parent = grid.transform;
        }

        if (flattenedVelocity.magnitude > 0)
        {
            model.rotation = Quaternion.Slerp(model.rotation, Quaternion.LookRotation(flattenedVelocity, normal), turnLerp);
        }

        velocity += model.forward * speed * flattenedVelocity.magnitude;
        transform.position += velocity;
        velocity *= 1f - drag;
    }

    private void OnTriggerEnter(Collider other)
    {
        collisions.Add(other);
        Rigidbody attached = other.GetComponentInParent<Rigidbody>();
        if (attached)
        {
            WorldGrid grid = attached.GetComponent<WorldGrid>();
            if (grid)
            {
                // The latest grid entered is kept and is not cleared on exit.
                this.grid = grid;
            }
        }
    }

    private void OnTriggerExit(Collider other)
    {
        // Leaving any collider of the ridden body ends the ride; the next Update parents the moth
        // to the grid if one has been found.
        collisions.Remove(other);
        if (riddenBody)
        {
            Rigidbody attached = other.GetComponentInParent<Rigidbody>();
            if (attached == riddenBody)
            {
                riddenBody = null;
                transform.parent = null;
            }
        }
    }

    private Renderer[] GetColliderRenderers(Collider collider)
    {
        // Includes renderers on the collider's own object; when there are none, the nearest parent
        // Spawnable's renderers are used unless it is a Table.
        Renderer[] renderers = collider.GetComponentsInChildren<Renderer>();
        if (renderers.Length == 0)
        {
            Spawnable attached = collider.GetComponentInParent<Spawnable>();
            if (attached && !(attached is Table))
            {
                renderers = attached.GetComponentsInChildren<Renderer>();
            }
        }
        return renderers;
    }

    private bool GetHitFilterPoint(Renderer[] renderers, Vector3 origin, Vector3 dir, out Vector3 position, out Vector3 normal)
    {
        position = Vector3.zero;
        normal = Vector3.up;
        bool hit = false;
        // Starts at radius so that only hits closer than radius count; each nearer hit shrinks it,
        // which leaves the closest hit.
        float distance = radius;
        {
            Vector3 scale = Vector3.one;
            Ray ray = new Ray();
            Plane plane = new Plane();
            Vector3 hitPos;
            Vector3 v0;
            Vector3 v1;
            Vector3 v2;

            foreach (Renderer renderer in renderers)
            {
                // Static-batched renderers, and renderers with no mesh, are skipped.
                if (renderer.isPartOfStaticBatch)
                {
                    continue;
                }
                Mesh sharedMesh;
                if (renderer is SkinnedMeshRenderer)
                {
                    sharedMesh = ((SkinnedMeshRenderer)renderer).sharedMesh;
                }
                else
                {
                    MeshFilter meshfilter = renderer.GetComponent<MeshFilter>();
                    if (!meshfilter)
                    {
                        continue;
                    }
                    sharedMesh = meshfilter.sharedMesh;
                }
                if (!sharedMesh)
                {
                    continue;
                }
                Vector3[] verts = sharedMesh.vertices;
                int[] tris = sharedMesh.triangles;
                Vector2[] uvs = sharedMesh.uv2;
                Transform rendererTransform = renderer.transform;
                scale.x = 1 / rendererTransform.localScale.x;
                scale.y = 1 / rendererTransform.localScale.y;
                scale.z = 1 / rendererTransform.localScale.z;
                ray.origin = origin;
                ray.direction = dir;
                for (int i = 0; i < tris.Length; i += 3)
                {
                    v0 = rendererTransform.TransformPoint(verts[tris[i]]);
                    v1 = rendererTransform.TransformPoint(verts[tris[i + 1]]);
                    v2 = rendererTransform.TransformPoint(verts[tris[i + 2]]);
                    plane.Set3Points(v0, v1, v2);
                    float enter = float.PositiveInfinity;
                    // Plane.Raycast returns false for rays parallel to the plane or hitting behind
                    // the origin, so only hits ahead count; Ray normalizes its direction, so enter
                    // is a world distance.
                    if (plane.Raycast(ray, out enter))
                    {
                        hitPos = ray.GetPoint(enter);
                        // The hit point lies inside the triangle only if it is on the inner side
                        // of all three edges, measured against the plane normal.
                        if (Vector3.Dot(Vector3.Cross(plane.normal, v1 - v0), hitPos - v0) >= 0 &&
                           Vector3.Dot(Vector3.Cross(plane.normal, v2 - v1), hitPos - v1) >= 0 &&
                           Vector3.Dot(Vector3.Cross(plane.normal, v0 - v2), hitPos - v2) >= 0 &&
                           enter < distance)
                        {
                            distance = enter;
                            position = hitPos;
                            normal = plane.normal;
                            hit = true;
                        }
                    }
                }
            }
        }
        return hit;
    }
}
