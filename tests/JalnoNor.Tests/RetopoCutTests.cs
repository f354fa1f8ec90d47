using System.Collections.Generic;
using UnityEngine;
using Xunit;

public class RetopoCutTests
{
    [Fact]
    public void RetopoCutSplitsAQuadAndKeepsItsNeighbourWhole()
    {
        RetopoMeshBuilder b = new GameObject("cage").AddComponent<RetopoMeshBuilder>();
        int v0 = b.AddVertexUnwelded(new Vector3(0f, 0f, 0f), Vector3.back);
        int v1 = b.AddVertexUnwelded(new Vector3(1f, 0f, 0f), Vector3.back);
        int v2 = b.AddVertexUnwelded(new Vector3(1f, 1f, 0f), Vector3.back);
        int v3 = b.AddVertexUnwelded(new Vector3(0f, 1f, 0f), Vector3.back);
        int v4 = b.AddVertexUnwelded(new Vector3(0.5f, 2f, 0f), Vector3.back);
        Assert.True(b.AddFace(new[] { v0, v1, v2, v3 }));
        Assert.True(b.AddFace(new[] { v3, v2, v4 }));

        // The line enters the quad's bottom edge and leaves through its top edge, which the triangle shares.
        RetopoCutPath.Crossing low = new RetopoCutPath.Crossing { a = v0, b = v1, t = 0.25f };
        RetopoCutPath.Crossing high = new RetopoCutPath.Crossing { a = v2, b = v3, t = 0.5f };
        low.newIndex = b.AddVertexUnwelded(low.Position(b), low.Normal(b));
        high.newIndex = b.AddVertexUnwelded(high.Position(b), high.Normal(b));
        Assert.Equal(new Vector3(0.25f, 0f, 0f), b.vertices[low.newIndex].basePosition);

        int cut = RetopoCutPath.Apply(b, new List<RetopoCutPath.Crossing> { low, high }, null, null, 0f, Vector2.zero, Vector2.one);

        Assert.Equal(1, cut);
        // Two quads from the cut, and the triangle split at the shared point so no edge has a point in its middle.
        Assert.Equal(4, b.FaceCount);
        Assert.Equal(2, b.faces.FindAll(f => f.IsQuad).Count);
        Assert.Equal(2, b.faces.FindAll(f => f.IsTriangle).Count);
        Assert.Equal(2, b.EdgeUseCount(low.newIndex, high.newIndex));
        Assert.Equal(2, b.EdgeUseCount(high.newIndex, v4));
    }
}
