/*
 * Capture first releases any earlier capture. It then records, for each part of the paint engine,
 * its resolution and, when the posed mesh is readable, its vertices moved to world space, its UVs
 * and its submesh's triangles, growing the world bounds over every vertex. Next it reads every
 * layer's image for every part at that part's resolution. Release empties both lists after
 * releasing each layer, and it also runs on destroy, so a capture keeps its images until it is
 * released.
 */
using System.Collections.Generic;
using UnityEngine;
using XDPaint;
using XDPaint.Core;

/// <summary>
/// The paint of a model that is about to be replaced, with the surface it lies on: every
/// albedo layer's image per part (with its name, opacity, blend mode and visibility), and each
/// part's triangles in world space with their UVs, so the paint can be found again by position
/// on whatever model replaces it.
/// </summary>
public class ModelSurfaceSnapshot : MonoBehaviour
{
    /// <summary>
    /// A part without a readable mesh keeps null world, uv and tris but still takes its slot, so
    /// part indices match the engine's and the layer image arrays.
    /// </summary>
    public class Part
    {
        public Vector3[] world;
        public Vector2[] uv;
        public int[] tris;
        public int width, height;
    }

    public bool hasCapture;
    public string sourcePath = "";
    public List<Part> parts = new List<Part>();
    public List<ModelSnapshotLayer> layers = new List<ModelSnapshotLayer>();
    public Bounds bounds;

    public bool Capture(PaintEngine paintEngine, LayerManager layerManager, GameObject model, string path, out string reason)
    {
        Release();
        reason = "";
        if (paintEngine == null || layerManager == null || model == null) { reason = "nothing to read from"; return false; }
        int partCount = paintEngine.GetSubmeshCount();
        int layerCount = layerManager.GetLayerCount();
        if (partCount == 0 || layerCount == 0) { reason = "the model has no paint layers"; return false; }
        bool anyBounds = false;
        for (int i = 0; i < partCount; i++)
        {
            PaintManager pm = paintEngine.GetPaintManagerByIndex(i);
            Mesh mesh = pm != null ? PaintEngine.GetPaintManagerPosedMesh(pm) : null;
            var part = new Part();
            Vector2Int size = paintEngine.GetSubmeshResolution(i);
            // A missing resolution falls back to 1024 wide and square, the same rule the transfer
            // baker uses for new parts.
            part.width = Mathf.Max(1, size.x > 0 ? size.x : 1024);
            part.height = Mathf.Max(1, size.y > 0 ? size.y : part.width);
            if (mesh != null && mesh.isReadable && pm.ObjectForPainting != null)
            {
                // The submesh index is clamped into the mesh's range; a mesh with no submeshes
                // gives 0.
                int sub = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));
                Vector3[] v = mesh.vertices;
                Matrix4x4 m = pm.ObjectForPainting.transform.localToWorldMatrix;
                part.world = new Vector3[v.Length];
                for (int k = 0; k < v.Length; k++)
                {
                    // MultiplyPoint3x4 applies position, rotation and scale without projection,
                    // which is all a transform matrix holds.
                    part.world[k] = m.MultiplyPoint3x4(v[k]);
                    // The first vertex seeds the bounds, so they don't include the origin unless
                    // the surface does.
                    if (!anyBounds) { bounds = new Bounds(part.world[k], Vector3.zero); anyBounds = true; }
                    else bounds.Encapsulate(part.world[k]);
                }
                part.uv = mesh.uv;
                part.tris = mesh.GetTriangles(sub);
            }
            parts.Add(part);
        }
        // No part had a readable mesh, so there is no surface to search; the part entries added so
        // far are cleared.
        if (!anyBounds) { Release(); reason = "the model's surface could not be read"; return false; }
        for (int l = 0; l < layerCount; l++)
        {
            var layer = new ModelSnapshotLayer
            {
                name = layerManager.GetLayerName(l),
                opacity = layerManager.GetLayerOpacity(l),
                blendingMode = layerManager.GetLayerBlendingMode(l),
                visible = layerManager.IsLayerVisible(l),
                images = new Texture2D[partCount]
            };
            for (int i = 0; i < partCount; i++)
                layer.images[i] = layerManager.ReadLayerTexture(l, i, parts[i].width, parts[i].height);
            layers.Add(layer);
        }
        sourcePath = path ?? "";
        hasCapture = true;
        return true;
    }

    public void Release()
    {
        foreach (ModelSnapshotLayer l in layers) l.Release();
        layers.Clear();
        parts.Clear();
        hasCapture = false;
    }

    void OnDestroy()
    {
        Release();
    }
}
