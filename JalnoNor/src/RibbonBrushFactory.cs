using UnityEngine;

/// <summary>Builds the default Ribbon brushes: strips of mask, height and PBR maps drawn in code.
/// Each one is a drop-in for what a track does to a surface: a weld bead, stitches, a panel line,
/// a cable, a row of rivets, a zip tape.
/// Conventions per this file: height 0.5 is the surface level and more reads as proud, the mask
/// is full opacity for the drawn amount, and the default amounts are dialled so the lit shape
/// stays clearly visible after every layer contributes its share.</summary>
public static class RibbonBrushFactory
{
    /// <summary>
    /// x runs from 0 to aspect along the strip, so a unit of x equals the strip's height; v runs
    /// from 0 to 1 across it.
    /// </summary>
    public delegate void Texel(float x, float v, float aspect, out float height, out float mask,
                               out float rough, out float metal, out float ao);

    public const string PbrControlsName = "PBR Controls";

    public static void BuildAll(RibbonBrushLibrary lib)
    {
        if (lib == null) return;

        // "-" stays first, it is the shape-only choice and no other ribbon joins it.
        AddPbrControls(lib);

        // The arguments after the painter are: rough, metal, ao maps; start and end offsets; world
        // width; height amount; normal strength.
        Add(lib, "Weld Bead", 512, 128, WeldBead, true, false, false, 0f, 1f, 0.03f, 0.55f, 1.2f);
        Add(lib, "Stitches", 256, 128, Stitches, false, false, false, 0f, 1f, 0.02f, 0.40f, 1.2f);
        Add(lib, "Panel Line", 64, 64, PanelLine, false, false, true, 0f, 1f, 0.015f, 0.50f, 1.4f);
        Add(lib, "Cable", 256, 128, Cable, true, false, false, 0f, 1f, 0.03f, 0.60f, 1.2f);
        Add(lib, "Rivet Row", 128, 128, RivetRow, true, true, false, 0f, 1f, 0.025f, 0.50f, 1.2f);
        // An end offset of 0.75 marks the last quarter as the end cap, where the slider is drawn,
        // which also stops the normal from wrapping.
        Add(lib, "Zipper", 512, 128, Zipper, true, true, false, 0f, 0.75f, 0.04f, 0.45f, 1.2f);
    }

    private static void Add(RibbonBrushLibrary lib, string name, int w, int h, Texel fn,
                            bool withRough, bool withMetal, bool withAo,
                            float start, float end, float width, float heightAmount, float normalStrength)
    {
        GameObject go = new GameObject("RibbonBrush " + name);
        go.transform.SetParent(lib.transform, false);
        RibbonBrush b = go.AddComponent<RibbonBrush>();
        b.brushName = name;
        b.builtIn = true;
        b.startOffset = start;
        b.endOffset = end;
        b.defaultWidth = width;
        b.heightAmount = heightAmount;
        b.normalFromHeightStrength = normalStrength;
        // Every brush is marked tileable, but a brush with caps still does not wrap in
        // BuildNormalFromHeight.
        b.tileable = true;

        Color32[] height = new Color32[w * h];
        Color32[] mask = new Color32[w * h];
        Color32[] rough = withRough ? new Color32[w * h] : null;
        Color32[] metal = withMetal ? new Color32[w * h] : null;
        Color32[] ao = withAo ? new Color32[w * h] : null;
        // Example: 512 by 128 gives aspect 4, so the painter sees x from 0 to 4 with a unit square
        // of pixels.
        float aspect = (float)w / h;
        for (int y = 0; y < h; y++)
        {
            // Pixel centres are sampled, so neither edge lands exactly on 0 or 1.
            float v = (y + 0.5f) / h;
            for (int x = 0; x < w; x++)
            {
                float u = (x + 0.5f) / w;
                float hh, mm, rr, mt, ao01;
                fn(u * aspect, v, aspect, out hh, out mm, out rr, out mt, out ao01);
                int i = y * w + x;
                height[i] = Gray(hh, 1f);
                mask[i] = Gray(mm, 1f);
                if (rough != null) rough[i] = Gray(rr, 1f);
                if (metal != null) metal[i] = Gray(mt, 1f);
                if (ao != null) ao[i] = Gray(ao01, 1f);
            }
        }

        b.heightTex = RibbonBrush.MakeStrip(w, h, height, true, name + "_height");
        b.maskTex = RibbonBrush.MakeStrip(w, h, mask, true, name + "_mask");
        if (rough != null) b.roughTex = RibbonBrush.MakeStrip(w, h, rough, true, name + "_rough");
        if (metal != null) b.metalTex = RibbonBrush.MakeStrip(w, h, metal, true, name + "_metal");
        if (ao != null) b.aoTex = RibbonBrush.MakeStrip(w, h, ao, true, name + "_ao");
        // This runs after the height map is set; without that map no normal would be built.
        b.BuildNormalFromHeight();
        lib.brushes.Add(b);
    }

