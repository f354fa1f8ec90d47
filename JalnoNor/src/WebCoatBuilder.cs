using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Turns a web's coat cells into tube submeshes: every thread of the spin is sampled at half a
/// cell, samples whose cell holds enough coat are gathered into runs, and each run becomes one
/// closed tube around the thread's centreline.
///
/// The tube grows with the cell's build, is lifted a little toward world up, and takes the
/// cell's colour through WebCoatLut's palette UVs, so one mesh carries every colour.
/// </summary>
public static class WebCoatBuilder
{
    public const int Sides = 4;

    /// <summary>A cell holding less than this much is skipped: a web dusted with dust stays a web.</summary>
    public static float minAmount = 0.03f;

    /// <summary>Extra coat radius, in silk radii, at full build.</summary>
    public static float maxBuildRadii = 2.6f;

    /// <summary>Radius factor at amount 1, build 0: barely fatter than the silk itself,
    /// which is how a dusted web is still a web.</summary>
    public static float skinRadii = 0.3f;

    // reusable scratch (edit-time, one thread)
    static readonly List<Vector3> pts = new();
    static readonly List<Vector3> runPos = new();
    static readonly List<float> runRad = new();
    static readonly List<Color> runCol = new();

    /// <summary>
    /// Emits the coat for one spin into buf[submesh] and returns the triangle count.
    /// scale is the root's lossy scale, as in the tube.
    /// </summary>
    public static int Build(TubeMeshBuffer buf, int submesh, WebSpinResult spin, SpiderWebData d,
        Matrix4x4 w2l, float scale, Color silk)
    {
        if (buf == null || spin == null || d == null || d.coat == null || d.coat.IsEmpty) return 0;

        var coat = d.coat;
        float sampleLocal = coat.cellSize * 0.5f;
        if (sampleLocal <= 1e-9f) return 0;

        // world up in web-local space; the coat is lifted toward it.
        Vector3 glocal = w2l.MultiplyVector(Vector3.up);
        // A degenerate transform falls back to local up so the lift direction is always a unit
        // vector or up.
        glocal = glocal.sqrMagnitude > 1e-12f ? glocal.normalized : Vector3.up;

        int tris = 0;
        for (int ti = 0; ti < spin.threads.Count; ti++)
        {
            var th = spin.threads[ti];
            if (th.Count < 2) continue;

            // Silk radius is converted to web-local units and kept above zero so the tube never
            // collapses.
            float silkR = Mathf.Max(1e-7f, th.radius / Mathf.Max(1e-9f, scale));

            // the thread in web-local space, sampled at half a cell.
            pts.Clear();
            Vector3 prev = w2l.MultiplyPoint3x4(th.pos[0]);
            pts.Add(prev);
            for (int i = 1; i < th.Count; i++)
            {
                Vector3 b = w2l.MultiplyPoint3x4(th.pos[i]);
                Vector3 seg = b - prev;
                int steps = Mathf.Clamp(Mathf.CeilToInt(seg.magnitude / sampleLocal), 1, 4096);
                for (int k = 1; k <= steps; k++) pts.Add(Vector3.Lerp(prev, b, k / (float)steps));
                prev = b;
            }

            runPos.Clear();
            runRad.Clear();
            runCol.Clear();

            for (int i = 0; i < pts.Count; i++)
            {
                var cell = coat.At(pts[i]);
                // Any bare or too-thin sample ends the current run, so one thread can yield
                // several separate tubes.
                if (cell == null || cell.amount < minAmount)
                {
                    tris += EmitRun(buf, submesh, silkR);
                    runPos.Clear();
                    runRad.Clear();
                    runCol.Clear();
                    continue;
                }

                // threads running across up carry more build than those running along it.
                Vector3 tgn = Tangent(i);
                float perp = 1f - Mathf.Abs(Vector3.Dot(tgn, glocal));
                // A thread running straight up carries a quarter of the build of one lying across
                // it.
                float shape = 0.25f + 0.75f * perp;

                // a thin per-cell noise so a dusted/snowed web is not a uniform tint
                float varyA = 0.6f + 0.8f * Hash01(coat.KeyOf(pts[i]));
                float carry = Mathf.SmoothStep(0f, 1f, cell.amount);
                float grow = silkR * (skinRadii + maxBuildRadii * cell.build * shape * varyA)
                    * Mathf.Lerp(0.5f, 1f, carry);

                // lift toward up, projected off the tangent; the radius grows by the full
                // amount, so the tube still holds the thread.
                Vector3 glTan = glocal - tgn * Vector3.Dot(glocal, tgn);
                glTan = glTan.sqrMagnitude > 1e-8f ? glTan.normalized : Vector3.zero;
                // The centre lifts by 0.65 of the growth while the radius grows by all of it, so
                // the thread stays inside the tube.
                runPos.Add(pts[i] + glTan * (grow * 0.65f));
                runRad.Add(silkR + grow);
                runCol.Add(Color.Lerp(silk, cell.color, carry));
            }
            tris += EmitRun(buf, submesh, silkR);
            runPos.Clear();
            runRad.Clear();
            runCol.Clear();
        }
        return tris;
    }

