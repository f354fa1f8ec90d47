using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Clay-capture mode: swaps every eligible renderer on the loaded model to a neutral-clay material for
/// the duration of a screengrab, lit by the material's key / fill / ambient / rim parameters. The
/// original materials are parked and restored in place when the capture ends.
///
/// <see cref="Engage"/> swaps, <see cref="Disengage"/> restores everything, and OnDestroy restores and
/// frees the clay material.
/// </summary>
public class ClayCaptureRig : MonoBehaviour
{
    public Shader clayShader;                       // SMP/ClayCapture; also loadable from Resources/Shaders
    public Material clayMaterial;                   // the shared instance the renderers are swapped to
    public bool engaged;
    public int lastSwapCount;

    public float baseGray = 0.72f;
    public Vector3 keyDirection = new Vector3(-0.5f, 0.6f, 0.6f);
    public float keyStrength = 0.9f;
    public float fillStrength = 0.25f;
    public float ambient = 0.15f;
    public float rimStrength = 0.12f;
    public float rimPower = 3f;

    public string lastResult = "never run";

    readonly List<Renderer> swapped = new List<Renderer>();
    readonly List<Material[]> savedMaterials = new List<Material[]>();

    /// <summary>
    /// Swap every eligible renderer under the model to the clay material. "Eligible" = MeshRenderer or
    /// SkinnedMeshRenderer that is enabled, on a GameObject active in the hierarchy, with materials.
    /// Returns false with a readable <see cref="lastResult"/> when there is nothing to do (no model, no
    /// shader, or no eligible renderer).
    /// </summary>
    public bool Engage(GameObject model)
    {
        // Restoring first keeps savedMaterials holding the originals and never the clay.
        if (engaged) Disengage();
        lastSwapCount = 0;
        if (model == null) { lastResult = "no model"; return false; }
        if (!EnsureMaterial()) { lastResult = "no clay shader"; return false; }
        // Settings are pushed on every engage, so values changed since the last capture take
        // effect.
        PushSettings();

        Renderer[] all = model.GetComponentsInChildren<Renderer>(true);
        for (int i = 0; i < all.Length; i++)
        {
            Renderer r = all[i];
            if (r == null) continue;
            if (!(r is MeshRenderer || r is SkinnedMeshRenderer)) continue;
            if (!r.enabled || !r.gameObject.activeInHierarchy) continue;
            Material[] old = r.sharedMaterials;
            if (old == null || old.Length == 0) continue;
            Material[] clay = new Material[old.Length];
            // There is one clay slot per original slot, so every submesh still has a material.
            for (int m = 0; m < clay.Length; m++) clay[m] = clayMaterial;
            swapped.Add(r);
            savedMaterials.Add(old);
            r.sharedMaterials = clay;
        }
        // When nothing was swapped, engaged stays false and there is nothing to restore.
        if (swapped.Count == 0) { lastResult = "no eligible renderers"; return false; }
        lastSwapCount = swapped.Count;
        lastResult = "swapped " + lastSwapCount + " renderer(s)";
        engaged = true;
        return true;
    }

    /// <summary>Restore every swapped renderer to its parked materials.</summary>
    public void Disengage()
    {
        for (int i = 0; i < swapped.Count; i++)
        {
            Renderer r = swapped[i];
            // swapped and savedMaterials are index-aligned. A renderer destroyed since engaging is
            // skipped.
            if (r != null) r.sharedMaterials = savedMaterials[i];
        }
        swapped.Clear();
        savedMaterials.Clear();
        engaged = false;
    }

    /// <summary>
    /// Push the current parameter values to the shared material. Cheap; safe to call when not engaged.
    /// </summary>
    public void PushSettings()
    {
        if (clayMaterial == null) return;
        clayMaterial.SetFloat("_BaseGray", baseGray);
        // The key direction is sent with w = 0.
        clayMaterial.SetVector("_KeyDir", new Vector4(keyDirection.x, keyDirection.y, keyDirection.z, 0f));
        clayMaterial.SetFloat("_KeyStrength", keyStrength);
        clayMaterial.SetFloat("_FillStrength", fillStrength);
        // An ambient of 0 or below is sent as 0.02.
        clayMaterial.SetFloat("_Ambient", Mathf.Max(0.02f, ambient));
        clayMaterial.SetFloat("_RimStrength", rimStrength);
        clayMaterial.SetFloat("_RimPower", rimPower);
    }

    void OnDestroy()
    {
        if (engaged) Disengage();
        if (clayMaterial != null) Destroy(clayMaterial);
    }

    bool EnsureMaterial()
    {
        if (clayMaterial != null) return true;
        if (clayShader == null) clayShader = Resources.Load<Shader>("Shaders/ClayCapture");
        if (clayShader == null) clayShader = Shader.Find("SMP/ClayCapture");
        if (clayShader == null) return false;
        clayMaterial = new Material(clayShader);
        // HideAndDontSave keeps the material out of the hierarchy and out of saves, so OnDestroy
        // frees it explicitly.
        clayMaterial.hideFlags = HideFlags.HideAndDontSave;
        return true;
    }
}
