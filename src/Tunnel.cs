/*
 * Moves non-kinematic bodies to the TunnelDefault layer while they are inside any tunnel trigger,
 * and back to Default once they leave all of them. The static overlapCounts is shared by every
 * Tunnel and counts entries per body, so overlapping tunnels do not restore the layer early.
 */
using System.Collections.Generic;
using UnityEngine;

public class Tunnel : MonoBehaviour {
    static Dictionary<Rigidbody, int> overlapCounts = new Dictionary<Rigidbody, int>();

    // Start is called before the first frame update
    void Start() {
        
    }

    // Update is called once per frame
    void Update() {
        
    }

    private void OnTriggerEnter(Collider other) {
        // Trigger colliders are skipped, so only solid colliders count.
        if (!other.isTrigger) {
            var body = other.attachedRigidbody;
            if (body && !body.isKinematic) {
                if (!overlapCounts.ContainsKey(body)) {
                    overlapCounts.Add(body, 0);

                    // Set any colliders on the body to not hit the map
                    var colliders = body.GetComponentsInChildren<Collider>();
                    foreach (var col in colliders) {
                        if (col.gameObject.layer == LayerMask.NameToLayer("Default")) {
                            col.gameObject.layer = LayerMask.NameToLayer("TunnelDefault");
                        }
                    }
                }

                // Counted once per entering collider, so a body with two colliders inside reaches
                // 2 and needs two exits.
                overlapCounts[body]++;
            }
        }
    }

    private void OnTriggerExit(Collider other) {
        if (!other.isTrigger) {
            var body = other.attachedRigidbody;
            // Exits from bodies that were never counted, such as ones that were kinematic on
            // entry, are ignored.
            if (body && !body.isKinematic && overlapCounts.ContainsKey(body)) {
                overlapCounts[body]--;
                if (overlapCounts[body] == 0) {
                    // Remove the object from the dictionary
                    overlapCounts.Remove(body);

                    var colliders = body.GetComponentsInChildren<Collider>();
                    foreach (var col in colliders) {
                        if (col.gameObject.layer == LayerMask.NameToLayer("TunnelDefault")) {
                            col.gameObject.layer = LayerMask.NameToLayer("Default");
                        }
                    }
                }
            }
        }
    }
}
