using UnityEngine;

public class TunnelMask : MonoBehaviour {
    static int queueOffset = 1;

    // Start is called before the first frame update
    void Start() {
        var material = GetComponent<MeshRenderer>().material;
        // Gives each mask a queue in 1900..1999, before geometry at 2000, so masks draw first;
        // wraps after 100 masks.
        material.renderQueue = 1900 + queueOffset++ % 100;
    }
}
