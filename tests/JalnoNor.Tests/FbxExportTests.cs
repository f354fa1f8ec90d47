/*
 * Exports small scenes through FbxSceneExporter into a fresh temp folder and checks what is
 * written. A painted quad read back through TriLib keeps its geometry and embedded texture. A spot
 * light keeps its outer cone angle in ASCII output. One texture used as both gloss and metallic
 * map is written out as a PNG. Quadrants and Quad build the texture and mesh the tests share.
 */
using System.Collections.Generic;
using System.IO;
using TriLibCore;
using UnityEngine;
using Xunit;

public class FbxExportTests
{
    [Fact]
    public void FbxExportCarriesTheModelAndItsTextureInsideTheFile()
    {
        // The random folder name keeps runs apart, and the finally block deletes the folder
        // whatever the outcome.
        string folder = Path.Combine(Path.GetTempPath(), "fbx-export-" + Path.GetRandomFileName());
        string path = Path.Combine(folder, "painted.fbx");
        var exporter = new GameObject("fbx").AddComponent<FbxSceneExporter>();
        Material material = FbxSceneExporter.CreateFallbackMaterial("painted");
        Texture2D painted = Quadrants();
        material.SetTexture("_BaseMap", painted);
        material.SetTexture("_MainTex", painted);
        var parts = new List<FbxExportPart> { FbxExportPart.FromSubmesh("panel", Quad(), 0, Matrix4x4.identity, material) };
        GameObject root = exporter.BuildTempRoot("painted", parts, new List<Mesh>(), new List<Material>());
        string outcome = null;
        // OnFinished reports either success or the failure message, so a failed export shows its
        // message in the assertion below.
        exporter.OnFinished += (ok, message) => outcome = ok ? "ok" : message;
        try
        {
            exporter.ExportGameObject(root, path);
            Assert.Equal("ok", outcome);
            // Only the copy inside the file is left to find.
            foreach (string png in Directory.GetFiles(folder, "*.png")) File.Delete(png);

            // Read back the way the model importer opens an FBX.
            AssetLoaderOptions options = AssetLoader.CreateDefaultLoaderOptions();
            options.ReadEnabled = true;
            options.MergeKeepsSourcePoints = true;
            AssetLoaderContext context = AssetLoader.LoadModelFromFile(path, null, null, null, null, null, options);

            MeshFilter filter = context.RootGameObject.GetComponentInChildren<MeshFilter>();
            // The quad's two triangles give six indices, and its four corners must come back as
            // four vertices rather than one per triangle corner.
            Assert.Equal(6, filter.sharedMesh.triangles.Length);
            Assert.Equal(4, filter.sharedMesh.vertexCount);
            var texture = (Texture2D)filter.GetComponent<MeshRenderer>().sharedMaterial.GetTexture("_MainTex");
            // In Quadrants, red is where x and y are both under 4, and blue is where x is under 4
            // and y is 4 or more. So pixel (1,1) must read red and (1,6) blue, which shows the
            // texture taken from inside the file is not flipped.
            Assert.Equal(new Color32(255, 0, 0, 255), (Color32)texture.GetPixel(1, 1));
            Assert.Equal(new Color32(0, 0, 255, 255), (Color32)texture.GetPixel(1, 6));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void SpotLightKeepsItsOuterConeAngle()
    {
        string folder = Path.Combine(Path.GetTempPath(), "fbx-light-" + Path.GetRandomFileName());
        string path = Path.Combine(folder, "lit.fbx");
        var exporter = new GameObject("fbx").AddComponent<FbxSceneExporter>();
        exporter.exportAsAscii = true;
        exporter.exportLights = true;
        var root = new GameObject("lit");
        Light spot = new GameObject("spot").AddComponent<Light>();
        spot.transform.SetParent(root.transform, false);
        spot.type = LightType.Spot;
        spot.spotAngle = 60f;
        spot.innerSpotAngle = 40f;
        try
        {
            exporter.ExportGameObject(root, path);
            // The outer angle written must be the spotAngle of 60, not the innerSpotAngle of 40.
            Assert.Contains("\"OuterAngle\", \"Number\", \"\", \"A\", 60\n", File.ReadAllText(path));
        }
        finally
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void OneTextureAsRoughnessAndMetallicWritesBothMaps()
    {
        string folder = Path.Combine(Path.GetTempPath(), "fbx-maps-" + Path.GetRandomFileName());
        var exporter = new GameObject("fbx").AddComponent<FbxSceneExporter>();
        // With embedding off, textures are written as PNG files beside the FBX, which lets the
        // test read one back.
        exporter.embedTextures = false;
        var material = new Material(Shader.Find("Autodesk Interactive"));
        Texture2D mask = Quadrants();
        material.SetTexture("_SpecGlossMap", mask);
        material.SetTexture("_MetallicGlossMap", mask);
        var parts = new List<FbxExportPart> { FbxExportPart.FromSubmesh("panel", Quad(), 0, Matrix4x4.identity, material) };
        GameObject root = exporter.BuildTempRoot("masked", parts, new List<Mesh>(), new List<Material>());
        try
        {
            exporter.ExportGameObject(root, Path.Combine(folder, "masked.fbx"));
            var metallic = new Texture2D(2, 2);
            // The file is named after the source texture, and its (1,6) pixel must still be in the
            // blue quadrant.
            metallic.LoadImage(File.ReadAllBytes(Path.Combine(folder, mask.name + ".png")));
            Assert.Equal(new Color32(0, 0, 255, 255), (Color32)metallic.GetPixel(1, 6));
        }
        finally
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }

    /// <summary>
    /// Builds an 8 by 8 texture split into 4 by 4 quadrants, with y counted upward as SetPixel
    /// does: red bottom-left, green bottom-right, blue top-left, yellow top-right.
    /// </summary>
    static Texture2D Quadrants()
    {
        var texture = new Texture2D(8, 8, TextureFormat.RGBA32, false);
        texture.name = "painted_BaseColor";
        for (int y = 0; y < 8; y++)
            for (int x = 0; x < 8; x++)
                texture.SetPixel(x, y, y < 4 ? (x < 4 ? Color.red : Color.green) : (x < 4 ? Color.blue : Color.yellow));
        texture.Apply();
        return texture;
    }

    /// <summary>
    /// Builds a unit square in the XY plane whose UVs match its corners. Its triangles (0,2,1) and
    /// (0,3,2) share the diagonal from corner 0 to corner 2.
    /// </summary>
    static Mesh Quad()
    {
        var mesh = new Mesh();
        mesh.vertices = new[] { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(1, 1, 0), new Vector3(0, 1, 0) };
        mesh.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
        mesh.triangles = new[] { 0, 2, 1, 0, 3, 2 };
        mesh.RecalculateNormals();
        return mesh;
    }
}
