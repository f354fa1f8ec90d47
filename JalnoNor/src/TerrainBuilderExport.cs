/*
 * Exports the terrain height field as a grayscale PNG (8- or 16-bit) with a sidecar text file of
 * sizes, or as a normal-map PNG. Each Export method needs an existing field and shows a native
 * save dialog; it returns an empty string on cancel, otherwise it forces a .png extension, records
 * the folder and calls a writer. Writers return a status line for display and set lastPath on
 * success or lastProblem on failure. The bit-depth choice used by ExportTerrainMap persists in
 * PlayerPrefs.
 */
using System.IO;
using TriLibCore.SFB;
using UnityEngine;

public class TerrainBuilderExport : MonoBehaviour
{
    public TerrainBuilderField field;
    public TerrainBuilderMesh terrainMesh;

    /// <summary>
    /// lastPath is set only after a successful write; lastProblem is cleared when a write starts
    /// and holds the exception message after a failure.
    /// </summary>
    public string lastPath = "";
    public string lastProblem = "";
    public int mapBits = 16;

    const string KeyMapBits = "smp.terrain.export.mapbits";

    void Awake()
    {
        // Any stored value other than 8 becomes 16.
        mapBits = PlayerPrefs.GetInt(KeyMapBits, mapBits) == 8 ? 8 : 16;
    }

    public void SetMapBits(int bits)
    {
        mapBits = bits == 8 ? 8 : 16;
        PlayerPrefs.SetInt(KeyMapBits, mapBits);
    }

    public string ExportTerrainMap()
    {
        if (field == null || !field.HasField())
        {
            return "Terrain: make a terrain first (New Terrain).";
        }

        ItemWithStream item = NativeDialogs.SaveFilePanel("Export Terrain Map (Grayscale)", FolderRouter.Start(FolderPurpose.ExportTexture), "terrain_map", "png");
        if (item == null || !item.HasData || string.IsNullOrEmpty(item.Name))
        {
            return "";
        }

        string path = SaveFileExtension.Ensure(item.Name, "png");
        FolderRouter.RecordUse(FolderPurpose.ExportTexture, path);
        return WriteHeightmap(path, mapBits);
    }

    public string ExportHeightmap()
    {
        if (field == null || !field.HasField())
        {
            return "Terrain: make a terrain first (New Terrain).";
        }

        ItemWithStream item = NativeDialogs.SaveFilePanel("Export Terrain Heightmap", FolderRouter.Start(FolderPurpose.ExportTexture), "terrain_heightmap", "png");
        if (item == null || !item.HasData || string.IsNullOrEmpty(item.Name))
        {
            return "";
        }

        string path = SaveFileExtension.Ensure(item.Name, "png");
        FolderRouter.RecordUse(FolderPurpose.ExportTexture, path);
        // Always 16-bit, unlike ExportTerrainMap, which uses the saved mapBits.
        return WriteHeightmap(path);
    }

    public string ExportNormalMap()
    {
        if (field == null || !field.HasField())
        {
            return "Terrain: make a terrain first (New Terrain).";
        }

        ItemWithStream item = NativeDialogs.SaveFilePanel("Export Terrain Normal Map", FolderRouter.Start(FolderPurpose.ExportTexture), "terrain_normal", "png");
        if (item == null || !item.HasData || string.IsNullOrEmpty(item.Name))
        {
            return "";
        }

        string path = SaveFileExtension.Ensure(item.Name, "png");
        FolderRouter.RecordUse(FolderPurpose.ExportTexture, path);
        return WriteNormalMap(path);
    }

    public string WriteHeightmap(string path)
    {
        return WriteHeightmap(path, 16);
    }

