/*
 * Builds a glaze mesh along drip edges where wet icicle slots lie below enough packed snow, and
 * appends its vertices, UVs and triangles to lists the caller owns. WantsRebuild compares the
 * settings, snow field and snow mesh counters with the values Append records, and throttles
 * snow-driven rebuilds by snowRebuildInterval. Append first resamples the finder's edges into
 * stations (EnsureStations). It then scores each station from nearby slot water through a spatial
 * hash, measures the surface profile lazily with raycasts (Measure), and gates on packed snow over
 * the overhang band (SnowAbove). Finally it smooths the scores, drops short runs and extrudes each
 * profile into triangle strips. The station lists and per-station profile arrays are shared state,
 * reset when finder.builds changes or the step moves by more than 1%.
 */
using System.Collections.Generic;
using UnityEngine;

public class IceGlaze : MonoBehaviour
{
    public DripEdgeFinder finder;
    public SnowField field;
    public SnowMeshBuilder meshBuilder;
    public PaintEngine paintEngine;
    /// <summary>
    /// SetAmount bumps this, and WantsRebuild treats any difference from seenSettings as an
    /// immediate rebuild.
    /// </summary>
    public int settingsVersion;
    public int stationCount;
    public int measuredCount;
    public int glazedStations;
    public int vertexCount;
    public int triangleCount;
    /// <summary>
    /// Counts every cast that reaches the physics query; nothing here resets it.
    /// </summary>
    public int raycasts;

    public float amount = 0.6f;
    public int rows = 12;
    /// <summary>
    /// In icicle lengths (lmax), this caps how many steps Measure climbs the face, clamped to
    /// 2..96.
    /// </summary>
    public float maxRiseLengths = 2.0f;
    /// <summary>
    /// Above this height in icicle lengths, a hit whose normal leans more than 0.35 toward up ends
    /// the climb.
    /// </summary>
    public float slopedRiseLengths = 0.3f;
    /// <summary>
    /// Half-width of the triangular smoothing kernel, at least 1.
    /// </summary>
    public int smoothStations = 4;
    public int minRunStations = 6;
    /// <summary>
    /// In icicle lengths, this caps the inward steps Measure takes across the top surface, clamped
    /// to 1..64.
    /// </summary>
    public float topReachLengths = 0.7f;
    /// <summary>
    /// Minimum snow depth as a fraction of one field cell.
    /// </summary>
    public float minSnowCells = 0.1f;
    public float snowRebuildInterval = 0.15f;
    public string lastNote = "";

    /// <summary>
    /// Per-station profiles of nr rows (points, normals, arc length). They stay null until
    /// measured, and also when the measured path is under two points or has no length.
    /// </summary>
    Vector3[][] profP;
    Vector3[][] profN;
    float[][] profArc;
    /// <summary>
    /// Top-surface points found by Measure's second pass; SnowAbove reads snow depth under them.
    /// </summary>
    Vector3[][] bandP;
    bool[] measured;

    /// <summary>
    /// Parallel lists with one entry per station: position, unit outward direction, edge index, and
    /// distance along the edge.
    /// </summary>
    readonly List<Vector3> stPos = new List<Vector3>();
    readonly List<Vector3> stOut = new List<Vector3>();
    readonly List<int> stEdge = new List<int>();
    readonly List<float> stAlong = new List<float>();
    /// <summary>
    /// Starting at -1 forces the first EnsureStations and WantsRebuild checks to see a change.
    /// </summary>
    int stationBuilds = -1;
    float stationStep = -1f;
    int seenFieldVersion = -1;
    int seenSnowRebuilds = -1;
    int seenSettings = -1;
    /// <summary>
    /// Starts far in the past so the first throttle check passes.
    /// </summary>
    float lastSnowRebuild = -10f;

    const string KeyAmount = "smp.snow.ice.glaze";

    void Awake()
    {
        amount = Mathf.Clamp01(PlayerPrefs.GetFloat(KeyAmount, amount));
    }

    public void SetAmount(float v)
    {
        amount = Mathf.Clamp01(v);
        PlayerPrefs.SetFloat(KeyAmount, amount);
        settingsVersion++;
    }

