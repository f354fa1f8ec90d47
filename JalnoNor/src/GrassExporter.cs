/*
 * Exports the loaded grass card in two ways. ExportCardMesh asks for a save path and writes the
 * builder's last mesh as an OBJ with a companion MTL, with positions scaled by UnitScale for the
 * engine stored in preferences. ExportTexture takes the controller's painted composite (read with
 * the guide layer hidden), hardens its alpha with Cutout at that engine's threshold and hands it
 * to the texture exporter. Both first pass Ready, which needs the controller and builder wired and
 * a card loaded. Messages go to the status bar and the log through Report.
 */
using System.Globalization;
using System.IO;
using System.Text;
using JalnoNor.Grass;
using TriLibCore.SFB;
using UnityEngine;

/// <summary>
/// The UV panel's two grass buttons: the card mesh as OBJ + MTL for the engine picked in the
/// grass export settings (Unreal gets centimetres), and the painted card as a cutout PNG whose
/// alpha is cut at that engine's threshold.
/// </summary>
public class GrassExporter : MonoBehaviour
{
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public LayeredTextureExporter layeredExporter;
    public TextureExporter textureExporter;
    public GrassController grass;
    public GrassCardBuilder builder;
    public StatusBarController statusBar;

    public string lastError = "";

    GrassEngine Engine()
    {
        // The stored index defaults to 0 and is clamped to 0..3, so an out-of-range saved value
        // falls back to the nearest preset instead of an undefined enum value.
        return (GrassEngine)Mathf.Clamp(UserPreferences.GetGrassExportEngine(0), 0, 3);
    }

    public void ExportCardMesh()
    {
        if (!Ready()) return;
        ItemWithStream item = NativeDialogs.SaveFilePanel("Export Grass Card Mesh", "", SafeName() + ".obj", "obj");
        // A null item or one without data means no file was chosen, and the export stops without a
        // message.
        if (item == null || !item.HasData) return;
        string path = SaveFileExtension.Ensure(item.Name, "obj");
        GrassEngine engine = Engine();
        // The texture name follows the chosen OBJ name, so "field.obj" gives "field.png". The MTL
        // refers to that file, so the PNG has to be saved under that name next to the MTL to be
        // found.
        string texName = Path.GetFileNameWithoutExtension(path) + ".png";
        if (WriteObj(builder.lastMesh, path, SafeName(), texName, UnitScale(engine), out lastError))
            Report("Grass mesh exported for " + GrassEnginePreset.Names[(int)engine] + ": " + Path.GetFileName(path), false);
        else
            Report("Grass mesh export failed - " + lastError, true);
    }

    public void ExportTexture()
    {
        if (!Ready()) return;
        if (textureExporter == null) { Report("Grass texture export: not wired.", true); return; }
        // PaintedComposite hides the guide layer only while it reads, so guide lines never reach
        // the PNG.
        Texture2D tex = grass.PaintedComposite(layeredExporter);
        if (tex == null) { Report("Grass texture export: nothing painted to read.", true); return; }
        try
        {
            Cutout(tex, GrassEnginePreset.AlphaCutoff(Engine()));
            textureExporter.ExportSingleTexture(tex, SafeName(), "", "Export Grass Card PNG", true);
        }
        finally
        {
            // This runs even when Cutout or the export throws, so the composite is destroyed on
            // every path once it has been read.
            Destroy(tex);
        }
    }

    bool Ready()
    {
        if (grass == null || builder == null) { Report("Grass export: not wired.", true); return false; }
        if (!grass.IsGrassCardLoaded()) { Report("Load a grass card first (Starters > Grass).", true); return false; }
        return true;
    }

    string SafeName()
    {
        string n = builder != null && !string.IsNullOrEmpty(builder.cardName) ? builder.cardName : GrassCardMap.CardName;
        return TextureExporter.SanitizeFilename(n.Replace(' ', '_'));
    }

    /// <summary>World units per mesh unit the engine expects: Unreal works in centimetres.</summary>
    public static float UnitScale(GrassEngine engine)
    {
        return engine == GrassEngine.Unreal ? 100f : 1f;
    }

