// The project's sky-layer import: six face images (or a cross) into a new layer of the skybox cube, one face per part.
using JalnoNor.AssetForge;
using JalnoNor.Skybox;
using UnityEngine;

/// <summary>
/// Loads an existing skybox and puts each face into a new layer on the matching part of the
/// open sky cube (<see cref="CubeFace"/> order), scaled to the layer.
/// </summary>
public class SkyboxLayerImporter : MonoBehaviour
{
    public LayerManager layerManager;
    public SkyboxController skybox;
    public StatusBarController statusBar;
    public string layerName = "Imported Sky";

    public void ImportSkyboxAsLayer()
    {
        if (skybox == null || !skybox.IsSkyboxLoaded() || layerManager == null)
        {
            Say("Open a skybox before importing sky images.");
            return;
        }
        SkyboxImageSet.LoadInteractive("Import Skybox Faces", (faces, error) =>
        {
            if (faces == null)
            {
                if (!string.IsNullOrEmpty(error)) Say(error);
                return;
            }
            int placed = ApplyFaces(faces);
            SkyboxImageSet.DestroyAll(faces);
            Say(placed == 6 ? "Skybox faces imported into layer \"" + layerName + "\"." : "Only " + placed + " of 6 faces could be placed.");
        });
    }

    /// <summary>Adds the layer and writes face i into part i; returns how many faces were placed.</summary>
    public int ApplyFaces(Texture2D[] faces)
    {
        PaintEngine pe = skybox.paintEngine;
        if (pe == null || faces == null || faces.Length < 6) return 0;
        if (layerManager.AddLayerWithTexture(layerName, Texture2D.blackTexture, false) < 0) return 0;
        int placed = 0;
        for (int i = 0; i < 6 && i < pe.activePaintManagers.Count; i++)
        {
            XDPaint.PaintManager pm = pe.activePaintManagers[i];
            RenderTexture rt = pm != null ? layerManager.GetActiveLayerRenderTexture(pm) : null;
            if (rt == null || faces[i] == null) continue;
            Graphics.Blit(faces[i], rt);
            pm.Render();
            placed++;
        }
        return placed;
    }

    void Say(string msg)
    {
        if (statusBar != null) statusBar.SetStatus(msg);
    }
}
