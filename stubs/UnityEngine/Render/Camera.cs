// Stand-in for UnityEngine.Camera (Unity engine, not available here): real view/projection math and screen conversions; Render draws only
// TextMeshPro text (glyphs rasterised on the CPU), as text strips are rendered by camera; meshes draw nothing.
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        public enum GateFitMode
        {
            None,
            Vertical,
            Horizontal,
            Fill,
            Overscan
        }

        public static CameraCallback onPostRender;

        float fov = 60f;
        float? customAspect;
        Matrix4x4? customProjection;
        Matrix4x4? customWorldToCamera;
        Rect viewportRect = new Rect(0f, 0f, 1f, 1f);

        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.isActiveAndEnabled && c.CompareTag("MainCamera"));
        public static Camera current { get; internal set; }
        public static Camera[] allCameras => FindObjectsOfType<Camera>().Where(c => c.isActiveAndEnabled).ToArray();

        public float fieldOfView
        {
            get { return fov; }
            set { fov = Mathf.Clamp(value, 1e-5f, 179f); }
        }

        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(49f / 255f, 77f / 255f, 121f / 255f, 5f / 255f);
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public RenderTexture targetTexture { get; set; }
        public int targetDisplay { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool allowDynamicResolution { get; set; }
        public bool useOcclusionCulling { get; set; } = true;
        public DepthTextureMode depthTextureMode { get; set; }
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        public TransparencySortMode transparencySortMode { get; set; }
        public OpaqueSortMode opaqueSortMode { get; set; }
        public bool usePhysicalProperties { get; set; }
        public Vector2 sensorSize { get; set; } = new Vector2(36f, 24f);
        public Vector2 lensShift { get; set; }
        public GateFitMode gateFit { get; set; } = GateFitMode.Horizontal;

        public float focalLength
        {
            get { return FieldOfViewToFocalLength(fov, sensorSize.y); }
            set { fieldOfView = FocalLengthToFieldOfView(value, sensorSize.y); }
        }

        static float FocalLengthToFieldOfView(float focalLength, float sensorSize)
        {
            return 2f * Mathf.Atan(sensorSize * 0.5f / focalLength) * Mathf.Rad2Deg;
        }

        static float FieldOfViewToFocalLength(float fieldOfView, float sensorSize)
        {
            return sensorSize * 0.5f / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
        }

        int TargetWidth => targetTexture != null ? targetTexture.width : Screen.width;
        int TargetHeight => targetTexture != null ? targetTexture.height : Screen.height;

        public Rect rect
        {
            get { return viewportRect; }
            set
            {
                float xMin = Mathf.Clamp01(value.xMin), yMin = Mathf.Clamp01(value.yMin);
                viewportRect = Rect.MinMaxRect(xMin, yMin, Mathf.Clamp(value.xMax, xMin, 1f), Mathf.Clamp(value.yMax, yMin, 1f));
            }
        }

        public Rect pixelRect
        {
            get
            {
                float w = TargetWidth, h = TargetHeight;
                return new Rect(viewportRect.x * w, viewportRect.y * h, viewportRect.width * w, viewportRect.height * h);
            }
            set
            {
                float w = Mathf.Max(1, TargetWidth), h = Mathf.Max(1, TargetHeight);
                rect = new Rect(value.x / w, value.y / h, value.width / w, value.height / h);
            }
        }

        public int pixelWidth => Mathf.Max(1, Mathf.RoundToInt(pixelRect.width));
        public int pixelHeight => Mathf.Max(1, Mathf.RoundToInt(pixelRect.height));

        public float aspect
        {
            get { return customAspect ?? (float)pixelWidth / pixelHeight; }
            set { customAspect = value; }
        }

        public void ResetAspect() => customAspect = null;

        // Camera space follows the OpenGL convention: the camera looks down its negative z axis.
        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                if (customWorldToCamera.HasValue)
                {
                    return customWorldToCamera.Value;
                }
                Matrix4x4 camToWorld = Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one);
                return Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * camToWorld.inverse;
            }
            set { customWorldToCamera = value; }
        }

        public Matrix4x4 cameraToWorldMatrix => worldToCameraMatrix.inverse;

        public void ResetWorldToCameraMatrix() => customWorldToCamera = null;

        public Matrix4x4 projectionMatrix
        {
            get
            {
                if (customProjection.HasValue)
                {
                    return customProjection.Value;
                }
                if (orthographic)
                {
                    float h = orthographicSize, w = h * aspect;
                    return Matrix4x4.Ortho(-w, w, -h, h, nearClipPlane, farClipPlane);
                }
                // sensorSize, lensShift and gateFit never enter the projection here, even with
                // usePhysicalProperties set, while Unity builds a physical camera's projection
                // from them.
                return Matrix4x4.Perspective(fov, aspect, nearClipPlane, farClipPlane);
            }
            set { customProjection = value; }
        }

        public void ResetProjectionMatrix() => customProjection = null;

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 cam = worldToCameraMatrix.MultiplyPoint3x4(position);
            Vector4 clip = projectionMatrix * new Vector4(cam.x, cam.y, cam.z, 1f);
            float w = Mathf.Abs(clip.w) < 1e-20f ? 1e-20f : clip.w;
            return new Vector3((clip.x / w + 1f) * 0.5f, (clip.y / w + 1f) * 0.5f, -cam.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position) => ViewportToScreenPoint(WorldToViewportPoint(position));

        public Vector3 ViewportToScreenPoint(Vector3 position)
        {
            Rect r = pixelRect;
            return new Vector3(r.x + position.x * r.width, r.y + position.y * r.height, position.z);
        }

        public Vector3 ScreenToViewportPoint(Vector3 position)
        {
            Rect r = pixelRect;
            return new Vector3((position.x - r.x) / r.width, (position.y - r.y) / r.height, position.z);
        }

        // The point on the viewport ray at the given distance in front of the camera.
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            Matrix4x4 inv = projectionMatrix.inverse;
            float x = position.x * 2f - 1f, y = position.y * 2f - 1f;
            Vector3 near = Unproject(inv, x, y, -1f), far = Unproject(inv, x, y, 1f);
            float t = Mathf.Abs(far.z - near.z) < 1e-20f ? 0f : (-position.z - near.z) / (far.z - near.z);
            return cameraToWorldMatrix.MultiplyPoint3x4(near + (far - near) * t);
        }

        static Vector3 Unproject(Matrix4x4 inverseProjection, float x, float y, float z)
        {
            Vector4 p = inverseProjection * new Vector4(x, y, z, 1f);
            return new Vector3(p.x / p.w, p.y / p.w, p.z / p.w);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position) => ViewportToWorldPoint(ScreenToViewportPoint(position));

        public Ray ViewportPointToRay(Vector3 position)
        {
            Vector3 origin = ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane));
            Vector3 end = ViewportToWorldPoint(new Vector3(position.x, position.y, farClipPlane));
            return new Ray(origin, end - origin);
        }

        public Ray ScreenPointToRay(Vector3 position) => ViewportPointToRay(ScreenToViewportPoint(position));

        public void CopyFrom(Camera other)
        {
            fov = other.fov;
            customAspect = other.customAspect;
            customProjection = other.customProjection;
            customWorldToCamera = other.customWorldToCamera;
            viewportRect = other.viewportRect;
            orthographic = other.orthographic;
            orthographicSize = other.orthographicSize;
            nearClipPlane = other.nearClipPlane;
            farClipPlane = other.farClipPlane;
            clearFlags = other.clearFlags;
            backgroundColor = other.backgroundColor;
            cullingMask = other.cullingMask;
            depth = other.depth;
            targetTexture = other.targetTexture;
            targetDisplay = other.targetDisplay;
            allowHDR = other.allowHDR;
            allowMSAA = other.allowMSAA;
            allowDynamicResolution = other.allowDynamicResolution;
            useOcclusionCulling = other.useOcclusionCulling;
            depthTextureMode = other.depthTextureMode;
            renderingPath = other.renderingPath;
            transparencySortMode = other.transparencySortMode;
            opaqueSortMode = other.opaqueSortMode;
            usePhysicalProperties = other.usePhysicalProperties;
            sensorSize = other.sensorSize;
            lensShift = other.lensShift;
            gateFit = other.gateFit;
            transform.position = other.transform.position;
            transform.rotation = other.transform.rotation;
            gameObject.layer = other.gameObject.layer;
        }

        // Renders the camera's view. There is no GPU here: a solid-colour clear still fills the target texture, and the
        // TextMeshPro texts on the layers the camera culls for are drawn into it; meshes draw nothing.
        public void Render()
        {
            // With no target texture this returns at once, while Unity would render to the
            // display.
            if (targetTexture == null)
            {
                return;
            }
            if (clearFlags == CameraClearFlags.SolidColor)
            {
                targetTexture.FillPixels(backgroundColor);
            }
            foreach (TMPro.TMP_Text text in FindObjectsOfType<TMPro.TMP_Text>())
            {
                if (text.isActiveAndEnabled && (cullingMask & (1 << text.gameObject.layer)) != 0)
                {
                    text.DrawInto(this, targetTexture.GetPixelBuffer(0));
                }
            }
            // Camera.current is never set and onPostRender is never raised by this method, whereas
            // Unity sets current while the camera renders and invokes onPostRender afterwards.
            targetTexture.MarkUpdated();
        }
    }
}
