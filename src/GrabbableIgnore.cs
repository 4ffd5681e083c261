using UnityEngine;

/// <summary>
/// Marks a collider that a hand never grabs by, even when its body could be grabbed.
/// </summary>
public class GrabbableIgnore : MonoBehaviour
{

}
