// The project's mesh-edge bakes (edge angle, edge wear, sandpaper): the shared part-by-part run into a paint layer.
using System;
using System.Collections;
using UnityEngine;
using XDPaint;

/// <summary>
/// Runs a bake that rewrites a paint layer of each visible part from the part's mesh, one part per
/// frame with progress and cancel, or all at once. Subclasses bake one part in <see cref="BakePart"/>.
/// </summary>
public abstract class LayerPartBaker : MonoBehaviour
{
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public LayerWrite guard = new LayerWrite();
    /// <summary>Vertices closer than this share of the part's size count as one.</summary>
    public float weldFraction = 0.0001f;

    public bool isBaking;
    public bool lastBakeCanceled;

    protected bool cancelRequested;
    protected int lastWritten;

    public void RequestCancel()
    {
        if (isBaking) cancelRequested = true;
    }

    /// <summary>Bakes at once, blocking; true when at least one part was written.</summary>
    protected bool BakeNow(int layerIndex)
    {
        if (isBaking) return false;
        IEnumerator r = BakeRoutine(layerIndex, null, null, true);
        while (r.MoveNext()) { }
        return !lastBakeCanceled && lastWritten > 0;
    }

    protected void StartBake(int layerIndex, Action<float, string> onProgress, Action<bool> onDone)
    {
        if (isBaking)
        {
            if (onDone != null) onDone(false);
            return;
        }
        StartCoroutine(BakeRoutine(layerIndex, onProgress, onDone, false));
    }

    /// <summary>Resets the bake's own counters before a run.</summary>
    protected virtual void BeginBake()
    {
    }

    /// <summary>Settles the bake's own counters after a run.</summary>
    protected virtual void EndBake()
    {
    }

    /// <summary>Bakes part p into the layer; true when it wrote the layer.</summary>
    protected abstract bool BakePart(int p, int layerIndex);

    IEnumerator BakeRoutine(int layerIndex, Action<float, string> onProgress, Action<bool> onDone, bool synchronous)
    {
        isBaking = true;
        cancelRequested = false;
        lastBakeCanceled = false;
        lastWritten = 0;
        BeginBake();
        if (paintEngine == null || layerManager == null || !layerManager.HasLayers())
        {
            isBaking = false;
            if (onDone != null) onDone(false);
            yield break;
        }
        int parts = paintEngine.activePaintManagers.Count;
        for (int p = 0; p < parts && !cancelRequested; p++)
        {
            if (onProgress != null) onProgress((float)p / Mathf.Max(1, parts), "Part " + (p + 1) + " of " + parts);
            if (!synchronous) yield return null;
            if (BakePart(p, layerIndex)) lastWritten++;
        }
        if (lastWritten > 0) layerManager.RenderAll();
        lastBakeCanceled = cancelRequested;
        EndBake();
        isBaking = false;
        if (onProgress != null) onProgress(1f, "Done");
        if (onDone != null) onDone(lastWritten > 0 && !lastBakeCanceled);
    }

    /// <summary>The visible part's layer texture and mesh data, or false when the part can't be baked.</summary>
    protected bool GetPart(int p, int layerIndex, out PaintManager pm, out RenderTexture rt, out Mesh mesh,
        out Vector3[] verts, out Vector2[] uvs, out int[] tris)
    {
        rt = null;
        mesh = null;
        verts = null;
        uvs = null;
        tris = null;
        pm = paintEngine.activePaintManagers[p];
        if (pm == null || !pm.Initialized || pm.LayersController == null) return false;
        if (layerManager.IsPositionalSubmeshHidden(p)) return false;
        var layers = pm.LayersController.Layers;
        if (layers == null || layerIndex < 0 || layerIndex >= layers.Count) return false;
        rt = layers[layerIndex].RenderTexture;
        mesh = PaintEngine.GetPaintManagerMesh(pm);
        if (rt == null || mesh == null || pm.SubMesh < 0 || pm.SubMesh >= mesh.subMeshCount) return false;
        uvs = mesh.uv;
        verts = mesh.vertices;
        if (uvs == null || uvs.Length != verts.Length) return false;
        tris = mesh.GetTriangles(pm.SubMesh);
        return true;
    }

    /// <summary>Writes the pixels into the part's layer, keeping the write undoable.</summary>
    protected void WritePart(PaintManager pm, RenderTexture rt, Color[] px)
    {
        guard.layerManager = layerManager;
        guard.Touch(pm, rt);
        WriteLayer(rt, px);
        guard.Revert(pm, rt);
    }

    internal static Color[] ReadLayer(RenderTexture rt)
    {
        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = rt;
        Texture2D cpu = new Texture2D(rt.width, rt.height, TextureFormat.RGBA32, false);
        cpu.ReadPixels(new Rect(0f, 0f, rt.width, rt.height), 0, 0);
        cpu.Apply();
        RenderTexture.active = prev;
        Color[] px = cpu.GetPixels();
        Destroy(cpu);
        return px;
    }

    internal static void WriteLayer(RenderTexture rt, Color[] px)
    {
        Texture2D cpu = new Texture2D(rt.width, rt.height, TextureFormat.RGBA32, false);
        cpu.SetPixels(px);
        cpu.Apply();
        Graphics.Blit(cpu, rt);
        Destroy(cpu);
    }
}