    public bool WantsRebuild()
    {
        if (settingsVersion != seenSettings) return true;
        int fieldVersion = field != null ? field.version : -1;
        int snowRebuilds = meshBuilder != null ? meshBuilder.rebuilds : -1;
        if (fieldVersion == seenFieldVersion && snowRebuilds == seenSnowRebuilds) return false;
        // snow changes every paint stroke. With the glaze off there is nothing to throttle for.
        if (amount <= 0f)
        {
            // With the glaze off, snow changes are marked seen, so they stay quiet until a
            // settings change.
            seenFieldVersion = fieldVersion;
            seenSnowRebuilds = snowRebuilds;
            return false;
        }
        // Snow-driven rebuilds wait at least snowRebuildInterval seconds of unscaled time after
        // the last Append.
        return Time.unscaledTime - lastSnowRebuild >= snowRebuildInterval;
    }

    public void Append(IcicleBuilder ice, List<Vector3> verts, List<Vector2> uvs, List<int> tris)
    {
        // These are recorded before any early return, so a build that ends "off" or "no packed
        // snow" still clears the pending change.
        seenSettings = settingsVersion;
        seenFieldVersion = field != null ? field.version : -1;
        seenSnowRebuilds = meshBuilder != null ? meshBuilder.rebuilds : -1;
        lastSnowRebuild = Time.unscaledTime;
        glazedStations = 0;
        vertexCount = 0;
        triangleCount = 0;

        if (amount <= 0f || ice == null || finder == null || finder.root == null)
        {
            lastNote = "off";
            return;
        }
        // Reading the packed depth is a lookup into the mesh builder's own array.
        float[] packed = meshBuilder != null ? meshBuilder.packedDepth : null;
        // SnowAbove indexes packed as v*nx+u over the field grid, so the length must match. Band
        // points come from the finder's root and are placed using field.origin and axes, so both
        // roots must match.
        if (field == null || field.depth == null || packed == null || packed.Length != field.nx * field.ny
            || field.root != finder.root || (meshBuilder != null && !meshBuilder.showSnow))
        {
            lastNote = "no packed snow";
            return;
        }

        float size = Mathf.Max(1e-5f, finder.modelSize);
        float lmax = Mathf.Max(size * 0.002f, ice.LengthNow());
        float rmax = Mathf.Max(size * 0.0005f, ice.RadiusNow());
        // Stations are spaced at least 1.5 icicle radii apart. Example: size 1 and rmax 0.004 give
        // step = max(0.006, 0.0025) = 0.006.
        float step = Mathf.Max(rmax * 1.5f, size / 400f);
        EnsureStations(step);

        // The hash cell size equals reach, so the 3x3x3 neighbourhood around a station covers
        // every slot within reach.
        float reach = Mathf.Max(ice.SpacingNow() * 1.5f, step * 2f);
        Dictionary<Vector3Int, List<int>> buckets = new Dictionary<Vector3Int, List<int>>();
        for (int i = 0; i < ice.slotCount; i++)
        {
            // Dry slots never enter the hash, so they add nothing to any station.
            if (ice.SlotWater(i) <= 0f) continue;
            Vector3Int c = HashCell(ice.SlotPos(i), reach);
            List<int> list;
            if (!buckets.TryGetValue(c, out list)) { list = new List<int>(4); buckets[c] = list; }
            list.Add(i);
        }
        if (buckets.Count == 0)
        {
            lastNote = "no wet edges";
            return;
        }

        int n = stPos.Count;
        float[] instrength = new float[n];
        float[] inkg = new float[n];
        float falloff = rmax * 1.6f;
        float minSnow = field.cell * minSnowCells;
        for (int s = 0; s < n; s++)
        {
            float water = 0f;
            float bestKg = 0f;
            Vector3 p = stPos[s];
            Vector3Int c0 = HashCell(p, reach);
            for (int dx = -1; dx <= 1; dx++)
            for (int dy = -1; dy <= 1; dy++)
            for (int dz = -1; dz <= 1; dz++)
            {
                Vector3Int c = new Vector3Int(c0.x + dx, c0.y + dy, c0.z + dz);
                List<int> list;
                if (!buckets.TryGetValue(c, out list)) continue;
                for (int l = 0; l < list.Count; l++)
                {
                    int j = list[l];
                    float d = (ice.SlotPos(j) - p).magnitude;
                    if (d > reach) continue;
                    float w = ice.SlotWater(j);
                    // Water falls off linearly to zero at reach. Example: a slot with water 1 at d
                    // = reach/2 adds 0.5.
                    water += w * (1f - d / reach);
                    float t = d / falloff;
                    // The strongest single slot, Gaussian-weighted by distance over 1.6 icicle
                    // radii, drives the "nose" bulge later.
                    bestKg = Mathf.Max(bestKg, Mathf.Exp(-t * t) * Mathf.Clamp01(w));
                }
            }
            if (water <= 0f) continue;
            // Only wet stations are measured, and each only once, since Measure costs many
            // raycasts.
            if (!measured[s]) Measure(s, lmax, rmax, step);
            if (profP[s] == null) continue;
            // Only stations with enough snow above them get a band.
            float above = SnowAbove(s, packed);
            if (above < minSnow) continue;
            // The ramp eases in over 1.2 cells of depth past the minimum. Example: minSnow 0.1
            // cells and 0.7 cells of snow give (0.6/1.2) = 0.5, which smoothsteps to 0.5.
            float ramp = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((above - minSnow) / Mathf.Max(1e-6f, field.cell * 1.2f)));
            // Saturating curve: water 1 gives about 0.59, and large water approaches 1.
            instrength[s] = (1f - Mathf.Exp(-0.9f * water)) * ramp;
            inkg[s] = bestKg;
        }

