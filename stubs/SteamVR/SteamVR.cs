// Stand-in for SteamVR (see README): the runtime singleton; its overlay has no dashboard to show.
using UnityEngine;
using Valve.VR;

public class SteamVR
{
    private static SteamVR theInstance;

    public static SteamVR instance
    {
        get
        {
            if (theInstance == null)
            {
                theInstance = new SteamVR();
            }
            return theInstance;
        }
    }

    public CVROverlay overlay { get; private set; }

    private SteamVR()
    {
        overlay = new CVROverlay();
    }
}

namespace Valve.VR
{
    public class CVROverlay
    {
        public void ShowDashboard(string overlayToShow)
        {
            Debug.Log("SteamVR: ShowDashboard(" + overlayToShow + ") ignored, no dashboard here");
        }
    }
}
