// Stand-in for Google VR (see README): DaydreamInput only declares a field of this type.
using UnityEngine;

public class GvrTrackedController : MonoBehaviour
{
}
