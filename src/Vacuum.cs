/*
 * A handheld tool that pulls spawned objects into its nozzle. Each primary use sets a two-frame on
 * counter and sphere-casts forward. Every new non-world Spawnable with an unsnapped body is
 * recorded and given a VacuumUp coroutine that steers it in, shrinks it and destroys it. Update
 * counts down each frame and reports on/off changes to powerSync. The secondary input toggles
 * modeValue between 0 and 1.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class Vacuum : MonoBehaviour {

    public Transform nozzle;
    public PhysicalInputSync powerSync;
    public PhysicalInput modeInput;
    public float radius = 2f;
    public float range = 5f;
    public float strength = 10f;

    PhysicalInputValue modeValue = new PhysicalInputValue(0);
    float prevTime;
    IEnumerator powerLerp;
    IEnumerator modeLerp;
    /// <summary>
    /// Set to 2 by each use and lowered by one in every Update, so it reads above zero for one
    /// Update after the last use call.
    /// </summary>
    int on;
    bool wasOn;
    /// <summary>
    /// Entries are never removed, so each spawn is pulled at most once by this Vacuum.
    /// </summary>
    List<Spawnable> spawns = new List<Spawnable>();

    void Start() {
        if (modeInput) {
            modeInput.Watch(modeValue);
        }
    }

    void Update() {
        if (powerLerp != null) {
            StopCoroutine(powerLerp);
        }
        // powerSync is written only when the state changes, not every frame.
        if ((on > 0 && !wasOn) || (on == 0 && wasOn)) {
            powerSync.value.Set(on > 0 ? 1 : 0);
        }
        wasOn = on > 0;
        on = Mathf.Max(0, on - 1);
    }

    public System.Collections.IEnumerator VacuumUp(Rigidbody body) {
        var p2 = nozzle.position;
        float initDis = Vector3.Distance(nozzle.position, body.position);
        var dis = initDis;
        // The loop stops at 5 units, so bodies this close are destroyed without being pulled at
        // all, or once the body is gone.
        while (body && dis > 5f) {
            if (body) {
                var p0 = body.position;
                p2 = nozzle.position;
                dis = Vector3.Distance(p0, p2);
                // The control point sits a quarter of the current distance in front of the nozzle.
                // With t this small, target - p0 points from the body toward that control point.
                var p1 = p2 + nozzle.forward * dis * 0.25f;
                var t = 0.001f;
                var target = p0 * (1 - t)*(1 - t) + p1 * 2f * t * (1 - t) + p2 * t * t;
                // Keeps 80% of the old velocity and adds strength along that direction.
                body.velocity = body.velocity * 0.8f + Vector3.Normalize(target - p0) * strength;
                // Shrinks with the square root of the remaining fraction, so at a quarter of the
                // starting distance the scale is 0.5.
                body.transform.localScale = Vector3.one * Mathf.Clamp(Mathf.Sqrt(dis / initDis), 0.0001f, 1f);
            }
            yield return null;
        }
        if (body) {
            Destroy(body.gameObject);
        }
    }

    public void UsePrimaryContinuous(Hand hand) {
        on = 2;
        var vacuumStrength = strength;

        RaycastHit[] hits = Physics.SphereCastAll(nozzle.position, radius, nozzle.forward, range);
        for  (int i = 0; i < hits.Length; i++) {
            var hit = hits[i];
            var spawn = hit.collider.GetComponentInParent<Spawnable>();
            if (spawn && !(spawn is WorldSpawnable) && !spawns.Contains(spawn)) {
                if (spawn.body) {
                    // In mode 1 this step runs for every spawn with a body, not only for snappable
                    // spawns that aren't snapped.
                    if ((spawn.snap && !spawn.snapped) || modeValue.value == 1) {
                        spawn.UnSnap();
                        // With collisions off, the body passes through things on its way in.
                        spawn.body.detectCollisions = false;
                        spawn.snap = false;
                        var particles = spawn.GetComponentsInChildren<ParticleSystem>();
                        for (int j = 0; j < particles.Length; j++) {
                            Destroy(particles[j]);
                        }
                    }
                }
                if (spawn.body && !spawn.snapped) {
                    spawns.Add(spawn);
                    StartCoroutine(VacuumUp(spawn.body));
                }
            }
        }
    }

    public void UseSecondary(Hand hand) {
        if (modeLerp != null) {
            StopCoroutine(modeLerp);
        }
        // Stopping the previous lerp first keeps only one lerp running on modeValue.
        modeLerp = modeValue.LerpToValue(modeValue.value == 1 ? 0 : 1, 0.01f);
        StartCoroutine(modeLerp);
    }

    public void OnTriggerEnter(Collider collider) {
        var spawn = collider.GetComponentInParent<Spawnable>();
        if (spawn && !spawn.snapped && !(spawn is WorldSpawnable)) {
        }
    }
}
