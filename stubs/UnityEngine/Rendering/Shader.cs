// Stand-in for UnityEngine.Shader (see README).
using System.Collections.Generic;

namespace UnityEngine
{
    // A named handle: Find gives the same Shader for the same name. Globals are only held.
    public sealed class Shader : Object
    {
        private static readonly object gate = new object();
        private static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        private static readonly Dictionary<int, Matrix4x4[]> globalMatrixArrays = new Dictionary<int, Matrix4x4[]>();

        private Shader()
        {
        }

        /// <summary>
        /// Any name gives a shader here, made on first use; Unity's Shader.Find returns null when
        /// no shader of that name exists.
        /// </summary>
        public static Shader Find(string name)
        {
            lock (gate)
            {
                Shader s;
                if (!shaders.TryGetValue(name, out s) || s == null)
                {
                    s = new Shader();
                    s.name = name;
                    shaders[name] = s;
                }
                return s;
            }
        }

        public static int PropertyToID(string name)
        {
            lock (gate)
            {
                int id;
                if (!ids.TryGetValue(name, out id))
                {
                    id = ids.Count + 1;
                    ids[name] = id;
                }
                return id;
            }
        }

        public static void SetGlobalMatrixArray(string name, List<Matrix4x4> values)
        {
            SetGlobalMatrixArray(PropertyToID(name), values.ToArray());
        }

        public static void SetGlobalMatrixArray(string name, Matrix4x4[] values)
        {
            SetGlobalMatrixArray(PropertyToID(name), values);
        }

        public static void SetGlobalMatrixArray(int nameID, Matrix4x4[] values)
        {
            lock (gate)
            {
                globalMatrixArrays[nameID] = (Matrix4x4[])values.Clone();
            }
        }

        public static Matrix4x4[] GetGlobalMatrixArray(string name)
        {
            int id = PropertyToID(name);
            lock (gate)
            {
                Matrix4x4[] m;
                return globalMatrixArrays.TryGetValue(id, out m) ? (Matrix4x4[])m.Clone() : null;
            }
        }
    }
}
