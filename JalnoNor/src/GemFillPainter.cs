using UnityEngine;

/// <summary>
/// Gem-setting paint fills.
///
/// Rasters each triangle's UV footprint into a coverage mask through Hidden/Internal-Colored in
/// GL immediate mode. A soft fill then extrudes interior edges, runs a chain of erode passes whose
/// weighted results are accumulated, and composites the colour into the target through the mask.
///
/// Radii are given in texels of the target; Paint converts the per-pass step into UV space.
/// </summary>
public static class GemFillPainter
{
    /// <summary>
    /// No gem radius may command more dilation than this many texels.
    /// </summary>
    public const float RadiusTexelMax = 256f;

    /// <summary>Absolute ceiling on erode passes per fill.</summary>
    public const int MaxPasses = 64;

    private static Material maskMaterial;
    private static Material erodeMaterial;
    private static Material compositeMaterial;

    /// <summary>
    /// Paint the union of a set of triangles into the target at the given radius, and
    /// report whether anything was painted.
    ///
    /// <paramref name="triIndices"/> are mesh indices, three per triangle; the count must be a
    /// multiple of three. <paramref name="uvs"/> are the mesh's texture coordinates in 0..1 UV
    /// space of the target. Triangles that reference a missing UV are skipped.
    ///
    /// For soft fills, triangles are extruded along their interior edges before the erode.
    /// </summary>
    /// <param name="radiusTexels">Erode radius in target texels. Below 0.5 = hard stamp.</param>
    /// <param name="interiorEdges">Parallel to <paramref name="triIndices"/>: one flag per EDGE (vertex i, i+1) of its triangle, true where the edge is an internal seam.</param>
    public static bool Paint(RenderTexture target, System.Collections.Generic.List<int> triIndices,
        System.Collections.Generic.List<bool> interiorEdges,
        System.Collections.Generic.List<Vector2> uvs, Color color, float radiusTexels)
    {
        if (target == null || triIndices == null || interiorEdges == null || uvs == null) return false;
        // Needs at least one whole triangle: a count of 4 or 5 is rejected rather than dropping
        // the leftover indices.
        if (triIndices.Count < 3 || triIndices.Count % 3 != 0) return false;
        // One edge flag per index, so both lists must have the same length.
        if (interiorEdges.Count != triIndices.Count) return false;
        if (!EnsureMaterials()) return false;

        int w = target.width;
        int h = target.height;
        if (w <= 0 || h <= 0) return false;

        // Negative radii clamp to 0 and become a hard stamp; 256 is the ceiling.
        float radius = Mathf.Clamp(radiusTexels, 0f, RadiusTexelMax);
        bool soft = radius >= 0.5f;
        // One pass per texel of radius, capped: radius 3.2 gives 4 passes of step 0.8; radius 200
        // gives 64 passes of step 3.125 texels.
        int passes = soft ? Mathf.Min(Mathf.CeilToInt(radius), MaxPasses) : 0;
        float stepUv = passes > 0 ? radius / passes : 0f;

        RenderTexture shape = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.R8, RenderTextureReadWrite.Linear);
        RenderTexture extrude = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.R8, RenderTextureReadWrite.Linear);
        shape.wrapMode = TextureWrapMode.Clamp;
        extrude.wrapMode = TextureWrapMode.Clamp;

        RenderTexture eroB = null;
        RenderTexture eroC = null;
        RenderTexture shapeB = null;
        try
        {
            DrawMask(shape, triIndices, uvs, null, 0f, w, h);

            if (soft)
            {
                // The extrusion reaches 2 texels past the radius so the erode never eats into the
                // seams along interior edges.
                DrawMask(extrude, triIndices, uvs, interiorEdges, radius + 2f, w, h);

                // shapeB accumulates the weighted erode results; eroB and eroC ping-pong.
                shapeB = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.RHalf, RenderTextureReadWrite.Linear);
                eroC = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.R8, RenderTextureReadWrite.Linear);
                eroB = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.R8, RenderTextureReadWrite.Linear);
                shapeB.wrapMode = TextureWrapMode.Clamp;
                eroC.wrapMode = TextureWrapMode.Clamp;
                eroB.wrapMode = TextureWrapMode.Clamp;

                RenderTexture oldActive = RenderTexture.active;
                RenderTexture.active = shapeB;
                // Cleared to zero because every pass adds into shapeB; stale contents would bias
                // the sum.
                GL.Clear(false, true, Color.black);
                RenderTexture.active = oldActive;

                Graphics.Blit(extrude, eroC);

                // Each pass contributes 1/passes, so the accumulated mask tops out at 1.
                erodeMaterial.SetFloat("_Weight", 1f / passes);
                // Step converted from texels to UV per axis, so it stays the same texel length on
                // non-square targets.
                erodeMaterial.SetVector("_Step", new Vector4(stepUv / w, stepUv / h, 0f, 0f));
                for (int p = 0; p < passes; p++)
                {
                    // Alternates the erode pattern on odd passes.
                    erodeMaterial.SetFloat("_Cross", (p & 1) == 0 ? 0f : 1f);
                    Graphics.Blit(eroC, eroB, erodeMaterial, 0);
                    Graphics.Blit(eroB, shapeB, erodeMaterial, 1);
                    // Swap so the next pass erodes the result of this one.
                    RenderTexture swap = eroC; eroC = eroB; eroB = swap;
                }
            }

            compositeMaterial.SetTexture("_Mask", shape);
            compositeMaterial.SetColor("_Color", color);
            compositeMaterial.SetFloat("_Soft", soft ? 1f : 0f);

            bool oldSrgb = GL.sRGBWrite;
            // Matches sRGB writes to the target so the colour is encoded the same way the target
            // stores it.
            GL.sRGBWrite = target.sRGB;
            Graphics.Blit(soft ? shapeB : shape, target, compositeMaterial);
            GL.sRGBWrite = oldSrgb;

            if (target.useMipMap) target.GenerateMips();
            return true;
        }
        finally
        {
            // Released in finally so a throw during drawing does not leak the temporary textures.
            RenderTexture.ReleaseTemporary(shape);
            RenderTexture.ReleaseTemporary(extrude);
            if (eroB != null) RenderTexture.ReleaseTemporary(eroB);
            if (eroC != null) RenderTexture.ReleaseTemporary(eroC);
            if (shapeB != null) RenderTexture.ReleaseTemporary(shapeB);
        }
    }

    /// <summary>
    /// Coverage-mask the triangles into rt. <paramref name="extrudeTexels"/> > 0 with a non-null
    /// <paramref name="interiorEdges"/> extrudes every flagged edge outward by that many texels.
    /// </summary>
    private static void DrawMask(RenderTexture rt, System.Collections.Generic.List<int> triIndices,
        System.Collections.Generic.List<Vector2> uvs, System.Collections.Generic.List<bool> interiorEdges,
        float extrudeTexels, int w, int h)
    {
        RenderTexture oldActive = RenderTexture.active;
        RenderTexture.active = rt;
        bool oldSrgb = GL.sRGBWrite;
        GL.sRGBWrite = false;
        // Masks start empty; only emitted triangles become white coverage.
        GL.Clear(false, true, Color.black);

        GL.PushMatrix();
        // Ortho maps 0..1 to the full target, so UVs are used directly as positions.
        GL.LoadOrtho();
        maskMaterial.SetPass(0);

        GL.Begin(GL.TRIANGLES);
        GL.Color(Color.white);
        int triCount = triIndices.Count / 3;
        for (int t = 0; t < triCount; t++)
        {
            int i0 = triIndices[t * 3];
            int i1 = triIndices[t * 3 + 1];
            int i2 = triIndices[t * 3 + 2];
            // Triangles pointing past the UV list are skipped rather than throwing.
            if (i0 >= uvs.Count || i1 >= uvs.Count || i2 >= uvs.Count) continue;
            Vector2 a = uvs[i0], b = uvs[i1], c = uvs[i2];
            Emit(a, b, c);

            if (interiorEdges == null || extrudeTexels <= 0f) continue;
            // Flag i belongs to the edge from vertex i to vertex i+1; the third argument is the
            // opposite vertex.
            if (interiorEdges[t * 3]) EmitExtrusion(a, b, c, extrudeTexels, w, h);
            if (interiorEdges[t * 3 + 1]) EmitExtrusion(b, c, a, extrudeTexels, w, h);
            if (interiorEdges[t * 3 + 2]) EmitExtrusion(c, a, b, extrudeTexels, w, h);
        }
        GL.End();

        GL.PopMatrix();
        GL.sRGBWrite = oldSrgb;
        RenderTexture.active = oldActive;
    }

    private static void Emit(Vector2 a, Vector2 b, Vector2 c)
    {
        GL.Vertex3(a.x, a.y, 0f);
        GL.Vertex3(b.x, b.y, 0f);
        GL.Vertex3(c.x, c.y, 0f);
    }

    /// <summary>
    /// An internal edge pushed outward by <paramref name="texels"/>. Directions are computed in
    /// TEXEL space so the offset stays isotropic on non-square targets.
    /// The direction is forced away from the triangle's third vertex rather than trusting winding.
    /// </summary>
    private static void EmitExtrusion(Vector2 e0, Vector2 e1, Vector2 opposite, float texels, int w, int h)
    {
        Vector2 p0 = new Vector2(e0.x * w, e0.y * h);
        Vector2 p1 = new Vector2(e1.x * w, e1.y * h);
        Vector2 pc = new Vector2(opposite.x * w, opposite.y * h);

        Vector2 along = p1 - p0;
        float len = along.magnitude;
        // A degenerate edge has no direction, so it is not extruded.
        if (len < 1e-5f) return;
        Vector2 dir = along / len;
        Vector2 outward = new Vector2(-dir.y, dir.x);
        // Flips the normal if it points toward the opposite vertex, so the extrusion goes outward
        // whatever the winding.
        if (Vector2.Dot(outward, pc - p0) > 0f) outward = -outward;

        // The edge is also lengthened by the same amount at both ends, closing gaps at the
        // corners.
        Vector2 q0 = p0 - dir * texels;
        Vector2 q1 = p1 + dir * texels;
        Vector2 r0 = q1 + outward * texels;
        Vector2 r1 = q0 + outward * texels;

        Vector2 o0 = new Vector2(q0.x / w, q0.y / h);
        Vector2 o1 = new Vector2(q1.x / w, q1.y / h);
        Vector2 o2 = new Vector2(r0.x / w, r0.y / h);
        Vector2 o3 = new Vector2(r1.x / w, r1.y / h);
        Emit(o0, o1, o2);
        Emit(o0, o2, o3);
    }

    private static bool EnsureMaterials()
    {
        if (maskMaterial == null)
        {
            Shader s = Shader.Find("Hidden/Internal-Colored");
            if (s == null) { Debug.LogError("[GemFillPainter] Shader 'Hidden/Internal-Colored' not found."); return false; }
            maskMaterial = new Material(s);
            maskMaterial.hideFlags = HideFlags.HideAndDontSave;
            // No depth write or test and no culling, so every triangle lands whatever its winding;
            // One/Zero blending overwrites instead of blending.
            maskMaterial.SetInt("_ZWrite", 0);
            maskMaterial.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
            maskMaterial.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            maskMaterial.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
            maskMaterial.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.Zero);
        }
        if (erodeMaterial == null)
        {
            Shader s = Shader.Find("Hidden/SMP/GemErode");
            if (s == null) { Debug.LogError("[GemFillPainter] Shader 'Hidden/SMP/GemErode' not found."); return false; }
            erodeMaterial = new Material(s);
            erodeMaterial.hideFlags = HideFlags.HideAndDontSave;
        }
        if (compositeMaterial == null)
        {
            Shader s = Shader.Find("Hidden/SMP/GemComposite");
            if (s == null) { Debug.LogError("[GemFillPainter] Shader 'Hidden/SMP/GemComposite' not found."); return false; }
            compositeMaterial = new Material(s);
            compositeMaterial.hideFlags = HideFlags.HideAndDontSave;
        }
        return true;
    }
}
