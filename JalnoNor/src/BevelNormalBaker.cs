/*
 * Bakes a tangent-space normal map for each painted submesh that rounds its sharp edges. Each
 * submesh's triangles are rasterized in UV space. Every covered pixel tilts the face normal toward
 * the peak normal that SharpEdgeTable.NearestPeak reports, and blends back to the flat face over
 * bevelWidth world units. Bake walks the paint engine's active paint managers. BakeSubmesh builds
 * one texture per submesh at the size ResolveResolution picks, and ApplyNormalMap sets it as the
 * material's _BumpMap. Maps this component created are tracked, so a rebake can destroy the map it
 * replaces without touching textures that came with the model.
 */
using System.Collections.Generic;
using UnityEngine;
using XDPaint;

public class BevelNormalBaker : MonoBehaviour
{
    /// <summary>
    /// World-space width of the rounded band, since distances are measured on vertices moved to
    /// world space; BakeSubmesh raises values below 1e-5 to 1e-5 before dividing by it.
    /// </summary>
    public float bevelWidth = 0.02f;
    /// <summary>
    /// Passed along with the two rounding flags and weldEpsilon to SharpEdgeTable.Build, which
    /// decides which edges count as sharp.
    /// </summary>
    public float sharpAngleThresholdDegrees = 20f;
    /// <summary>
    /// Written to the material's _BumpScale when the shader has that property.
    /// </summary>
    public float bumpScale = 1f;
    public bool roundConvexEdges = true;
    public bool roundConcaveEdges = false;
    public float weldEpsilon = 0.0005f;
    public bool skipHiddenSubmeshes = true;

    /// <summary>
    /// Zero or less lets ResolveResolution take the size from the material's base texture, then
    /// from the paint engine override, then 1024.
    /// </summary>
    public int resolution = 0;

    public AppManager appManager;
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public StatusBarController statusBar;

    /// <summary>
    /// Both counters are reset at the start of each Bake; the edge count sums the sharp edges of
    /// every submesh baked in that call.
    /// </summary>
    public int lastSubmeshesBaked = 0;
    public int lastSharpEdgeCount = 0;

    /// <summary>
    /// Holds the maps this component created and assigned, so a rebake destroys a replaced map only
    /// if it made that map itself.
    /// </summary>
    private readonly HashSet<Texture2D> bakedTextures = new HashSet<Texture2D>();

    /// <summary>
    /// Returns true when at least one submesh was baked; null or uninitialized managers are
    /// skipped, and so are submeshes the layer manager reports hidden when skipHiddenSubmeshes is
    /// set.
    /// </summary>
    public bool Bake()
    {
        if (paintEngine == null)
        {
            Debug.LogError("[BevelNormalBaker] No PaintEngine.");
            Report("Normal bake failed: no paint engine.");
            return false;
        }

        if (paintEngine.activePaintManagers == null || paintEngine.activePaintManagers.Count == 0)
        {
            Debug.LogWarning("[BevelNormalBaker] No active paint managers - load and paint a model first.");
            Report("Load a model before baking a normal map.");
            return false;
        }

        lastSubmeshesBaked = 0;
        lastSharpEdgeCount = 0;

        int baked = 0;
        for (int i = 0; i < paintEngine.activePaintManagers.Count; i++)
        {
            PaintManager pm = paintEngine.activePaintManagers[i];
            if (pm == null || !pm.Initialized)
            {
                continue;
            }

            if (skipHiddenSubmeshes && layerManager != null)
            {
                // The loop index is passed as the positional index, so it has to line up with the
                // order of activePaintManagers.
                if (layerManager.IsPositionalSubmeshHidden(i))
                {
                    continue;
                }
            }

            if (BakeSubmesh(pm))
            {
                baked++;
            }
        }

        lastSubmeshesBaked = baked;

        if (baked > 0)
        {
            Debug.Log("[BevelNormalBaker] Baked bevel normal map for " + baked + " submesh(es), " + lastSharpEdgeCount + " sharp edges total.");
            Report("Bevel normal map baked (" + baked + " submesh" + (baked == 1 ? "" : "es") + ").");
        }
        else
        {
            Report("Nothing baked - no usable submesh.");
        }

        return baked > 0;
    }

