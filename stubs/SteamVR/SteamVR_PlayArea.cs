// Stand-in for SteamVR (see README): marks the camera rig's play area; src/ only uses its transform.
using UnityEngine;

public class SteamVR_PlayArea : MonoBehaviour
{
}
