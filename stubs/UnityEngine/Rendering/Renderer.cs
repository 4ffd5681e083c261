// Stand-in for UnityEngine.Renderer (see README).
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    // Holds its materials and property block; draws nothing. material(s) copy each shared material
    // once per slot, as Unity does.
    public class Renderer : Component
    {
        private bool isEnabled = true;
        private Material[] mats = new Material[0];
        private ShadowCastingMode shadowMode = ShadowCastingMode.On;
        private bool receive = true;

        [NonSerialized]
        private Material[] own = new Material[0];

        [NonSerialized]
        private MaterialPropertyBlock block;

        public bool enabled
        {
            get { return isEnabled; }
            set { isEnabled = value; }
        }

        /// <summary>
        /// Always true here; in Unity it is true only while some camera sees the renderer.
        /// </summary>
        public bool isVisible
        {
            get { return true; }
        }

        /// <summary>
        /// Always false here, even for objects Unity would have combined into a static batch.
        /// </summary>
        public bool isPartOfStaticBatch
        {
            get { return false; }
        }

        public ShadowCastingMode shadowCastingMode
        {
            get { return shadowMode; }
            set { shadowMode = value; }
        }

        public bool receiveShadows
        {
            get { return receive; }
            set { receive = value; }
        }

        // World box of the mesh's local bounds through the transform; a point at the position without a mesh.
        public Bounds bounds
        {
            get
            {
                Mesh mesh = BoundsMesh();
                if (mesh == null)
                {
                    return new Bounds(transform.position, Vector3.zero);
                }
                Bounds local = mesh.bounds;
                Vector3 min = local.min;
                Vector3 max = local.max;
                Bounds world = new Bounds(transform.TransformPoint(min), Vector3.zero);
                for (int i = 1; i < 8; i++)
                {
                    Vector3 corner = new Vector3((i & 1) != 0 ? max.x : min.x, (i & 2) != 0 ? max.y : min.y, (i & 4) != 0 ? max.z : min.z);
                    world.Encapsulate(transform.TransformPoint(corner));
                }
                return world;
            }
        }

        public Material sharedMaterial
        {
            get { return mats.Length > 0 ? mats[0] : null; }
            set
            {
                if (mats.Length == 0)
                {
                    mats = new Material[1];
                }
                mats[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])mats.Clone(); }
            set { mats = value == null ? new Material[0] : (Material[])value.Clone(); }
        }

        public Material material
        {
            get { return mats.Length > 0 ? Instance(0) : null; }
            set
            {
                sharedMaterial = value;
                Own()[0] = value;
            }
        }

        public Material[] materials
        {
            get
            {
                for (int i = 0; i < mats.Length; i++)
                {
                    Instance(i);
                }
                return (Material[])mats.Clone();
            }
            set
            {
                sharedMaterials = value;
                own = (Material[])mats.Clone();
            }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null)
            {
                block = null;
                return;
            }
            block = new MaterialPropertyBlock();
            block.store = properties.store.Copy();
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.store = block == null ? new PropertyStore() : block.store.Copy();
        }

        public bool HasPropertyBlock()
        {
            return block != null;
        }

        internal virtual Mesh BoundsMesh()
        {
            MeshFilter filter = GetComponent<MeshFilter>();
            return filter != null ? filter.sharedMesh : null;
        }

        private Material[] Own()
        {
            if (own == null || own.Length != mats.Length)
            {
                Material[] resized = new Material[mats.Length];
                if (own != null)
                {
                    Array.Copy(own, resized, Math.Min(own.Length, resized.Length));
                }
                own = resized;
            }
            return own;
        }

        private Material Instance(int slot)
        {
            Material shared = mats[slot];
            if (shared == null)
            {
                return null;
            }
            Material[] owned = Own();
            if (!ReferenceEquals(owned[slot], shared))
            {
                Material copy = new Material(shared);
                copy.name = shared.name + " (Instance)";
                owned[slot] = copy;
                mats[slot] = copy;
            }
            return mats[slot];
        }
    }
}
