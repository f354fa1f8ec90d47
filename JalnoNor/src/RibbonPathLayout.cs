using UnityEngine;

/// <summary>
/// Tile/cap layout of a ribbon brush along one span of a path. Compute solves cap lengths, tile
/// length, tile count, gap and run start for the span; UAt maps an arc coord within the run to the
/// strip's U coordinate.
/// </summary>
public class RibbonPathLayout
{
    // ---- layout parameters (read by RibbonPath)
    public float runStart;   // arc coord where the tiled run begins (alignment offset folded in)
    public float capS, capE; // per-end cap lengths (world units along the span)
    public float tileCount;          // repeats per span (may be fractional); 0 = none, caps alone
    public float tileGap;            // world length of the gap between consecutive tiles along the span
    public float tileLen = 1f;       // world length of ONE tile along the span
    public float uA = 0f, uB = 1f;   // strip window: the tiled body uses U in [uA,uB], caps the rest
    public bool mirror;
    public float slide;              // phase shift of the tiling, in periods

    // ---- ACROSS parameters (passed through to RibbonPath)
    public int acrossMode;
    public bool acrossMirror;
    public bool acrossStagger;
    public float across = 1f;        // side-by-side count per tile (clamped to 0.05..64)
    public float widthWorld;         // applied strip width for this tiling

    public bool valid;

    public float RunLength {
        get { return capS + tileLen * tileCount + tileGap * Mathf.Max(0f, tileCount - 1f) + capE; }
    }
    public float Period { get { return tileLen + tileGap; } }

