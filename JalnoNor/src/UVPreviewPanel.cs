using JalnoNor.PBR;
using UnityEngine;
using UnityEngine.UI;
using XDPaint;

public class UVPreviewPanel : MonoBehaviour
{
    public Text submeshLabel;
    public PaintEngine paintEngine;
    public UVPanController panController;
    public int currentSubmeshIndex = 0;
    public bool drawSourcePolygons = true;
    public PaintChannel displayChannel = PaintChannel.Albedo;
    public int uvChannel = 0;

    // Canvas RawImage that shows the selected channel's texture.
    public RawImage textureDisplay;

    private int wireframeResolution = 512;
    private Color wireframeColor = new Color(0f, 1f, 0f, 0.9f);
    private Color wireframeOutlineColor = new Color(0f, 0f, 0f, 0.9f);
    private Color backgroundColor = new Color(0f, 0f, 0f, 0f);
    private Mesh currentMesh;
    private Texture2D wireframeTexture;

    // Optional wireframe overlay drawn over textureDisplay.
    public RawImage wireframeOverlay;
    public bool wireframeVisible = false;

    // Reused fully-transparent clear buffer (avoids a per-rebuild alloc).
    private Color32[] clearPixelCache;

    // Neutral solid-color 2x2 swatches per channel, shown when a non-Albedo
    // display channel has no live result RT.
    private System.Collections.Generic.Dictionary<PaintChannel, Texture2D> neutralSwatches;

    void Update()
    {
        // Repaint the preview every frame while painting is in progress.
        if (textureDisplay != null && paintEngine != null && paintEngine.isPainting)
            UpdateTextureDisplay();
    }

    // Snapshot the currently-shown mesh + submesh and repaint the wireframe (if visible),
    // the texture and the label.
    void RefreshCurrent()
    {
        Mesh mesh;
        int localSubmesh;
        // The wireframe is rebuilt only while visible, so hidden changes cost nothing; showing it
        // again refreshes it.
        if (wireframeVisible && ResolveCurrent(out mesh, out localSubmesh))
            GenerateWireframeTexture(mesh, localSubmesh);
        UpdateTextureDisplay();
        UpdateLabel();
    }

    public void ShowPreview(Mesh mesh, int submeshIndex)
    {
        currentMesh = mesh;
        currentSubmeshIndex = submeshIndex;
        RefreshCurrent();
    }

    // ---- slider entry points ----
    public void GoToSubmesh(int index)
    {
        if (paintEngine == null) return;
        int total = paintEngine.GetSubmeshCount();
        if (total <= 0) return;
        currentSubmeshIndex = Mathf.Clamp(index, 0, total - 1);
        RefreshCurrent();
    }

    public void NextSubmesh()
    {
        if (paintEngine == null) return;
        int total = paintEngine.GetSubmeshCount();
        if (total <= 0) return;
        // Wraps past the last submesh back to 0.
        currentSubmeshIndex = (currentSubmeshIndex + 1) % total;
        RefreshCurrent();
    }

    public void PrevSubmesh()
    {
        if (paintEngine == null) return;
        int total = paintEngine.GetSubmeshCount();
        if (total <= 0) return;
        currentSubmeshIndex--;
        // Wraps below 0 to the last submesh.
        if (currentSubmeshIndex < 0) currentSubmeshIndex = total - 1;
        RefreshCurrent();
    }

    // Show/hide the wireframe overlay and remember the choice.
    public void SetWireframeVisible(bool visible)
    {
        wireframeVisible = visible;
        if (wireframeOverlay != null) wireframeOverlay.enabled = visible;
        // Hiding does not clear or rebuild the texture; it is regenerated when shown again.
        if (visible) RefreshCurrent();
    }

    // Set which UV channel (0-7) the wireframe reads. Clamped; same channel = no-op.
    public void SetUVChannel(int channel)
    {
        // Unity meshes carry UV channels 0 through 7.
        channel = Mathf.Clamp(channel, 0, 7);
        if (uvChannel == channel) return;
        uvChannel = channel;
        RefreshCurrent();
    }

    public bool GetCurrentMesh(out Mesh mesh, out int localSubmesh)
    {
        return ResolveCurrent(out mesh, out localSubmesh);
    }

