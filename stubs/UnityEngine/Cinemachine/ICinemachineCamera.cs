// Stand-in for Unity.Cinemachine.ICinemachineCamera (Cinemachine package, not available here).
using UnityEngine.Events;

namespace Unity.Cinemachine
{
    public interface ICinemachineCamera
    {
        string Name { get; }
        bool IsValid { get; }

        public struct ActivationEventParams
        {
            public CinemachineBrain Origin;
            public ICinemachineCamera OutgoingCamera;
            public ICinemachineCamera IncomingCamera;
            public bool IsCut;
        }

        public class ActivationEvent : UnityEvent<ActivationEventParams>
        {
        }
    }
}
