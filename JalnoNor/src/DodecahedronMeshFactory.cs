/*
 * Builds a dodecahedron mesh and wraps it in a GameObject with a renderer and a collider that
 * share it. For each of 12 face directions, the five corners with the largest dot product are
 * gathered and sorted by angle about that direction. They are then written as five unshared
 * vertices, so each face keeps a flat normal and its own UVs. Each face gets a three-triangle fan
 * and a small pentagon of UVs inside its own atlas cell.
 */
using UnityEngine;

/// <summary>
/// Builds a dodecahedron primitive whose 12 faces each get a pentagon inside
/// one cell of a 4 x 3 atlas on a 0..1 UV space.
/// </summary>
public static class DodecahedronMeshFactory
{
    private const int AtlasCols = 4;
    private const int AtlasRows = 3;

    public static GameObject Build()
    {
        GameObject go = new GameObject("Dodecahedron");

        Mesh mesh = BuildDodecahedronMesh();
        go.AddComponent<MeshFilter>().sharedMesh = mesh;

        Renderer renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = QuadMeshFactory.BuildMaterial();

        // The collider takes the same mesh instance as the MeshFilter.
        go.AddComponent<MeshCollider>().sharedMesh = mesh;
        return go;
    }

    private static Mesh BuildDodecahedronMesh()
    {
        Mesh mesh = new Mesh();
        mesh.name = "TestDodecahedron";

        Vector3[] corners = BuildCorners();
        Vector3[] faceDirs = BuildFaceDirections();

        int faceCount = faceDirs.Length; // 12
        // Corners are duplicated per face, 12 * 5 = 60 vertices, so normals and UVs never blend
        // across an edge.
        Vector3[] vertices = new Vector3[faceCount * 5];
        Vector3[] normals = new Vector3[faceCount * 5];
        Vector2[] uv = new Vector2[faceCount * 5];
        // 12 faces * 3 triangles * 3 indices = 108.
        int[] triangles = new int[faceCount * 9]; // 3 fan triangles per face

        int vertexIndex = 0;
        int triIndex = 0;

        for (int fi = 0; fi < faceCount; fi++)
        {
            Vector3 outward = faceDirs[fi].normalized;
            // These five corners, in score order, are not yet in walking order.
            int[] ring = FiveClosest(corners, outward);

            Vector3 centroid = Vector3.zero;
            for (int k = 0; k < 5; k++)
            {
                centroid += corners[ring[k]];
            }
            centroid /= 5f;

            Vector3 normal = outward;
            // The angular sort makes the fan below and the UV pentagon follow the face outline.
            SortRingByAngle(corners, ring, centroid, normal);

            // Pick this face's cell in the 4 x 3 atlas (row-major).
            float uCell = 1f / AtlasCols;
            float vCell = 1f / AtlasRows;
            int col = fi % AtlasCols;
            // Face 5 lands in col 1, row 1: cell 0.25 wide and 1/3 tall, centre (0.375, 0.5),
            // radius min(0.25, 0.333) * 0.45 = 0.1125.
            int row = fi / AtlasCols;
            float uCenter = col * uCell + uCell * 0.5f;
            float vCenter = row * vCell + vCell * 0.5f;
            float uvRadius = Mathf.Min(uCell, vCell) * 0.45f;

            for (int k = 0; k < 5; k++)
            {
                vertices[vertexIndex + k] = corners[ring[k]];
                normals[vertexIndex + k] = normal;
                // Starts at 90 degrees and steps 72 degrees, so UV corner k matches ring corner k.
                float angle = Mathf.PI * 0.5f + k * (2f * Mathf.PI / 5f);
                uv[vertexIndex + k] = new Vector2(
                    uCenter + uvRadius * Mathf.Cos(angle),
                    vCenter + uvRadius * Mathf.Sin(angle));
            }

            Vector3 e1 = vertices[vertexIndex + 1] - vertices[vertexIndex];
            Vector3 e2 = vertices[vertexIndex + 2] - vertices[vertexIndex];
            // If the cross product of the first two edges points along the outward normal, order
            // a,b,c is kept; otherwise b and c are swapped so every face ends up wound the same
            // way relative to its outward side.
            bool cwWhenSeenFromOutside = Vector3.Dot(Vector3.Cross(e1, e2), normal) > 0f;

            // Fan from ring[0]: (0,1,2), (0,2,3), (0,3,4).
            for (int tri = 1; tri <= 3; tri++)
            {
                int a = vertexIndex;
                int b = vertexIndex + tri;
                int c = vertexIndex + tri + 1;
                if (cwWhenSeenFromOutside)
                {
                    triangles[triIndex] = a;
                    triangles[triIndex + 1] = b;
                    triangles[triIndex + 2] = c;
                }
                else
                {
                    triangles[triIndex] = a;
                    triangles[triIndex + 1] = c;
                    triangles[triIndex + 2] = b;
                }
                triIndex += 3;
            }

            vertexIndex += 5;
        }

        mesh.vertices = vertices;
        mesh.normals = normals;
        mesh.uv = uv;
        mesh.triangles = triangles;
        // Tangents are derived from the normals and UVs, so they must be assigned first.
        mesh.RecalculateTangents();
        mesh.RecalculateBounds();
        return mesh;
    }

