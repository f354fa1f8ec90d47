using JalnoNor.PBR;
using UnityEngine;

/// <summary>
/// Turns a normal bake's projection hits into a height map: how far the high poly's surface lies
/// above (or below) the low poly's, along the low poly's normal, as 0.5 plus half the distance
/// over the cage. Texels the rays missed stay at 0.5; mapped texels spread seamPadPixels past the
/// UV edges. WriteToLayer puts the map on the part's Height channel as a new layer.
/// </summary>
public class HeightMapBaker : MonoBehaviour
{
    public const string LayerName = "Baked Height";

    public AppManager appManager;
    public LayerManager layerManager;
    public ChannelLayerManager channelLayers;
    public TextureExporter textureExporter;
    public int seamPadPixels = 4;

    public float lastMinDistance;
    public float lastMaxDistance;
    public int lastTexelsEncoded;

    public Texture2D Bake(MeshBakeRasterizer rasterizer, HighPolyProjector.HitSample[] hits, float cage)
    {
        if (rasterizer == null || hits == null || rasterizer.texelMapped == null) return null;
        int r = rasterizer.resolution, n = r * r;
        if (rasterizer.texelMapped.Length != n || hits.Length != n) return null;
        float range = Mathf.Max(1e-6f, cage);
        float[] h = new float[n];
        bool[] filled = new bool[n];
        lastMinDistance = float.MaxValue;
        lastMaxDistance = float.MinValue;
        lastTexelsEncoded = 0;
        for (int i = 0; i < n; i++)
        {
            h[i] = 0.5f;
            if (!rasterizer.texelMapped[i]) continue;
            filled[i] = true;
            if (!hits[i].mapped) continue;
            Vector3 nrm = rasterizer.texelWorldNormal[i].normalized;
            float d = Vector3.Dot(hits[i].worldPoint - rasterizer.texelWorldPos[i], nrm);
            lastMinDistance = Mathf.Min(lastMinDistance, d);
            lastMaxDistance = Mathf.Max(lastMaxDistance, d);
            h[i] = Mathf.Clamp01(0.5f + 0.5f * d / range);
            lastTexelsEncoded++;
        }
        if (lastTexelsEncoded == 0) { lastMinDistance = 0f; lastMaxDistance = 0f; }
        Pad(h, filled, r, seamPadPixels);

        Color[] px = new Color[n];
        for (int i = 0; i < n; i++) px[i] = new Color(h[i], h[i], h[i], 1f);
        Texture2D tex = new Texture2D(r, r, TextureFormat.RGBA32, false, true);
        tex.name = "BakedHeight";
        tex.SetPixels(px);
        tex.Apply(false);
        return tex;
    }

    /// <summary>Adds the map as a layer on the part's Height channel; false when the part has no Height channel.</summary>
    public bool WriteToLayer(Texture2D heightTex, int positional)
    {
        if (heightTex == null || positional < 0) return false;
        if (channelLayers == null) channelLayers = FindObjectOfType<ChannelLayerManager>();
        if (channelLayers == null) return false;
        int index = channelLayers.AddImageLayerUndoable(positional, PaintChannel.Height, LayerName, heightTex);
        return index >= 0;
    }

    /// <summary>Each pass copies filled texels' values into their empty 4-neighbours.</summary>
    static void Pad(float[] h, bool[] filled, int r, int passes)
    {
        for (int p = 0; p < passes; p++)
        {
            bool[] next = (bool[])filled.Clone();
            for (int y = 0; y < r; y++)
            {
                for (int x = 0; x < r; x++)
                {
                    int k = y * r + x;
                    if (filled[k]) continue;
                    float sum = 0f;
                    int cnt = 0;
                    if (x > 0 && filled[k - 1]) { sum += h[k - 1]; cnt++; }
                    if (x < r - 1 && filled[k + 1]) { sum += h[k + 1]; cnt++; }
                    if (y > 0 && filled[k - r]) { sum += h[k - r]; cnt++; }
                    if (y < r - 1 && filled[k + r]) { sum += h[k + r]; cnt++; }
                    if (cnt == 0) continue;
                    h[k] = sum / cnt;
                    next[k] = true;
                }
            }
            System.Array.Copy(next, filled, filled.Length);
        }
    }
}