    private static void AddPbrControls(RibbonBrushLibrary lib)
    {
        GameObject go = new GameObject("RibbonBrush " + PbrControlsName);
        go.transform.SetParent(lib.transform, false);
        RibbonBrush b = go.AddComponent<RibbonBrush>();
        b.brushName = PbrControlsName;
        b.builtIn = true;
        b.pbrControls = true;
        b.defaultWidth = 0.02f;
        // With no maps but a flat height and a full mask, this brush leaves the material alone and
        // only the track shape shows.
        b.defaultFit = 0; // stretch, the strip stays in its own proportions along the track
        b.defaultTiling = 0;
        b.tileable = true;

        Color32[] height = new Color32[4 * 4];
        Color32[] mask = new Color32[4 * 4];
        for (int i = 0; i < 16; i++)
        {
            // A height of 0.5 is the surface level, so nothing is raised or sunk.
            height[i] = Gray(0.5f, 1f);
            mask[i] = Gray(1f, 1f);
        }
        b.heightTex = RibbonBrush.MakeStrip(4, 4, height, true, "PBR Controls_height");
        b.maskTex = RibbonBrush.MakeStrip(4, 4, mask, true, "PBR Controls_mask");
        lib.brushes.Add(b);
    }

    private static Color32 Gray(float v, float a)
    {
        // Values outside 0 to 1 are clamped rather than wrapping around as bytes.
        byte c = (byte)Mathf.Clamp(Mathf.RoundToInt(v * 255f), 0, 255);
        return new Color32(c, c, c, (byte)Mathf.Clamp(Mathf.RoundToInt(a * 255f), 0, 255));
    }

    /// <summary>Half cylinder profile across a strip of radius r, 1 on the crown fading to 0.</summary>
    private static float Dome(float d, float r)
    {
        // Zero outside the radius and one at the centre; the result is 0 at d = r, then falls off
        // steeply just inside it.
        if (d >= r) return 0f;
        float t = d / r;
        return Mathf.Sqrt(1f - t * t);
    }

    private static float DistToSegment(float px, float py, float ax, float ay, float bx, float by)
    {
        float dx = bx - ax, dy = by - ay, l2 = dx * dx + dy * dy;
        // A segment of near-zero length is treated as its start point, which avoids dividing by
        // zero.
        float t = l2 > 1e-9f ? Mathf.Clamp01(((px - ax) * dx + (py - ay) * dy) / l2) : 0f;
        float ex = px - (ax + dx * t), ey = py - (ay + dy * t);
        return Mathf.Sqrt(ex * ex + ey * ey);
    }

    // Weld bead: a domed crown with a sawtooth ripple along its length.

    // Everything is drawn from the centreline outwards, so the silhouette alone reads as the
    // shape of the thing: a filled bead, a cross-cut seam, a strip of rivets, a zip. Each one
    // gets its look from height, rough, metal and ao too, so the lit result says what it is.

    private static void WeldBead(float x, float v, float aspect, out float height, out float mask,
                                  out float rough, out float metal, out float ao)
    {
        // 0.36 is the bead's half width across v, so dist reaches ±1 at v = 0.14 and 0.86.
        float dist = (v - 0.5f) / 0.36f;                          // +-1 across the strip
        float crown = Mathf.Abs(dist) < 1f ? Mathf.Sqrt(1f - dist * dist) : 0f;
        // Ripple: six bead cycles along the strip, the phase bent back towards the edges
        // (0.55) so each ripple curves across the bead.
        float t = x / aspect * 6f + 0.55f * dist * dist;
        float q = 1f - (t - Mathf.Floor(t));                      // 1 crest, 0 toe, one cycle
        float lat = 0.7f + 0.3f * Mathf.Pow(q, 0.6f);             // narrows at the trough
        height = 0.5f + 0.5f * crown * lat;
        // Multiplying by 3.5 makes the edge of the mask sharp: crown reaches 1/3.5 about 0.29 at
        // full opacity.
        mask = Mathf.Clamp01(crown * 3.5f);
        rough = 0.48f;                                            // unground machined weld
        metal = 1f;
        ao = 1f;
    }

