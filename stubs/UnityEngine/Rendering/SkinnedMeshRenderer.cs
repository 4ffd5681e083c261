// Stand-in for UnityEngine.SkinnedMeshRenderer (see README).
namespace UnityEngine
{
    // Holds its mesh and bones; no skinning is done, bounds come from the shared mesh.
    public class SkinnedMeshRenderer : Renderer
    {
        private Mesh shared;
        private Transform[] boneList = new Transform[0];
        private Transform root;
        private bool offscreen;

        public Mesh sharedMesh
        {
            get { return shared; }
            set { shared = value; }
        }

        public Transform[] bones
        {
            get { return (Transform[])boneList.Clone(); }
            set { boneList = value == null ? new Transform[0] : (Transform[])value.Clone(); }
        }

        public Transform rootBone
        {
            get { return root; }
            set { root = value; }
        }

        public bool updateWhenOffscreen
        {
            get { return offscreen; }
            set { offscreen = value; }
        }

        internal override Mesh BoundsMesh()
        {
            return shared;
        }
    }
}
