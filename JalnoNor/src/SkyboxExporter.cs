// The project's skybox export: the six painted cube faces as engine face PNGs, or as one equirectangular panorama.
using System.IO;
using JalnoNor.AssetForge;
using JalnoNor.Skybox;
using UnityEngine;

/// <summary>
/// Exports the Skybox Maker's cube. Faces are the composites of the cube's six parts in
/// <see cref="CubeFace"/> order. The chosen preset (<see cref="SkyboxMap.PresetNames"/>) decides
/// the output: six face PNGs named by the engine's suffixes, at most the engine's face size, or
/// one panorama of the preset's width. Every image is made opaque and watermarked in trial.
/// </summary>
public class SkyboxExporter : MonoBehaviour
{
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public LayeredTextureExporter layeredExporter;
    public TextureExporter textureExporter;
    public SkyboxController skybox;
    public StatusBarController statusBar;

    public string lastExportPath = "";

    public void ExportSkybox()
    {
        Texture2D[] faces = GatherFaces();
        if (faces == null)
        {
            Say("Open a skybox (Tools > Generators > Skybox) before exporting it.");
            return;
        }
        int preset = SkyboxMap.ClampPresetIndex(UserPreferences.GetSkyboxPreset(SkyboxMap.DefaultPresetIndex));
        try
        {
            if (SkyboxMap.PresetIsEquirect(preset)) ExportEquirect(faces, SkyboxMap.PresetEquirectWidths[preset]);
            else ExportFaces(faces, SkyboxMap.PresetEngines[preset]);
        }
        catch (IOException e)
        {
            Say("Skybox export failed: " + e.Message);
        }
        finally
        {
            SkyboxImageSet.DestroyAll(faces);
        }
    }

    void ExportEquirect(Texture2D[] faces, int width)
    {
        var item = NativeDialogs.SaveFilePanel("Export Skybox Panorama", "", "Skybox", "png");
        if (item == null || string.IsNullOrEmpty(item.Name)) return;
        Texture2D pano = BuildEquirect(faces, width);
        if (pano == null)
        {
            Say("Skybox export failed - the panorama could not be composited.");
            return;
        }
        string path = Path.ChangeExtension(item.Name, ".png");
        Finish(pano);
        File.WriteAllBytes(path, pano.EncodeToPNG());
        Destroy(pano);
        lastExportPath = path;
        Say("Skybox panorama exported: " + Path.GetFileName(path) + " (" + width + " x " + (width / 2) + ")");
    }

    void ExportFaces(Texture2D[] faces, TargetEngine engine)
    {
        var picks = NativeDialogs.OpenFolderPanel("Export Skybox Faces To", "", false);
        if (picks == null || picks.Count == 0 || picks[0] == null || string.IsNullOrEmpty(picks[0].Name)) return;
        string folder = picks[0].Name;
        string[] suffixes = EngineExportPreset.CubeFaceSuffixes(engine);
        int max = EngineExportPreset.MaxSkyboxFaceResolution(engine);
        bool axisNames = engine != TargetEngine.Roblox && engine != TargetEngine.Polytoria;
        for (int i = 0; i < 6; i++)
        {
            Texture2D face = faces[i];
            bool scaled = face.width > max || face.height > max;
            if (scaled) face = JalnoNor.SpherePainter.PanoramaImage.Downscale(face, max, max);
            Finish(face);
            File.WriteAllBytes(Path.Combine(folder, (axisNames ? "Skybox_" : "") + suffixes[i] + ".png"), face.EncodeToPNG());
            if (scaled) Destroy(face);
        }
        lastExportPath = folder;
        Say("Skybox exported: six " + engine + " faces to " + folder);
    }

    void Finish(Texture2D tex)
    {
        ForceOpaque(tex);
        if (textureExporter != null && textureExporter.trialWatermark != null)
            textureExporter.trialWatermark.ApplyIfTrial(tex);
    }

    /// <summary>The six painted faces (the caller owns them), or null when no skybox is open.</summary>
    public Texture2D[] GatherFaces()
    {
        if (skybox == null || !skybox.IsSkyboxLoaded() || layeredExporter == null) return null;
        Texture2D[] faces = new Texture2D[6];
        for (int i = 0; i < 6; i++)
        {
            faces[i] = layeredExporter.GetSubmeshComposite(i, false);
            if (faces[i] == null)
            {
                SkyboxImageSet.DestroyAll(faces);
                return null;
            }
        }
        return faces;
    }

    /// <summary>An equirectangular panorama (width x width/2) sampled from the six faces, or null.</summary>
    public Texture2D BuildEquirect(Texture2D[] faces, int width)
    {
        if (faces == null || faces.Length < 6 || width < 2) return null;
        for (int i = 0; i < 6; i++) if (faces[i] == null) return null;
        int height = width / 2;
        var pano = new Texture2D(width, height, TextureFormat.RGBA32, false) { name = "SkyboxPanorama" };
        Color[] px = new Color[width * height];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                Vector3 dir = CubePano.PanoUVToDirection(new Vector2((x + 0.5f) / width, (y + 0.5f) / height));
                CubeFace face = FaceOf(dir, out float u, out float v);
                px[y * width + x] = faces[(int)face].GetPixelBilinear(u, v);
            }
        }
        pano.SetPixels(px);
        pano.Apply(false);
        return pano;
    }

    /// <summary>The face a direction leaves the cube through, and the face uv there (inverse of CubePano.FaceUVToDirection).</summary>
    static CubeFace FaceOf(Vector3 d, out float u, out float v)
    {
        float ax = Mathf.Abs(d.x), ay = Mathf.Abs(d.y), az = Mathf.Abs(d.z);
        CubeFace face;
        Vector3 right, up;
        float depth;
        if (ay >= ax && ay >= az)
        {
            face = d.y > 0f ? CubeFace.Up : CubeFace.Down;
            right = Vector3.right;
            up = d.y > 0f ? Vector3.back : Vector3.forward;
            depth = ay;
        }
        else if (ax >= az)
        {
            face = d.x > 0f ? CubeFace.Right : CubeFace.Left;
            right = d.x > 0f ? Vector3.back : Vector3.forward;
            up = Vector3.up;
            depth = ax;
        }
        else
        {
            face = d.z > 0f ? CubeFace.Front : CubeFace.Back;
            right = d.z > 0f ? Vector3.right : Vector3.left;
            up = Vector3.up;
            depth = az;
        }
        u = (Vector3.Dot(d, right) / depth + 1f) * 0.5f;
        v = (Vector3.Dot(d, up) / depth + 1f) * 0.5f;
        return face;
    }

    /// <summary>Sets every pixel's alpha to 1.</summary>
    public static void ForceOpaque(Texture2D tex)
    {
        if (tex == null) return;
        Color32[] px = tex.GetPixels32();
        for (int i = 0; i < px.Length; i++) px[i].a = 255;
        tex.SetPixels32(px);
        tex.Apply(false);
    }

    void Say(string msg)
    {
        if (statusBar != null) statusBar.SetStatus(msg);
    }
}
