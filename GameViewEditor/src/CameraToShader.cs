/*
 * Pushes a camera's field of view, aspect, rotation and a fade angle into this object's renderer
 * material every frame, in edit mode too, after Start binds the render texture as _MainTex.
 */
using UnityEngine;

[ExecuteInEditMode]
public class CameraToShader : MonoBehaviour
{
    public Camera targetCamera;
    public RenderTexture renderTexture;
    public float fadeAngle = 5f;
    private Material material;

    void Start()
    {
        Renderer renderer = GetComponent<Renderer>();
        if (renderer != null)
        {
            // Renderer.material yields a per-renderer material instance, so the values set here do
            // not go into the shared material asset.
            material = renderer.material;
        }
        else
        {
            Debug.LogError("No Renderer found on this GameObject.");
            return;
        }

        if (renderTexture != null)
        {
            material.SetTexture("_MainTex", renderTexture);
        }
        else
        {
            Debug.LogError("RenderTexture not assigned.");
        }

        UpdateShaderParameters();
    }

    void Update()
    {
        UpdateShaderParameters();
    }

    void UpdateShaderParameters()
    {
        // Material stays null when Start found no renderer.
        if (targetCamera == null || material == null) return;

        material.SetFloat("_FOV", targetCamera.fieldOfView);
        material.SetFloat("_Aspect", targetCamera.aspect);
        Quaternion rot = targetCamera.transform.rotation;
        material.SetVector("_CamQuat", new Vector4(rot.x, rot.y, rot.z, rot.w));
        material.SetFloat("_FadeAngle", fadeAngle); 
    }
}
