// Stand-in for UnityEngine.LayerMask with a fixed layer table (see README).
namespace UnityEngine
{
    public struct LayerMask
    {
        // Unity's builtin layers, then the project's layers (the names src/ uses) from 8 on.
        static readonly string[] layerNames =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "Couplings", "Highlight", "IgnoreGrab", "Rail Guides", "Rails", "Road", "Spawners", "Toolbox",
            "TrainControls", "Tunnel", "TunnelDefault", "", "", "", "", "",
            "", "", "", "", "", "", "", ""
        };

        int mask;

        public int value
        {
            get { return mask; }
            set { mask = value; }
        }

        public static implicit operator int(LayerMask m)
        {
            return m.mask;
        }

        public static implicit operator LayerMask(int intVal)
        {
            LayerMask m = new LayerMask();
            m.mask = intVal;
            return m;
        }

        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName))
            {
                return -1;
            }
            for (int i = 0; i < layerNames.Length; i++)
            {
                if (layerNames[i] == layerName)
                {
                    return i;
                }
            }
            return -1;
        }

        public static string LayerToName(int layer)
        {
            if (layer < 0 || layer >= layerNames.Length)
            {
                return "";
            }
            return layerNames[layer];
        }

        public static int GetMask(params string[] layerNames)
        {
            int result = 0;
            // A null array gives 0 here, unlike Unity, which throws ArgumentNullException.
            if (layerNames == null)
            {
                return 0;
            }
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0)
                {
                    result |= 1 << layer;
                }
            }
            return result;
        }
    }
}
