using UnityEngine;

// Regions for the generator test scenes. A bit mask so one vertex can be the top edge
// and a flat top at the same time, or an open top and a fin at the front.
public static class MaskGenTestRegions
{
    public const int TopAny = 1;
    public const int TopEdge = 2;
    public const int TopFlat = 4;
    public const int Corner = 8;
    public const int Center = 16;
    public const int Bottom = 32;
    public const int Fin = 64;

    // Normalized height of the floor plane in the test scenes.
    private const float FloorY = 0.41666666f;

    /// <summary>
    /// Takes a single bit. A combined mask returns "?".
    /// </summary>
    public static string Name(int region)
    {
        switch (region)
        {
            case TopAny: return "TOP";
            case TopEdge: return "EDGE";
            case TopFlat: return "FLAT";
            case Corner: return "CORNER";
            case Center: return "CENTER";
            case Bottom: return "BOTTOM";
            case Fin: return "FIN";
            default: return "?";
        }
    }

    public static readonly int[] All = { TopAny, TopEdge, TopFlat, Corner, Center, Bottom, Fin };

    // Per-vertex region bits, index aligned with the part's data.
    public static int[] Classify(MaskGenInputs part, MaskGenInputCache cache)
    {
        int n = part.Total();
        int[] r = new int[n];

        // Depth range of the upward-facing top across every part.
        float topZmin = float.MaxValue, topZmax = float.MinValue;
        // Scans every part in the cache, not just this one, so the depth range is the same for all
        // parts.
        for (int p = 0; p < cache.parts.Count; p++)
        {
            MaskGenInputs q = cache.parts[p];
            int qn = q.Total();
            for (int i = 0; i < qn; i++)
            {
                if (!q.mapped[i]) continue;
                Vector3 qn2 = cache.NormalizedPosition(q.worldPos[i]);
                if (qn2.y > 0.98f && q.worldNormal[i].y > 0.95f)
                {
                    if (qn2.z < topZmin) topZmin = qn2.z;
                    if (qn2.z > topZmax) topZmax = qn2.z;
                }
            }
        }
        // Trims 12% of the top's depth range from each end. When no top vertex is found, the block
        // stays 0, face stays false, and none of the edge, flat or floor bits are set.
        float block = topZmax > topZmin ? 0.12f * (topZmax - topZmin) : 0f;

        for (int i = 0; i < n; i++)
        {
            if (!part.mapped[i]) continue;
            Vector3 nrm = part.worldNormal[i];
            Vector3 p = cache.NormalizedPosition(part.worldPos[i]);
            float xc = Mathf.Abs(p.x - 0.5f);
            // The comparisons are strict, so a vertex exactly on a trimmed boundary is not on the
            // face.
            bool face = topZmax > topZmin && p.z > topZmin + block && p.z < topZmax - block;

            int m = 0;
            if (nrm.y > 0.95f && p.y > 0.98f)
            {
                m |= TopAny;
                // Edge and flat bits only inside the trimmed depth range of the top.
                if (face && (xc > 0.485f || xc < 0.265f)) m |= TopEdge;
                if (face && Mathf.Abs(xc - 0.375f) < 0.03f) m |= TopFlat;
            }
            // Floor bits near the middle, inside the same trimmed depth range.
            if (nrm.y > 0.95f && Mathf.Abs(p.y - FloorY) < 0.02f && xc < 0.25f && face)
            {
                if (xc > 0.21f) m |= Corner;
                if (xc < 0.06f) m |= Center;
            }
            if (nrm.y < -0.95f && p.y < 0.02f) m |= Bottom;
            // A fin has a sideways normal and lies within 0.03 of the centre line, above the floor
            // of the scene and below 0.62.
            if (Mathf.Abs(nrm.x) > 0.95f && xc < 0.03f && p.y > 0.05f && p.y < 0.62f) m |= Fin;
            r[i] = m;
        }
        return r;
    }
}