    static Vector3 Tangent(int i)
    {
        Vector3 t;
        if (i == 0) t = pts[1] - pts[0];
        else if ((i == pts.Count - 1)) t = pts[i] - pts[i - 1];
        else t = pts[i + 1] - pts[i - 1];
        return t.sqrMagnitude > 1e-16f ? t.normalized : Vector3.forward;
    }

    /// <summary>One continuous run as one tube. The end rings shrink back to just over the
    /// silk radius and their neighbours part of the way, so a run tapers into the silk. A ring
    /// is shared with the previous segment while the palette colour stays the same.</summary>
    static int EmitRun(TubeMeshBuffer buf, int submesh, float silkR)
    {
        int n = runPos.Count;
        // A single sample cannot make a segment, so a one-sample run emits nothing.
        if (n < 2) return 0;

        runRad[0] = silkR * 1.05f;
        runRad[n - 1] = silkR * 1.05f;
        // Neighbour tapering needs at least four rings, otherwise it would overwrite the end
        // rings.
        if (n > 3)
        {
            runRad[1] = Mathf.Lerp(silkR, runRad[1], 0.6f);
            runRad[n - 2] = Mathf.Lerp(silkR, runRad[n - 2], 0.6f);
        }

        int tris = 0;
        int s0 = -1;
        int l0 = -1;
        for (int i = 0; i < n - 1; i++)
        {
            Color c = Color.Lerp(runCol[i], runCol[i + 1], 0.5f);
            int lv = WebCoatLut.Id(c);
            Vector2 uv = WebCoatLut.UV(c);

            // The previous end ring is reused only while the palette id matches; a colour change
            // starts a new ring so UVs do not blend across it.
            int s = s0 >= 0 && lv == l0 ? s0 : Ring(buf, i, uv);
            int e = Ring(buf, i + 1, uv);
            for (int k = 0; k < Sides; k++)
            {
                int a = (k + 1) % Sides;
                buf.Tri(submesh, s + k, s + a, e + k);
                buf.Tri(submesh, s + a, e + a, e + k);
                tris += 2;
            }
            s0 = e;
            l0 = lv;
        }
        return tris;
    }

    /// <summary>One 4-sided ring around the run at sample i (the brush UV is constant per
    /// ring). Returns the index of its first vertex.</summary>
    static int Ring(TubeMeshBuffer buf, int i, Vector2 uv)
    {
        int n = runPos.Count;
        Vector3 t = i == 0 ? runPos[1] - runPos[0]
            : i == n - 1 ? runPos[n - 1] - runPos[n - 2]
            : runPos[i + 1] - runPos[i - 1];
        t = t.sqrMagnitude > 1e-16f ? t.normalized : Vector3.forward;
        Vector3 u = TubeSweep.AnyPerpendicular(t);
        Vector3 v = Vector3.Cross(t, u).normalized;

        int start = buf.VertexCount;
        float rr = runRad[i];
        for (int k = 0; k < Sides; k++)
        {
            float ang = Mathf.PI * 2f * k / Sides;
            Vector3 dir = Mathf.Cos(ang) * u + Mathf.Sin(ang) * v;
            buf.Add(runPos[i] + dir * rr, dir, uv);
        }
        return start;
    }

    /// <summary>Stable 0..1 hash of a cell key, so per-cell variation does not flicker.</summary>
    static float Hash01(long key)
    {
        unchecked
        {
            // The multiply and xor-shift steps spread nearby keys apart; the low 24 bits become
            // the 0..1 value.
            ulong a = (ulong)key * 0x9E3779B97F4A7C15UL;
            a = (a ^ (a >> 31)) * 0xBF58476D1CE4E5B9UL;
            return ((a ^ (a >> 29)) & 0xFFFFFF) / 16777215f;
        }
    }
}
