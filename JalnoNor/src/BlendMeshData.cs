using System.Collections.Generic;

/// <summary>
/// A Blender mesh as stored: point positions (xyz per point), each face's first corner
/// (faceOffsets, one more entry than faces), the point of each corner, per-face material slot
/// and flat shading, and the UV maps (two floats per corner).
/// </summary>
public class BlendMeshData
{
    public string name = "";
    public float[] positions = new float[0];
    public int[] cornerVerts = new int[0];
    public int[] faceOffsets = new int[0];
    public int[] faceMaterial;
    public bool[] faceSharp;
    public bool hasCustomNormals;
    public List<BlendUvLayer> uvLayers = new List<BlendUvLayer>();
    public int activeUv = -1;
    public int renderUv = -1;
    /// <summary>Which storage layout the mesh was read from, for reports.</summary>
    public string layout = "";

    public int PointCount { get { return positions.Length / 3; } }

    public int FaceCount { get { return faceOffsets.Length > 0 ? faceOffsets.Length - 1 : 0; } }

    /// <summary>The UV map to paint with: the render map, else the active one, else the first.</summary>
    public BlendUvLayer PaintUv()
    {
        if (uvLayers == null || uvLayers.Count == 0) return null;
        if (renderUv >= 0 && renderUv < uvLayers.Count) return uvLayers[renderUv];
        if (activeUv >= 0 && activeUv < uvLayers.Count) return uvLayers[activeUv];
        return uvLayers[0];
    }
}