        float[] strength = new float[n];
        int half = Mathf.Max(1, smoothStations);
        for (int s = 0; s < n; s++)
        {
            float wsum = 0f, ksum = 0f;
            for (int o = -half; o <= half; o++)
            {
                int q = s + o;
                float w = half + 1 - Mathf.Abs(o);
                // ksum also counts weights for out-of-range or other-edge neighbours, so stations
                // near edge ends are damped. With half 4, ksum is 5+2*(4+3+2+1) = 25.
                ksum += w;
                if (q < 0 || q >= n || stEdge[q] != stEdge[s]) continue;
                wsum += instrength[q] * w;
            }
            strength[s] = ksum > 0f ? wsum / ksum : 0f;
        }
        // Any run of glazed stations on one edge shorter than minRunStations is zeroed, which
        // removes isolated specks.
        for (int s = 0; s < n;)
        {
            if (strength[s] <= 0.001f) { s++; continue; }
            int e2 = s;
            while (e2 + 1 < n && stEdge[e2 + 1] == stEdge[s] && strength[e2 + 1] > 0.001f) e2++;
            if (e2 - s + 1 < minRunStations)
                for (int q = s; q <= e2; q++) strength[q] = 0f;
            s = e2 + 1;
        }

        // Band thickness grows with amount, from 0.8 to 2.6 icicle radii.
        float baseR = rmax * Mathf.Lerp(0.8f, 2.6f, amount);
        float overhang = baseR * 0.2f;
        float drape = Mathf.Max(1e-5f, lmax * 0.5f);
        // Noise is sampled at a scale of three station steps per lattice unit.
        float ny = Mathf.Max(1e-5f, step * 3f);
        int nr = Mathf.Max(4, rows);
        int baseV = verts.Count;
        int baseT = tris.Count;

