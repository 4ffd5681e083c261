/*
 * A component with an empty LateUpdate, so attaching it has no effect.
 */
using UnityEngine;
using UnityEngine.XR;

public class RenderScaleSwitcher : MonoBehaviour {
    void LateUpdate() {
    }
}
