// Stand-in for SteamVR (see README): the controller model; its parts are child objects named after them.
using UnityEngine;

public class SteamVR_RenderModel : MonoBehaviour
{
    // A part such as "trigger" or "trackpad": the direct child of that name, or null.
    public Transform FindComponent(string componentName)
    {
        return transform.Find(componentName);
    }
}