    private bool BakeSubmesh(PaintManager pm)
    {
        Mesh mesh = PaintEngine.GetPaintManagerPosedMesh(pm);
        if (mesh == null)
        {
            return false;
        }

        if (pm.ObjectForPainting == null)
        {
            return false;
        }

        Transform tr = pm.ObjectForPainting.transform;
        int submeshIndex = pm.SubMesh;
        if (submeshIndex < 0 || submeshIndex >= mesh.subMeshCount)
        {
            return false;
        }

        // Without UVs there is nowhere to rasterize into, so the submesh is skipped.
        if (mesh.uv == null || mesh.uv.Length == 0)
        {
            return false;
        }

        // Tangents are rebuilt when missing or when their count does not match, because each
        // triangle reads the tangent of its first vertex.
        if (mesh.tangents == null || mesh.tangents.Length != mesh.vertexCount)
        {
            mesh.RecalculateTangents();
        }

        Vector3[] verts = mesh.vertices;
        Vector4[] tangents = mesh.tangents;
        Vector2[] uvs = mesh.uv;
        int[] tris = mesh.GetTriangles(submeshIndex);

        if (tris.Length < 3)
        {
            return false;
        }

        // Positions go to world space so that bevelWidth, weldEpsilon and the distances from
        // NearestPeak share units and follow the object's scale.
        Vector3[] worldVerts = new Vector3[verts.Length];
        for (int i = 0; i < verts.Length; i++)
        {
            worldVerts[i] = tr.TransformPoint(verts[i]);
        }

        float safeBevel = Mathf.Max(bevelWidth, 1e-5f);

        SharpEdgeTable table = SharpEdgeTable.Build(
            worldVerts,
            tris,
            sharpAngleThresholdDegrees,
            roundConvexEdges,
            roundConcaveEdges,
            weldEpsilon,
            safeBevel);

        lastSharpEdgeCount += table.edges.Count;

        int res = ResolveResolution(pm);

        // Pixels that no triangle covers keep the flat colour, since (128,128,255) encodes
        // tangent-space (0,0,1) up to rounding.
        Color32[] normals = new Color32[res * res];
        Color32 flat = new Color32(128, 128, 255, 255);
        for (int i = 0; i < normals.Length; i++)
        {
            normals[i] = flat;
        }

        // Triangles are drawn in index order, so where UV islands overlap or share an edge, the
        // later triangle's pixels win.
        for (int t = 0; t + 2 < tris.Length; t += 3)
        {
            int i0 = tris[t];
            int i1 = tris[t + 1];
            int i2 = tris[t + 2];

            Vector3 a = worldVerts[i0];
            Vector3 b = worldVerts[i1];
            Vector3 c = worldVerts[i2];

            // The face normal comes from the world-space winding; a zero-area triangle is skipped.
            Vector3 triNormal = Vector3.Cross(b - a, c - a);
            if (triNormal.sqrMagnitude < 1e-18f)
            {
                continue;
            }
            triNormal.Normalize();

            // Only the first vertex's tangent is used. TransformDirection applies rotation only,
            // and the sign in w flips the bitangent for mirrored UVs.
            Vector3 tangent = tr.TransformDirection(new Vector3(tangents[i0].x, tangents[i0].y, tangents[i0].z));
            float handedness = tangents[i0].w >= 0f ? 1f : -1f;

            Vector3 Ng = triNormal;
            Vector3 Tg = tangent - Ng * Vector3.Dot(tangent, Ng);
            // A tangent parallel to the face normal leaves no tangent frame once made
            // perpendicular, so the triangle is skipped.
            if (Tg.sqrMagnitude < 1e-12f)
            {
                continue;
            }
            Tg.Normalize();
            Vector3 Bg = Vector3.Cross(Ng, Tg) * handedness;

            Vector2 uvA = uvs[i0];
            Vector2 uvB = uvs[i1];
            Vector2 uvC = uvs[i2];

            // UVs become pixel coordinates; for example, with res 1024, uv (0.5, 0.25) lands at
            // (512, 256).
            Vector2 p0 = new Vector2(uvA.x * res, uvA.y * res);
            Vector2 p1 = new Vector2(uvB.x * res, uvB.y * res);
            Vector2 p2 = new Vector2(uvC.x * res, uvC.y * res);

            // The bounding box is clamped to the texture, so any part of a triangle outside UV
            // 0..1 is dropped rather than wrapped.
            int minX = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(p0.x, Mathf.Min(p1.x, p2.x))));
            int maxX = Mathf.Min(res - 1, Mathf.CeilToInt(Mathf.Max(p0.x, Mathf.Max(p1.x, p2.x))));
            int minY = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(p0.y, Mathf.Min(p1.y, p2.y))));
            int maxY = Mathf.Min(res - 1, Mathf.CeilToInt(Mathf.Max(p0.y, Mathf.Max(p1.y, p2.y))));

            for (int y = minY; y <= maxY; y++)
            {
                for (int x = minX; x <= maxX; x++)
                {
                    // Each pixel is sampled at its centre. Weights of exactly zero still pass, so
                    // pixels on a shared edge are written by both triangles.
                    Vector2 sample = new Vector2(x + 0.5f, y + 0.5f);
                    Vector3 bary = Barycentric(sample, p0, p1, p2);

                    if (bary.x < 0f || bary.y < 0f || bary.z < 0f)
                    {
                        continue;
                    }

                    // The barycentric weights carry the pixel back to a world position on the
                    // triangle for the edge-distance lookup.
                    Vector3 wp = a * bary.x + b * bary.y + c * bary.z;

                    Vector3 nWorld = triNormal;

                    float d2;
                    Vector3 peakNormal;
                    if (table.NearestPeak(wp, safeBevel, triNormal, out d2, out peakNormal))
                    {
                        // d runs from 0 on the edge to 1 at bevelWidth. For example, a bevel of
                        // 0.02 and a distance of 0.01 give d 0.5, halfway between the peak normal
                        // and the face normal; at bevelWidth and beyond, only the face normal is
                        // left.
                        float d = Mathf.Clamp01(Mathf.Sqrt(d2) / safeBevel);
                        nWorld = Vector3.Slerp(peakNormal, triNormal, d);
                    }

                    // Projecting the world normal onto tangent, bitangent and face normal
                    // expresses it in tangent space; a vanishing result falls back to straight up.
                    float nx = Vector3.Dot(nWorld, Tg);
                    float ny = Vector3.Dot(nWorld, Bg);
                    float nz = Vector3.Dot(nWorld, Ng);

                    Vector3 tsn = new Vector3(nx, ny, nz);
                    if (tsn.sqrMagnitude < 1e-12f)
                    {
                        tsn = new Vector3(0f, 0f, 1f);
                    }
                    tsn.Normalize();

                    int idx = y * res + x;

                    // Each component maps from -1..1 to 0..255: -1 gives 0, 0 gives 128 after
                    // 127.5 is rounded, and 1 gives 255.
                    normals[idx] = new Color32(
                        (byte)Mathf.Clamp(Mathf.RoundToInt((tsn.x * 0.5f + 0.5f) * 255f), 0, 255),
                        (byte)Mathf.Clamp(Mathf.RoundToInt((tsn.y * 0.5f + 0.5f) * 255f), 0, 255),
                        (byte)Mathf.Clamp(Mathf.RoundToInt((tsn.z * 0.5f + 0.5f) * 255f), 0, 255),
                        255);
                }
            }
        }

        // The final true makes the texture linear, so the bytes are read as directions without
        // sRGB conversion. There are no mipmaps, and clamp wrap keeps border pixels from sampling
        // the opposite side.
        Texture2D normalTex = new Texture2D(res, res, TextureFormat.RGBA32, false, true);
        normalTex.wrapMode = TextureWrapMode.Clamp;
        normalTex.SetPixels32(normals);
        normalTex.Apply(false);

        // A map that no material takes is destroyed here rather than left behind.
        if (!ApplyNormalMap(pm, normalTex))
        {
            Destroy(normalTex);
        }

        // The submesh counts as baked even when no material took the map.
        return true;
    }

    /// <summary>
    /// The map is square, so when the size comes from a texture, only its width is read.
    /// </summary>
    private int ResolveResolution(PaintManager pm)
    {
        if (resolution > 0)
        {
            return resolution;
        }

        if (pm.ObjectForPainting != null)
        {
            Renderer rend = pm.ObjectForPainting.GetComponent<Renderer>();
            if (rend != null)
            {
                Material[] mats = rend.sharedMaterials;
                if (pm.SubMesh >= 0 && pm.SubMesh < mats.Length && mats[pm.SubMesh] != null)
                {
                    Material m = mats[pm.SubMesh];
                    // _BaseMap is preferred, with _MainTex as the fallback.
                    string tp = m.HasProperty("_BaseMap") ? "_BaseMap" : "_MainTex";
                    Texture tex = m.HasProperty(tp) ? m.GetTexture(tp) : null;
                    if (tex != null && tex.width > 0)
                    {
                        return tex.width;
                    }
                }
            }
        }

        if (paintEngine != null && paintEngine.paintResolutionOverride > 0)
        {
            return paintEngine.paintResolutionOverride;
        }

        return 1024;
    }

    /// <summary>Puts the map on the submesh's material; false when no material takes it.</summary>
    private bool ApplyNormalMap(PaintManager pm, Texture2D normalTex)
    {
        if (pm.ObjectForPainting == null)
        {
            return false;
        }

        Renderer rend = pm.ObjectForPainting.GetComponent<Renderer>();
        if (rend == null)
        {
            return false;
        }

        Material[] mats = rend.sharedMaterials;
        if (pm.SubMesh < 0 || pm.SubMesh >= mats.Length || mats[pm.SubMesh] == null)
        {
            return false;
        }

        Material src = mats[pm.SubMesh];

        // The new map joins the set before the old one is checked, and the old one is destroyed
        // only if this component made it.
        if (src.HasProperty("_BumpMap"))
        {
            Texture2D oldBaked = src.GetTexture("_BumpMap") as Texture2D;
            src.SetTexture("_BumpMap", normalTex);
            bakedTextures.Add(normalTex);
            if (oldBaked != null && bakedTextures.Remove(oldBaked))
            {
                Destroy(oldBaked);
            }
            // The _NORMALMAP keyword is what makes the shader sample _BumpMap.
            src.EnableKeyword("_NORMALMAP");
            if (src.HasProperty("_BumpScale"))
            {
                src.SetFloat("_BumpScale", bumpScale);
            }

            // The edits go to the shared material, so every renderer that uses it picks up the
            // map.
            rend.sharedMaterials = mats;
            return true;
        }
        else
        {
            Debug.LogWarning("[BevelNormalBaker] Material '" + src.name + "' has no _BumpMap; normal map not applied to submesh " + pm.SubMesh + ".");
            return false;
        }
    }

    private void Report(string msg)
    {
        if (statusBar != null)
        {
            statusBar.SetStatus(msg);
        }
    }

    /// <summary>
    /// Returns the weights (u, v, w) for a, b and c, with u + v + w = 1; for example, p equal to a
    /// gives (1, 0, 0). A UV triangle with no area returns all -1, so every pixel is rejected.
    /// </summary>
    private static Vector3 Barycentric(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
    {
        Vector2 v0 = b - a;
        Vector2 v1 = c - a;
        Vector2 v2 = p - a;

        float d00 = Vector2.Dot(v0, v0);
        float d01 = Vector2.Dot(v0, v1);
        float d11 = Vector2.Dot(v1, v1);
        float d20 = Vector2.Dot(v2, v0);
        float d21 = Vector2.Dot(v2, v1);

        float denom = d00 * d11 - d01 * d01;

        if (Mathf.Abs(denom) < 1e-12f)
        {
            return new Vector3(-1f, -1f, -1f);
        }

        float v = (d11 * d20 - d01 * d21) / denom;
        float w = (d00 * d21 - d01 * d20) / denom;
        float u = 1f - v - w;

        return new Vector3(u, v, w);
    }
}
