/*
 * GetMask looks up the entry stored for each PaintManager and returns its R8 texture when the
 * size, mesh, clamped submesh and vertex count all still match. Otherwise it frees the old
 * texture, calls Build to render a new mask and stores the new entry. Build needs EnsureMaterial
 * to have created the mask material first. The cache owns every texture it builds and frees them
 * in Invalidate, InvalidateAll and OnDestroy; the public counters and lastReport show build and
 * cache status.
 */
using System.Collections.Generic;
using UnityEngine;
using XDPaint;

/// <summary>
/// Caches, per paint manager, a render texture that marks which texels the mesh's
/// UV layout covers. The mask is rebuilt when the mesh, submesh, vertex count or
/// requested size changes.
/// </summary>
public class UVCoverageMaskCache : MonoBehaviour
{
    public Shader maskShader;

    /// <summary>The cached coverage mask for <paramref name="pm"/>, built on demand.</summary>
    public RenderTexture GetMask(PaintManager pm, int width, int height)
    {
        if (pm == null || width <= 0 || height <= 0) return null;
        Mesh mesh = PaintEngine.GetPaintManagerMesh(pm);
        if (mesh == null) return null;
        // An out-of-range index is pulled into range: SubMesh 5 on a mesh with 3 submeshes becomes
        // 2, and -1 becomes 0. This clamped value is the one the cache check compares.
        int subMesh = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));

        Entry e;
        if (entries.TryGetValue(pm, out e) && e != null && e.rt != null &&
            e.rt.IsCreated() && e.rt.width == width && e.rt.height == height &&
            e.mesh == mesh && e.subMesh == subMesh && e.vertexCount == mesh.vertexCount)
            return e.rt;

        // The stale texture is freed before it is replaced, so a rebuild does not leave the old
        // GPU texture allocated.
        if (e != null) Release(e);
        e = new Entry { mesh = mesh, subMesh = subMesh, vertexCount = mesh.vertexCount };
        e.rt = Build(mesh, subMesh, width, height);
        // If the build fails, the old entry is dropped so the next call tries again instead of
        // finding a released texture.
        if (e.rt == null) { entries.Remove(pm); return null; }
        entries[pm] = e;
        cachedCount = entries.Count;
        return e.rt;
    }

    /// <summary>
    /// Clears the target to black (uncovered), then draws the submesh with the mask
    /// shader.
    /// </summary>
    public RenderTexture Build(Mesh mesh, int subMesh, int width, int height)
    {
        if (!EnsureMaterial())
        {
            lastReport = "UVCoverageMask shader not found.";
            return null;
        }

        var rt = new RenderTexture(width, height, 0, RenderTextureFormat.R8);
        rt.name = "UVCoverageMask_" + mesh.name + "_" + subMesh;
        rt.filterMode = FilterMode.Point;
        rt.wrapMode = TextureWrapMode.Clamp;
        rt.useMipMap = false;
        rt.Create();

        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = rt;
        // Clearing to zero marks every texel as uncovered, so any texel the draw does not reach
        // stays uncovered.
        GL.Clear(false, true, Color.clear);
        // If the pass cannot be set, the cleared texture is still returned, and every texel in it
        // reads as uncovered.
        if (maskMaterial.SetPass(0))
            Graphics.DrawMeshNow(mesh, Matrix4x4.identity, subMesh);
        RenderTexture.active = prev;

        builtCount++;
        lastReport = "Built " + rt.name + " (" + width + "x" + height + ")";
        return rt;
    }

    public void InvalidateAll()
    {
        foreach (KeyValuePair<PaintManager, Entry> kv in entries) Release(kv.Value);
        entries.Clear();
        cachedCount = 0;
    }

    public void Invalidate(PaintManager pm)
    {
        Entry e;
        if (pm != null && entries.TryGetValue(pm, out e))
        {
            Release(e);
            entries.Remove(pm);
            cachedCount = entries.Count;
        }
    }

    public bool EnsureMaterial()
    {
        if (maskMaterial != null) return true;
        if (maskShader == null) maskShader = Shader.Find("Hidden/SMP/UVCoverageMask");
        // A shader that is found but not supported on this GPU counts as missing, so Build returns
        // null.
        if (maskShader == null || !maskShader.isSupported) return false;
        maskMaterial = new Material(maskShader) { hideFlags = HideFlags.HideAndDontSave };
        return true;
    }

    void Release(Entry e)
    {
        if (e == null || e.rt == null) return;
        e.rt.Release();
        // Release frees the GPU memory and Destroy removes the object. Setting the field to null
        // makes a second Release on the same entry do nothing.
        Destroy(e.rt);
        e.rt = null;
    }

    void OnDestroy()
    {
        InvalidateAll();
        if (maskMaterial != null) Destroy(maskMaterial);
    }

    public string lastReport = "";
    public int builtCount;
    public int cachedCount;
    readonly Dictionary<PaintManager, Entry> entries = new Dictionary<PaintManager, Entry>();
    Material maskMaterial;

    public class Entry
    {
        public RenderTexture rt;
        public Mesh mesh;
        public int subMesh;
        public int vertexCount;
    }
}
