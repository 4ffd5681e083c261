// Stand-in for UnityEngine.MaterialPropertyBlock (see README).
using System.Collections.Generic;

namespace UnityEngine
{
    // Per-renderer overrides; only held, never drawn.
    public sealed class MaterialPropertyBlock
    {
        internal PropertyStore store = new PropertyStore();

        public bool isEmpty
        {
            get { return store.IsEmpty; }
        }

        public void Clear()
        {
            store = new PropertyStore();
        }

        public void SetFloat(string name, float value)
        {
            store.floats[Shader.PropertyToID(name)] = value;
        }

        public void SetFloat(int nameID, float value)
        {
            store.floats[nameID] = value;
        }

        public float GetFloat(string name)
        {
            return store.GetFloat(Shader.PropertyToID(name));
        }

        public void SetColor(string name, Color value)
        {
            store.vectors[Shader.PropertyToID(name)] = value;
        }

        public void SetColor(int nameID, Color value)
        {
            store.vectors[nameID] = value;
        }

        public Color GetColor(string name)
        {
            return store.GetVector(Shader.PropertyToID(name));
        }

        public void SetVector(string name, Vector4 value)
        {
            store.vectors[Shader.PropertyToID(name)] = value;
        }

        public void SetVector(int nameID, Vector4 value)
        {
            store.vectors[nameID] = value;
        }

        public Vector4 GetVector(string name)
        {
            return store.GetVector(Shader.PropertyToID(name));
        }

        public void SetTexture(string name, Texture value)
        {
            store.textures[Shader.PropertyToID(name)] = value;
        }

        public Texture GetTexture(string name)
        {
            return store.GetTexture(Shader.PropertyToID(name));
        }
    }

    // Property values by Shader.PropertyToID id, shared by Material and MaterialPropertyBlock.
    // Colors and vectors share one table, as in Unity.
    internal sealed class PropertyStore
    {
        public Dictionary<int, float> floats = new Dictionary<int, float>();
        public Dictionary<int, Vector4> vectors = new Dictionary<int, Vector4>();
        public Dictionary<int, Texture> textures = new Dictionary<int, Texture>();

        public bool IsEmpty
        {
            get { return floats.Count == 0 && vectors.Count == 0 && textures.Count == 0; }
        }

        public float GetFloat(int id)
        {
            float f;
            return floats.TryGetValue(id, out f) ? f : 0f;
        }

        public Vector4 GetVector(int id)
        {
            Vector4 v;
            return vectors.TryGetValue(id, out v) ? v : Vector4.zero;
        }

        public Texture GetTexture(int id)
        {
            Texture t;
            return textures.TryGetValue(id, out t) ? t : null;
        }

        public bool Has(int id)
        {
            return floats.ContainsKey(id) || vectors.ContainsKey(id) || textures.ContainsKey(id);
        }

        public PropertyStore Copy()
        {
            PropertyStore s = new PropertyStore();
            s.floats = new Dictionary<int, float>(floats);
            s.vectors = new Dictionary<int, Vector4>(vectors);
            s.textures = new Dictionary<int, Texture>(textures);
            return s;
        }
    }
}
