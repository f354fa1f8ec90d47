// Stand-in for UnityEngine.Behaviour (Unity engine, not available here).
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
                if (owner != null && !isDestroyed && owner.activeInHierarchy)
                {
                    EnabledChanged(value);
                }
            }
        }

        public bool isActiveAndEnabled
        {
            get { return isEnabled && owner != null && !isDestroyed && owner.activeInHierarchy; }
        }

        // Called when enabled changes while the GameObject is active.
        internal virtual void EnabledChanged(bool value)
        {
        }
    }
}
