/*
 * Checks UDIM tile naming across export and reimport: texture files get the tile number as the
 * last part of the name, the OBJ material library names the base colour tile in map_Kd, and a
 * reopened OBJ that references tile 1001 resolves tile 1002 from the file beside it. Every test
 * works in its own temporary folder and deletes it at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using JalnoNor.Gltf;
using UnityEngine;
using Xunit;

public class UdimTextureNameTests
{
    [Fact]
    public void TileMapsAreWrittenWithTheTileNumberEndingTheName()
    {
        string folder = Path.Combine(Path.GetTempPath(), "udim-names-" + Guid.NewGuid().ToString("N"));
        TextureExporter exporter = new GameObject("exporter").AddComponent<TextureExporter>();
        var textures = new List<Texture2D> { new Texture2D(4, 4), new Texture2D(4, 4) };
        // The suffixes as the layered exporter plans them for two UDIM tiles of one surface.
        var suffixes = new List<string> { "_udimmat@1001_BaseColor", "_udimmat@1002_BaseColor" };

        // The folder does not exist yet, so the exporter has to create it.
        Assert.True(exporter.ExportNamedTexturesToFolder(textures, suffixes, "udim_MP", folder, false, "", TextureFileFormat.Png));

        string[] written = Directory.GetFiles(folder);
        // Directory.GetFiles gives no fixed order, so the names are sorted before comparing.
        Array.Sort(written);
        // "_udimmat@1001_BaseColor" under base "udim_MP" becomes
        // "udim_MP_udimmat_BaseColor.1001.png": the "@1001" part moves from the middle to just
        // before the extension.
        Assert.Equal(new[] { "udim_MP_udimmat_BaseColor.1001.png", "udim_MP_udimmat_BaseColor.1002.png" },
            Array.ConvertAll(written, Path.GetFileName));
        Directory.Delete(folder, true);
    }

    [Fact]
    public void PbrSetObjNamesTheBaseColorTileInMapKd()
    {
        string folder = Path.Combine(Path.GetTempPath(), "udim-mtl-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        // One triangle is the smallest mesh the OBJ writer can write.
        Mesh mesh = new Mesh { vertices = new[] { Vector3.zero, Vector3.right, Vector3.up }, triangles = new[] { 0, 1, 2 } };
        var parts = new List<GlbExportPart> { new GlbExportPart { name = "udimmat", mesh = mesh } };
        // A PBR set plans no composite colour names, only the PBR files.
        var pbr = new List<PbrSubmeshFiles> { new PbrSubmeshFiles { baseColor = "udim_MP_udimmat_BaseColor.1001.png" } };

        // A name the app picks beside an earlier export; its library is named as the export plan lists it.
        Assert.True(ObjSceneWriter.Write(Path.Combine(folder, "udim (2).obj"), parts, new List<string>(), pbr, null));

        // The material library takes the OBJ's own name, " (2)" included, and the map_Kd line uses
        // the PBR base colour file exactly as planned.
        Assert.Contains("map_Kd udim_MP_udimmat_BaseColor.1001.png\n", File.ReadAllText(Path.Combine(folder, "udim (2).mtl")));
        Directory.Delete(folder, true);
    }

    [Fact]
    public void ReopenedObjBindsTile1002ToItsSiblingFile()
    {
        string folder = Path.Combine(Path.GetTempPath(), "udim-reopen-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        Texture2D red = new Texture2D(2, 2), blue = new Texture2D(2, 2);
        red.SetPixels(new[] { Color.red, Color.red, Color.red, Color.red });
        blue.SetPixels(new[] { Color.blue, Color.blue, Color.blue, Color.blue });
        // Both tiles exist on disk with different colours, but the material only names tile 1001.
        File.WriteAllBytes(Path.Combine(folder, "m_BaseColor.1001.png"), red.EncodeToPNG());
        File.WriteAllBytes(Path.Combine(folder, "m_BaseColor.1002.png"), blue.EncodeToPNG());
        File.WriteAllText(Path.Combine(folder, "m.mtl"), "newmtl m\nmap_Kd m_BaseColor.1001.png\n");
        File.WriteAllText(Path.Combine(folder, "m.obj"), "mtllib m.mtl\nv 0 0 0\nv 1 0 0\nv 0 1 0\nusemtl m\nf 1 2 3\n");
        UdimTextureSourceTable table = new GameObject("sources").AddComponent<UdimTextureSourceTable>();
        // Loaded as ModelImporter.LoadObjFast loads it.
        GameObject model = FastObjImporter.Load(Path.Combine(folder, "m.obj"), null, false, FastObjImporter.AxisConversion.FlipX, true);

        string outcome;
        // Resolving tile 1002 from the material's 1001 texture has to find the sibling file
        // "m_BaseColor.1002.png".
        Texture tile = UdimTileTextureBinder.ResolveTileTexture(model.GetComponentInChildren<Renderer>().sharedMaterial.mainTexture, 1002, null, table, null, null, out outcome);

        Assert.Equal("bound", outcome);
        // Blue proves the 1002 file was loaded rather than the 1001 texture being reused.
        Assert.Equal(Color.blue, ((Texture2D)tile).GetPixel(0, 0));
        Directory.Delete(folder, true);
    }
}
