// The project's builder of a classic (R6) Roblox avatar: six box parts under one root, each its own paintable mesh.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Builds the R6 body in studs (head 2x1x1, torso 2x2x1, limbs 1x2x1) scaled by
/// <see cref="studSize"/>, feet on the ground. Each part is a child at the rig's origin named by
/// <see cref="RobloxTemplateMap.PartName"/> with its own box mesh, so every part becomes a
/// separate paint surface; each box is unwrapped as a cross (faces never overlap in UV).
/// </summary>
public class RobloxRigBuilder : MonoBehaviour
{
    /// <summary>Meters per stud.</summary>
    public float studSize = 0.28f;
    public string rootName = "RobloxAvatar";

    private static readonly RobloxTemplateMap.Part[] Parts =
    {
        RobloxTemplateMap.Part.Head, RobloxTemplateMap.Part.Torso,
        RobloxTemplateMap.Part.LeftArm, RobloxTemplateMap.Part.RightArm,
        RobloxTemplateMap.Part.LeftLeg, RobloxTemplateMap.Part.RightLeg
    };

    /// <summary>A part's size in studs.</summary>
    public static Vector3 PartSizeStuds(RobloxTemplateMap.Part part)
    {
        switch (part)
        {
            case RobloxTemplateMap.Part.Head: return new Vector3(2f, 1f, 1f);
            case RobloxTemplateMap.Part.Torso: return new Vector3(2f, 2f, 1f);
            case RobloxTemplateMap.Part.None: return Vector3.zero;
            default: return new Vector3(1f, 2f, 1f);
        }
    }

    /// <summary>A part's centre in the rig's space (meters), the avatar's left on +x.</summary>
    public Vector3 PartCenter(RobloxTemplateMap.Part part)
    {
        Vector3 studs;
        switch (part)
        {
            case RobloxTemplateMap.Part.Head: studs = new Vector3(0f, 4.5f, 0f); break;
            case RobloxTemplateMap.Part.Torso: studs = new Vector3(0f, 3f, 0f); break;
            case RobloxTemplateMap.Part.LeftArm: studs = new Vector3(1.5f, 3f, 0f); break;
            case RobloxTemplateMap.Part.RightArm: studs = new Vector3(-1.5f, 3f, 0f); break;
            case RobloxTemplateMap.Part.LeftLeg: studs = new Vector3(0.5f, 1f, 0f); break;
            case RobloxTemplateMap.Part.RightLeg: studs = new Vector3(-0.5f, 1f, 0f); break;
            default: studs = Vector3.zero; break;
        }
        return studs * studSize;
    }

    public GameObject BuildRig()
    {
        GameObject root = new GameObject(rootName);
        for (int i = 0; i < Parts.Length; i++)
        {
            RobloxTemplateMap.Part part = Parts[i];
            string partName = RobloxTemplateMap.PartName(part);
            GameObject go = new GameObject(partName);
            go.transform.SetParent(root.transform, false);
            Mesh mesh = BuildBox(PartSizeStuds(part) * studSize);
            // Vertices sit in rig space with the part at the origin, since the clips key localPosition as the joint offset.
            Vector3 c = PartCenter(part);
            Vector3[] v = mesh.vertices;
            for (int k = 0; k < v.Length; k++) v[k] += c;
            mesh.vertices = v;
            mesh.RecalculateBounds();
            mesh.name = partName;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            Material mat = new Material(Shader.Find("Standard")) { name = partName };
            mr.sharedMaterial = mat;
        }
        return root;
    }

    /// <summary>Cell (column, row) of the 4x3 UV cross for the faces front, left side (+x), back, right side, top, bottom.</summary>
    public static readonly Vector2[] FaceCells =
    {
        new Vector2(1, 1), new Vector2(0, 1), new Vector2(3, 1), new Vector2(2, 1), new Vector2(1, 2), new Vector2(1, 0)
    };

    /// <summary>A box of the given size about the origin; 24 vertices, UVs in a 4x3 cross.</summary>
    public static Mesh BuildBox(Vector3 size)
    {
        Vector3 h = size * 0.5f;
        // Each face: outward normal, right and up axes as seen from outside, cell in the 4x3 cross.
        Vector3[] n = { Vector3.forward, Vector3.right, Vector3.back, Vector3.left, Vector3.up, Vector3.down };
        Vector3[] r = { Vector3.left, Vector3.forward, Vector3.right, Vector3.back, Vector3.right, Vector3.right };
        Vector2[] cell = FaceCells;
        List<Vector3> verts = new List<Vector3>(24);
        List<Vector3> norms = new List<Vector3>(24);
        List<Vector2> uvs = new List<Vector2>(24);
        List<int> tris = new List<int>(36);
        for (int f = 0; f < 6; f++)
        {
            Vector3 up = Vector3.Cross(r[f], n[f]);
            Vector3 c = Vector3.Scale(n[f], h);
            Vector3 ru = Vector3.Scale(r[f], h);
            Vector3 uu = Vector3.Scale(up, h);
            int b = verts.Count;
            verts.Add(c - ru - uu); verts.Add(c + ru - uu); verts.Add(c + ru + uu); verts.Add(c - ru + uu);
            for (int k = 0; k < 4; k++) norms.Add(n[f]);
            float u0 = cell[f].x / 4f, v0 = cell[f].y / 3f;
            uvs.Add(new Vector2(u0, v0)); uvs.Add(new Vector2(u0 + 0.25f, v0));
            uvs.Add(new Vector2(u0 + 0.25f, v0 + 1f / 3f)); uvs.Add(new Vector2(u0, v0 + 1f / 3f));
            tris.Add(b); tris.Add(b + 2); tris.Add(b + 1);
            tris.Add(b); tris.Add(b + 3); tris.Add(b + 2);
        }
        Mesh m = new Mesh();
        m.SetVertices(verts);
        m.SetNormals(norms);
        m.SetUVs(0, uvs);
        m.SetTriangles(tris, 0);
        m.RecalculateBounds();
        m.RecalculateTangents();
        return m;
    }
}
