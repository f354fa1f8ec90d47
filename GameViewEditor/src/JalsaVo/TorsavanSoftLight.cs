// Makes a Light an area light for the Torsavan progressive renderer, which jitters it across its size.

using UnityEngine;

namespace JalsaVo
{
    /// <summary>
    /// The light's rest pose, colour and biases are captured by UpdateTransformData before each accumulation
    /// (the renderer moves the light about them and RestoreSoftLights puts them back). lightSize is the
    /// emitting area, focusDistance where it aims; a light texture or spectral gradient tints the samples.
    /// With AddLightMesh a visible emitter quad of that size is kept on the light.
    /// </summary>
    [RequireComponent(typeof(Light))]
    public class TorsavanSoftLight : MonoBehaviour
    {
        public Vector2 lightSize = new Vector2(0.5f, 0.5f);
        public float focusDistance = 5f;
        public float torsavanShadowBias = 0.01f;
        public float torsavanNormalBias = 0.1f;
        public Texture2D lightTexture;
        public int mipLevel;
        public bool useSpectralGradient;
        public Gradient spectralGradient;
        public bool AddLightMesh;

        [HideInInspector] public Light lightL;
        [HideInInspector] public Vector3 lightPos;
        [HideInInspector] public Quaternion lightRot = Quaternion.identity;
        [HideInInspector] public Color lightColor = Color.white;
        [HideInInspector] public float shadowBias;
        [HideInInspector] public float normalBias;
        [HideInInspector] public Vector3 lookAtVec;

        private GameObject emitter;
        private Material emitterMaterial;

        private void Awake()
        {
            UpdateTransformData();
        }

        /// <summary>Records the light's rest pose, colour and biases, and the point it aims at.</summary>
        public void UpdateTransformData()
        {
            if (lightL == null) lightL = GetComponent<Light>();
            lightPos = transform.localPosition;
            lightRot = transform.localRotation;
            lookAtVec = transform.position + transform.forward * Mathf.Max(0.001f, focusDistance);
            if (lightL != null)
            {
                lightColor = lightL.color;
                shadowBias = lightL.shadowBias;
                normalBias = lightL.shadowNormalBias;
            }
            if (AddLightMesh) UpdateShaderProperties();
        }

        /// <summary>Keeps the emitter quad the light's size and colour (removing it when AddLightMesh is off).</summary>
        public void UpdateShaderProperties()
        {
            if (!AddLightMesh)
            {
                if (emitter != null) Destroy(emitter);
                emitter = null;
                return;
            }
            if (emitter == null)
            {
                emitter = GameObject.CreatePrimitive(PrimitiveType.Quad);
                emitter.name = "TorsavanSoftLightEmitter";
                emitter.transform.SetParent(transform, false);
                Collider c = emitter.GetComponent<Collider>();
                if (c != null) Destroy(c);
                Shader shader = Shader.Find("Unlit/Color");
                emitterMaterial = new Material(shader != null ? shader : Shader.Find("Standard"));
                emitter.GetComponent<MeshRenderer>().sharedMaterial = emitterMaterial;
            }
            emitter.transform.localPosition = Vector3.zero;
            emitter.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            emitter.transform.localScale = new Vector3(Mathf.Max(1e-4f, lightSize.x), Mathf.Max(1e-4f, lightSize.y), 1f);
            Color c0 = lightL != null ? lightL.color * lightL.intensity : lightColor;
            emitterMaterial.color = new Color(c0.r, c0.g, c0.b, 1f);
            if (lightTexture != null) emitterMaterial.mainTexture = lightTexture;
        }

        private void OnDestroy()
        {
            if (emitter != null) Destroy(emitter);
            if (emitterMaterial != null) Destroy(emitterMaterial);
        }
    }
}
