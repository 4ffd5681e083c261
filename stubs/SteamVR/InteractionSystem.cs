// Stand-in for SteamVR (see README): src/ names nothing from this namespace, it only imports it.
namespace Valve.VR.InteractionSystem
{
    // Keeps `using Valve.VR.InteractionSystem;` valid. The game's own Hand stays the only Hand.
    public static class InteractionSystemPlaceholder
    {
    }
}
