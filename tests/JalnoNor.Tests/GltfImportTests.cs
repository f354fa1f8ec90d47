/*
 * Exports two parts to a temporary GLB through GlbSceneExporter's private RunExport coroutine. It
 * then reopens the file with TriLib and checks the part count, the placement, the UV direction and
 * the embedded texture's pixels.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using JalnoNor.Gltf;
using TriLibCore;
using UnityEngine;
using Xunit;

public class GltfImportTests
{
    [Fact]
    public void AGlbTheAppWroteOpensWithItsPartsUvsAndEmbeddedTexture()
    {
        string path = Path.Combine(Path.GetTempPath(), "gltf-import-" + Path.GetRandomFileName() + ".glb");
        var texture = new Texture2D(8, 8, TextureFormat.RGBA32, false);
        // Rows below 4 are red on the left and green on the right, and the rows above are blue and
        // yellow, so a vertical flip would swap red and blue.
        for (int y = 0; y < 8; y++)
            for (int x = 0; x < 8; x++)
                texture.SetPixel(x, y, y < 4 ? (x < 4 ? Color.red : Color.green) : (x < 4 ? Color.blue : Color.yellow));
        texture.Apply();
        var mesh = new Mesh();
        mesh.vertices = new[] { new Vector3(0, 0, 0), new Vector3(2, 0, 0), new Vector3(2, 1, 0), new Vector3(0, 1, 0) };
        mesh.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
        mesh.triangles = new[] { 0, 2, 1, 0, 3, 2 };
        mesh.RecalculateNormals();
        var parts = new List<GlbExportPart>
        {
            GlbExportPart.FromSubmesh("left", mesh, 0, Matrix4x4.identity, texture),
            GlbExportPart.FromSubmesh("right", mesh, 0, Matrix4x4.Translate(new Vector3(5, 0, 0)), null)
        };

        // The exporter's own coroutine, stepped here as the player loop would.
        var exporter = new GameObject("glb").AddComponent<GlbSceneExporter>();
        string outcome = null;
        // The handler must be attached before the coroutine runs, because the result only reaches
        // the test through it.
        exporter.OnFinished += (ok, message) => outcome = ok ? "ok" : message;
        var run = (IEnumerator)typeof(GlbSceneExporter).GetMethod("RunExport", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(exporter, new object[] { "scene", parts, path });
        // Draining MoveNext runs every step at once: whatever the coroutine yields is skipped, not
        // waited on.
        while (run.MoveNext()) { }
        try
        {
            Assert.Equal("ok", outcome);

            AssetLoaderOptions options = AssetLoader.CreateDefaultLoaderOptions();
            options.ReadEnabled = true;
            string error = null;
            AssetLoaderContext context = AssetLoader.LoadModelFromFile(path, null, null, null, e => error = e.GetInnerException().Message, null, options);
            Assert.True(error == null, error);

            MeshFilter[] filters = context.RootGameObject.GetComponentsInChildren<MeshFilter>();
            Assert.Equal(2, filters.Length);
            // Filter order isn't relied on: the right part is picked by name, and the left is
            // whichever filter remains.
            MeshFilter right = filters[0].name == "right" ? filters[0] : filters[1];
            MeshFilter left = filters[0] == right ? filters[1] : filters[0];
            Assert.Equal(6, left.sharedMesh.triangles.Length);
            Assert.Equal(4, left.sharedMesh.vertexCount);
            // Where each part was placed, and which way its UVs run.
            Assert.Equal(new Vector3(7, 1, 0), right.transform.TransformPoint(right.sharedMesh.bounds.max));
            Vector3[] points = left.sharedMesh.vertices;
            Vector2[] uvs = left.sharedMesh.uv;
            // U is x divided by the quad's width of 2 and V is y, the relation the mesh was built
            // with.
            for (int i = 0; i < points.Length; i++) Assert.Equal(new Vector2(points[i].x / 2f, points[i].y), uvs[i]);

            var got = (Texture2D)left.GetComponent<MeshRenderer>().sharedMaterial.GetTexture("_MainTex");
            // Pixel (1, 1) lies in the red quadrant and (1, 6) in the blue one, so together they
            // show the texture came back unflipped.
            Assert.Equal(new Color32(255, 0, 0, 255), (Color32)got.GetPixel(1, 1));
            Assert.Equal(new Color32(0, 0, 255, 255), (Color32)got.GetPixel(1, 6));
        }
        finally
        {
            File.Delete(path);
        }
    }
}
