/*
 * Runs CWFastOBJBridge on a small OBJ file and then on a malformed one. Also passes a 2×2 image
 * through CWClipboardBridge and back.
 */
using System.IO;
using UnityEngine;
using Xunit;

public class NativeTests
{
    [Fact]
    public void FastObjBridgeReadsAndTriangulatesAnObj()
    {
        string path = Path.Combine(Path.GetTempPath(), "native-test-" + Path.GetRandomFileName() + ".obj");
        File.WriteAllText(path,
            "# a quad and a triangle\n" +
            "v 0 0 0\nv 1 0 0\nv 1 1 0\nv 0 1 0\nv 0.5 2 -1.5e0\n" +
            "vt 0 0\nvt 1 0\nvt 1 1\nvt 0 1\n" +
            "vn 0 0 1\n" +
            "g quad\nusemtl red\nf 1/1/1 2/2/1 3/3/1 4/4/1\n" +
            "g tip\nf -2/1/1 -3/2/1 -1/3/1\n");
        try
        {
            CWFastOBJBridge.MeshData mesh;
            string error;
            Assert.True(CWFastOBJBridge.TryLoad(path, out mesh, out error), error);
            Assert.Equal(2, mesh.sourceFaces);
            Assert.Equal(3, mesh.generatedTriangles);
            // The quad splits as a fan, 0 1 2 and 0 2 3, and every face corner gets its own output
            // vertex: 7 positions from 5 vertices.
            Assert.Equal(new[] { 0, 1, 2, 0, 2, 3, 4, 5, 6 }, mesh.indices);
            Assert.Equal(7, mesh.positions.Length);
            Assert.Equal(new Vector3(0.5f, 2f, -1.5f), mesh.positions[6]);
            Assert.Equal(new Vector2(1f, 0f), mesh.uvs[5]);
            Assert.True(mesh.hasNormals);
            Assert.Equal(new Vector3(0f, 0f, 1f), mesh.normals[6]);

            File.WriteAllText(path, "v 0 0 0\nf 1 2 3\n");
            Assert.False(CWFastOBJBridge.TryLoad(path, out mesh, out error));
            Assert.Contains("line 2", error);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void ClipboardBridgeGivesBackTheImageItWasGiven()
    {
        var red = new Color32(255, 0, 0, 255);
        var blue = new Color32(0, 0, 255, 128);
        Assert.True(CWClipboardBridge.TrySetImageFromPixels(new[] { red, red, blue, red }, 2, 2));
        Assert.True(CWClipboardBridge.HasImage());

        Texture2D tex;
        Assert.True(CWClipboardBridge.TryGetImageTexture(out tex));
        Assert.Equal(2, tex.width);
        // Pixel order and the blue pixel's alpha of 128 must both come back unchanged.
        Assert.Equal(blue, tex.GetPixels32()[2]);
        Assert.Equal(red, tex.GetPixels32()[3]);
    }
}
