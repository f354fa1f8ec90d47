/*
 * BuildAll creates nine child GameObjects under the library, each carrying a built-in PbrDecal.
 * For each one, Add samples a shape function at every pixel center of a square grid, clamps each
 * output to [0,1] and stores it as a gray Color32 map. It then turns the maps into textures with
 * PbrDecal.MakeTexture and derives the normal map from height before adding the decal to
 * lib.decals. The shape functions combine a few distance helpers (Inside, Dome, HexDist,
 * RoundRectDist, Groove) around a 0.5 height base, so raised parts add to it and recesses
 * subtract.
 */
using UnityEngine;

// Generates the built-in procedural decal set. Every entry is an ordinary PbrDecal whose maps are
// built as linear textures, and whose normal map is derived from its height map.
//
// Each texture color is computed from normalized coordinates [-1, 1] across the decal rectangle.
public static class PbrDecalFactory
{
    public static void BuildAll(PbrDecalLibrary lib)
    {
        // A null library returns at once and nothing is created.
        if (lib == null) return;
        // Arguments after the function are: build a rough, metal and ao map, then default size,
        // height amount and normal-from-height strength. The vents and the panel tee pass false
        // for metal, so their metal output of 0 is computed but no metal texture is made.
        Add(lib, "Hex Bolt",       256, HexBolt,       true,  true,  true,  0.05f, 0.50f, 1.2f);
        Add(lib, "Phillips Screw", 256, PhillipsScrew, true,  true,  true,  0.04f, 0.50f, 1.2f);
        Add(lib, "Rivet",          128, Rivet,         true,  true,  true,  0.03f, 0.50f, 1.2f);
        Add(lib, "Round Vent",     256, RoundVent,     true,  false, true,  0.12f, 0.50f, 1.0f);
        Add(lib, "Slot Vent",      256, SlotVent,      true,  false, true,  0.12f, 0.50f, 1.0f);
        Add(lib, "Square Hatch",   512, SquareHatch,   true,  true,  true,  0.20f, 0.50f, 1.0f);
        Add(lib, "Grill",          256, Grill,         true,  true,  true,  0.12f, 0.50f, 1.0f);
        Add(lib, "Wire Port",      256, WirePort,      true,  true,  true,  0.08f, 0.50f, 1.2f);
        Add(lib, "Panel Line Tee", 256, PanelLineTee,  true,  false, true,  0.15f, 0.50f, 1.4f);
    }

    // (x, y) in [-1,1] -> gray height/mask/rough/metal/ao in [0,1]
    public delegate void Texel(float x, float y,
                               out float height, out float mask, out float rough, out float metal, out float ao);

    static void Add(PbrDecalLibrary lib, string name, int size, Texel fn,
                    bool withRough, bool withMetal, bool withAo,
                    float defaultSize, float heightAmount, float normalStrength)
    {
        var go = new GameObject("PbrDecal " + name);
        // Passing false keeps the new object's local transform, so each decal sits at the
        // library's local origin.
        go.transform.SetParent(lib.transform, false);
        var d = go.AddComponent<PbrDecal>();
        d.decalName = name;
        d.builtIn = true;
        d.defaultSize = defaultSize;
        d.heightAmount = heightAmount;
        d.normalFromHeightStrength = normalStrength;
        d.lockAspect = true;

        int w = size, h = size;
        var height = new Color32[w * h];
        var mask = new Color32[w * h];
        // A null array means that channel is skipped in the loop and its texture field is never
        // assigned.
        Color32[] rough = withRough ? new Color32[w * h] : null;
        Color32[] metal = withMetal ? new Color32[w * h] : null;
        Color32[] ao = withAo ? new Color32[w * h] : null;

        for (int y = 0; y < h; y++)
        {
            // Samples are taken at pixel centers: with h = 256, row 0 gives v ≈ -0.9961 and row
            // 255 gives ≈ +0.9961, so the grid is symmetric about 0 and never reaches exactly ±1.
            float v = ((y + 0.5f) / h) * 2f - 1f;
            for (int x = 0; x < w; x++)
            {
                float u = ((x + 0.5f) / w) * 2f - 1f;
                // The function always produces all five values; values for channels without an
                // array are discarded.
                fn(u, v, out float hg, out float mk, out float ro, out float me, out float ae);
                int i = y * w + x;
                height[i] = Gray(Mathf.Clamp01(hg));
                mask[i] = Gray(Mathf.Clamp01(mk));
                if (rough != null) rough[i] = Gray(Mathf.Clamp01(ro));
                if (metal != null) metal[i] = Gray(Mathf.Clamp01(me));
                if (ao != null) ao[i] = Gray(Mathf.Clamp01(ae));
            }
        }

        d.heightTex = PbrDecal.MakeTexture(w, h, height, true, name + "_height");
        d.maskTex = PbrDecal.MakeTexture(w, h, mask, true, name + "_mask");
        if (rough != null) d.roughTex = PbrDecal.MakeTexture(w, h, rough, true, name + "_rough");
        if (metal != null) d.metalTex = PbrDecal.MakeTexture(w, h, metal, true, name + "_metal");
        if (ao != null) d.aoTex = PbrDecal.MakeTexture(w, h, ao, true, name + "_ao");
        // This must follow the heightTex assignment, since the normal map is derived from the
        // height map.
        d.BuildNormalFromHeight();

        // The decal is registered only after all its textures exist.
        lib.decals.Add(d);
    }

