using System.Collections.Generic;
using UnityEngine;
using Xunit;

public class RetopoFanCloserTests
{
    [Fact]
    public void ATriangleFillRunsEachSharedEdgeAgainstItsNeighbour()
    {
        RetopoMeshBuilder b = new GameObject("cage").AddComponent<RetopoMeshBuilder>();
        int x = b.AddVertexUnwelded(new Vector3(0f, 0f, 0f), Vector3.back);
        int y = b.AddVertexUnwelded(new Vector3(1f, 0f, 0f), Vector3.back);
        int p = b.AddVertexUnwelded(new Vector3(0.5f, -1f, 0f), Vector3.back);
        int a = b.AddVertexUnwelded(new Vector3(0.5f, 1f, 0f), Vector3.back);
        int s = b.AddVertexUnwelded(new Vector3(-0.5f, 1f, 0f), Vector3.back);
        int t = b.AddVertexUnwelded(new Vector3(1.5f, 1f, 0f), Vector3.back);
        // Two faces already wound alike leave the gap x, y, a open above the face drawn last.
        Assert.True(b.AddFace(new[] { a, x, s }));
        Assert.True(b.AddFace(new[] { y, a, t }));
        int[] drawn = { x, y, p };
        Assert.True(b.AddFace(drawn));

        Assert.Equal(1, RetopoFanCloser.CloseAround(b, drawn, false));

        // With one winding throughout, no two faces run the same edge the same way.
        var directed = new HashSet<long>();
        foreach (RetopoFace f in b.faces)
            for (int i = 0; i < f.indices.Length; i++)
                Assert.True(directed.Add((long)f.indices[i] << 32 | (uint)f.indices[(i + 1) % f.indices.Length]));
        Object.DestroyImmediate(b.gameObject);
    }
}