    // Snapshot the mesh + local submesh for whatever is currently displayed. Shared
    // by the wireframe path and the submesh slider's refresh.
    bool ResolveCurrent(out Mesh mesh, out int localSubmesh)
    {
        mesh = currentMesh;
        localSubmesh = 0;
        // Without an engine or PaintManager, the stored mesh is still reported with local submesh
        // 0.
        if (paintEngine == null) return mesh != null;
        PaintManager pm = paintEngine.GetPaintManagerByIndex(currentSubmeshIndex);
        if (pm == null) return mesh != null;
        Mesh pmMesh = PaintEngine.GetPaintManagerMesh(pm);
        // The PaintManager's mesh wins over the one passed to ShowPreview and replaces it, so
        // later refreshes keep using it.
        if (pmMesh != null) { mesh = pmMesh; currentMesh = pmMesh; }
        // The PaintManager's local submesh is used, not currentSubmeshIndex, which indexes
        // PaintManagers rather than submeshes of the mesh.
        localSubmesh = pm.SubMesh;
        return mesh != null;
    }

    // Re-show the selected channel's RT (or its neutral swatch).
    public void RefreshTextureDisplay()
    {
        UpdateTextureDisplay();
    }

    void UpdateTextureDisplay()
    {
        if (paintEngine == null || textureDisplay == null) return;
        PaintManager pm = paintEngine.GetPaintManagerByIndex(currentSubmeshIndex);
        // Nothing is shown until the PaintManager is initialized; the previous texture stays on
        // screen.
        if (pm == null || !pm.Initialized) return;

        if (displayChannel != PaintChannel.Albedo)
        {
            PaintManager channelPM = paintEngine.ChannelManagerFor(pm, displayChannel);
            if (channelPM != null && channelPM.Initialized)
            {
                RenderTexture channelResult = channelPM.GetResultRenderTexture();
                if (channelResult != null)
                {
                    textureDisplay.texture = channelResult;
                    return;
                }
            }
            // An unpainted or uninitialized non-Albedo channel shows its neutral colour rather
            // than keeping the last channel's texture.
            textureDisplay.texture = GetNeutralSwatch(displayChannel);
            return;
        }

        RenderTexture result = pm.GetResultRenderTexture();
        // A missing Albedo result leaves the previous texture in place.
        if (result != null) textureDisplay.texture = result;
    }

    public void SetDisplayChannel(PaintChannel ch)
    {
        displayChannel = ch;
        UpdateTextureDisplay();
        UpdateLabel();
    }

    // Cached solid 2x2 swatch of a channel's neutral color, returned when that channel's
    // PaintManager has no live result RT. Memoized per channel so repeated refreshes
    // don't churn allocations.
    private Texture2D GetNeutralSwatch(PaintChannel ch)
    {
        if (neutralSwatches == null)
            neutralSwatches = new System.Collections.Generic.Dictionary<PaintChannel, Texture2D>();
        // A destroyed cached swatch compares equal to null in Unity, so it is rebuilt instead of
        // returned.
        if (neutralSwatches.TryGetValue(ch, out Texture2D cached) && cached != null)
            return cached;
        Color neutral = PaintEngine.GetChannelNeutralColor(ch);
        Texture2D swatch = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        Color[] px = new Color[] { neutral, neutral, neutral, neutral };
        swatch.SetPixels(px);
        swatch.Apply();
        neutralSwatches[ch] = swatch;
        return swatch;
    }

    void UpdateLabel()
    {
        if (submeshLabel == null) return;
        int total = paintEngine != null ? paintEngine.GetSubmeshCount() : 0;
        if (total <= 0) { submeshLabel.text = "No submeshes"; return; }
        string suffix = (displayChannel != PaintChannel.Albedo) ? $" - {displayChannel.ToString()}" : "";
        submeshLabel.text = $"Submesh {currentSubmeshIndex + 1} / {total}{suffix}";
    }