    static Color32 Gray(float v)
    {
        // Example: 0.25 * 255 = 63.75 rounds to 64, giving gray (64, 64, 64) with alpha 255.
        byte b = (byte)Mathf.Clamp(Mathf.RoundToInt(v * 255f), 0, 255);
        return new Color32(b, b, b, 255);
    }

    // 1 well inside, falling to 0 outside around radius r over width s (antialias).
    static float Inside(float d, float r, float s) { return 1f - Mathf.SmoothStep(0f, 1f, (d - r) / Mathf.Max(1e-4f, s) + 0.5f); }

    // Spherical cap: 1 at the center falling to 0 at r.
    static float Dome(float d, float r)
    {
        // The early return keeps 1 - q*q non-negative for the square root; e.g. d = 0.35, r = 0.7
        // gives q = 0.5 and height ≈ 0.866.
        if (d >= r) return 0f;
        float q = d / r;
        return Mathf.Sqrt(1f - q * q);
    }

    static float HexDist(float x, float y, float r)
    {
        // A regular hexagon: distance to the nearest of its edge pairs.
        float ax = Mathf.Abs(x), ay = Mathf.Abs(y);
        // c is the apothem of a hexagon with circumradius r, so the result is negative inside,
        // zero on an edge and positive outside; for r = 0.68, c ≈ 0.589 and the point (0.589, 0)
        // gives 0.
        float c = r * 0.8660254f;
        float d = ax - c;
        float e = ax * 0.5f + ay * 0.8660254f - c;
        return Mathf.Max(d, e);
    }

    static float RoundRectDist(float x, float y, float halfW, float halfH, float rad)
    {
        // This is a signed distance to a rounded rectangle, negative inside. Example: at the
        // center with half sizes 0.8 and rad 0.08, qx = qy = -0.72 and the result is -0.72 - 0.08
        // = -0.8.
        float qx = Mathf.Abs(x) - halfW + rad, qy = Mathf.Abs(y) - halfH + rad;
        float ox = Mathf.Max(qx, 0f), oy = Mathf.Max(qy, 0f);
        return Mathf.Sqrt(ox * ox + oy * oy) + Mathf.Min(Mathf.Max(qx, qy), 0f) - rad;
    }

    // Groove profile: 1 at the slot center, 0 past half-width hw, steep (4th power) sides.
    static float Groove(float d, float hw)
    {
        if (d >= hw) return 0f;
        float q = d / hw;
        // Example: d at half of hw gives q = 0.5 and 1 - 0.0625 = 0.9375.
        return 1f - (q * q) * (q * q);
    }

    // -------------------------------------------------------------------------
    // The nine primitives. Each writes height, a mask, and matching material values
    // (rough / metal / ao).
    // -------------------------------------------------------------------------

    static void HexBolt(float u, float v, out float height, out float mask, out float rough, out float metal, out float ao)
    {
        float r = Mathf.Sqrt(u * u + v * v);
        float m = Inside(r, 0.92f, 0.04f);
        float hd = HexDist(u, v, 0.68f);
        float head = Inside(hd, 0f, 0.06f);
        // Head lifted above the washer.
        float edge = Mathf.Clamp01(-hd / 0.12f);
        // Edge ramps from 0 at the hex edge to 1 at 0.12 inside it, so the head rises from 0.6 to
        // 1 of its 0.34 lift, giving a chamfered rim. The peak is about 0.5 + 0.14 + 0.34 = 0.98
        // before the socket is subtracted.
        float h = m * 0.14f + head * 0.34f * Mathf.Lerp(0.6f, 1f, edge);
        h -= 0.03f * head * Mathf.Clamp01((0.18f - r) / 0.18f);   // recessed driving socket
        height = 0.5f + h;
        mask = Inside(r, 1f, 0.06f);
        rough = Mathf.Lerp(0.55f, 0.38f, head);
        metal = 1f;
        // The hex outline only darkens outside the head because of the (1 - head) factor; the
        // second term darkens the washer rim at r = 0.92.
        ao = 1f - 0.45f * Inside(Mathf.Abs(hd), 0.07f, 0.10f) * (1f - head) - 0.35f * Inside(Mathf.Abs(r - 0.92f), 0.05f, 0.08f);
    }

