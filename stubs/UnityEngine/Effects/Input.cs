// Stand-in for UnityEngine.Input (see README).
using System.Collections.Generic;

namespace UnityEngine
{
    // Axes read what the host last set; an axis never set reads 0.
    public static class Input
    {
        private static readonly Dictionary<string, float> axes = new Dictionary<string, float>();

        public static float GetAxis(string axisName)
        {
            float value;
            return axes.TryGetValue(axisName, out value) ? value : 0f;
        }

        public static float GetAxisRaw(string axisName)
        {
            return GetAxis(axisName);
        }

        // Host API: sets an axis, e.g. "Horizontal", "Mouse X".
        public static void SetAxis(string axisName, float value)
        {
            axes[axisName] = value;
        }

        // Host API: sets every axis back to 0.
        public static void ResetAxes()
        {
            axes.Clear();
        }
    }
}
