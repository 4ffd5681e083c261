// Stand-in for UnityEngine.MeshFilter (see README).
using System;

namespace UnityEngine
{
    // mesh makes this object's own copy of the shared mesh once, then keeps returning it.
    public sealed class MeshFilter : Component
    {
        private Mesh shared;

        [NonSerialized]
        private Mesh own;

        public Mesh sharedMesh
        {
            get { return shared; }
            set { shared = value; }
        }

        public Mesh mesh
        {
            get
            {
                if (shared == null)
                {
                    return null;
                }
                if (!ReferenceEquals(own, shared))
                {
                    string baseName = shared.name;
                    own = (Mesh)shared.CloneAsset();
                    own.name = baseName + " Instance";
                    shared = own;
                }
                return own;
            }
            set
            {
                shared = value;
                own = value;
            }
        }
    }
}
