// Stand-in for SteamVR (see README): Valve's camera helper; render scale is kept, nothing is rendered.
using UnityEngine;

public class ValveCamera : MonoBehaviour
{
    public float m_minRenderTargetScale = 0.8f;

    // The real helper rebuilds its render-scale steps here; there is nothing to rebuild.
    public void InitializeAdaptiveQualityScale(bool logSettings)
    {
    }
}