    // Stitches: one domed thread between two holes, with a slight ripple along it. The holes
    // are sunk into the surface.

    private static void Stitches(float x, float v, float aspect, out float height, out float mask,
                                  out float rough, out float metal, out float ao)
    {
        float halfW = 0.13f;
        // The thread runs from x = 0.42 to aspect − 0.42, so it stops short of the holes at 0.27
        // from each end.
        float d = DistToSegment(x, v, 0.42f, 0.5f, aspect - 0.42f, 0.5f);
        float a = Dome(d, halfW);
        // Sleeve: a diagonal ripple along the thread, so it reads as twisted.
        float sleeve = 0.86f + 0.14f * Mathf.Sin((x * 16f + v * 9f) * Mathf.PI);
        // Holes: one near each end of the strip.
        float holeR = 0.075f;
        float hdA = Mathf.Sqrt((x - 0.27f) * (x - 0.27f) + (v - 0.5f) * (v - 0.5f));
        float hdB = Mathf.Sqrt((x - (aspect - 0.27f)) * (x - (aspect - 0.27f)) + (v - 0.5f) * (v - 0.5f));
        float hole = Mathf.Max(Dome(hdA, holeR), Dome(hdB, holeR));
        height = 0.5f + 0.5f * a * sleeve;
        // Outside the thread the holes sink below 0.5, and reach 0.18 at their centres.
        if (a <= 0f) height = 0.5f - 0.32f * hole;                // dent where no thread pulls
        // Full opacity within the half width, fading to zero over 0.03 beyond it.
        float edge = Mathf.Clamp01((halfW - d) / 0.030f + 1f);    // antialiased strip edge
        float hedge = Mathf.Clamp01((holeR - Mathf.Min(hdA, hdB)) / 0.020f + 1f);
        mask = Mathf.Max(edge, hedge);
        rough = 0.8f;                                             // cotton thread over leather
        metal = 0f;
        ao = 1f;
    }

    // Panel line: a soft groove sunk along the centre and darkened in AO, so the lit shape
    // reads as a groove, never plain colour.

    private static void PanelLine(float x, float v, float aspect, out float height, out float mask,
                                   out float rough, out float metal, out float ao)
    {
        float halfW = 0.085f;
        float dist = (v - 0.5f) / halfW;
        float a = Mathf.Exp(-dist * dist);                        // 1 in the sunk line, falls away
        // The groove only sinks, down to 0 at the centre, and ao darkens it by up to 0.6.
        height = 0.5f - 0.5f * a;                                 // full sunk is 0
        mask = Mathf.Clamp01(a * 2.4f);
        rough = 0.5f;
        metal = 0f;
        ao = 1f - 0.6f * a;
    }

    // Cable: a round tube with a diagonal weave ripple along its length.

    private static void Cable(float x, float v, float aspect, out float height, out float mask,
                               out float rough, out float metal, out float ao)
    {
        float r = 0.42f;
        float dy = (v - 0.5f) / r;
        float crown = Mathf.Abs(dy) < 1f ? Mathf.Sqrt(1f - dy * dy) : 0f;
        // Three weave cycles per strip, the phase bent with dy so the ripple runs diagonally.
        float weave = 0.84f + 0.16f * Mathf.Sin((x / aspect * 3f + dy * 0.5f) * 2f * Mathf.PI);
        height = 0.5f + 0.5f * crown * weave;
        mask = Mathf.Clamp01(crown * 4f);
        rough = 0.62f;
        metal = 0f;
        ao = 1f;
    }

    // Rivet row: a domed rivet head with a shallow ring sunk just outside its edge.

