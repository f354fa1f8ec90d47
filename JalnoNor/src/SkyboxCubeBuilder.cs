// The project's Skybox Maker cube: six inward-facing faces, one paintable part per face.
using JalnoNor.AssetForge;
using JalnoNor.Skybox;
using UnityEngine;

/// <summary>
/// Builds the cube the Skybox Maker paints on: <see cref="SkyboxMap.CubeSize"/> wide, one
/// submesh and material per face in <see cref="CubeFace"/> order, each face's UVs filling 0..1
/// and laid out as <see cref="CubePano"/> sees them from inside, so a face texture exports as is.
/// </summary>
public class SkyboxCubeBuilder : MonoBehaviour
{
    public GameObject Build()
    {
        var go = new GameObject(SkyboxMap.CubeName);
        go.AddComponent<MeshFilter>().sharedMesh = BuildMesh();
        var mats = new Material[6];
        Shader sh = Shader.Find("Universal Render Pipeline/Unlit");
        if (sh == null) sh = Shader.Find("Unlit/Texture");
        for (int f = 0; f < 6; f++)
        {
            mats[f] = new Material(sh) { name = "Sky " + (CubeFace)f };
            if (mats[f].HasProperty("_BaseColor")) mats[f].SetColor("_BaseColor", Color.white);
        }
        go.AddComponent<MeshRenderer>().sharedMaterials = mats;
        return go;
    }

    public static Mesh BuildMesh()
    {
        float half = SkyboxMap.CubeSize * 0.5f;
        var verts = new Vector3[24];
        var normals = new Vector3[24];
        var uvs = new Vector2[24];
        var mesh = new Mesh { name = SkyboxMap.CubeName };
        for (int f = 0; f < 6; f++)
        {
            CubeFace face = (CubeFace)f;
            Vector3 inward = -CubePano.FaceUVToDirection(face, 0.5f, 0.5f);
            for (int c = 0; c < 4; c++)
            {
                float u = c & 1, v = c >> 1;
                Vector3 d = CubePano.FaceUVToDirection(face, u, v);
                // Scale the unit direction back onto the face plane.
                float depth = Mathf.Max(Mathf.Abs(d.x), Mathf.Max(Mathf.Abs(d.y), Mathf.Abs(d.z)));
                verts[f * 4 + c] = d / depth * half;
                normals[f * 4 + c] = inward;
                uvs[f * 4 + c] = new Vector2(u, v);
            }
        }
        mesh.vertices = verts;
        mesh.normals = normals;
        mesh.uv = uvs;
        mesh.subMeshCount = 6;
        for (int f = 0; f < 6; f++)
        {
            int b = f * 4;
            // Clockwise as seen from inside: bottom-left, top-left, top-right, then bottom-right.
            mesh.SetTriangles(new[] { b, b + 2, b + 3, b, b + 3, b + 1 }, f);
        }
        mesh.RecalculateBounds();
        mesh.RecalculateTangents();
        return mesh;
    }
}
