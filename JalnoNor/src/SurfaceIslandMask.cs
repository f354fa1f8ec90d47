/*
 * Turns the surface island found by SurfaceConnectivity into a UV-space mask texture per submesh
 * and hands it to shaders through two globals. SolveForHit runs the connectivity solve, reusing
 * the previous answer while the hit stays on the same collider, triangle and radius and moves only
 * a fraction of the radius. Bind then fetches or lazily builds the mask for one submesh and sets
 * the mode: 0 for no island, 1 for a bound mask, 2 when the island is on another object or no mask
 * could be built. Masks are drawn by rasterizing the island's triangles at their UVs, then
 * optionally dilated by ping-ponging with a scratch texture. Render textures persist across solves
 * and are freed on size change or destroy; per-frame timing resets in LateUpdate.
 */
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

public class SurfaceIslandMask : MonoBehaviour
{
    static readonly int MaskId = Shader.PropertyToID("_SurfaceIslandMask");
    static readonly int ModeId = Shader.PropertyToID("_SurfaceIslandMode");

    public SurfaceConnectivity connectivity;

    public bool maskEnabled = true;
    /// <summary>
    /// Rounded to the nearest power of two and clamped to 64..4096 by MaskSize.
    /// </summary>
    public int maskResolution = 512;
    public bool flipY;
    /// <summary>
    /// Clamped to 0..8 when the mask is built.
    /// </summary>
    public int dilatePasses = 1;

    public int lastIslandTriangleCount;
    public int lastMaskedSubmesh = -1;
    public int lastMode;
    public int maskBuildCount;
    public bool lastSolveSucceeded;

    /// <summary>
    /// How far, as a fraction of the brush radius, the hit may move before a new solve is run.
    /// </summary>
    public float resolveMoveFraction = 0.25f;

    /// <summary>Time spent solving and building masks in the current frame, in milliseconds.</summary>
    public float frameMs;
    public float lastSolveMs;
    public float lastMaskBuildMs;
    public int solvesThisFrame;
    public int solveCacheHits;

    Material maskMaterial;
    Material dilateMaterial;
    Mesh uvMesh;
    /// <summary>
    /// Masks valid for the current island; a failed build is stored as null, so it is not retried
    /// until the next solve.
    /// </summary>
    readonly Dictionary<int, RenderTexture> masksBySubmesh = new Dictionary<int, RenderTexture>();
    /// <summary>
    /// Textures owned by this component, reused by later solves of the same submesh.
    /// </summary>
    readonly Dictionary<int, RenderTexture> ownedBySubmesh = new Dictionary<int, RenderTexture>();
    RenderTexture scratchMask;
    readonly List<Vector3> uvVerts = new List<Vector3>();
    readonly List<int> uvTris = new List<int>();
    GameObject islandObject;
    bool islandValid;
    readonly Stopwatch timer = new Stopwatch();
    readonly Stopwatch buildTimer = new Stopwatch();

    /// <summary>
    /// The hit that produced the current island, compared by CanReuse.
    /// </summary>
    Collider keyCollider;
    int keyTriangle = -1;
    Vector3 keyPoint;
    float keyRadius;
    bool keyValid;

    /// <summary>Solves the surface island under a hit, reusing the previous result while the hit stays close to it.</summary>
    public bool SolveForHit(RaycastHit hit, float radius)
    {
        // A cache hit returns the earlier result without touching timers or solve counts.
        if (CanReuse(hit, radius))
        {
            solveCacheHits++;
            return islandValid;
        }
        // The key is stored before solving, so an ordinary failure is also reused;
        // SolveForHitUntimed invalidates it for the disabled and pending cases.
        RememberKey(hit, radius);

        timer.Restart();
        try
        {
            bool ok = SolveForHitUntimed(hit, radius);
            return ok;
        }
        finally
        {
            timer.Stop();
            lastSolveMs = (float)timer.Elapsed.TotalMilliseconds;
            frameMs += lastSolveMs;
            solvesThisFrame++;
        }
    }

