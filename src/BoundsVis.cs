using UnityEngine;

/// <summary>
/// The BoxCollider is added at startup and refitted every frame to the transform's bounds, so it
/// follows changes in size.
/// </summary>
public class BoundsVis : MonoBehaviour {
    private BoxCollider box;
    // Start is called before the first frame update
    void Start() {
        box = gameObject.AddComponent<BoxCollider>();
    }

    // Update is called once per frame
    void Update() {
        var bounds = Utils.GetTransformBounds(transform, false);
        box.center = bounds.center;
        box.size = bounds.size;
    }
}