    static void PhillipsScrew(float u, float v, out float height, out float mask, out float rough, out float metal, out float ao)
    {
        float r = Mathf.Sqrt(u * u + v * v);
        float m = Inside(r, 0.78f, 0.05f);
        float dome = Dome(r, 0.78f);
        float hw = 0.11f, len = 0.5f;
        // Two rounded bars, 0.5 half-length by 0.11 half-width, are merged with Max into a cross.
        float crossD = Mathf.Max(
            Inside(RoundRectDist(u, v, len, hw, hw * 0.5f), 0f, 0.03f),
            Inside(RoundRectDist(u, v, hw, len, hw * 0.5f), 0f, 0.03f));
        float center = Inside(r, 0.14f, 0.05f);
        // Multiplying by m keeps the cross inside the head; at the center the height is 0.5 + 0.42
        // - 0.22 = 0.70.
        float slot = Mathf.Max(crossD, center) * m;
        height = 0.5f + 0.42f * dome - 0.22f * slot;
        mask = Inside(r, 0.9f, 0.08f);
        rough = Mathf.Lerp(0.5f, 0.35f, m) + 0.15f * slot;
        metal = 1f;
        ao = 1f - 0.5f * slot - 0.3f * Inside(Mathf.Abs(r - 0.8f), 0.05f, 0.08f);
    }

    static void Rivet(float u, float v, out float height, out float mask, out float rough, out float metal, out float ao)
    {
        float r = Mathf.Sqrt(u * u + v * v);
        height = 0.5f + 0.45f * Dome(r, 0.7f);
        mask = Inside(r, 0.85f, 0.10f);
        rough = 0.50f;
        metal = 1f;
        ao = 1f - 0.35f * Inside(Mathf.Abs(r - 0.72f), 0.06f, 0.08f);
    }

    static void RoundVent(float u, float v, out float height, out float mask, out float rough, out float metal, out float ao)
    {
        float r = Mathf.Sqrt(u * u + v * v);
        float rim = Inside(r, 0.85f, 0.04f);
        float area = Inside(r, 0.72f, 0.04f);
        float period = 0.28f, hw = 0.075f;
        // The 0.14 offset is half the period, so one slat is centered at v = 0 and the others at
        // ±0.28 and ±0.56. The Groove argument is the distance to the nearest slat center.
        float t = (v + 0.14f) / period;
        float slat = Groove(Mathf.Abs((t - Mathf.Floor(t) - 0.5f) * period), hw) * area;
        // Rim covers the whole disc of radius 0.85, so the entire plate sits 0.12 lower and the
        // slats sink a further 0.30.
        height = 0.5f - 0.12f * rim - 0.30f * slat;
        mask = Inside(r, 0.95f, 0.06f);
        rough = 0.62f;
        metal = 0f;
        ao = 1f - 0.55f * slat - 0.25f * Inside(Mathf.Abs(r - 0.85f), 0.04f, 0.06f);
    }

    static void SlotVent(float u, float v, out float height, out float mask, out float rough, out float metal, out float ao)
    {
        float outer = Inside(RoundRectDist(u, v, 0.9f, 0.9f, 0.10f), 0f, 0.04f);
        float aperture = Inside(RoundRectDist(u, v, 0.76f, 0.76f, 0.06f), 0f, 0.04f);
        float period = 0.25f, hw = 0.07f;
        // Slat centers fall where the fraction of tt is 0.5, at v = -0.875 + 0.25k; the aperture
        // trims the outermost ones.
        float tt = (v + 1f) / period;
        float slat = Groove(Mathf.Abs((tt - Mathf.Floor(tt) - 0.5f) * period), hw)
            * Inside(Mathf.Abs(u), 0.62f, 0.08f) * aperture;
        height = 0.5f - 0.08f * outer - 0.32f * slat;
        mask = Inside(RoundRectDist(u, v, 0.97f, 0.97f, 0.10f), 0f, 0.05f);
        rough = 0.60f;
        metal = 0f;
        ao = 1f - 0.55f * slat;
    }

