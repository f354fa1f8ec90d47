// Stand-in for Unity.Cinemachine.CinemachineBrain (Cinemachine package, not available here): the live camera is the enabled one with the highest priority, the most recently enabled on a tie; nothing is blended or rendered.
using UnityEngine;

namespace Unity.Cinemachine
{
    public class CinemachineBrain : MonoBehaviour
    {
        ICinemachineCamera lastActive;

        public ICinemachineCamera ActiveVirtualCamera
        {
            get
            {
                CinemachineCamera best = null;
                foreach (CinemachineCamera c in CinemachineCamera.live)
                {
                    if (c == null || !c.isActiveAndEnabled)
                    {
                        continue;
                    }
                    if (best == null || c.Priority > best.Priority
                        || (c.Priority == best.Priority && c.activationOrder > best.activationOrder))
                    {
                        best = c;
                    }
                }
                return best;
            }
        }

        void LateUpdate()
        {
            ICinemachineCamera active = ActiveVirtualCamera;
            if (active == lastActive)
            {
                return;
            }
            ICinemachineCamera outgoing = lastActive;
            lastActive = active;
            if (active != null)
            {
                CinemachineCore.CameraActivatedEvent.Invoke(new ICinemachineCamera.ActivationEventParams
                {
                    OutgoingCamera = outgoing,
                    IncomingCamera = active
                });
            }
        }
    }
}
