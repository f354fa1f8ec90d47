using System.Collections;
using JalnoNor.SpherePainter;
using UnityEngine;

namespace JalnoNor.SpaceMetal
{
    /// <summary>
    /// Owns the Space Metal settings and pushes them to the shaders as globals.
    /// </summary>
    public class SpaceMetalController : MonoBehaviour
    {
        /// <summary>True = the metallic-painted surfaces take the effect. False = every material on the model does.</summary>
        public bool metalOnly = true;
        /// <summary>Strength of the tight highlight lobe.</summary>
        public float highlightBoost = 1f;
        /// <summary>Highlight width (0 soft, 1 tight).</summary>
        public float highlightSharpness = 0.75f;
        /// <summary>Strength of the broad lit lobe.</summary>
        public float sheenStrength = 1.2f;
        /// <summary>How broad the sheen is (0 wide, 1 tight).</summary>
        public float sheenWidth = 0.6f;
        /// <summary>How much of the material's own colour tints the sheen and reflections.</summary>
        public float sheenTint = 0.7f;

        /// <summary>
        /// The reflection, Fresnel and environment fields below have no clamping of their own. Push
        /// clamps each of them before it reaches the shader.
        /// </summary>
        public float reflectStrength = 1f;
        public float reflectTint = 1f;
        public float fresnelFace = 0.25f;
        public float fresnelEdge = 1f;
        public float fresnelPower = 3f;

        public float diffuseAmount = 0.15f;
        /// <summary>Painted colour kept alive where the illumination has gone dark.</summary>
        public float ambientFloor = 0.03f;

        public Color envSky = new Color(0.45f, 0.52f, 0.66f, 1f);
        public Color envHorizon = new Color(1f, 0.97f, 0.92f, 1f);
        public Color envGround = new Color(0.06f, 0.06f, 0.08f, 1f);
        public float envHorizonWidth = 0.25f;
        public float envSoftbox = 1.5f;
        public float envSoftness = 0.2f;

        /// <summary>Degrees.</summary>
        public float envRotationDegrees = 0f;

        /// <summary>Also write the Blender kit with exports. Off by default.</summary>
        public bool writeKitWithExports = false;

        /// <summary>
        /// This field is not read anywhere in this class.
        /// </summary>
        public int lastPresetIndex;

        public PaintEngine paintEngine;
        public StatusBarController statusBar;
        public BaseMaterialPanel baseMaterialPanel;

        public bool effectOn;

        /// <summary>
        /// Active holds the most recently woken instance. OnDestroy clears it only if that instance
        /// is still the one stored.
        /// </summary>
        public static SpaceMetalController Active;
        public event System.Action OnChanged;

        void Awake() { Active = this; }

        public void Resolve()
        {
            if (paintEngine == null) paintEngine = FindObjectOfType<PaintEngine>(true);
            if (statusBar == null) statusBar = FindObjectOfType<StatusBarController>(true);
            if (baseMaterialPanel == null) baseMaterialPanel = FindObjectOfType<BaseMaterialPanel>(true);
        }

        void Start()
        {
            Resolve();
            // If something already called LoadPrefs before Start, it is not run again, so values
            // set since then are kept.
            if (!loaded) LoadPrefs();
            Push();
            // The handler is unsubscribed in OnDestroy, which keeps a destroyed controller from
            // receiving model-ready events.
            if (paintEngine != null) paintEngine.OnPaintReady += HandlePaintReady;
        }

        void OnDestroy()
        {
            if (paintEngine != null) paintEngine.OnPaintReady -= HandlePaintReady;
            if (Active == this) Active = null;
        }

        /// <summary>
        /// When a model finishes loading with the effect on, the PBR Display is brought
        /// along, so Space Metal on a PBR model does not mean flipping the mode by hand.
        /// </summary>
        void HandlePaintReady()
        {
            if (effectOn) StartCoroutine(EnsureDisplayLater());
        }

        IEnumerator EnsureDisplayLater()
        {
            // A few frames of slack, so this runs after the model and the material
            // panel are wired.
            yield return null;
            yield return null;
            yield return null;
            // The state is checked again after the wait, because the effect may have been turned
            // off, or the display switched on, in the meantime.
            if (!effectOn || paintEngine == null || paintEngine.useSmpPbrDisplay) yield break;
            // While the flat panoramic view is applied it owns the display, so Space
            // Metal leaves it alone.
            var flat = FindObjectOfType<PanoramaFlatView>(true);
            if (flat != null && flat.applied) yield break;

            paintEngine.SetSmpPbrDisplay(true);
            if (baseMaterialPanel != null) baseMaterialPanel.Refresh();
            Say("Space Metal is on, so the PBR Display is on for this model too.");
        }

        /// <summary>
        /// Pushing every frame keeps the shader globals right even when fields are changed
        /// directly, for example from the inspector, without going through a setter.
        /// </summary>
        void Update() { Push(); }

        void OnDisable()
        {
            // Shader globals outlive this component, so the effect has to be switched off
            // explicitly here or it would stay visible.
            Shader.SetGlobalFloat("_SMEnabled", 0.0f);
        }

        public int lastPushFrame = -1;