        int[] prevIdx = null;
        int prev = -1;
        for (int s = 0; s < n; s++)
        {
            bool active;
            if (profP[s] != null)
            {
                bool east = strength[s] > 0.001f;
                bool betweenEastAndThis = s > 0 && stEdge[s - 1] == stEdge[s] && strength[s - 1] > 0.001f;
                bool betweenThisAndWest = s < n - 1 && stEdge[s + 1] == stEdge[s] && strength[s + 1] > 0.001f;
                // Unglazed neighbours of glazed stations on the same edge also get a ring. With
                // strength 0 their offset is just -overhang, so strips taper down to the surface
                // at their ends.
                active = east || betweenEastAndThis || betweenThisAndWest;
            }
            else active = false;
            if (!active)
            {
                prevIdx = null; prev = -1;
                continue;
            }
            if (strength[s] > 0.001f) glazedStations++;
            // idx[0] is the low "rock" vertex under the station, and idx[1..nr] hold the profile
            // rows.
            int[] idx = new int[nr + 1];
            Vector3[] p = profP[s], nv = profN[s];
            float[] arc = profArc[s];
            Vector3 outward = stOut[s];
            float topOffset = 0f;
            for (int r = 0; r < nr; r++)
            {
                float t = r / (float)(nr - 1);
                // Thickness tapers from 1 to 0.4 up the profile and fades to zero over its last
                // 30%.
                float shape = Mathf.Lerp(1f, 0.4f, t) * (1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - 0.7f) / 0.3f)));
                // Hollows vary thickness by ±35% with position.
                float hollow = 1f + (Noise3(p[r] / ny, 17) - 0.5f) * 0.7f;
                float nose = inkg[s] * (1f - t) * 0.9f;
                float d = baseR * strength[s] * (shape * hollow + nose) - overhang;
                if (r == 0) topOffset = d;
                idx[r + 1] = verts.Count;
                verts.Add(p[r] + nv[r] * d);
                uvs.Add(new Vector2(stAlong[s] / drape, arc[r] / drape));
            }
            float rock = Mathf.Max(0f, topOffset);
            idx[0] = verts.Count;
            // The rock vertex sits below the station by 0.9 of the first row's thickness plus 0.1
            // radius, slightly outward, closing the band's lower lip.
            verts.Add(stPos[s] - finder.up * (rock * 0.9f + rmax * 0.1f) + outward * (rock * 0.35f) - outward * overhang);
            uvs.Add(new Vector2(stAlong[s] / drape, -rock / drape));
            // Only consecutive stations on the same edge are stitched, so gaps and edge changes
            // break the strip.
            if (prevIdx != null && prev == s - 1 && stEdge[prev] == stEdge[s])
            {
                for (int r = 0; r < nr; r++)
                {
                    Vector3 hint = profN[s][Mathf.Max(0, r - 1)] + profN[prev][Mathf.Max(0, r - 1)];
                    // The bottom quad faces outward and down; the others face the averaged surface
                    // normals of the two stations.
                    if (r == 0) hint = outward - finder.up * 0.5f;
                    AddFacing(prevIdx[r], idx[r], prevIdx[r + 1], hint, verts, tris);
                    AddFacing(idx[r], idx[r + 1], prevIdx[r + 1], hint, verts, tris);
                }
            }
            prevIdx = idx; prev = s;
        }

        vertexCount = verts.Count - baseV;
        triangleCount = (tris.Count - baseT) / 3;
        lastNote = glazedStations > 0 ? "glazed " + glazedStations + " stations" : "no snow above the wet edges";
    }

    void EnsureStations(float step)
    {
        // The 1% tolerance keeps tiny step changes from discarding all measured profiles.
        if (stationBuilds == finder.builds && Mathf.Abs(stationStep - step) <= step * 0.01f) return;
        stationBuilds = finder.builds;
        stationStep = step;
        stPos.Clear(); stOut.Clear(); stEdge.Clear(); stAlong.Clear();
        for (int e = 0; e < finder.edgeA.Count; e++)
        {
            Vector3 a = finder.edgeA[e], b = finder.edgeB[e];
            float len = (b - a).magnitude;
            Vector3 outw = e < finder.edgeOut.Count ? finder.edgeOut[e] : Vector3.zero;
            // Zero-length edges and edges without an outward direction produce no stations.
            if (len < 1e-6f || outw.sqrMagnitude < 1e-10f) continue;
            outw.Normalize();
            // Both endpoints are always included. Example: length 0.05 and step 0.006 give
            // ceil(8.33)+1 = 10 stations. Shared corners are duplicated per edge.
            int count = Mathf.Max(2, Mathf.CeilToInt(len / step) + 1);
            for (int i = 0; i < count; i++)
            {
                float t = i / (float)(count - 1);
                stPos.Add(Vector3.Lerp(a, b, t));
                stOut.Add(outw);
                stEdge.Add(e);
                stAlong.Add(t * len);
            }
        }
        stationCount = stPos.Count;
        // All per-station caches are reallocated, so every station is measured again on demand.
        profP = new Vector3[stationCount][];
        profN = new Vector3[stationCount][];
        profArc = new float[stationCount][];
        bandP = new Vector3[stationCount][];
        measured = new bool[stationCount];
        measuredCount = 0;
    }

    void Measure(int s, float lmax, float baseR, float step)
    {
        // The station is marked before casting, so one that yields no profile is never retried
        // until stations are rebuilt.
        measured[s] = true;
        measuredCount++;
        Vector3 up = finder.up.normalized;
        Vector3 p = stPos[s];
        Vector3 outw = stOut[s];
        float hstep = step * 0.75f;
        float reach = step * 4f + baseR * 4f;
        int maxSteps = Mathf.Clamp(Mathf.CeilToInt(lmax * maxRiseLengths / hstep), 2, 96);
        int maxOverhang = Mathf.Clamp(Mathf.CeilToInt(lmax * topReachLengths / hstep), 1, 64);

        var path = new List<Vector3>();
        var pnorm = new List<Vector3>();
        float along = 0f;
        for (int i = 0; i < maxSteps; i++)
        {
            float h = (i + 0.15f) * hstep;
            // Each ray starts reach outside the face and is cast inward up to 2.5 reach.
            Vector3 start = p + up * h + outw * reach;
            Vector3 hit, hn;
            if (!Cast(start, -outw, reach * 2.5f, out hit, out hn)) break;
            // The climb stops on near-horizontal tops, on faces not facing outward, or on sloped
            // faces beyond slopedRiseLengths.
            if (Vector3.Dot(hn, up) > 0.75f) break;
            if (Vector3.Dot(hn, outw) < 0.1f) break;
            if (Vector3.Dot(hn, up) > 0.35f && h > lmax * slopedRiseLengths) break;
            // a is how far the hit lies inward of the station along outw; a jump of more than 1.8
            // half-steps between rows ends the path.
            float a = Vector3.Dot(p - hit, outw);
            if (path.Count > 0 && a - along > hstep * 1.8f) break;
            if (path.Count == 0 && Mathf.Abs(a) > reach) break;
            along = a;
            path.Add(hit);
            pnorm.Add(hn);
        }

        Vector3 tip = path.Count > 0 ? path[path.Count - 1] : p;
        float elev = Vector3.Dot(tip, up);
        var band = new List<Vector3>();
        // Second pass: from the tip, step inward and cast down, following the top surface while
        // each height change stays within 2.5 half-steps.
        for (int i = 1; i <= maxOverhang; i++)
        {
            Vector3 start = tip - outw * (i * hstep) + up * reach;
            Vector3 hit, hn;
            if (!Cast(start, -up, reach * 3f, out hit, out hn)) break;
            if (Vector3.Dot(hn, up) < 0.3f) break;
            float e = Vector3.Dot(hit, up);
            if (Mathf.Abs(e - elev) > hstep * 2.5f) break;
            elev = e;
            path.Add(hit);
            pnorm.Add(hn);
            band.Add(hit);
        }
        // Without a top surface, the tip alone is used for the snow lookup.
        if (band.Count == 0) band.Add(tip);
        bandP[s] = band.ToArray();
        if (path.Count < 2) return;

        // One profile row per step of arc length, linearly interpolated between hits.
        int nr = Mathf.Max(4, rows);
        float[] cum = new float[path.Count];
        for (int i = 1; i < path.Count; i++) cum[i] = cum[i - 1] + (path[i] - path[i - 1]).magnitude;
        float total = cum[path.Count - 1];
        if (total < 1e-6f) return;
        var pp = new Vector3[nr];
        var pn = new Vector3[nr];
        var pa = new float[nr];
        int seg = 0;
        for (int r = 0; r < nr; r++)
        {
            // Rows are evenly spaced in arc length from 0 to total.
            float target = total * r / (nr - 1);
            while (seg < path.Count - 2 && cum[seg + 1] < target) seg++;
            float span = Mathf.Max(1e-9f, cum[seg + 1] - cum[seg]);
            float f = Mathf.Clamp01((target - cum[seg]) / span);
            pp[r] = Vector3.Lerp(path[seg], path[seg + 1], f);
            Vector3 nn = Vector3.Lerp(pnorm[seg], pnorm[seg + 1], f);
            // A degenerate normal average falls back to the outward direction.
            pn[r] = nn.sqrMagnitude > 1e-12f ? nn.normalized : outw;
            pa[r] = target;
        }
        profP[s] = pp;
        profN[s] = pn;
        profArc[s] = pa;
    }

    // The highest snow surface over the station's overhang span.
    float SnowAbove(int s, float[] snow)
    {
        Vector3[] band = bandP[s];
        if (band == null) return 0f;
        float top = 0f;
        int nx = field.nx, ny = field.ny;
        float inv = 1f / Mathf.Max(1e-9f, field.cell);
        for (int i = 0; i < band.Length; i++)
        {
            Vector3 q = band[i] - field.origin;
            int cu = Mathf.FloorToInt(Vector3.Dot(q, field.axisU) * inv);
            int cv = Mathf.FloorToInt(Vector3.Dot(q, field.axisV) * inv);
            // Each band point checks its floor cell and the three cells at +u and +v, taking the
            // deepest.
            for (int dv = 0; dv <= 1; dv++)
            for (int du = 0; du <= 1; du++)
            {
                int u = cu + du, v = cv + dv;
                if (u < 0 || v < 0 || u >= nx || v >= ny) continue;
                float d = snow[v * nx + u];
                if (d > top) top = d;
            }
        }
        return top;
    }

    // Start and direction are in the root's local space, and the returned hit and normal are too.
    // Only hits on colliders under the root count.
    bool Cast(Vector3 localStart, Vector3 localDir, float reachLocal, out Vector3 localHit, out Vector3 localNormal)
    {
        localHit = Vector3.zero; localNormal = Vector3.zero;
        Transform root = finder.root;
        if (root == null) return false;
        raycasts++;
        Vector3 wdir = root.TransformDirection(localDir);
        // Converts the local reach into a world distance along the cast direction, so scaled roots
        // cast the right length.
        float scale = Mathf.Max(1e-6f, root.TransformVector(localDir.normalized).magnitude);
        Ray ray = new Ray(root.TransformPoint(localStart), wdir.normalized);
        RaycastHit hit;
        int mask = OrientationGizmo.PaintRaycastMask();
        bool ok = paintEngine != null ? paintEngine.PaintRaycast(ray, reachLocal * scale, mask, out hit) : Physics.Raycast(ray, out hit, reachLocal * scale, mask);
        // Hits on colliders outside the root's hierarchy are treated as misses.
        if (!ok || hit.collider == null || !hit.collider.transform.IsChildOf(root)) return false;
        localHit = root.InverseTransformPoint(hit.point);
        localNormal = root.InverseTransformDirection(hit.normal).normalized;
        return true;
    }

    static Vector3Int HashCell(Vector3 p, float cell)
    {
        // Floors each coordinate so negative positions map to negative cells consistently.
        return new Vector3Int(Mathf.FloorToInt(p.x / cell), Mathf.FloorToInt(p.y / cell), Mathf.FloorToInt(p.z / cell));
    }

    // Adds one triangle, wound so that its normal faces the hint.
    static void AddFacing(int i0, int i1, int i2, Vector3 hint, List<Vector3> verts, List<int> tris)
    {
        // The cross product's sign relative to the hint picks the winding order.
        Vector3 n = Vector3.Cross(verts[i1] - verts[i0], verts[i2] - verts[i0]);
        tris.Add(i0);
        if (Vector3.Dot(n, hint) >= 0f) { tris.Add(i1); tris.Add(i2); }
        else { tris.Add(i2); tris.Add(i1); }
    }

    static float Hash01(int k, int salt)
    {
        unchecked
        {
            int x = k * 374761393 + salt * 668265263;
            int h = (x ^ ((int)((uint)x >> 13))) * 1274126177;
            // Keeps 24 hash bits and divides by 2^24-1, giving a value in [0,1].
            return (float)(((uint)(h ^ ((int)((uint)h >> 16))) & 0xFFFFFF)) / 16777215f;
        }
    }

    static float Noise3(Vector3 p, int sd)
    {
        int x = Mathf.FloorToInt(p.x), y = Mathf.FloorToInt(p.y), z = Mathf.FloorToInt(p.z);
        float fx = p.x - x, fy = p.y - y, fz = p.z - z;
        // Smoothstep fade of each fraction makes the trilinear blend continuous in slope at
        // lattice points.
        fx = fx * fx * (3f - 2f * fx);
        fy = fy * fy * (3f - 2f * fy);
        fz = fz * fz * (3f - 2f * fz);
        float a = Mathf.Lerp(Lat(x, y, z, sd), Lat(x + 1, y, z, sd), fx);
        float b = Mathf.Lerp(Lat(x, y + 1, z, sd), Lat(x + 1, y + 1, z, sd), fx);
        float c = Mathf.Lerp(Lat(x, y, z + 1, sd), Lat(x + 1, y, z + 1, sd), fx);
        float d = Mathf.Lerp(Lat(x, y + 1, z + 1, sd), Lat(x + 1, y + 1, z + 1, sd), fx);
        return Mathf.Lerp(Mathf.Lerp(a, b, fy), Mathf.Lerp(c, d, fy), fz);
    }

    /// <summary>
    /// Value at an integer lattice corner, salted by sd.
    /// </summary>
    static float Lat(int x, int y, int z, int sd) { return Hash01(x * 73856093 ^ y * 19349663 ^ z * 83492791, sd); }
}