    bool SolveForHitUntimed(RaycastHit hit, float radius)
    {
        // Only forgets which submeshes have masks for the old island; the textures themselves stay
        // in ownedBySubmesh for reuse.
        ReleaseMasks();
        islandValid = false;
        islandObject = null;
        lastIslandTriangleCount = 0;
        lastSolveSucceeded = false;

        if (!maskEnabled || connectivity == null)
        {
            // Not cached, so enabling the mask or assigning connectivity takes effect on the next
            // hit.
            keyValid = false;
            return false;
        }

        if (!connectivity.Solve(hit, radius))
        {
            // A mesh that is still being parsed must not be cached as a hard failure.
            if (connectivity.lastSolvePending)
                keyValid = false;
            return false;
        }

        // The island is tied to the hit collider's GameObject, which Bind compares against.
        islandObject = hit.collider != null ? hit.collider.gameObject : null;
        islandValid = islandObject != null;
        lastIslandTriangleCount = connectivity.lastResult.Count;
        lastSolveSucceeded = islandValid;
        return islandValid;
    }

    public void ClearIsland()
    {
        ReleaseMasks();
        islandValid = false;
        islandObject = null;
        keyValid = false;
        keyTriangle = -1;
        SetGlobals(null, 0);
    }

    public bool CanReuse(RaycastHit hit, float radius)
    {
        if (!keyValid || !maskEnabled)
            return false;
        if (hit.collider == null || hit.triangleIndex < 0)
            return false;
        if (hit.collider != keyCollider)
            return false;
        if (hit.triangleIndex != keyTriangle)
            return false;
        // Any radius change forces a new solve.
        if (!Mathf.Approximately(radius, keyRadius))
            return false;

        // Example: radius 0.2 and fraction 0.25 allow a move of 0.05, checked against a squared
        // distance of 0.0025.
        float move = radius * Mathf.Max(0f, resolveMoveFraction);
        return (hit.point - keyPoint).sqrMagnitude <= move * move;
    }

    void RememberKey(RaycastHit hit, float radius)
    {
        keyValid = hit.collider != null && hit.triangleIndex >= 0;
        keyCollider = hit.collider;
        keyTriangle = hit.triangleIndex;
        keyPoint = hit.point;
        keyRadius = radius;
    }

    /// <summary>Binds the island to an object. If no mask can be built for the object the binding
    /// fails closed, so paint does not jump to a UV seam elsewhere on the object.</summary>
    public void Bind(GameObject target, int subMesh)
    {
        if (!maskEnabled || !islandValid || target == null)
        {
            SetGlobals(null, 0);
            return;
        }

        // Mode 2 is used both here and when no mask exists, so paint is held back rather than
        // applied unmasked.
        if (!SameObject(target))
        {
            SetGlobals(null, 2);
            return;
        }

        RenderTexture mask = GetMask(subMesh);
        if (mask == null)
        {
            SetGlobals(null, 2);
            return;
        }

        lastMaskedSubmesh = subMesh;
        SetGlobals(mask, 1);
    }

    public void Unbind()
    {
        SetGlobals(null, 0);
    }

    void SetGlobals(RenderTexture mask, int mode)
    {
        lastMode = mode;
        Shader.SetGlobalFloat(ModeId, mode);
        // The texture global is set only for a real mask; in modes 0 and 2 the previous texture
        // stays bound and the mode alone tells shaders to ignore it.
        if (mask != null) Shader.SetGlobalTexture(MaskId, mask);
    }

    public bool SameObject(GameObject target)
    {
        if (islandObject == null || target == null)
            return false;
        if (islandObject == target) return true;
        // IsChildOf also accepts a target that is an ancestor of the island object, so binding on
        // a parent works.
        return islandObject.transform == target.transform || islandObject.transform.IsChildOf(target.transform);
    }

    RenderTexture GetMask(int subMesh)
    {
        // Cached null results are returned as is.
        if (masksBySubmesh.TryGetValue(subMesh, out RenderTexture cached))
            return cached;
        RenderTexture mask = BuildMask(subMesh);
        masksBySubmesh[subMesh] = mask;
        return mask;
    }

