using UnityEngine;
using Xunit;

public class FbxSourcePolygonTests
{
    [Fact]
    public void FbxFansBecomeSourcePolygons()
    {
        // A quad fanned as the FBX reader does (corner 0 shared, (c0, c2, c1), (c0, c3, c2)) and a
        // lone triangle, each corner its own vertex.
        var mesh = new Mesh();
        mesh.vertices = new[]
        {
            new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(1, 1, 0), new Vector3(0, 1, 0),
            new Vector3(2, 0, 0), new Vector3(3, 0, 0), new Vector3(2, 1, 0)
        };
        mesh.SetTriangles(new[] { 0, 2, 1, 0, 3, 2, 4, 6, 5 }, 0);
        var root = new GameObject("fbx");
        var child = new GameObject("part");
        child.transform.SetParent(root.transform, false);
        child.AddComponent<MeshFilter>().sharedMesh = mesh;

        FbxSourcePolygonAttacher.Attach(root);

        SourcePolygons rec = SourcePolygons.ForRendererObject(child, mesh, 0);
        Assert.NotNull(rec);
        Assert.Equal(new[] { 4, 3 }, rec.SizesFor(0));
        Assert.Equal(1, FbxSourcePolygonAttacher.lastPolygons);
    }
}
