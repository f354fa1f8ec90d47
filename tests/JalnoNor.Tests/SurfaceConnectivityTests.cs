using System.Collections.Generic;
using UnityEngine;
using Xunit;

public class SurfaceConnectivityTests
{
    [Fact]
    public void ATriangleBehindASharpEdgeIsStillReachedAcrossASmoothOne()
    {
        // Three faces round one apex: S (the seed) meets B at 67 degrees, past the 60 degree
        // crease, but A sits about 38 degrees from both, so B is on the island through A.
        Vector3 nS = Quaternion.Euler(0f, 0f, -33.5f) * Vector3.up, nB = Quaternion.Euler(0f, 0f, 33.5f) * Vector3.up;
        Vector3 nA = Quaternion.Euler(20f, 0f, 0f) * Vector3.up;
        System.Func<Vector3, Vector3, Vector3, Vector3> edge = (x, y, other) =>
        { Vector3 e = Vector3.Cross(x, y).normalized; return Vector3.Dot(e, other) < 0f ? e : -e; };
        var v = new List<Vector3> { Vector3.zero, edge(nB, nS, nA), edge(nS, nA, nB), edge(nA, nB, nS) };
        var mesh = new Mesh { vertices = v.ToArray(), triangles = new[] { 0, 2, 1, 0, 3, 2, 0, 1, 3 } };
        var host = new GameObject("connectivity test");
        host.AddComponent<MeshCollider>().sharedMesh = mesh;
        var cache = host.AddComponent<MeshAdjacencyCache>();
        Assert.NotNull(cache.GetNow(mesh));
        var conn = host.AddComponent<SurfaceConnectivity>();
        conn.adjacencyCache = cache;
        Vector3 seedCentre = (v[1] + v[2]) / 3f;

        Assert.True(Physics.Raycast(seedCentre + nS, -nS, out RaycastHit hit));
        Assert.Equal(0, hit.triangleIndex);
        Assert.True(conn.Solve(hit, 10f));

        Assert.Equal(new[] { 0, 1, 2 }, conn.lastResult.ToArray());
        Object.DestroyImmediate(host);
    }
}
