// Stand-in for UnityEngine.Behaviour (see README).
namespace UnityEngine
{
    public class Behaviour : Component
    {
        bool isEnabled = true;

        public bool enabled
        {
            get { return isEnabled; }
            set
            {
                if (isEnabled == value)
                {
                    return;
                }
                isEnabled = value;
                Engine.EnabledChanged(this);
            }
        }

        public bool isActiveAndEnabled
        {
            get { return isEnabled && owner != null && owner.activeInHierarchy && awoken; }
        }

        internal override bool IsEnabledForMessages
        {
            get { return isEnabled; }
        }
    }
}