    private static void RivetRow(float x, float v, float aspect, out float height, out float mask,
                                  out float rough, out float metal, out float ao)
    {
        float r = 0.20f;
        float d = Mathf.Sqrt((x - 0.5f) * (x - 0.5f) + (v - 0.5f) * (v - 0.5f));
        float dome = Dome(d, r);
        // Ring: a shallow groove a short way out from the edge, modelled rather than painted on.
        float cham = Mathf.Clamp01(1f - Mathf.Abs(d - (r + 0.035f)) / 0.035f);
        // Outside the head the surface drops, by at most 0.14, along a ring centred 0.035 past the
        // edge and spanning 0.035 to either side.
        height = dome > 0f ? 0.5f + 0.5f * dome : 0.5f - 0.14f * cham;
        // Full opacity out to r + 0.055, fading to none at r + 0.08, so the sunk ring stays inside
        // the mask.
        mask = Mathf.Clamp01((r + 0.08f - d) / 0.025f);
        rough = 0.36f;
        metal = 1f;
        ao = 1f;
    }

    // Zipper: a woven tape with six metal teeth alternating either side of the centre along the
    // first three quarters, and the slider with its pull in the last quarter.

    private static void Zipper(float x, float v, float aspect, out float height, out float mask,
                                out float rough, out float metal, out float ao)
    {
        float ay = Mathf.Abs(v - 0.5f);                           // 0 on the centreline, 0.5 at the edge
        float mask01 = Mathf.Clamp01((0.46f - ay) / 0.03f);       // tape, fading out near the edge
        height = 0.5f + 0.06f * mask01;                           // the woven tape lifted over the surface
        mask = mask01;
        rough = 0.82f;                                            // woven nylon tape
        metal = 0f;
        ao = 1f;
        // Teeth fill the first three quarters of x, matching the 0.75 end offset given to this
        // brush in BuildAll.
        float half = aspect * 0.75f;
        if (x < half)
        {
            // Six teeth, alternating sides, standing proud with soft rounded edges.
            const int n = 6;
            float pitch = half / n;
            // The clamp keeps the index in 0..5 even for x at the very end of the teeth.
            int i = Mathf.Clamp(Mathf.FloorToInt(x / pitch), 0, n - 1);
            float cx = (i + 0.5f) * pitch;
            float side = (i % 2 == 0) ? 1f : -1f;
            // Teeth alternate above and below the centreline by 0.085.
            float cy = 0.5f + side * 0.085f;
            float hw = 0.13f, hl = 0.135f;                        // half size of a tooth
            float qx = Mathf.Abs(x - cx) - hw, qy = Mathf.Abs(v - cy) - hl;
            // A rounded-box distance: zero inside the tooth, growing outward, so t fades the tooth
            // edge over 0.045.
            float d = Mathf.Sqrt(Mathf.Max(qx, 0f) * Mathf.Max(qx, 0f) + Mathf.Max(qy, 0f) * Mathf.Max(qy, 0f));
            float t = Mathf.Clamp01(1f - d / 0.045f);
            if (t > 0f)
            {
                height = Mathf.Max(height, 0.5f + 0.42f * Mathf.SmoothStep(0f, 1f, t));
                rough = Mathf.Lerp(rough, 0.3f, t);               // polished teeth
                metal = t;                                        // drawn only where they stand
            }
        }
        else
        {
            // The slider body and a narrower pull beyond it, both raised metal over the tape.
            float sx = half + 0.34f;
            float qx0 = Mathf.Abs(x - sx) - 0.20f, qy = Mathf.Abs(v - 0.5f) - 0.20f;
            float pull = Mathf.Sqrt(Mathf.Max(qx0, 0f) * Mathf.Max(qx0, 0f) + Mathf.Max(qy, 0f) * Mathf.Max(qy, 0f));
            float tp = Mathf.Clamp01(1f - pull / 0.06f);
            float q2 = Mathf.Abs(x - (sx + 0.36f)) - 0.20f, qz = Mathf.Abs(v - 0.5f) - 0.075f;
            float chug = Mathf.Sqrt(Mathf.Max(q2, 0f) * Mathf.Max(q2, 0f) + Mathf.Max(qz, 0f) * Mathf.Max(qz, 0f));
            float tc = Mathf.Clamp01(1f - chug / 0.05f);
            float lift = Mathf.Max(0.48f * Mathf.SmoothStep(0f, 1f, tp), 0.30f * Mathf.SmoothStep(0f, 1f, tc));
            if (lift > 0f)
            {
                height = Mathf.Max(height, 0.5f + lift);
                float t = Mathf.Max(tp, tc);
                rough = Mathf.Lerp(rough, 0.28f, t);              // turned metal
                metal = t;
                // The metal parts also widen the mask, so they stay drawn even where the tape
                // fades.
                mask = Mathf.Max(mask, t);
            }
        }
    }
}