    RenderTexture BuildMask(int subMesh)
    {
        if (connectivity == null || !connectivity.lastSolveValid)
            return null;

        MeshAdjacency adj = connectivity.adjacencyCache != null
            ? connectivity.adjacencyCache.Get(connectivity.lastMesh)
            : null;
        if (adj == null || adj.uv == null)
            return null;

        if (!BuildUvMesh(adj, subMesh))
            return null;

        buildTimer.Restart();
        int size = MaskSize();

        RenderTexture target = GetOwnedMask(subMesh, size);
        if (target == null) return null;

        // Rasterize into whichever buffer makes the last dilate pass land in the target.
        int passes = Mathf.Clamp(dilatePasses, 0, 8);
        Material blur = passes > 0 ? GetDilateMaterial() : null;
        // A missing dilate shader or scratch texture drops to zero passes, so rasterizing goes
        // straight into the target.
        if (blur == null) passes = 0;
        RenderTexture scratch = passes > 0 ? GetOwnedScratch(size) : null;
        if (scratch == null) passes = 0;

        // With one pass the island is drawn into scratch and blitted into the target; with two it
        // is drawn into the target, blitted to scratch and back.
        RenderTexture pingA = passes % 2 == 1 ? scratch : target;
        Rasterize(pingA);
        RenderTexture current = pingA;
        for (int p = 0; p < passes; p++)
        {
            RenderTexture dest = current == target ? scratch : target;
            Graphics.Blit(current, dest, blur);
            current = dest;
        }

        maskBuildCount++;
        // The build timer starts after the UV mesh is built, so this covers only the texture work.
        lastMaskBuildMs = (float)buildTimer.Elapsed.TotalMilliseconds;
        frameMs += lastMaskBuildMs;
        return target;
    }

    bool BuildUvMesh(MeshAdjacency adj, int subMesh)
    {
        uvVerts.Clear();
        uvTris.Clear();

        List<int> tris = connectivity.lastResult;
        for (int i = 0; i < tris.Count; i++)
        {
            int tri = tris[i];
            // Indices outside the adjacency data are skipped.
            if (tri < 0 || tri >= adj.triangleCount)
                continue;
            // UV space is shared by every submaterial, so a triangle of another submaterial in the
            // same UV shell must not contribute coverage to this one's mask.
            if (adj.triangleSubmesh[tri] != subMesh)
                continue;
            // Each triangle's corners become three fresh vertices, so vertices are not shared and
            // the index list simply counts up.
            int baseIdx = tri * 3;
            for (int k = 0; k < 3; k++)
            {
                Vector2 uv = adj.uv[adj.triangles[baseIdx + k]];
                float y = flipY ? 1f - uv.y : uv.y;
                uvVerts.Add(new Vector3(uv.x, y, 0f));
                uvTris.Add(uvVerts.Count - 1);
            }
        }

        if (uvTris.Count == 0)
            return false;

        if (uvMesh == null)
        {
            uvMesh = new Mesh();
            uvMesh.name = "SurfaceIslandUvMesh";
            // 32-bit indices because the vertex count is three times the island size and can pass
            // 65535.
            uvMesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            uvMesh.MarkDynamic();
        }
        uvMesh.Clear();
        uvMesh.SetVertices(uvVerts);
        uvMesh.SetTriangles(uvTris, 0, false);
        // Bounds are set by hand since SetTriangles was told not to compute them; the box is
        // centred on the unit UV square.
        uvMesh.bounds = new Bounds(new Vector3(0.5f, 0.5f, 0f), new Vector3(4f, 4f, 4f));
        return true;
    }

    void Rasterize(RenderTexture rt)
    {
        Material m = GetMaskMaterial();
        if (m == null) return;

        // The previous render target is restored afterwards so other rendering is not redirected.
        RenderTexture previousTarget = RenderTexture.active;
        Graphics.SetRenderTarget(rt);
        // Cleared to transparent black, so texels outside the island read zero.
        GL.Clear(true, true, Color.clear);
        GL.PushMatrix();
        // An orthographic 0..1 projection maps each UV directly onto the texture.
        GL.LoadOrtho();
        m.SetPass(0);
        Graphics.DrawMeshNow(uvMesh, Matrix4x4.identity);
        GL.PopMatrix();
        RenderTexture.active = previousTarget;
    }

