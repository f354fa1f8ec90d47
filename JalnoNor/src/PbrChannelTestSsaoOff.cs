/*
 * Switches off active SSAO renderer features at runtime through reflection, and switches them back
 * on when the component is destroyed. DisableAll takes the current render pipeline, falling back
 * to the default one, reads its private m_RendererDataList, and walks each renderer data's
 * rendererFeatures. Any active feature whose type name contains "ScreenSpaceAmbientOcclusion" gets
 * SetActive(false) and is recorded in disabled. OnDestroy re-enables only those recorded features.
 */
using System;
using System.Collections;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Disables Screen Space Ambient Occlusion WITHOUT editing any project asset.
///
/// The pipeline asset's renderer data list is private, so it is reached through reflection; every
/// SSAO renderer feature found is switched off and switched back on when this component is destroyed.
/// </summary>
public class PbrChannelTestSsaoOff : MonoBehaviour
{
    public int disabledCount;
    public ArrayList disabled = new ArrayList();

    public void DisableAll()
    {
        try
        {
            UnityEngine.Rendering.RenderPipelineAsset rp = UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline;
            if (rp == null) rp = UnityEngine.Rendering.GraphicsSettings.defaultRenderPipeline;
            if (rp == null) return;

            var fld = rp.GetType().GetField("m_RendererDataList",
                BindingFlags.NonPublic | BindingFlags.Instance);
            Array list = fld != null ? fld.GetValue(rp) as Array : null;
            if (list == null) return;

            for (int i = 0; i < list.Length; i++)
            {
                object data = list.GetValue(i);
                if (data == null) continue;
                var pf = data.GetType().GetProperty("rendererFeatures");
                IList feats = pf != null ? pf.GetValue(data) as IList : null;
                if (feats == null) continue;
                for (int k = 0; k < feats.Count; k++)
                {
                    var so = feats[k] as ScriptableObject;
                    if (so == null) continue;
                    if (!so.GetType().Name.Contains("ScreenSpaceAmbientOcclusion")) continue;
                    var act = so.GetType().GetProperty("isActive");
                    // Features that are already inactive are skipped and not recorded, so
                    // OnDestroy never turns on one this component did not turn off.
                    if (act != null && !(bool)act.GetValue(so)) continue;
                    var sa = so.GetType().GetMethod("SetActive");
                    if (sa == null) continue;
                    sa.Invoke(so, new object[] { false });
                    disabled.Add(so);
                }
            }
        }
        catch (Exception e)
        {
            // Features switched off before the exception stay recorded, and the count below still
            // includes them.
            Debug.LogWarning("[PbrChannelTest] SSAO disable failed: " + e.Message);
        }
        disabledCount = disabled.Count;
    }

    void OnDestroy()
    {
        for (int i = 0; i < disabled.Count; i++)
        {
            object so = disabled[i];
            if (so == null) continue;
            var sa = so.GetType().GetMethod("SetActive");
            if (sa != null) sa.Invoke(so, new object[] { true });
        }
        // Clearing the list stops a second pass from toggling the same features again.
        disabled.Clear();
    }
}
