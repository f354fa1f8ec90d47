using System.Collections;
using UnityEngine;

/// <summary>
/// Bakes world-space positions into a map: every mapped texel of a submesh gets its surface position,
/// normalized between the model's bounds (or the submesh's own bounds with perSubmeshBounds) into 0..1.
///
/// Encoding: R holds X, G holds Y, B holds Z; A marks texels that hold a position. With swapYZ on,
/// G holds Z and B holds Y instead. The bounds used are kept in lastBoundsMin / lastBoundsMax.
/// </summary>
public class PositionMapBaker : MeshMapBaker
{
    public bool perSubmeshBounds;
    public bool swapYZ = false;

    public Vector3 lastBoundsMin;
    public Vector3 lastBoundsMax;

    Bounds modelBounds;

    public override string MapName { get { return "Position"; } }

    protected override void OnBeforeBake(GameObject model)
    {
        // Model bounds are taken once per bake and shared by every submesh unless perSubmeshBounds
        // replaces them.
        modelBounds = ModelBounds(model);
    }

    protected override IEnumerator BakeSubmeshRoutine(MeshMapBakeTarget target, int res, Color[] pixels, bool[] written, System.Action<float, string> onProgress, System.Action<bool> result)
    {
        Vector3[] pos = rasterizer.texelWorldPos;
        bool[] mapped = rasterizer.texelMapped;
        int count = res * res;

        Bounds b = modelBounds;
        if (perSubmeshBounds)
        {
            // The bounds start at the first mapped texel, not at the origin; a submesh with no
            // mapped texels keeps the model bounds.
            bool first = true;
            for (int i = 0; i < count; i++)
            {
                if (!mapped[i]) continue;
                if (first)
                {
                    b = new Bounds(pos[i], Vector3.zero);
                    first = false;
                }
                else b.Encapsulate(pos[i]);
            }
        }
        Vector3 min = b.min;
        Vector3 size = b.size;
        // An axis thinner than 1e-8 gets a zero inverse, and its channel is written as 0.5 instead
        // of dividing by zero.
        Vector3 inv = new Vector3(
            size.x > 1e-8f ? 1f / size.x : 0f,
            size.y > 1e-8f ? 1f / size.y : 0f,
            size.z > 1e-8f ? 1f / size.z : 0f);

        // These are the exact bounds the colours were normalized against: position = min + channel
        // * (max - min).
        lastBoundsMin = min;
        lastBoundsMax = b.max;

        var sw = System.Diagnostics.Stopwatch.StartNew();
        for (int i = 0; i < count; i++)
        {
            if (!mapped[i])
            {
                // Unmapped texels are fully transparent and are not marked written, so alpha
                // separates holes from positions.
                pixels[i] = new Color(0f, 0f, 0f, 0f);
                continue;
            }
            Vector3 rel = pos[i] - min;
            // Example: bounds x from -1 to 3 and a texel at x = 2 give (2 - -1) / 4 = 0.75.
            float nx = inv.x > 0f ? Mathf.Clamp01(rel.x * inv.x) : 0.5f;
            float ny = inv.y > 0f ? Mathf.Clamp01(rel.y * inv.y) : 0.5f;
            float nz = inv.z > 0f ? Mathf.Clamp01(rel.z * inv.z) : 0.5f;
            pixels[i] = swapYZ ? new Color(nx, nz, ny, 1f) : new Color(nx, ny, nz, 1f);
            written[i] = true;
            // The clock is only read every 4096 texels; when the frame budget is used up the bake
            // yields and may stop on cancel.
            if ((i & 4095) == 0 && sw.ElapsedMilliseconds >= frameBudgetMs)
            {
                onProgress((float)i / count, "writing positions");
                yield return null;
                if (Canceled()) { result(false); yield break; }
                sw.Restart();
            }
        }
        result(true);
    }
}