        public void Push()
        {
            lastPushFrame = Time.frameCount;
            Shader.SetGlobalFloat("_SMEnabled", effectOn ? 1f : 0f);
            Shader.SetGlobalFloat("_SMMetalOnly", metalOnly ? 1f : 0f);
            Shader.SetGlobalFloat("_SMHighlightBoost", Mathf.Max(0f, highlightBoost));
            Shader.SetGlobalFloat("_SMHighlightSharp", Mathf.Clamp01(highlightSharpness));
            Shader.SetGlobalFloat("_SMSheenStrength", Mathf.Max(0f, sheenStrength));
            Shader.SetGlobalFloat("_SMSheenWidth", Mathf.Clamp01(sheenWidth));
            Shader.SetGlobalFloat("_SMSheenTint", Mathf.Clamp01(sheenTint));
            Shader.SetGlobalFloat("_SMReflectStrength", Mathf.Max(0f, reflectStrength));
            Shader.SetGlobalFloat("_SMReflectTint", Mathf.Clamp01(reflectTint));
            Shader.SetGlobalFloat("_SMFresnelFace", Mathf.Clamp01(fresnelFace));
            Shader.SetGlobalFloat("_SMFresnelEdge", Mathf.Clamp01(fresnelEdge));
            // The lower bound of 0.1 keeps the Fresnel falloff from flattening to a constant at a
            // power of 0, and 16 is the upper limit.
            Shader.SetGlobalFloat("_SMFresnelPower", Mathf.Clamp(fresnelPower, 0.1f, 16f));
            Shader.SetGlobalFloat("_SMDiffuse", Mathf.Max(0f, diffuseAmount));
            Shader.SetGlobalFloat("_SMAmbientFloor", Mathf.Max(0f, ambientFloor));
            Shader.SetGlobalVector("_SMEnvSky", Linear(envSky));
            Shader.SetGlobalVector("_SMEnvHorizon", Linear(envHorizon));
            Shader.SetGlobalVector("_SMEnvGround", Linear(envGround));
            Shader.SetGlobalFloat("_SMEnvHorizonWidth", Mathf.Clamp01(envHorizonWidth));
            Shader.SetGlobalFloat("_SMEnvSoftbox", Mathf.Max(0f, envSoftbox));
            // The inspector stores degrees, but the shader receives radians.
            Shader.SetGlobalFloat("_SMEnvRotation", envRotationDegrees * Mathf.Deg2Rad);
            Shader.SetGlobalFloat("_SMEnvSoftness", Mathf.Clamp01(envSoftness));
        }

        /// <summary>Colours go to the shader in linear space.</summary>
        public static Vector4 Linear(Color c)
        {
            Color l = c.linear;
            // Alpha is always sent as 1, so the colour's own alpha never reaches the shader.
            return new Vector4(l.r, l.g, l.b, 1f);
        }

        /// <summary>
        /// Turning Space Metal on for a model can ask for switches the artist never
        /// made: it needs the PBR Display (that is where the effect lives), and it has
        /// nothing to show if the model carries no metal at all. Both are done for them
        /// here rather than left as a silent no-op, and both are reported in the status bar.
        /// </summary>
        public void SetEffectOn(bool on)
        {
            Resolve();
            effectOn = on;
            string said = "";

            if (on)
            {
                if (paintEngine != null && !paintEngine.useSmpPbrDisplay)
                {
                    paintEngine.SetSmpPbrDisplay(true);
                    if (baseMaterialPanel != null) baseMaterialPanel.Refresh();
                    said += " PBR Display turned on (Space Metal lives there).";
                }
                // This check only runs while a model is being painted. Without a model there is
                // nothing to inspect, so metalOnly is left as it is.
                if (metalOnly && paintEngine != null && paintEngine.isPainting && !ModelHasMetal())
                {
                    metalOnly = false;
                    said += " No metal on this model yet, so it applies to the Whole Model.";
                }
            }

            Push();
            SavePrefs();
            Say(on ? "Space Metal on." + said : "Space Metal off.");
            RaiseChanged();
        }

        public void SetMetalOnly(bool v)
        {
            metalOnly = v;
            Push();
            SavePrefs();
        }

        /// <summary>True when any display material carries metal.</summary>
        public bool ModelHasMetal()
        {
            Resolve();
            if (paintEngine == null) return false;
            for (int i = 0, n = paintEngine.GetSubmeshCount(); i < n; i++)
            {
                var pm = paintEngine.GetPaintManagerByIndex(i);
                var mat = paintEngine.GetDisplayMaterial(pm);
                if (mat == null) continue;
                // Any one of the three metal indicators is enough. The small thresholds keep
                // near-zero leftovers from counting as metal.
                if (mat.HasProperty("_HasMetallic") &&
                    mat.GetFloat("_HasMetallic") > 0.5f) return true;
                if (mat.HasProperty("_MetallicBase") &&
                    mat.GetFloat("_MetallicBase") > 0.05f) return true;
                if (mat.HasProperty("_Metallic") &&
                    mat.GetFloat("_Metallic") > 0.05f) return true;
            }
            return false;
        }

        /// <summary>Called after something outside the panel changed a setting.</summary>
        public void AfterExternalChange() { Push(); SavePrefs(); RaiseChanged(); }

        public void RaiseChanged() { if (OnChanged != null) OnChanged(); }

        // Preferences are loaded once, so a later Start does not overwrite values
        // already set.
        bool loaded = false;

        public void LoadPrefs()
        {
            // This is set first, so a later Start skips loading even when no preferences text has
            // been saved.
            loaded = true;
            string text = UserPreferences.GetSpaceMetal("");
            if (!string.IsNullOrEmpty(text)) SpaceMetalSerializer.Apply(this, text);
            writeKitWithExports = UserPreferences.GetSpaceMetalKit(false);
        }

        public void SavePrefs()
        {
            UserPreferences.SaveSpaceMetal(SpaceMetalSerializer.ToText(this));
            UserPreferences.SaveSpaceMetalKit(writeKitWithExports);
        }

        public string lastReport = "";

        public void Say(string message)
        {
            lastReport = message;
            Debug.Log("[SpaceMetal] " + message);
            if (statusBar != null) statusBar.SetStatus(message);
        }
    }
}
