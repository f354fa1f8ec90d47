/*
 * Builds one world-space box around the drawn parts of a hierarchy by walking its active, enabled
 * renderers. Skinned renderers add their whole renderer bounds, while mesh-filter renderers add
 * only vertices that triangle submeshes reference, placed through the renderer's own transform.
 * Both paths feed the two Encapsulate overloads, which share the `any` flag so the first
 * contribution seeds the box. The result is false when nothing qualified.
 */
using UnityEngine;

/// <summary>
/// Shared visible bounds of a model hierarchy, in world space. Skinned
/// renderers contribute their renderer bounds; other renderers contribute
/// every vertex referenced by a triangle submesh of their MeshFilter's mesh,
/// transformed through the renderer's own transform. Submeshes the visibility
/// controller reports hidden are skipped on multi-submesh meshes.
/// </summary>
public static class VisibleModelBounds
{
    public static bool TryCompute(Transform root, SubmeshVisibilityController visibility, out Bounds bounds)
    {
        bounds = default(Bounds);
        if (root == null)
        {
            return false;
        }

        bool any = false;
        // Without includeInactive, renderers on inactive objects are already excluded here.
        Renderer[] renderers = root.GetComponentsInChildren<Renderer>();
        for (int i = 0; i < renderers.Length; i++)
        {
            Renderer renderer = renderers[i];
            if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy)
            {
                continue;
            }

            if (renderer is SkinnedMeshRenderer)
            {
                Encapsulate(ref bounds, ref any, renderer.bounds);
                continue;
            }

            MeshFilter filter = renderer.GetComponent<MeshFilter>();
            Mesh mesh = filter != null ? filter.sharedMesh : null;
            // Vertex data can only be read at runtime from readable meshes, so other meshes add
            // nothing.
            if (mesh == null || !mesh.isReadable || !MeshBakeRasterizer.MeshHasTriangles(mesh))
            {
                continue;
            }

            Vector3[] vertices = mesh.vertices;
            if (vertices == null || vertices.Length == 0)
            {
                continue;
            }

            Transform rendererTransform = renderer.transform;
            int submeshCount = mesh.subMeshCount;
            for (int submesh = 0; submesh < submeshCount; submesh++)
            {
                // Hidden-submesh checks apply only to multi-submesh meshes, so a single-submesh
                // mesh always counts.
                if (submeshCount > 1 && visibility != null && visibility.IsRendererSubmeshHidden(renderer.gameObject, submesh))
                {
                    continue;
                }
                if (mesh.GetTopology(submesh) != MeshTopology.Triangles)
                {
                    continue;
                }
                int[] tris = mesh.GetTriangles(submesh);
                if (tris == null || tris.Length == 0)
                {
                    continue;
                }
                for (int t = 0; t < tris.Length; t++)
                {
                    int vi = tris[t];
                    // Out-of-range indices are skipped rather than throwing.
                    if (vi < 0 || vi >= vertices.Length)
                    {
                        continue;
                    }
                    Encapsulate(ref bounds, ref any, rendererTransform.TransformPoint(vertices[vi]));
                }
            }
        }
        return any;
    }

    static void Encapsulate(ref Bounds bounds, ref bool any, Vector3 point)
    {
        if (!any)
        {
            // Seeding with a zero-size box at the first point keeps the origin out: points (2,0,0)
            // then (4,0,0) give centre (3,0,0), size (2,0,0).
            bounds = new Bounds(point, Vector3.zero);
            any = true;
        }
        else
        {
            bounds.Encapsulate(point);
        }
    }

    static void Encapsulate(ref Bounds bounds, ref bool any, Bounds add)
    {
        if (!any)
        {
            bounds = add;
            any = true;
        }
        else
        {
            bounds.Encapsulate(add);
        }
    }
}
