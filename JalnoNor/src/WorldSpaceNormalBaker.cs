using System.Collections;
using UnityEngine;

/// <summary>
/// Bakes world-space normals into a map: every mapped texel gets the surface normal at its
/// point, encoded as colour = normal * 0.5 + 0.5 (R X, G Y, B Z; with swapYZ on, G holds Z and
/// B holds Y). A marks texels that hold a normal.
/// </summary>
public class WorldSpaceNormalBaker : MeshMapBaker
{
    public bool swapYZ = false;

    public override string MapName { get { return "World Normal"; } }

    protected override IEnumerator BakeSubmeshRoutine(MeshMapBakeTarget target, int res, Color[] pixels, bool[] written, System.Action<float, string> onProgress, System.Action<bool> result)
    {
        Vector3[] nrm = rasterizer.texelWorldNormal;
        bool[] mapped = rasterizer.texelMapped;
        int count = res * res;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        for (int i = 0; i < count; i++)
        {
            if (!mapped[i])
            {
                pixels[i] = new Color(0f, 0f, 0f, 0f);
                continue;
            }
            Vector3 n = nrm[i].sqrMagnitude > 1e-12f ? nrm[i].normalized : Vector3.up;
            Vector3 c = n * 0.5f + new Vector3(0.5f, 0.5f, 0.5f);
            pixels[i] = swapYZ ? new Color(c.x, c.z, c.y, 1f) : new Color(c.x, c.y, c.z, 1f);
            written[i] = true;
            if ((i & 4095) == 0 && sw.ElapsedMilliseconds >= frameBudgetMs)
            {
                onProgress((float)i / count, "writing normals");
                yield return null;
                if (Canceled()) { result(false); yield break; }
                sw.Restart();
            }
        }
        result(true);
    }
}
