// Stand-in for Steamworks.NET (see README): SteamManager, the helper behaviour that pumps SteamAPI.RunCallbacks.
using Steamworks;
using UnityEngine;

// Global namespace, as src/ names it without a using. The scene (the start) holds one.
public class SteamManager : MonoBehaviour
{
    static SteamManager pump;

    // Always signed in.
    public static bool Initialized
    {
        get { return true; }
    }

    void Update()
    {
        // Only one SteamManager pumps, so results come once per frame.
        if (pump == null)
        {
            pump = this;
        }
        if (pump == this)
        {
            SteamAPI.RunCallbacks();
        }
    }
}
