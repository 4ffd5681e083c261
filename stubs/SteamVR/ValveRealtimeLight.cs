// Stand-in for SteamVR (see README): Valve's light helper; src/ only switches it on and off.
using UnityEngine;

public class ValveRealtimeLight : MonoBehaviour
{
}
