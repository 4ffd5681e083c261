// Stand-in for Steamworks.NET (see README): SteamFriends; there is no overlay, the request is logged.
namespace Steamworks
{
    public static class SteamFriends
    {
        public static void ActivateGameOverlayToWebPage(string pchURL)
        {
            UnityEngine.Debug.Log("Steam overlay (stand-in): web page " + pchURL);
        }
    }
}
