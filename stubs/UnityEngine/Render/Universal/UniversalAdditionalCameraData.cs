// Stand-in for UnityEngine.Rendering.Universal.UniversalAdditionalCameraData and its Camera extension (Universal Render Pipeline, not available here): settings are kept.
namespace UnityEngine.Rendering.Universal
{
    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing { get; set; }
        public bool renderShadows { get; set; } = true;
        public AntialiasingMode antialiasing { get; set; }
        public CameraOverrideOption requiresColorOption { get; set; } = CameraOverrideOption.UsePipelineSettings;
        public CameraOverrideOption requiresDepthOption { get; set; } = CameraOverrideOption.UsePipelineSettings;

        public bool requiresColorTexture
        {
            // With UsePipelineSettings this stub returns false here and for requiresDepthTexture,
            // whereas URP returns the pipeline asset's opaque or depth texture setting.
            get { return requiresColorOption == CameraOverrideOption.On; }
            set { requiresColorOption = value ? CameraOverrideOption.On : CameraOverrideOption.Off; }
        }

        public bool requiresDepthTexture
        {
            get { return requiresDepthOption == CameraOverrideOption.On; }
            set { requiresDepthOption = value ? CameraOverrideOption.On : CameraOverrideOption.Off; }
        }
    }

    public static class CameraExtensions
    {
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
        {
            UniversalAdditionalCameraData data = camera.GetComponent<UniversalAdditionalCameraData>();
            return data != null ? data : camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
        }
    }

    public enum CameraOverrideOption
    {
        Off,
        On,
        UsePipelineSettings
    }

    public enum AntialiasingMode
    {
        None,
        FastApproximateAntialiasing,
        SubpixelMorphologicalAntiAliasing,
        TemporalAntiAliasing
    }
}
