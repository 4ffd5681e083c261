// Stand-in for UnityEngine.PhysicMaterial: friction and bounce values only (see README).
namespace UnityEngine
{
    /// <summary>
    /// Values are only stored. Unlike Unity, where they shape contact friction and bounce, this
    /// stub's Rigidbody step never reads them.
    /// </summary>
    public class PhysicMaterial : Object
    {
        float bounce;
        float dynamic = 0.6f;
        float stat = 0.6f;
        PhysicMaterialCombine friction = PhysicMaterialCombine.Average;
        PhysicMaterialCombine bounceMode = PhysicMaterialCombine.Average;

        public PhysicMaterial()
        {
        }

        public PhysicMaterial(string name)
        {
            this.name = name;
        }

        public float bounciness
        {
            get { return bounce; }
            set { bounce = value; }
        }

        public float dynamicFriction
        {
            get { return dynamic; }
            set { dynamic = value; }
        }

        public float staticFriction
        {
            get { return stat; }
            set { stat = value; }
        }

        public PhysicMaterialCombine frictionCombine
        {
            get { return friction; }
            set { friction = value; }
        }

        public PhysicMaterialCombine bounceCombine
        {
            get { return bounceMode; }
            set { bounceMode = value; }
        }
    }
}
