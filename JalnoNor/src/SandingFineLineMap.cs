using System.Collections.Generic;
using UnityEngine;
using XDPaint;

/// <summary>
/// One line per edge, for the fine sandpaper tool.
///
/// Each baked band of the convex edge table becomes a straight quad between its
/// two endpoints in map UV, coloured by its deviation. The fine-line shader turns
/// that into coverage with a fixed pixel width. When the edge table draws nothing,
/// or a feature filter is set, the lines come from the rounded edge ridges, and as
/// a last resort from the convexity map's ridge.
/// </summary>
public class SandingFineLineMap : MonoBehaviour
{
    /// <summary>The map that turns a hit into a UV, and owns the cached edge table.</summary>
    public SandingConvexityMap convexityMap;
    /// <summary>The shared edge cache. Auto-found or created next to this script.</summary>
    public ConvexEdgeCache convexEdgeCache;
    /// <summary>Source of the mesh ridges of rounded edges. Auto-found or created next to this script.</summary>
    public RoundedEdgeRidges roundedEdgeRidges;
    /// <summary>
    /// Width of the sanded line in map pixels, and the single user setting for the
    /// fine path. 0 turns the fine line path off.
    /// </summary>
    public float lineWidthPx;
    /// <summary>
    /// Minimum feature size, in map pixels, handed to the ridge source. 0.5 or more
    /// makes the lines come from the mesh ridges.
    /// </summary>
    public float featureSize;
    /// <summary>
    /// Minimum ridge length, in map pixels, handed to the ridge source. 0.5 or more
    /// makes the lines come from the mesh ridges.
    /// </summary>
    public float minLength;
    /// <summary>Resolution of the map this script last rebuilt.</summary>
    public int lastResolution;
    /// <summary>Lines drawn into this script's map the last time it was rebuilt.</summary>
    public int lastLineCount;
    /// <summary>True when this script actually bound a map to the draw.</summary>
    public bool lastBound;
    /// <summary>Sharpest line deviation, in degrees, of the last rebuild.</summary>
    public float lastMaxDeviation;
    /// <summary>How many lines the last rebuild drew at or above Edge Angle.</summary>
    public int lastOverEdge;
    /// <summary>True when the last rebuild drew the line from the convexity map's ridge.</summary>
    public bool lastUsedRidge;
    /// <summary>True when the last rebuild drew the mesh ridges of the rounded edges.</summary>
    public bool lastUsedMeshRidge;

    /// <summary>Cap on a map this script builds: it is also the draw-time cost.</summary>
    public int maxResolution = 8192;

    /// <summary>
    /// The tool's Edge Angle, for the diagnostics only: lines whose own crease is
    /// at or above it are counted separately.
    /// </summary>
    public float edgeDegrees = 12f;
    /// <summary>Log the last build to the console.</summary>
    public bool logBuild = true;

    Material lineMaterial;
    Material ridgeMaterial;
    class Entry
    {
        public RenderTexture rt;
        /// <summary>Hash of mesh + submesh + layer res + edge params + line width, to know when to redraw.</summary>
        public int key;
        /// <summary>Number of lines drawn, -1 for a line from the convexity map's ridge.</summary>
        public int lines;
    }
    readonly Dictionary<PaintManager, Entry> maps = new Dictionary<PaintManager, Entry>();

    /// <summary>True when the tool should use the map instead of the convex segments.</summary>
    public bool Enabled()
    {
        return lineWidthPx > 0.01f;
    }

    /// <summary>
    /// Binds the lines to the sanding material, or sets "_UseFineLine" to 0 when
    /// there is no map, so the shader never reads a map it does not expect.
    /// </summary>
    public void Bind(Material mat, PaintManager pm, int layerRes)
    {
        if(mat == null)
        {
            return;
        }
        RenderTexture map = Enabled() ? GetMap(pm, layerRes) : null;
        lastBound = map != null;
        mat.SetFloat("_UseFineLine", map != null ? 1f : 0f);
        if(map != null)
        {
            mat.SetTexture("_FineLineTex", map);
        }
    }