    void GenerateWireframeTexture(Mesh mesh, int submeshIndex)
    {
        if (mesh == null) return;
        // An out-of-range submesh would make GetTriangles throw — bail before drawing.
        if (submeshIndex < 0 || submeshIndex >= mesh.subMeshCount)
        {
            Debug.LogWarning($"[UVPreviewPanel] Submesh {submeshIndex} out of range for mesh '{mesh.name}' ({mesh.subMeshCount} submeshes); skipping wireframe.");
            return;
        }

        // The resolution is forced to 2048 on every rebuild; the texture is only recreated when
        // its width differs.
        wireframeResolution = 2048;
        if (wireframeTexture == null || wireframeTexture.width != wireframeResolution)
        {
            // The old texture is destroyed before replacing it, since Unity textures are not freed
            // by garbage collection.
            if (wireframeTexture != null) Destroy(wireframeTexture);
            wireframeTexture = new Texture2D(wireframeResolution, wireframeResolution, TextureFormat.ARGB32, false);
            wireframeTexture.filterMode = FilterMode.Bilinear;
        }

        // Reuse one cached clear buffer instead of allocating a fresh array
        // on every wireframe rebuild (submesh switch, channel/UV change, toggle).
        int pixelCount = wireframeResolution * wireframeResolution;
        if (clearPixelCache == null || clearPixelCache.Length != pixelCount)
            clearPixelCache = new Color32[pixelCount];
        // The cache is never written to, so it stays all default Color32 values and clears the
        // whole texture each rebuild.
        wireframeTexture.SetPixels32(clearPixelCache);

        int[] indices = mesh.GetTriangles(submeshIndex);
        var uvs = new System.Collections.Generic.List<Vector2>();
        int uvCh = Mathf.Clamp(uvChannel, 0, 7);
        mesh.GetUVs(uvCh, uvs);
        // With no UVs or triangles the cleared texture is still applied and assigned, so a stale
        // wireframe from another submesh is not left showing.
        if (uvs.Count == 0 || indices.Length == 0)
        {
            Debug.LogWarning($"[UVPreviewPanel] No UV{uvCh} or indices for submesh {submeshIndex}");
            wireframeTexture.Apply();
            if (wireframeOverlay != null) wireframeOverlay.texture = wireframeTexture;
            return;
        }

        int uvCount = uvs.Count;
        System.Collections.Generic.List<int> edges = BuildEdgeList(mesh, submeshIndex, indices);

        // Outline pass runs over every edge first, so the thin green pass on top is never covered
        // by a neighbouring edge's 3x3 dark border.
        for (int i = 0; i < edges.Count; i += 2)
        {
            int a = edges[i], b = edges[i + 1];
            // Indices past the UV list are skipped, so a mesh whose UV channel is shorter than its
            // vertex list draws only the edges it can place.
            if (a < uvCount && b < uvCount)
                DrawLineUV(uvs[a], uvs[b], wireframeOutlineColor, true);
        }

        for (int i = 0; i < edges.Count; i += 2)
        {
            int a = edges[i], b = edges[i + 1];
            if (a < uvCount && b < uvCount)
                DrawLineUV(uvs[a], uvs[b], wireframeColor, false);
        }

        wireframeTexture.Apply();
        if (wireframeOverlay != null) wireframeOverlay.texture = wireframeTexture;
    }

    // Counters from the last edge-list build: polygon faces drawn folded, and
    // polygon faces that fell back to their triangle edges.
    public int lastPolygonFacesDrawn;
    public int lastUnfoldedFaceCount;

    // Line segments (edge-list form) for the submesh: polygon faces drawn from the
    // source polygon sizes when a fan can be folded back into the face, triangle
    // edges for everything else and whenever no source polygons are available.
    private System.Collections.Generic.List<int> BuildEdgeList(Mesh mesh, int submeshIndex, int[] indices)
    {
        lastPolygonFacesDrawn = 0;
        lastUnfoldedFaceCount = 0;
        var edges = new System.Collections.Generic.List<int>(indices.Length * 2);
        int[] sizes = null;
        if (drawSourcePolygons && paintEngine != null)
        {
            var pm = paintEngine.GetPaintManagerByIndex(currentSubmeshIndex);
            var src = SourcePolygons.ForRendererObject(
                pm != null ? pm.ObjectForPainting : null, mesh, submeshIndex);
            if (src != null) sizes = src.SizesFor(submeshIndex);
            // A polygon size map that doesn't fit the index count is not trusted.
            if (sizes != null && !PolygonRebuilder.SizesFit(sizes, indices.Length)) sizes = null;
        }
        if (sizes == null)
        {
            for (int t = 0; t + 2 < indices.Length; t += 3)
            {
                edges.Add(indices[t]);     edges.Add(indices[t + 1]);
                edges.Add(indices[t + 1]); edges.Add(indices[t + 2]);
                edges.Add(indices[t + 2]); edges.Add(indices[t]);
            }
            return edges;
        }
        // A fan that folds back into one n-gon is drawn as its outline only,
        // so its inner spokes don't overdraw the face.
        var cache = new System.Collections.Generic.Dictionary<long, int>();
        // Both caches live for one build only and are shared across all faces of this submesh.
        var fanCache = new System.Collections.Generic.Dictionary<int, int>();
        var polyIdx = new System.Collections.Generic.List<int>(8);
        int triStart = 0;
        for (int i = 0; i < sizes.Length; i++)
        {
            int size = sizes[i];
            // A face of n corners is stored as n-2 triangles of 3 indices, e.g. a quad (4) takes 6
            // indices; triStart advances by this even when the face is drawn folded, so the next
            // face starts at the right index.
            int triLen = (size - 2) * 3;
            // Triangles (size 3) always take the triangle path; they add nothing to either
            // counter.
            if (size > 3 &&
                PolygonRebuilder.TryFoldFace(indices, triStart, size, cache, fanCache, polyIdx))
            {
                for (int k = 0; k < size; k++)
                {
                    // polyIdx holds the folded face's corners in order; edge k joins corner k to
                    // k+1, with the last closing back to corner 0.
                    edges.Add(polyIdx[k]);
                    edges.Add(polyIdx[(k + 1) % size]);
                }
                lastPolygonFacesDrawn++;
            }
            else
            {
                // Only n-gons that could not be folded are counted; their fan spokes are drawn as
                // well.
                if (size > 3) lastUnfoldedFaceCount++;
                for (int t = 0; t < triLen; t += 3)
                {
                    edges.Add(indices[triStart + t]);     edges.Add(indices[triStart + t + 1]);
                    edges.Add(indices[triStart + t + 1]); edges.Add(indices[triStart + t + 2]);
                    edges.Add(indices[triStart + t + 2]); edges.Add(indices[triStart + t]);
                }
            }
            triStart += triLen;
        }
        return edges;
    }