    public string WriteHeightmap(string path, int bits)
    {
        bool eight = bits == 8;
        lastProblem = "";

        int w = field.w;
        int h = field.h;
        // Refreshes minHeight and maxHeight so the normalisation below uses current heights.
        field.RecomputeRange();
        float min = field.minHeight;
        float range = field.maxHeight - min;

        ushort[] px = new ushort[w * h];
        for (int y = 0; y < h; y++)
        {
            // Source row h-1-y goes to image row y, so the field's last row becomes the first
            // image row.
            int srcRow = (h - 1 - y) * w;
            int dstRow = y * w;
            for (int x = 0; x < w; x++)
            {
                // A flat field (range near zero) writes all zeros instead of dividing by zero. For
                // example, with min 2 and max 6, a height of 5 gives t = 0.75, which becomes
                // 49151.
                float t = range > 1e-9f ? (field.height[srcRow + x] - min) / range : 0f;
                px[dstRow + x] = (ushort)Mathf.Clamp(Mathf.RoundToInt(t * 65535f), 0, 65535);
            }
        }

        float worldPerZ = terrainMesh != null ? terrainMesh.WorldPerLocalZ() : 1f;
        float worldPerXY = terrainMesh != null ? terrainMesh.WorldPerLocalXY() : 1f;
        float rangeWorld = range * worldPerZ;

        try
        {
            if (eight)
            {
                byte[] raw = new byte[px.Length];
                for (int i = 0; i < px.Length; i++)
                {
                    // Rounds 16-bit values to 8 bits: 65535 becomes 255 and 32768 becomes 128; the
                    // product stays within int range.
                    raw[i] = (byte)((px[i] * 255 + 32767) / 65535);
                }
                File.WriteAllBytes(path, TerrainBuilderPng16.Encode8(raw, w, h));
            }
            else
            {
                File.WriteAllBytes(path, TerrainBuilderPng16.Encode(px, w, h));
            }

            // The sidecar sits next to the image with the same base name (map.png gives map.txt).
            // Height and sizes are converted to world units, and the width fraction is 0 when the
            // width is zero. A failure here also lands in the catch, even if the PNG was already
            // written.
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path) + ".txt"),
                "JalnoNor terrain heightmap\n" +
                "image: " + Path.GetFileName(path) + " (" + w + " x " + h + (eight ? ", 8-bit grayscale)\n" : ", 16-bit grayscale)\n") +
                "black = lowest, white = highest\n" +
                "height range (world units): " + rangeWorld.ToString("0.#####") + "\n" +
                "terrain width (world units): " + (field.sizeX * worldPerXY).ToString("0.#####") + "\n" +
                "terrain depth (world units): " + (field.sizeY * worldPerXY).ToString("0.#####") + "\n" +
                "height range as a fraction of the width: " + ((field.sizeX * worldPerXY) > 0f ? rangeWorld / (field.sizeX * worldPerXY) : 0f).ToString("0.#####") + "\n" +
                MetersLines(range));
        }
        catch (System.Exception e)
        {
            lastProblem = e.Message;
            return "Terrain: could not write the heightmap - " + e.Message;
        }

        lastPath = path;
        return "Terrain: heightmap saved (" + w + " x " + h + (eight ? ", 8-bit" : ", 16-bit") + " grayscale, height range " + rangeWorld.ToString("0.###") + " world units) - " + Path.GetFileName(path);
    }

    /// <summary>
    /// Returns an empty string unless the export-scale instance exists and applies to the current
    /// model. m converts root-local units to meters per axis, and meters per pixel uses the X cell
    /// size only.
    /// </summary>
    public string MetersLines(float rangeLocal)
    {
        TerrainBuilderExportScale ts = TerrainBuilderExportScale.Instance;
        if (ts == null || !ts.Applies(null))
        {
            return "";
        }

        Vector3 m = ts.RootLocalToMeters();
        return "real size (More... > TERRAIN SIZE; the mesh export uses this): 1 unit = 1 meter\n" +
            "height range (meters): " + (rangeLocal * m.z).ToString("0.###") + "\n" +
            "terrain width (meters): " + (field.sizeX * m.x).ToString("0.###") + "\n" +
            "terrain depth (meters): " + (field.sizeY * m.y).ToString("0.###") + "\n" +
            "meters per pixel: " + (field.CellX() * m.x).ToString("0.####") + "\n" +
            ModelLines(ts, rangeLocal, m);
    }

    /// <summary>
    /// Empty for real-size output. f converts meters to millimetres at model scale; for example, a
    /// ratio of 100 gives 10 mm per real meter.
    /// </summary>
    public string ModelLines(TerrainBuilderExportScale ts, float rangeLocal, Vector3 m)
    {
        TerrainBuilderModelScale model = ts.modelScale;
        if (model == null || model.IsRealSize())
        {
            return "";
        }

        float f = 1000f / model.Ratio();
        return "model scale: " + model.ScaleName() + " (mesh export: STL / OBJ / LWO in " + TerrainBuilderModelScale.UnitWord(model.EffectiveUnit()) + ", FBX / GLB in meters)\n" +
            "model height range (mm): " + (rangeLocal * m.z * f).ToString("0.###") + "\n" +
            "model width (mm): " + (field.sizeX * m.x * f).ToString("0.###") + "\n" +
            "model depth (mm): " + (field.sizeY * m.y * f).ToString("0.###") + "\n" +
            "model mm per pixel: " + (field.CellX() * m.x * f).ToString("0.####") + "\n";
    }

    /// <summary>
    /// Computes each normal from central differences of world-unit heights, clamping neighbours at
    /// the borders. The normal (-dh/dx, -dh/dy, 1) is normalised and mapped from -1..1 to a byte. A
    /// flat area gives (0,0,1), which encodes as (128,128,255). Texture2D pixel arrays start at the
    /// bottom row, so field row 0 lands at the bottom of the PNG.
    /// </summary>
    public string WriteNormalMap(string path)
    {
        lastProblem = "";

        int w = field.w;
        int h = field.h;
        float worldPerZ = terrainMesh != null ? terrainMesh.WorldPerLocalZ() : 1f;
        float worldPerXY = terrainMesh != null ? terrainMesh.WorldPerLocalXY() : 1f;
        float dx = field.CellX() * worldPerXY;
        float dy = field.CellY() * worldPerXY;

        Color32[] px = new Color32[w * h];
        float[] hgt = field.height;

        for (int z = 0; z < h; z++)
        {
            int row = z * w;
            int zd = Mathf.Max(0, z - 1) * w;
            int zu = Mathf.Min(h - 1, z + 1) * w;
            for (int x = 0; x < w; x++)
            {
                float left = hgt[row + Mathf.Max(0, x - 1)] * worldPerZ;
                float right = hgt[row + Mathf.Min(w - 1, x + 1)] * worldPerZ;
                float down = hgt[zd + x] * worldPerZ;
                float up = hgt[zu + x] * worldPerZ;

                Vector3 n = new Vector3(-(right - left) / (2f * dx), -(up - down) / (2f * dy), 1f).normalized;
                px[row + x] = new Color32((byte)Mathf.Clamp(Mathf.RoundToInt((n.x * 0.5f + 0.5f) * 255f), 0, 255), (byte)Mathf.Clamp(Mathf.RoundToInt((n.y * 0.5f + 0.5f) * 255f), 0, 255), (byte)Mathf.Clamp(Mathf.RoundToInt((n.z * 0.5f + 0.5f) * 255f), 0, 255), 255);
            }
        }

        // The final true makes the texture linear, so the vector bytes are stored without sRGB
        // conversion.
        Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false, true);
        try
        {
            tex.SetPixels32(px);
            tex.Apply(false);
            File.WriteAllBytes(path, tex.EncodeToPNG());
        }
        catch (System.Exception e)
        {
            lastProblem = e.Message;
            return "Terrain: could not write the normal map - " + e.Message;
        }
        finally
        {
            // Runs on success and failure, so the temporary texture is always freed.
            Destroy(tex);
        }

        lastPath = path;
        return "Terrain: normal map saved (" + w + " x " + h + ", OpenGL +Y) - " + Path.GetFileName(path);
    }
}