    /// <summary>Hard alpha: at or above the cutoff opaque, below it clear.</summary>
    public static void Cutout(Texture2D tex, float cutoff)
    {
        Color32[] px = tex.GetPixels32();
        // The cutoff in 0..1 becomes a byte threshold. For example, 0.5 gives ceil(127.5) = 128,
        // so alpha 127 becomes 0 and alpha 128 becomes 255. A cutoff of 0 makes every pixel
        // opaque.
        int threshold = Mathf.CeilToInt(Mathf.Clamp01(cutoff) * 255f);
        for (int i = 0; i < px.Length; i++) px[i].a = px[i].a >= threshold ? (byte)255 : (byte)0;
        tex.SetPixels32(px);
        // Apply(false) uploads the changed pixels without regenerating mipmaps.
        tex.Apply(false);
    }

    /// <summary>Writes the mesh's submeshes as OBJ (x mirrored into OBJ's right-handed frame,
    /// winding flipped to match) plus an MTL naming the texture as colour and cutout.</summary>
    public static bool WriteObj(Mesh mesh, string path, string materialName, string textureFile, float scale, out string error)
    {
        error = "";
        if (mesh == null) { error = "no mesh"; return false; }
        try
        {
            // Invariant culture keeps '.' as the decimal separator whatever the user's locale,
            // which OBJ readers require.
            var ci = CultureInfo.InvariantCulture;
            string mtlPath = Path.ChangeExtension(path, ".mtl");
            var sb = new StringBuilder();
            sb.Append("# grass card\nmtllib ").Append(Path.GetFileName(mtlPath)).Append('\n');
            Vector3[] v = mesh.vertices;
            Vector2[] uv = mesh.uv;
            Vector3[] n = mesh.normals;
            // UVs and normals are written only when there is exactly one per vertex. Otherwise the
            // faces refer to positions alone.
            bool hasUv = uv != null && uv.Length == v.Length, hasN = n != null && n.Length == v.Length;
            for (int i = 0; i < v.Length; i++)
                sb.AppendFormat(ci, "v {0} {1} {2}\n", -v[i].x * scale, v[i].y * scale, v[i].z * scale);
            if (hasUv) for (int i = 0; i < uv.Length; i++) sb.AppendFormat(ci, "vt {0} {1}\n", uv[i].x, uv[i].y);
            // Normals get the same x mirror so they keep pointing outward, and they are not
            // scaled.
            if (hasN) for (int i = 0; i < n.Length; i++) sb.AppendFormat(ci, "vn {0} {1} {2}\n", -n[i].x, n[i].y, n[i].z);
            sb.Append("o ").Append(materialName).Append("\nusemtl ").Append(materialName).Append('\n');
            // All submeshes are written as faces of one object under one material.
            for (int s = 0; s < mesh.subMeshCount; s++)
            {
                int[] t = mesh.GetTriangles(s);
                // The k + 2 bound skips any trailing indices that don't make a whole triangle.
                for (int k = 0; k + 2 < t.Length; k += 3)
                {
                    sb.Append('f');
                    // Corners are walked in reverse, because the x mirror flips the winding and
                    // reversing it keeps the front faces facing forward.
                    for (int c = 2; c >= 0; c--)
                    {
                        // OBJ indices are 1-based. The same index serves v, vt and vn because all
                        // three arrays are per vertex.
                        int i = t[k + c] + 1;
                        sb.Append(' ').Append(i);
                        // This yields "i/i" with UVs only, "i/i/i" with both, and "i//i" with
                        // normals only.
                        if (hasUv || hasN) sb.Append('/').Append(hasUv ? i.ToString(ci) : "");
                        if (hasN) sb.Append('/').Append(i);
                    }
                    sb.Append('\n');
                }
            }
            File.WriteAllText(path, sb.ToString());
            // White Kd leaves the texture colour unchanged. The same PNG serves as the diffuse map
            // and as the map_d alpha map, so its cut alpha shapes the blades.
            File.WriteAllText(mtlPath, "newmtl " + materialName + "\nKd 1 1 1\nillum 1\nmap_Kd " + textureFile +
                "\nmap_d " + textureFile + "\n");
            return true;
        }
        catch (IOException e) { error = e.Message; }
        catch (System.UnauthorizedAccessException e) { error = e.Message; }
        return false;
    }

    void Report(string msg, bool error)
    {
        if (statusBar != null) statusBar.SetStatus(msg);
        if (error) Debug.LogWarning("[GrassExporter] " + msg); else Debug.Log("[GrassExporter] " + msg);
    }
}
