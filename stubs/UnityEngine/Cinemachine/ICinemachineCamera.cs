// Stand-in for Unity.Cinemachine.ICinemachineCamera (Cinemachine package, not available here).
using UnityEngine.Events;

namespace Unity.Cinemachine
{
    public interface ICinemachineCamera
    {
        /// <summary>
        /// Only the two camera fields are carried, while Cinemachine's struct has more, such as
        /// IsCut.
        /// </summary>
        public struct ActivationEventParams
        {
            public ICinemachineCamera OutgoingCamera;
            public ICinemachineCamera IncomingCamera;
        }

        public class ActivationEvent : UnityEvent<ActivationEventParams>
        {
        }
    }
}
