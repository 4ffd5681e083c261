/*
 * Each frame, this shrinks fullSize to thumbScale and frees the Rigidbody while any FixedJoint is
 * attached; once unjointed and asleep, the body snaps to a 5-unit grid and 90-degree yaw and turns
 * kinematic.
 */
using UnityEngine;
using UnityEngine.UI;

public class Layout : MonoBehaviour {
    public Transform thumb;
    public Transform fullSize;
    public bool loaded = false;
    private Rigidbody body;
    public float thumbScale = 0.05f;
    public string layoutName = "NewSave";
    private float snapDis = 5f;
    private float snapRot = 90f;

    // Start is called before the first frame update
    void Start() {
        body = GetComponent<Rigidbody>();
    }

    // Update is called once per frame
    void Update() {
        if (GetComponents<FixedJoint>().Length > 0) {
            fullSize.localScale = Vector3.one * thumbScale;
            UnSnap();
        }
        else {
            fullSize.localScale = Vector3.one;
            // The kinematic check makes snapping run once per rest, not every frame.
            if (!body.isKinematic && body.IsSleeping()) {
                Snap();
            }
        }
    }

    public void Snap() {
        body.isKinematic = true;
        // Example: x of 7.4 gives 1.48, which rounds to 1, so 5.
        float xPos = Mathf.Round(transform.localPosition.x / snapDis) * snapDis;
        float yPos = Mathf.Round(transform.localPosition.y / snapDis) * snapDis;
        float zPos = Mathf.Round(transform.localPosition.z / snapDis) * snapDis;
        transform.localPosition = new Vector3(xPos, yPos, zPos);
        float xRot = 0;
        // Pitch and roll are dropped; a yaw of 130 gives 1.44, which rounds to 1, so 90.
        float yRot = Mathf.Round(transform.localRotation.eulerAngles.y / snapRot) * snapRot;
        float zRot = 0;
        transform.localRotation = Quaternion.Euler(new Vector3(xRot, yRot, zRot));
    }

    public void UnSnap() {
        body.isKinematic = false;
    }
}
