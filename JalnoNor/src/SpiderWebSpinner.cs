/*
 * Turns a web's saved dots into thread and sheet geometry that fits the model. Spin converts each
 * dot from model-local to world space, scales thread thickness by the size that ModelSize reports,
 * and passes the input to the orb, tangle or strand builder chosen by kind. It then runs
 * ClipToModel so that threads and sheets do not pass through the model, and copies the timing and
 * the count of surface rays onto the result.
 */
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

public static class SpiderWebSpinner
{
    /// <summary>
    /// How many thread radii an anchored dot is lifted off the surface along its normal.
    /// </summary>
    public static float anchorLiftRadii = 6f;

    /// <summary>
    /// Returns the largest side of the combined world bounds of the model's renderers, leaving out
    /// renderers tagged as web mesh, vine mesh or paint-excluded. With no such renderer it falls
    /// back to HairFlowSnapshot.ModelSize, and a zero-size box gives 1.
    /// </summary>
    public static float ModelSize(Transform root)
    {
        if (root == null) return 1f;
        Renderer[] rs = root.GetComponentsInChildren<Renderer>();
        bool any = false; Bounds b = new Bounds();
        for (int i = 0; i < rs.Length; i++)
        {
            Renderer r = rs[i];
            if (r == null) continue;
            if (r.GetComponent<WebMeshTag>() != null) continue;
            if (r.GetComponent<VineMeshTag>() != null) continue;
            if (r.GetComponent<PaintSurfaceExclude>() != null) continue;
            if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds);
        }
        if (!any) return Mathf.Max(0.0001f, HairFlowSnapshot.ModelSize(root));
        float extent = Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z));
        return extent > 1e-5f ? extent : 1f;
    }

    public static WebSpinResult Spin(SpiderWebData d, Transform root, int raycastMask, SubmeshVisibilityController vis)
    {
        var res = new WebSpinResult();
        var sw = Stopwatch.StartNew();
        if (d == null || root == null) { res.problem = "no model"; return res; }
        if (d.Count < d.MinDots) { res.problem = "needs " + d.MinDots + (d.MinDots == 1 ? " dot" : " dots"); return res; }

        var inp = new WebSpinInput();
        inp.data = d;
        inp.modelSize = Mathf.Max(0.0001f, ModelSize(root));
        inp.surface = new VineSurface(raycastMask, vis);
        inp.rng = new VineNoise(d.seed);
        // Thickness is a fraction of model size. A setting of 0.002 on a model 2 units across
        // gives 0.002*2*0.5 = 0.002 world units; the setting is first clamped to 0.00005..0.02.
        inp.thickness = Mathf.Max(0.000001f, Mathf.Clamp(d.thickness, 0.00005f, 0.02f) * inp.modelSize * 0.5f);
        inp.down = Vector3.down;
        inp.hubOffsetWorld = root.TransformVector(d.hubOffset);
        res.thickness = inp.thickness;

        d.dots.Pad();
        for (int i = 0; i < d.Count; i++)
        {
            Vector3 n = root.TransformDirection(i < d.dots.normals.Count ? d.dots.normals[i] : Vector3.up);
            n = n.sqrMagnitude > 1e-12f ? n.normalized : Vector3.up;
            bool floating = d.dots.IsFloating(i);
            Vector3 a = NotesProjection.ModelLocalToWorld(root, d.dots.points[i]);
            // With the default of 6 radii and that 0.002 thickness, anchored dots are lifted 0.012
            // along their normal; floating dots stay where they are.
            if (!floating) a = a + n * (inp.thickness * anchorLiftRadii);
            inp.anchors.Add(a);
            inp.anchorNormals.Add(n);
            inp.anchorFloating.Add(floating);
        }

        switch (d.kind)
        {
            case 1: SpiderWebTangle.Spin(inp, res); break;
            case 2: SpiderWebStrand.Spin(inp, res); break;
            default: SpiderWebOrb.Spin(inp, res); break;
        }

        // Clipping, and droplets for orb webs, run only when the builder reported no problem.
        if (string.IsNullOrEmpty(res.problem))
        {
            ClipToModel(inp, res);
            if (d.kind == 0) SpiderWebOrb.AddDroplets(inp, res);
        }
        res.rays = inp.surface.rays;
        res.ms = (float)sw.Elapsed.TotalMilliseconds;
        return res;
    }

    /// <summary>
    /// Cuts each thread wherever a segment passes through the model, splitting it into pieces that
    /// stop nudge short of the surface. It also removes any sheet triangle that has a blocked edge.
    /// </summary>
    public static void ClipToModel(WebSpinInput inp, WebSpinResult res)
    {
        if (inp.surface == null) return;
        float nudge = inp.thickness * 1.5f;
        var outThreads = new List<WebThread>(res.threads.Count + 16);
        for (int t = 0; t < res.threads.Count; t++)
        {
            WebThread th = res.threads[t];
            if (th.Count < 2) continue;
            var cur = new WebThread(th.role, th.radius);
            cur.pos.Add(th.pos[0]);
            for (int s = 1; s < th.Count; s++)
            {
                Vector3 a = th.pos[s - 1], b = th.pos[s];
                Vector3 ab = b - a; float L = ab.magnitude;
                if (L < 1e-8f) continue;
                Vector3 dir = ab / L;
                RaycastHit h;
                // The cast starts a little past a, so the surface the segment starts on is not
                // hit. For L 0.1 and thickness 0.002, nudge is 0.003, edge is 0.003, and the cast
                // covers 0.097.
                float edge = Mathf.Min(L * 0.45f, nudge);
                bool hit = inp.surface.Cast(a + dir * edge, dir, L - edge, out h);
                if (!hit) { cur.pos.Add(b); continue; }
                Vector3 cut = h.point - dir * nudge;
                // The piece ends nudge before the hit. A cut within half a nudge of a is left out,
                // and a piece with fewer than two points is dropped.
                if ((cut - a).sqrMagnitude > nudge * nudge * 0.25f) cur.pos.Add(cut);
                if (cur.Count >= 2) outThreads.Add(cur);
                cur = new WebThread(th.role, th.radius);

                RaycastHit q;
                // Casting back from b finds where the segment leaves the model, so the next piece
                // starts just outside it. The piece starts at b instead if that spot is too close
                // to b or nothing is found.
                bool hitEnd = inp.surface.Cast(b, -dir, L - edge, out q);
                if (hitEnd)
                {
                    Vector3 cb = q.point + dir * nudge;
                    if ((b - cb).sqrMagnitude > nudge * nudge * 0.25f)
                    {
                        cur.pos.Add(cb);
                        cur.pos.Add(b);
                    }
                    else cur.pos.Add(b);
                }
                else cur.pos.Add(b);
            }
            if (cur.Count >= 2) outThreads.Add(cur);
        }
        res.threads = outThreads;

        if (res.sheets.Count > 0)
        {
            var outSheets = new List<WebSheet>(res.sheets.Count);
            for (int i = 0; i < res.sheets.Count; i++)
            {
                WebSheet s = res.sheets[i];
                if (Blocked(inp, s.a, s.b) || Blocked(inp, s.b, s.c) || Blocked(inp, s.c, s.a)) continue;
                outSheets.Add(s);
            }
            res.sheets = outSheets;
        }
    }

    /// <summary>
    /// Tests a sheet edge with both ends trimmed by the smaller of 30% of its length and two thread
    /// radii, so touching the surface at the corners does not count as blocked.
    /// </summary>
    static bool Blocked(WebSpinInput inp, Vector3 a, Vector3 b)
    {
        Vector3 d = b - a; float L = d.magnitude;
        if (L < 1e-8f) return false;
        RaycastHit h;
        float edge = Mathf.Min(L * 0.3f, inp.thickness * 2f);
        return inp.surface.Cast(a + d / L * edge, d / L, L - edge * 2f, out h);
    }
}