    /// <summary>Solves the layout for a span of length spanLen starting at arcStart. Caps are sized
    /// from the brush's start/end offsets and shrink together when they don't fit the span; the tile
    /// count and length follow the fit, keep-aspect and tiling modes; the run is aligned within the
    /// remaining slack unless the path is a closed loop.</summary>
    public static RibbonPathLayout Compute(RibbonPathData d, RibbonBrush brush,
        float arcStart, float spanLen, float widthWorld, bool closedLoop)
    {
        var L = new RibbonPathLayout();
        L.widthWorld = widthWorld;
        // An early return leaves valid false and the default window.
        if (d == null || brush == null || spanLen <= 1e-7f || widthWorld <= 1e-7f) { return L; }

        // Natural tile dims: brush aspect scaled by the path's aspect factor.
        float aspect = brush.Aspect() * Mathf.Clamp(d.aspectFactor, 0.05f, 20f);
        float uA0 = Mathf.Clamp01(brush.startOffset);
        // The end offset stays at least 0.001 past the start, so the body window is never empty or
        // inverted.
        float uB0 = Mathf.Clamp(brush.endOffset, uA0 + 0.001f, 1f);
        bool avail = brush.HasCaps;
        bool noCapsClosed = closedLoop && d.omitEndsWhenClosed;           // closed path: cap-free
        bool capsOn = avail && d.useCaps && !noCapsClosed;                // strip end-caps drawn this tiling
        // A closed loop that omits its ends draws no caps but still tiles only the [uA,uB] window,
        // so the body looks the same as on an open stroke.
        bool capWindow = avail && d.useCaps;                              // whether the body uses the cap window
        L.uA = capWindow ? uA0 : 0f; L.uB = capWindow ? uB0 : 1f;

        // ---- ACROSS count
        float across = Mathf.Clamp(d.acrossCount, 0.05f, 64f);

        // ---- caps: width/across per end about the strip window ----
        float fullTileW = widthWorld / across * aspect;
        L.capS = capsOn ? fullTileW * uA0 : 0f;
        L.capE = capsOn ? fullTileW * (1f - uB0) : 0f;
        float cycleLen = Mathf.Max(1e-7f, fullTileW * (L.uB - L.uA));

        // inner length between the caps; when the caps alone exceed the span, both shrink by the
        // same factor to fit it exactly
        float rawInner = spanLen - L.capS - L.capE;
        if (rawInner < 0f)
        {
            // Both caps scale by one factor, which keeps their ratio: caps of 0.6 and 0.9 on a
            // span of 1 give f = 2/3, so they become 0.4 and 0.6.
            float f = spanLen / Mathf.Max(1e-7f, L.capS + L.capE);
            L.capS *= f; L.capE *= f; rawInner = 0f;
        }

        float naturalCount = Mathf.Max(0.05f, d.tileCount);
        // Rounds to the nearest whole count and never goes below 1, so 0.3 gives 1.
        int keepCount = Mathf.Max(1, Mathf.RoundToInt(naturalCount));     // keep-count fill = the typed count

        // ---- tile/gap per mode
        float gap = 0f, tileLen, tileCount;
        if (d.fitMode != 0 && d.keepAspectMode == 2 && d.tiling != 0 && rawInner > 1e-7f)
        {
            tileLen = cycleLen; float q = rawInner / cycleLen;
            if (q < 1f) { tileCount = q; }
            else
            {
                // The small epsilon stops float error in q, such as 2.99999, from dropping a whole
                // tile.
                int rawK = Mathf.Max(1, Mathf.FloorToInt(q + 1e-4f));
                // A typed keep-count is capped at the number of whole tiles that fit.
                int k = Mathf.Clamp(d.tiling == 2 ? keepCount : rawK, 1, rawK);
                tileCount = k;
                // On a closed loop the last tile also needs a gap before it wraps to the first, so
                // k tiles get k gaps instead of k-1.
                int gaps = closedLoop ? k : (k - 1);
                gap = gaps > 0 ? Mathf.Max(0f, (rawInner - k * tileLen) / gaps) : 0f;
            }
        }
        else if (closedLoop) { int r = d.tiling == 0 ? 1 : (d.tiling == 2 ? keepCount : Mathf.Max(1, Mathf.RoundToInt(rawInner / cycleLen))); tileCount = r; tileLen = rawInner / r; }
        else if (d.fitMode == 0) { float r = d.tiling == 0 ? 1f : (d.tiling == 2 ? naturalCount : Mathf.Max(1, Mathf.RoundToInt(rawInner / cycleLen))); tileCount = r; tileLen = rawInner / r; }
        else if (d.keepAspectMode == 1 && d.tiling != 0) { int k = d.tiling == 2 ? keepCount : Mathf.Max(1, Mathf.RoundToInt(rawInner / cycleLen)); tileCount = k; tileLen = rawInner / k; }
        else
        {
            tileLen = cycleLen; float n = rawInner / cycleLen;
            tileCount = Mathf.Min(d.tiling == 0 ? 1f : (d.tiling == 2 ? naturalCount : n), n);
            if (d.removeClippedTiles) { tileCount = Mathf.Floor(tileCount + 1e-4f); }
        }
        // A tileLen of 1 rather than 0 keeps the divisions in UAt finite.
        if (rawInner <= 1e-7f) { tileCount = 0f; tileLen = 1f; }          // nothing fits between the caps
        L.tileLen = Mathf.Max(1e-7f, tileLen); L.tileCount = Mathf.Max(0f, tileCount); L.tileGap = Mathf.Max(0f, gap);

        // ---- alignment of the run within the span's slack (none on a closed loop) ----
        float m = Mathf.Max(0f, spanLen - L.RunLength);
        // Alignment 1 centres the run in the leftover length and 2 pushes it to the end; with m =
        // 2 the run moves by 1 or 2.
        float f0 = d.alignment == 1 ? m * 0.5f : (d.alignment == 2 ? m : 0f);
        L.runStart = arcStart + (closedLoop ? 0f : f0);

        L.mirror = d.mirrorEverySecond; L.slide = d.slide;
        L.across = across; L.acrossMode = d.acrossMode; L.acrossMirror = d.acrossMirror; L.acrossStagger = d.acrossStagger;
        // When invalid, UAt returns -1 for every x.
        L.valid = L.RunLength > 1e-7f;
        return L;
    }

    /// <summary>U for an arc coord x along the run (0..RunLength): the start cap maps to [0,uA], the
    /// end cap to [uB,1], and the body repeats [uA,uB] once per tile, shifted by slide and mirrored on
    /// odd tiles when mirror is set. Returns -1 when x is off the run or falls in a gap between tiles.</summary>
    public float UAt(float x)
    {
        float L = RunLength;
        if (!valid || x < 0f || x > L) { return -1f; }
        if (x < capS) { return uA * (x / Mathf.Max(1e-7f, capS)); }
        if (x > L - capE) { return uB + (1f - uB) * ((x - (L - capE)) / Mathf.Max(1e-7f, capE)); }
        float period = tileLen + tileGap;
        // Floor rather than truncation keeps local within [0, period) when slide is negative.
        float f = (x - capS) / period + slide;                            // slide is measured in periods
        float c = Mathf.Floor(f);
        float local = (f - c) * period;
        if (local > tileLen + 1e-6f) { return -1f; }                      // this tile's gap segment is empty
        float t = Mathf.Clamp01(local / tileLen);
        // C# remainder keeps the sign, so a negative tile index from a negative slide gives -1;
        // Abs keeps odd tiles mirrored on both sides of zero.
        if (mirror && Mathf.Abs((int)c) % 2 == 1) { t = 1f - t; }
        return Mathf.Lerp(uA, uB, t);
    }
}