    void DrawLineUV(Vector2 uvA, Vector2 uvB, Color color, bool thick)
    {
        // UV 0..1 maps to pixel 0..resolution-1, e.g. u=0.5 at 2048 gives round(1023.5)=1024; UVs
        // outside 0..1 land off the texture and are clipped per pixel below.
        int x0 = Mathf.RoundToInt(uvA.x * (wireframeResolution - 1));
        int y0 = Mathf.RoundToInt(uvA.y * (wireframeResolution - 1));
        int x1 = Mathf.RoundToInt(uvB.x * (wireframeResolution - 1));
        int y1 = Mathf.RoundToInt(uvB.y * (wireframeResolution - 1));

        int dx = Mathf.Abs(x1 - x0);
        int dy = Mathf.Abs(y1 - y0);
        int sx = x0 < x1 ? 1 : -1;
        int sy = y0 < y1 ? 1 : -1;
        int err = dx - dy;

        // Integer Bresenham walk from (x0,y0) to (x1,y1); it always ends because each step moves
        // at least one coordinate toward the target, and the end pixel is plotted before the
        // break.
        while (true)
        {
            if (thick)
            {
                for (int ox = -1; ox <= 1; ox++)
                {
                    for (int oy = -1; oy <= 1; oy++)
                    {
                        int px = x0 + ox, py = y0 + oy;
                        // Each pixel of the 3x3 stamp is bounds-checked on its own, so lines on
                        // the border are drawn partially instead of throwing.
                        if (px >= 0 && px < wireframeResolution && py >= 0 && py < wireframeResolution)
                            wireframeTexture.SetPixel(px, py, color);
                    }
                }
            }
            else
            {
                if (x0 >= 0 && x0 < wireframeResolution && y0 >= 0 && y0 < wireframeResolution)
                    wireframeTexture.SetPixel(x0, y0, color);
            }

            if (x0 == x1 && y0 == y1) break;
            int e2 = 2 * err;
            if (e2 > -dy) { err -= dy; x0 += sx; }
            if (e2 < dx) { err += dx; y0 += sy; }
        }
    }

    public bool ScreenPointToUV(Vector2 screenPoint, out Vector2 uv)
    {
        uv = Vector2.zero;
        if (textureDisplay == null) return false;

        RectTransform rect = textureDisplay.rectTransform;
        Vector2 localPoint;
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rect, screenPoint, null, out localPoint))
            return false;

        Rect r = rect.rect;
        // Local point is taken relative to the rect's lower-left corner, so nx and ny are 0..1
        // across the panel whatever its pivot.
        float nx = (localPoint.x - r.x) / r.width;
        float ny = (localPoint.y - r.y) / r.height;

        // Reject anything outside the panel's rect — before the zoom/pan transform.
        if (nx < 0 || nx > 1 || ny < 0 || ny > 1) return false;

        // Apply zoom/pan to UV.
        if (panController != null)
        {
            float zoom = panController.GetZoomLevel();
            Vector2 pan = panController.GetPanOffset();
            // Zoom divides the panel fraction before pan is added, e.g. zoom 2 and pan (0.25,0.25)
            // make the panel centre (0.5,0.5) map to UV (0.5,0.5) and the panel spans UV
            // 0.25..0.75.
            uv.x = pan.x + nx / zoom;
            uv.y = pan.y + ny / zoom;
        }
        else
        {
            uv.x = nx;
            uv.y = ny;
        }

        // After zoom/pan the point can fall outside the texture even though it was inside the
        // panel; false is returned then, but uv keeps the computed value.
        return uv.x >= 0 && uv.x <= 1 && uv.y >= 0 && uv.y <= 1;
    }

    void OnDestroy()
    {
        if (wireframeTexture != null) Destroy(wireframeTexture);
    }
}
