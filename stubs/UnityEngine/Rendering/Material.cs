// Stand-in for UnityEngine.Material (see README).
using System.Collections.Generic;

namespace UnityEngine
{
    // Holds its shader, property values, keywords and render queue; SetPass draws nothing.
    public class Material : Object
    {
        private PropertyStore store = new PropertyStore();
        private Dictionary<int, Vector2> scales = new Dictionary<int, Vector2>();
        private Dictionary<int, Vector2> offsets = new Dictionary<int, Vector2>();
        private HashSet<string> keywords = new HashSet<string>();
        private Shader shaderRef;
        private int queue = -1;

        public Material(Shader shader)
        {
            shaderRef = shader;
        }

        public Material(Material source)
        {
            name = source.name;
            shaderRef = source.shaderRef;
            CopyPropertiesFromMaterial(source);
        }

        public Shader shader
        {
            get { return shaderRef; }
            set { shaderRef = value; }
        }

        // -1 means the shader's queue, taken here as the geometry queue 2000.
        public int renderQueue
        {
            get { return queue < 0 ? 2000 : queue; }
            set { queue = value; }
        }

        public Color color
        {
            get { return GetColor("_Color"); }
            set { SetColor("_Color", value); }
        }

        public Texture mainTexture
        {
            get { return GetTexture("_MainTex"); }
            set { SetTexture("_MainTex", value); }
        }

        public string[] shaderKeywords
        {
            get { return new List<string>(keywords).ToArray(); }
            set { keywords = new HashSet<string>(value ?? new string[0]); }
        }

        public bool HasProperty(string name)
        {
            return HasProperty(Shader.PropertyToID(name));
        }

        /// <summary>
        /// Only values set on this material count. Unity asks the shader instead, so a shader
        /// property that was never set gives true there but false here.
        /// </summary>
        public bool HasProperty(int nameID)
        {
            return store.Has(nameID) || scales.ContainsKey(nameID) || offsets.ContainsKey(nameID);
        }

        public void SetFloat(string name, float value)
        {
            SetFloat(Shader.PropertyToID(name), value);
        }

        public void SetFloat(int nameID, float value)
        {
            store.floats[nameID] = value;
        }

        public float GetFloat(string name)
        {
            return store.GetFloat(Shader.PropertyToID(name));
        }

        /// <summary>
        /// A property that was never set reads as 0 here rather than as the shader's default value.
        /// </summary>
        public float GetFloat(int nameID)
        {
            return store.GetFloat(nameID);
        }

        public void SetInt(string name, int value)
        {
            SetFloat(name, value);
        }

        public int GetInt(string name)
        {
            return (int)GetFloat(name);
        }

        public void SetColor(string name, Color value)
        {
            SetColor(Shader.PropertyToID(name), value);
        }

        public void SetColor(int nameID, Color value)
        {
            store.vectors[nameID] = value;
        }

        public Color GetColor(string name)
        {
            return store.GetVector(Shader.PropertyToID(name));
        }

        public Color GetColor(int nameID)
        {
            return store.GetVector(nameID);
        }

        public void SetVector(string name, Vector4 value)
        {
            store.vectors[Shader.PropertyToID(name)] = value;
        }

        public Vector4 GetVector(string name)
        {
            return store.GetVector(Shader.PropertyToID(name));
        }

        public void SetTexture(string name, Texture value)
        {
            SetTexture(Shader.PropertyToID(name), value);
        }

        public void SetTexture(int nameID, Texture value)
        {
            store.textures[nameID] = value;
        }

        public Texture GetTexture(string name)
        {
            return store.GetTexture(Shader.PropertyToID(name));
        }

        public Texture GetTexture(int nameID)
        {
            return store.GetTexture(nameID);
        }

        public void SetTextureScale(string name, Vector2 value)
        {
            scales[Shader.PropertyToID(name)] = value;
        }

        public Vector2 GetTextureScale(string name)
        {
            Vector2 v;
            return scales.TryGetValue(Shader.PropertyToID(name), out v) ? v : new Vector2(1f, 1f);
        }

        public void SetTextureOffset(string name, Vector2 value)
        {
            offsets[Shader.PropertyToID(name)] = value;
        }

        public Vector2 GetTextureOffset(string name)
        {
            Vector2 v;
            return offsets.TryGetValue(Shader.PropertyToID(name), out v) ? v : new Vector2(0f, 0f);
        }

        public void EnableKeyword(string keyword)
        {
            keywords.Add(keyword);
        }

        public void DisableKeyword(string keyword)
        {
            keywords.Remove(keyword);
        }

        public bool IsKeywordEnabled(string keyword)
        {
            return keywords.Contains(keyword);
        }

        public bool SetPass(int pass)
        {
            return true;
        }

        public void CopyPropertiesFromMaterial(Material source)
        {
            store = source.store.Copy();
            scales = new Dictionary<int, Vector2>(source.scales);
            offsets = new Dictionary<int, Vector2>(source.offsets);
            keywords = new HashSet<string>(source.keywords);
            queue = source.queue;
        }

        protected internal override Object CloneAsset()
        {
            Material m = (Material)base.CloneAsset();
            m.CopyPropertiesFromMaterial(this);
            return m;
        }
    }
}
