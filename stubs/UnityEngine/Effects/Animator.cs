// Stand-in for UnityEngine.Animator (see README).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // Holds float parameters by name; animates nothing. Unknown parameters read 0.
    public sealed class Animator : Behaviour
    {
        [NonSerialized] private Dictionary<string, float> floats;

        public void SetFloat(string name, float value)
        {
            if (floats == null)
            {
                floats = new Dictionary<string, float>();
            }
            floats[name] = value;
        }

        public float GetFloat(string name)
        {
            float value;
            if (floats != null && floats.TryGetValue(name, out value))
            {
                return value;
            }
            return 0f;
        }
    }
}