    private static Vector3[] BuildCorners()
    {
        // phi is about 1.618 and q = 1/phi is about 0.618. Together with the eight cube corners
        // these give the 20 corners of a regular dodecahedron.
        float phi = (1f + Mathf.Sqrt(5f)) * 0.5f;
        float q = 1f / phi;
        float p = phi;
        return new Vector3[]
        {
            new Vector3(-1, -1, -1), new Vector3(-1, -1,  1),
            new Vector3(-1,  1, -1), new Vector3(-1,  1,  1),
            new Vector3( 1, -1, -1), new Vector3( 1, -1,  1),
            new Vector3( 1,  1, -1), new Vector3( 1,  1,  1),
            new Vector3(0, -q, -p), new Vector3(0, -q,  p),
            new Vector3(0,  q, -p), new Vector3(0,  q,  p),
            new Vector3(-q, -p, 0), new Vector3( q, -p, 0),
            new Vector3(-q,  p, 0), new Vector3( q,  p, 0),
            new Vector3(-p, 0, -q), new Vector3( p, 0, -q),
            new Vector3(-p, 0,  q), new Vector3( p, 0,  q)
        };
    }

    private static Vector3[] BuildFaceDirections()
    {
        float phi = (1f + Mathf.Sqrt(5f)) * 0.5f;
        // For (1,0,phi) the five corners of one face tie at dot 1+phi (about 2.618), while the
        // next best corners score about 0.618. The wide gap makes the top five unambiguous despite
        // float error.
        return new Vector3[]
        {
            new Vector3(0, phi,  1), new Vector3(0, phi, -1),
            new Vector3(0, -phi, 1), new Vector3(0, -phi, -1),
            new Vector3( 1, 0,  phi), new Vector3( 1, 0, -phi),
            new Vector3(-1, 0,  phi), new Vector3(-1, 0, -phi),
            new Vector3( phi, 1, 0), new Vector3( phi, -1, 0),
            new Vector3(-phi, 1, 0), new Vector3(-phi, -1, 0)
        };
    }

    /// <summary>
    /// Keeps a descending top-five list, shifting lower entries down on each insert. Strict &gt;
    /// leaves equal scores in corner-index order. An entry stays -1 only if fewer than five corners
    /// are given.
    /// </summary>
    private static int[] FiveClosest(Vector3[] corners, Vector3 dir)
    {
        int[] best = new int[5];
        float[] bestScore = new float[5];
        for (int i = 0; i < 5; i++)
        {
            best[i] = -1;
            bestScore[i] = float.NegativeInfinity;
        }
        for (int c = 0; c < corners.Length; c++)
        {
            float score = Vector3.Dot(corners[c], dir);
            for (int slot = 0; slot < 5; slot++)
            {
                if (score > bestScore[slot])
                {
                    for (int shift = 4; shift > slot; shift--)
                    {
                        bestScore[shift] = bestScore[shift - 1];
                        best[shift] = best[shift - 1];
                    }
                    bestScore[slot] = score;
                    best[slot] = c;
                    break;
                }
            }
        }
        return best;
    }

    /// <summary>
    /// Sorts the 5 face corner indices so they walk around the face in a
    /// consistent angular order (around <paramref name="normal"/>).
    /// </summary>
    private static void SortRingByAngle(Vector3[] corners, int[] ring, Vector3 centroid, Vector3 normal)
    {
        Vector3 ref0 = corners[ring[0]] - centroid;
        // The first corner's offset is projected into the face plane and becomes angle 0; ref90
        // completes the in-plane basis.
        ref0 = (ref0 - normal * Vector3.Dot(ref0, normal)).normalized;
        Vector3 ref90 = Vector3.Cross(normal, ref0);

        float[] angle = new float[ring.Length];
        for (int i = 0; i < ring.Length; i++)
        {
            Vector3 d = corners[ring[i]] - centroid;
            // Atan2 yields angles in -pi..pi, so corners on the negative side sort ahead of
            // ring[0].
            angle[i] = Mathf.Atan2(Vector3.Dot(d, ref90), Vector3.Dot(d, ref0));
        }

        // small arrays, so insertion sort
        for (int i = 1; i < ring.Length; i++)
        {
            float a = angle[i];
            int ci = ring[i];
            int j = i - 1;
            while (j >= 0 && angle[j] > a)
            {
                angle[j + 1] = angle[j];
                ring[j + 1] = ring[j];
                j--;
            }
            angle[j + 1] = a;
            ring[j + 1] = ci;
        }
    }
}
