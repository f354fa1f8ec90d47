using JalnoNor.Gltf;
using UnityEngine;
using Xunit;

public class GlbMeshEncoderTests
{
    [Fact]
    public void NormalsStayPerpendicularToTheFaceUnderNonUniformScale()
    {
        // A face sloping at 45 degrees in x and y, its normal set to the face's own.
        Vector3 n = new Vector3(1f, 1f, 0f).normalized;
        var mesh = new Mesh
        {
            vertices = new[] { new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 1f), new Vector3(1f, -1f, 0f) },
            normals = new[] { n, n, n },
            triangles = new[] { 0, 1, 2 }
        };

        GlbEncodedMesh e = GlbMeshEncoder.Encode(mesh, 0, Matrix4x4.Scale(new Vector3(4f, 1f, 1f)));

        var p0 = new Vector3(e.positions[0], e.positions[1], e.positions[2]);
        var normal = new Vector3(e.normals[0], e.normals[1], e.normals[2]);
        // Every edge of the scaled face, such as (0,0,0) to (-4,-1,0) after glTF's X flip, lies
        // across the normal.
        for (int v = 1; v < e.vertexCount; v++)
        {
            var p = new Vector3(e.positions[v * 3], e.positions[v * 3 + 1], e.positions[v * 3 + 2]);
            Assert.Equal(0f, Vector3.Dot(normal, (p - p0).normalized), 3);
        }
        Assert.Equal(1f, normal.magnitude, 3);
    }
}
