/*
 * Ripples a mesh along its base normals every frame, and in its trigger damps bodies, lifts them
 * upward and extinguishes Fire. Start caches base vertices and normals. Update rebuilds from the
 * cache, so offsets never pile up. With local off, the wave phase comes from world position, so
 * the pattern follows the object's placement.
 */
using UnityEngine;

public class Water : MonoBehaviour {
    
    public bool local;
    public MeshFilter filter;
    Mesh mesh;
    Vector3[] baseVerts;
    Vector3[] baseNorms;
    Vector3[] modVerts;
    Vector3[] modNorms;
    public float waveHeight = 1.0f;
    public float waveLength = 1.0f;
    public float frequency = 1.0f;
    public float buoyantForce = 1f;
    public float damping = 0.75f;

    void Start () {
        filter = GetComponent<MeshFilter>();
        // filter.mesh gives this renderer its own mesh instance, so editing it leaves the shared
        // asset unchanged.
        mesh = filter.mesh;
        baseVerts = mesh.vertices;
        baseNorms = mesh.normals;
        modVerts = mesh.vertices;
        modNorms = mesh.normals;
    }

    void Update () {
        // A replacement mesh receives the cached vertices, so its vertex count must match the
        // base.
        if (mesh != filter.mesh) {
            mesh = filter.mesh;
        }
        for (int i = 0; i < baseVerts.Length; i ++) {
            var pos = local ? baseVerts[i] : transform.TransformPoint(baseVerts[i]);
            var sinX = Mathf.Sin(pos.x);
            var sinZ = Mathf.Sin(pos.z);
            // The offset is sin(time·frequency + sin x·waveLength) · cos((sin x + sin
            // z)·waveLength) · waveHeight along each base normal.
            modVerts[i] = baseVerts[i] + (baseNorms[i] * Mathf.Sin(Time.time * frequency + sinX * waveLength) * Mathf.Cos((sinX + sinZ) * waveLength) * waveHeight);
        }
        mesh.vertices = modVerts;
        mesh.RecalculateNormals();
    }

    void OnTriggerStay(Collider collider) {
        var body = collider.GetComponentInParent<Rigidbody>();
        if (body) {
            // Runs on each physics step while inside, so speed decays by damping every step.
            body.velocity = body.velocity * damping;
            // Acceleration mode ignores mass. The random push point near the body adds some spin.
            body.AddForceAtPosition(transform.root.up * buoyantForce, body.position + Random.insideUnitSphere, ForceMode.Acceleration);
        }
        var fire = collider.GetComponentInParent<Fire>();
        if (fire) {
            fire.Extinguish();
        }
    }
}