    static void SquareHatch(float u, float v, out float height, out float mask, out float rough, out float metal, out float ao)
    {
        float cover = RoundRectDist(u, v, 0.80f, 0.80f, 0.08f);
        // Abs makes the seam groove straddle the cover outline, 0.035 to each side.
        float seam = Groove(Mathf.Abs(cover), 0.035f);
        float bezel = Inside(cover, -0.035f, 0.02f);
        float domes = 0f, boltsD = 0f;
        for (int i = 0; i < 4; i++)
        {
            // The two low bits of i pick the corner: 0 → (-,-), 1 → (+,-), 2 → (-,+), 3 → (+,+),
            // each at ±0.62.
            float su = ((i & 1) == 0 ? -0.62f : 0.62f), sv = ((i & 2) == 0 ? -0.62f : 0.62f);
            float cx = u - su, cy = v - sv;
            float r = Mathf.Sqrt(cx * cx + cy * cy);
            domes = Mathf.Max(domes, Dome(r, 0.09f));
            // A thin 0.06 by 0.012 slot is cut into each bolt head and clipped to the dome radius.
            boltsD = Mathf.Max(boltsD, Inside(RoundRectDist(cx, cy, 0.06f, 0.012f, 0.010f), 0f, 0.010f) * Inside(r, 0.09f, 0.010f));
        }
        height = 0.5f + 0.010f * bezel - 0.30f * seam + 0.12f * domes - 0.08f * boltsD;
        mask = Inside(cover, 0.09f, 0.05f);
        // Scaling by 3 saturates where a dome's height reaches 1/3, so only the bolt heads turn
        // metallic and smoother.
        rough = Mathf.Lerp(0.55f, 0.40f, Mathf.Clamp01(domes * 3f));
        metal = Mathf.Clamp01(domes * 3f);
        ao = 1f - 0.6f * seam - 0.4f * boltsD;
    }

    static void Grill(float u, float v, out float height, out float mask, out float rough, out float metal, out float ao)
    {
        float outer = Inside(RoundRectDist(u, v, 0.92f, 0.92f, 0.06f), 0f, 0.04f);
        float inner = Inside(RoundRectDist(u, v, 0.8f, 0.8f, 0.03f), 0f, 0.03f);
        // vertical slits separated by bars
        float period = 0.2f;
        // Slit centers fall where the fraction of t is 0.5, at u = -0.9, -0.7, … 0.9, every 0.2.
        float t = (u + 1f) / period;
        float dU = Mathf.Abs((t - Mathf.Floor(t) - 0.5f) * period);
        float slit = Inside(dU, 0.06f, 0.025f) * inner;
        float bar = (1f - slit) * inner;
        // Slits rise with a rounded profile from 0.7 at their edge to 1 at their center times
        // 0.12, while bars inside the frame sink 0.30.
        height = 0.5f + 0.10f * outer + 0.12f * slit * (0.7f + 0.3f * Mathf.Sqrt(Mathf.Max(0f, 1f - dU * dU / (0.06f * 0.06f))))
            - 0.30f * bar;
        mask = Inside(RoundRectDist(u, v, 0.98f, 0.98f, 0.06f), 0f, 0.04f);
        rough = 0.45f;
        metal = 1f;
        ao = 1f - 0.6f * bar;
    }

    static void WirePort(float u, float v, out float height, out float mask, out float rough, out float metal, out float ao)
    {
        float r = Mathf.Sqrt(u * u + v * v);
        // The collar is the ring from 0.6 to 0.88, the gasket the ring from 0.3 to 0.6, and the
        // seal dome peaks at r = 0.45, mid-gasket.
        float collar = Inside(r, 0.88f, 0.04f) * (1f - Inside(r, 0.6f, 0.04f));
        float gasket = Inside(r, 0.6f, 0.04f) * (1f - Inside(r, 0.3f, 0.04f));
        float seal = Dome(Mathf.Abs(r - 0.45f), 0.15f);
        float hole = Inside(r, 0.3f, 0.04f);
        // The hole drops to about 0.5 - 0.48 = 0.02, near the bottom of the height range.
        height = 0.5f - 0.15f * collar + 0.30f * gasket * seal - 0.48f * hole;
        mask = Inside(r, 0.96f, 0.06f);
        rough = Mathf.Lerp(0.6f, 0.35f, gasket);
        metal = 1f;
        ao = 1f - 0.4f * collar - 0.8f * hole;
    }

    static void PanelLineTee(float u, float v, out float height, out float mask, out float rough, out float metal, out float ao)
    {
        float sw = 0.06f;
        float av = Mathf.Abs(v);
        // For v ≥ 0, ar is the radius, which is never below |v|, so the upper half keeps only the
        // horizontal line. For v < 0, |u| adds a vertical stem running down from the crossbar.
        float ar = v < 0f ? Mathf.Abs(u) : Mathf.Sqrt(u * u + v * v);   // lower half is the stem
        float dd = Mathf.Min(av, ar);
        float slot = Groove(dd, sw);
        height = 0.5f - 0.35f * slot;
        // The mask spans 0.132 with a 0.072 soft edge, wider than the 0.06 groove, so the surface
        // around the line is covered too.
        mask = Inside(dd, sw * 2.2f, sw * 1.2f);
        rough = 0.5f + 0.2f * slot;
        metal = 0f;
        ao = 1f - 0.65f * slot;
    }
}