    public int MaskSize()
    {
        // Example: 600 rounds to 512, and 8192 rounds to 8192 then clamps to 4096.
        int requested = Mathf.ClosestPowerOfTwo(maskResolution);
        return Mathf.Clamp(requested, 64, 4096);
    }

    RenderTexture GetOwnedMask(int subMesh, int size)
    {
        if (ownedBySubmesh.TryGetValue(subMesh, out RenderTexture rt) && rt != null)
        {
            // A size change releases and destroys the old texture before a new one is made.
            if (rt.width == size)
                return rt;
            rt.Release();
            Destroy(rt);
        }

        rt = CreateMaskRT(size, "SurfaceIslandMask_" + subMesh);
        ownedBySubmesh[subMesh] = rt;
        return rt;
    }

    RenderTexture GetOwnedScratch(int size)
    {
        if (scratchMask != null && scratchMask.width == size)
            return scratchMask;
        if (scratchMask != null)
        {
            scratchMask.Release();
            Destroy(scratchMask);
        }
        scratchMask = CreateMaskRT(size, "SurfaceIslandMask_Scratch");
        return scratchMask;
    }

    RenderTexture CreateMaskRT(int size, string name)
    {
        // No depth buffer; linear read/write.
        RenderTexture rt = new RenderTexture(size, size, 0, MaskFormat(), RenderTextureReadWrite.Linear)
        {
            name = name
        };
        rt.filterMode = FilterMode.Bilinear;
        rt.wrapMode = TextureWrapMode.Clamp;
        rt.useMipMap = false;
        rt.autoGenerateMips = false;
        rt.Create();
        return rt;
    }

    public RenderTextureFormat MaskFormat()
    {
        // RHalf holds one half-float channel; ARGB32 is used where RHalf render textures are
        // unsupported.
        if (!SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.RHalf))
            return RenderTextureFormat.ARGB32;
        return RenderTextureFormat.RHalf;
    }

    Material GetMaskMaterial()
    {
        if (maskMaterial == null)
        {
            // If the shader is not found the material stays null and Rasterize draws nothing.
            Shader s = Shader.Find("Hidden/SMP/SurfaceIslandMask");
            if (s != null) maskMaterial = new Material(s);
        }
        return maskMaterial;
    }

    Material GetDilateMaterial()
    {
        if (dilateMaterial == null)
        {
            Shader s = Shader.Find("Hidden/SMP/SurfaceIslandDilate");
            if (s != null) dilateMaterial = new Material(s);
        }
        return dilateMaterial;
    }

    void ReleaseMasks()
    {
        masksBySubmesh.Clear();
        lastMaskedSubmesh = -1;
    }

    void DestroyOwnedMasks()
    {
        foreach (KeyValuePair<int, RenderTexture> kv in ownedBySubmesh)
        {
            if (kv.Value == null) continue;
            kv.Value.Release();
            Destroy(kv.Value);
        }
        ownedBySubmesh.Clear();
        if (scratchMask != null)
        {
            scratchMask.Release();
            Destroy(scratchMask);
            scratchMask = null;
        }
    }

    /// <summary>
    /// Per-frame figures gathered during the frame are zeroed here, so readers must sample them
    /// before LateUpdate.
    /// </summary>
    void LateUpdate()
    {
        frameMs = 0f;
        solvesThisFrame = 0;
    }

    void OnDisable()
    {
        // Disabling drops the island and sets mode 0 but keeps the textures; OnDestroy frees them.
        ClearIsland();
    }

    void OnDestroy()
    {
        ReleaseMasks();
        DestroyOwnedMasks();
        if (uvMesh != null) Destroy(uvMesh);
        if (maskMaterial != null) Destroy(maskMaterial);
        if (dilateMaterial != null) Destroy(dilateMaterial);
    }
}
