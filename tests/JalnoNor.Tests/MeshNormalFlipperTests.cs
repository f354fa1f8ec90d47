/*
 * Flips a one-triangle mesh and checks that the normal reverses. The tangent must still follow U,
 * and normal × tangent × w must still follow V.
 */
using UnityEngine;
using Xunit;

public class MeshNormalFlipperTests
{
    [Fact]
    public void AFlipKeepsTheTangentAlongUAndTheBitangentAlongV()
    {
        var host = new GameObject("flipper test");
        var flipper = host.AddComponent<MeshNormalFlipper>();
        // U runs along +X and V along +Y; the face looks down -Z.
        var mesh = new Mesh
        {
            vertices = new[] { Vector3.zero, Vector3.right, Vector3.up },
            normals = new[] { Vector3.back, Vector3.back, Vector3.back },
            tangents = new[] { new Vector4(1f, 0f, 0f, -1f), new Vector4(1f, 0f, 0f, -1f), new Vector4(1f, 0f, 0f, -1f) },
            uv = new[] { Vector2.zero, Vector2.right, Vector2.up },
            triangles = new[] { 0, 1, 2 }
        };

        Assert.True(flipper.FlipMesh(mesh));

        Vector3 normal = mesh.normals[0];
        Vector4 t = mesh.tangents[0];
        Vector3 tangent = new Vector3(t.x, t.y, t.z);
        Assert.Equal(Vector3.forward, normal);
        Assert.Equal(Vector3.right, tangent);
        // Before the flip, cross(back, right) = (0, -1, 0) times w = -1 gives up. After it,
        // cross(forward, right) = (0, 1, 0), so the flip must also set w to +1.
        Assert.Equal(Vector3.up, Vector3.Cross(normal, tangent) * t.w);
        Object.DestroyImmediate(host);
    }
}