    /// <summary>The map for this part at the given layer resolution. Built once per part, redrawn when something changes.</summary>
    public RenderTexture GetMap(PaintManager pm, int layerRes)
    {
        if(pm == null)
        {
            return null;
        }
        Mesh mesh = PaintEngine.GetPaintManagerPosedMesh(pm);
        if(mesh == null)
        {
            return null;
        }
        EnsureEdgeCache();
        if(convexEdgeCache == null)
        {
            return null;
        }

        ConvexEdgeTable table = convexEdgeCache.GetTable(mesh);
        if(table == null)
        {
            return null;
        }
        if(table.bands == null)
        {
            table.bands = new ConvexEdgeTable.Band[0];
        }

        Texture2D convexTex = convexityMap != null ? convexityMap.GetMap(pm) : null;

        // The layer resolution is held between 64 and maxResolution; a maxResolution below 64
        // still gives 64, so the map is never smaller than 64 pixels square.
        int res = Mathf.Clamp(layerRes, 64, Mathf.Max(64, maxResolution));
        int submesh = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));
        float floor = convexityMap != null ? convexityMap.noiseFloorDegrees : 1.5f;

        // Every input that changes what is drawn folds into this hash; a value left out here would
        // leave a stale map in place after it changes. Line width and floor round to hundredths,
        // feature size and minimum length to thousandths, so smaller changes do not trigger a
        // redraw.
        int key = 17;
        key = key * 31 + mesh.GetHashCode();
        key = key * 31 + mesh.vertexCount;
        key = key * 31 + submesh;
        key = key * 31 + res;
        key = key * 31 + Mathf.RoundToInt(lineWidthPx * 100f);
        key = key * 31 + Mathf.RoundToInt(floor * 100f);
        key = key * 31 + table.bands.Length;
        key = key * 31 + (convexTex != null ? convexTex.GetHashCode() : 0);
        key = key * 31 + Mathf.RoundToInt(featureSize * 1000f);
        key = key * 31 + Mathf.RoundToInt(minLength * 1000f);

        Entry entry;
        // A cached map is reused only while its key matches and the GPU copy still exists;
        // IsCreated is false after the render texture's contents are lost, which forces a redraw
        // with the same key.
        if(maps.TryGetValue(pm, out entry) && entry != null && entry.rt != null && entry.key == key
            && entry.rt.IsCreated())
        {
            return entry.rt;
        }

        if(entry == null)
        {
            entry = new Entry();
            maps[pm] = entry;
        }
        // A size change needs a new texture, so the old one is released and destroyed here rather
        // than left for the garbage collector.
        if(entry.rt != null && entry.rt.width != res)
        {
            entry.rt.Release();
            Destroy(entry.rt);
            entry.rt = null;
        }
        if(entry.rt == null)
        {
            entry.rt = new RenderTexture(res, res, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
            entry.rt.name = "SandFineLine_" + pm.name;
            entry.rt.filterMode = FilterMode.Bilinear;
            entry.rt.wrapMode = TextureWrapMode.Clamp;
            // Mips are kept but only generated by hand, once at the end of a build, so each Draw
            // pass does not trigger a mip rebuild.
            entry.rt.useMipMap = true;
            entry.rt.autoGenerateMips = false;
            entry.rt.Create();
        }

        // With a feature filter, or when the edge table draws nothing, the lines
        // come from the mesh ridges of the rounded edges instead.
        bool filter = featureSize >= 0.5f || minLength >= 0.5f;
        // Under a feature filter the crease pass is skipped, since the mesh ridges overwrite the
        // map anyway. A false return here means the line shader is missing, and no map is
        // returned.
        if(!filter && !Draw(entry.rt, table, submesh, res, floor))
        {
            return null;
        }
        // The key is stored before the fallbacks run, so a part that ends up with no lines is
        // still not rebuilt on every call.
        entry.key = key;
        entry.lines = lastLineCount;
        lastUsedRidge = false;
        lastUsedMeshRidge = false;
        // This branch also runs when the crease table drew zero lines, which clears the map to
        // empty before the ridge source is tried.
        if(filter || lastLineCount == 0)
        {
            if(roundedEdgeRidges == null)
            {
                roundedEdgeRidges = GetComponent<RoundedEdgeRidges>();
            }
            if(roundedEdgeRidges == null)
            {
                roundedEdgeRidges = gameObject.AddComponent<RoundedEdgeRidges>();
            }
            // Set before GetTable, always.
            roundedEdgeRidges.featurePx = featureSize;
            roundedEdgeRidges.minLengthPx = minLength;
            ConvexEdgeTable ridgeTable = roundedEdgeRidges.GetTable(mesh, floor, res);
            // Under a feature filter an empty ridge table is still drawn, so the map comes back
            // cleared, not left holding crease lines.
            if(ridgeTable != null && ridgeTable.bands != null && ridgeTable.bands.Length > 0
                || filter && ridgeTable != null && ridgeTable.bands != null)
            {
                // Drawn even when empty under a feature filter.
                if(Draw(entry.rt, ridgeTable, submesh, res, floor))
                {
                    if(filter || lastLineCount > 0)
                    {
                        lastUsedMeshRidge = true;
                        entry.lines = lastLineCount;
                    }
                }
            }
            // Under a filter with no ridge table, the creases are drawn after all; with no filter
            // and no convexity map, the empty crease map from above is kept.
            if(!lastUsedMeshRidge)
            {
                if(filter)
                {
                    if(!Draw(entry.rt, table, submesh, res, floor))
                    {
                        return null;
                    }
                    entry.lines = lastLineCount;
                }
                else if(convexTex != null && DrawRidge(entry.rt, convexTex, res, floor))
                {
                    // No creases and no mesh ridges: the last resort is a line
                    // drawn along the convexity map's ridge.
                    lastUsedRidge = true;
                    // -1 marks a ridge-derived map, whose line count is unknown.
                    entry.lines = -1;
                }
            }
        }

        lastResolution = res;
        if(logBuild)
        {
            Debug.Log("[SandFineLine] part '" + pm.name + "' submesh " + submesh + " res " + res
                + " width " + lineWidthPx + "px"
                + " | bands in table " + table.bands.Length
                + ", lines drawn (over " + floor + " deg floor) " + lastLineCount
                + ", lines whose own crease >= Edge Angle " + edgeDegrees + " deg: " + lastOverEdge
                + ", sharpest crease " + lastMaxDeviation.ToString("F1") + " deg"
                + (lastUsedMeshRidge
                    ? (filter
                        ? " | FEATURE SIZE " + featureSize + " px / MIN LENGTH " + minLength
                            + " px: lines are MESH RIDGES (RoundedEdgeRidges), creases not used"
                        : " | NO CREASES: lines are the MESH RIDGES of the rounded edges"
                            + " (RoundedEdgeRidges)") : "")
                + (lastUsedRidge ? " | NO CREASES, NO MESH RIDGES: line from the convexity map ridge (coarse)" : "")
                + " (mesh '" + mesh.name + "', " + mesh.vertexCount + " verts)");
        }
        // Runs after every draw path so the mip levels match what was just written.
        entry.rt.GenerateMips();
        return entry.rt;
    }

    /// <summary>
    /// One straight quad per band at or above the floor, in map UV, coloured by
    /// the band's deviation. Returns false when the shader is missing.
    /// </summary>
    bool Draw(RenderTexture rt, ConvexEdgeTable table, int submesh, int res, float floorDeg)
    {
        Material mat = GetLineMaterial();
        if(mat == null)
        {
            return false;
        }

        // Half width never drops below half a pixel, so a very thin setting still covers one
        // texel.
        float halfPx = Mathf.Max(0.5f, lineWidthPx * 0.5f);
        // The quad reaches one pixel past the half width on every side, and past both endpoints,
        // so the shader has room to fade the line edge instead of clipping it at the quad border.
        float quadPx = halfPx + 1f;
        int lines = 0;
        int overEdge = 0;
        float worstDeviation = 0f;

        // The active target is saved and restored so other rendering is not left drawing into this
        // map.
        RenderTexture prev = RenderTexture.active;
        Graphics.SetRenderTarget(rt);
        // The map is cleared on every Draw, so only the last successful pass survives in it.
        GL.Clear(true, true, Color.clear);
        GL.PushMatrix();
        GL.LoadOrtho();
        mat.SetPass(0);
        GL.Begin(GL.QUADS);

        for(int i = 0; i < table.bands.Length; i++)
        {
            ConvexEdgeTable.Band band = table.bands[i];
            if(band.submesh != submesh)
            {
                continue;
            }
            // Bands below the noise floor are dropped and never counted in the diagnostics.
            if(band.deviation < floorDeg)
            {
                continue;
            }
            Vector2 a = band.uvA * res;
            Vector2 b = band.uvB * res;
            Vector2 seg = b - a;
            float len = seg.magnitude;
            // A band shorter than 0.0001 pixels has no direction to build a normal from.
            if(len < 0.0001f)
            {
                continue;
            }

            Vector2 dir = seg / len;
            Vector2 normal = new Vector2(-dir.y, dir.x);
            Vector2 lo = a - dir * quadPx;
            Vector2 hi = b + dir * quadPx;

            // R carries the deviation.
            GL.Color(new Color(Mathf.Clamp01(band.deviation / 90f), 0f, 0f, 1f));

            Corner(lo - normal * quadPx, -quadPx, halfPx, res);
            Corner(lo + normal * quadPx, quadPx, halfPx, res);
            Corner(hi + normal * quadPx, quadPx, halfPx, res);
            Corner(hi - normal * quadPx, -quadPx, halfPx, res);
            lines++;
            if(band.deviation >= edgeDegrees)
            {
                overEdge++;
            }
            if(band.deviation > worstDeviation)
            {
                worstDeviation = band.deviation;
            }
        }

        GL.End();
        GL.PopMatrix();
        RenderTexture.active = prev;

        lastLineCount = lines;
        lastOverEdge = overEdge;
        lastMaxDeviation = worstDeviation;
        return true;
    }

    /// <summary>
    /// Writes a line along the convexity map's ridge: the last resort for a part
    /// with no welded edges and no mesh ridges. Returns false when the shader is missing.
    /// </summary>
    bool DrawRidge(RenderTexture rt, Texture2D convexTex, int res, float floorDeg)
    {
        if(ridgeMaterial == null)
        {
            Shader sh = Shader.Find("Hidden/SMP/SandFineRidge");
            if(sh == null)
            {
                Debug.LogError("[SandingFineLineMap] Shader 'Hidden/SMP/SandFineRidge' not found. It must"
                    + " live in Assets/Resources/Shaders so it ships in builds.");
                return false;
            }
            ridgeMaterial = new Material(sh);
            ridgeMaterial.hideFlags = HideFlags.HideAndDontSave;
        }
        ridgeMaterial.SetTexture("_ConvexTex", convexTex);
        ridgeMaterial.SetFloat("_HalfPx", Mathf.Max(0.5f, lineWidthPx * 0.5f));
        // Ratio of layer pixels to convexity pixels, e.g. a 4096 layer over a 1024 map gives 4.
        ridgeMaterial.SetFloat("_LayerPerMap", (float)res / Mathf.Max(1, convexTex.width));
        ridgeMaterial.SetFloat("_MinBend", Mathf.Max(0f, floorDeg) / 90f);
        Graphics.Blit(null, rt, ridgeMaterial, 0);
        return true;
    }

    static void Corner(Vector2 texel, float across, float halfPx, int res)
    {
        // The first coordinate runs from -quadPx to +quadPx across the line and the second carries
        // the half width, so the shader can measure the distance to the centre in pixels.
        GL.TexCoord2(across, halfPx);
        // The corners are converted back from pixels to 0..1, which is the space GL.LoadOrtho sets
        // up.
        GL.Vertex3(texel.x / res, texel.y / res, 0f);
    }

    Material GetLineMaterial()
    {
        if(lineMaterial != null)
        {
            return lineMaterial;
        }
        Shader sh = Shader.Find("Hidden/SMP/SandFineLine");
        if(sh == null)
        {
            Debug.LogError("[SandingFineLineMap] Shader 'Hidden/SMP/SandFineLine' not found. It must"
                + " live in Assets/Resources/Shaders so it ships in builds.");
            return null;
        }
        lineMaterial = new Material(sh);
        lineMaterial.hideFlags = HideFlags.HideAndDontSave;
        return lineMaterial;
    }

    void EnsureEdgeCache()
    {
        if(convexEdgeCache != null)
        {
            return;
        }
        if(convexityMap != null)
        {
            convexEdgeCache = convexityMap.convexEdgeCache;
        }
        if(convexEdgeCache == null)
        {
            // The lookup order is an explicit field, then the convexity map's cache, then any in
            // the scene, and only then a new component, so all the maps share one cache where one
            // exists.
            convexEdgeCache = FindObjectOfType<ConvexEdgeCache>();
        }
        if(convexEdgeCache == null)
        {
            convexEdgeCache = gameObject.AddComponent<ConvexEdgeCache>();
            if(convexityMap != null)
            {
                convexEdgeCache.paintEngine = convexityMap.paintEngine;
            }
        }
    }

    public void ClearCache()
    {
        if(roundedEdgeRidges != null)
        {
            roundedEdgeRidges.Clear();
        }
        // Each render texture is released and then destroyed, because clearing the dictionary
        // alone would leave the GPU memory allocated.
        foreach(KeyValuePair<PaintManager, Entry> pair in maps)
        {
            if(pair.Value == null || pair.Value.rt == null)
            {
                continue;
            }
            pair.Value.rt.Release();
            Destroy(pair.Value.rt);
        }
        maps.Clear();
    }

    void OnDestroy()
    {
        ClearCache();
        if(lineMaterial != null)
        {
            Destroy(lineMaterial);
        }
        if(ridgeMaterial != null)
        {
            Destroy(ridgeMaterial);
        }
    }
}
