// Stand-in for Unity.Cinemachine.CinemachineCore (Cinemachine package, not available here).
namespace Unity.Cinemachine
{
    public static class CinemachineCore
    {
        public static ICinemachineCamera.ActivationEvent CameraActivatedEvent = new ICinemachineCamera.ActivationEvent();
    }
}
