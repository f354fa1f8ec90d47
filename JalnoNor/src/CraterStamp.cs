/*
 * Carves impact craters into a shared grid of heights and tones. Stamp writes one crater. Scatter
 * draws many craters and stamps them oldest first. Morph turns the shape settings of a simple bowl
 * into those of a complex crater as the radius grows. Inside Stamp, distances are measured in
 * crater radii (rb, floored at 1.5 cells), and a shallow impact angle stretches the crater along
 * its travel direction. OuterRadius bounds the cells Stamp visits, while RayTone and PieCrust work
 * out per-cell values. After writing, Stamp marks the changed rectangle on the surface and blurs
 * aged craters.
 */
using UnityEngine;

public static class CraterStamp
{
    const float PI2 = 6.28318548f;

    /// <summary>
    /// Returns a copy whose shape fields are blended by t, which rises smoothly from 0 at 0.6 ×
    /// transitionR to 1 at 1.5 × transitionR. With transitionR 0.06, a crater of radius 0.036 or
    /// less stays a deep bowl (depth 0.2, wall exponent 2, no peak or terraces). One of 0.09 or
    /// more gets depth 0.1, a floor half its radius, a 0.45 peak and 4 terraces. The input is left
    /// unchanged.
    /// </summary>
    public static CraterParams Morph(CraterParams c, float transitionR)
    {
        CraterParams M = c.Copy();
        float t = CraterNoise.Smoothstep(transitionR * 0.6f, transitionR * 1.5f, c.radius);
        M.depth = Mathf.Lerp(0.2f, 0.1f, t);
        M.floor = Mathf.Lerp(0.05f, 0.5f, t);
        M.wall = Mathf.Lerp(2f, 1.4f, t);
        M.peak = Mathf.Lerp(0f, 0.45f, t);
        M.terraces = Mathf.RoundToInt(Mathf.Lerp(0f, 4f, t));
        M.terraceAmt = Mathf.Lerp(0f, 0.6f, t);
        return M;
    }

    /// <summary>
    /// Gives the distance from the centre, in the units of c.radius, beyond which Stamp writes
    /// nothing. It takes the largest of: ejecta reach × 1.2 (at least 1.26), 1.7, live ray length,
    /// 2.9 for a rampart, and the crust reach. It scales that by the rim lobes and by rpk, which is
    /// 1 at 20° or steeper and 1.9 at 0°; angle 10 gives 1.45.
    /// </summary>
    public static float OuterRadius(CraterParams c, float cell)
    {
        float rb = Mathf.Max(cell * 1.5f, c.radius);
        float rpk = 1f + Mathf.Max(0f, (20f - c.angle) / 20f) * 0.9f;
        bool rt = c.rays > 0 && Mathf.Abs(c.rayStrength) > 0f && c.age < 1f;
        float domL = Mathf.Max(Mathf.Max(Mathf.Max(1.05f, c.ejectaReach) * 1.2f, 1.7f), Mathf.Max(rt ? c.rayLength : 0f, c.rampart > 0f ? 2.9f : 0f));
        domL = Mathf.Max(domL, PieReach(c));
        return rb * domL * (1f + c.rimIrregular) * rpk;
    }

    public static bool PieOn(CraterParams c)
    {
        return c.pieCrust && c.pieHeight > 0f;
    }

    public static float PieHalf(CraterParams c)
    {
        return Mathf.Max(0.03f, c.pieWidth);
    }

    /// <summary>
    /// The crust ring sits at one radius. PieCrust adds nothing once its shifted edge e2 reaches 1,
    /// and that shift keeps the drawn band within about 1.18 half-widths, so 1.4 half-widths beyond
    /// the rim covers it.
    /// </summary>
    public static float PieReach(CraterParams c)
    {
        if (!PieOn(c))
        {
            return 0f;
        }
        return 1f + PieHalf(c) * 1.4f;
    }

    /// <summary>
    /// Adds a raised ring centred on normalised radius 1 to relief and returns a tone offset for
    /// it. edge is the signed distance from the ring in half-widths. The crimps scallop the ring by
    /// shifting that edge to e2 and by lowering the crest where scal is small. Relief is added
    /// before browning is checked, so zero browning still raises the crust.
    /// </summary>
    public static float PieCrust(CraterParams c, float r, float theta, float uR, float vR, float crustH, ref float relief)
    {
        float halfW = PieHalf(c);
        float edge = (r - 1f) / halfW;
        if (Mathf.Abs(edge) >= 1.5f)
        {
            return 0f;
        }
        int crimps = Mathf.Max(3, c.pieCrimps);
        float swirl = 0.3f * CraterNoise.Angular(theta, crimps * 0.5f, 2, c.seed + 41);
        float sePh = (theta * crimps + c.pieTwist * edge * 2.2f + swirl) * 0.5f;
        // scal runs from 0 in a trough to 1 on a crimp crest. Halving the phase makes |cos| repeat
        // every 2π / crimps, giving crimps scallops per turn.
        float scal = Mathf.Sqrt(Mathf.Abs(Mathf.Cos(sePh)));
        float crDep = Mathf.Clamp01(c.pieCrimpDepth);
        float e2 = edge - 0.35f * crDep * (scal - 0.5f);
        if (Mathf.Abs(e2) >= 1f)
        {
            return 0f;
        }
        float prof = e2 * e2;
        // The bump 1 − e2⁴ is 1 on the crest line and 0 at |e2| = 1; e2 = 0.5 gives 0.9375.
        float inner = 1f - prof * prof;
        inner *= 1f - crDep * 0.7f * (1f - scal);
        float rough = 0.07f * CraterNoise.Fbm(uR * 28f, vR * 28f, 2, c.seed + 43);
        relief = relief + crustH * inner * (1f + rough);
        float browning = Mathf.Clamp01(c.pieBrowning);
        if (browning <= 0f)
        {
            return 0f;
        }
        float bz = 0.8f + 0.4f * CraterNoise.Fbm(uR * 12f, vR * 12f, 2, c.seed + 47);
        float an = inner * inner;
        // Browning darkens mainly the crest, down to −0.5 × browning where inner and scal are both
        // 1, and slightly lightens the troughs between crimps.
        return browning * (-0.5f * an * (0.35f + 0.65f * scal) * bz + 0.1f * (1f - scal) * inner);
    }

    public static void Stamp(CraterSurface s, CraterParams c, float cx, float cy)
    {
        int w = s.w;
        float[] h = s.height;
        float[] hue = s.tone;
        float cell = s.Cell();
        // Flooring rb at 1.5 cells keeps tiny craters spread over several samples. depth and rim
        // are fractions of the diameter, so c.depth 0.1 on rb 0.05 digs 0.01.
        float rb = Mathf.Max(cell * 1.5f, c.radius);
        float depth = 2f * rb * c.depth;
        float rim = 2f * rb * c.rim;
        int seed = c.seed;
        float aa = c.angle;
        float dr = c.dir * 0.0174532924f;
        float clDir = Mathf.Cos(dr);
        float slDir = Mathf.Sin(dr);
        // These are oblique-impact weights from the angle in degrees. gRays boosts the downrange
        // side, from 0 at 60° to full at 10°. gShadow suppresses the uprange side, from 30° to
        // full at 5°. gHigh also suppresses directly downrange below 12°, full at 4°.
        float rPk = 1f + Mathf.Max(0f, (20f - aa) / 20f) * 0.9f;
        float gRays = Mathf.Clamp01((60f - aa) / 50f);
        float gShadow = Mathf.Clamp01((30f - aa) / 25f);
        float gHigh = Mathf.Clamp01((12f - aa) / 8f);
        float reach = Mathf.Max(1.05f, c.ejectaReach);
        bool hasRays = c.rays > 0 && Mathf.Abs(c.rayStrength) > 0f && c.age < 1f;
        float outer = OuterRadius(c, cell);
        // Reference level taken before any writes: the mean height on a ring of 0.9 rb plus the
        // centre. The crater interior is pulled towards it.
        float baseH = s.Average(cx, cy, rb * 0.9f);
        int rayCount = hasRays ? c.rays : 0;
        float[] rPhi = new float[rayCount];
        float[] rLen = new float[rayCount];
        float[] rW = new float[rayCount];
        float[] rAmp = new float[rayCount];
        int[] rSeed = new int[rayCount];
        if (rayCount > 0)
        {
            // Ray parameters come from a generator seeded only by the crater seed. Each ray draws
            // five numbers in a fixed order (angle, amplitude, length, width, noise seed), so
            // changing that order changes every later ray.
            CraterRng rRng = new CraterRng(seed * 7 + 3);
            for (int r = 0; r < rayCount; r++)
            {
                float phi = rRng.Next() * PI2;
                // The base amplitude of 0.45–1 is raised up to 1.9× for rays along dir at full
                // gRays and cut towards zero for rays pointing back uprange.
                float amp = (0.45f + 0.55f * rRng.Next()) * (1f + gRays * 0.9f * Mathf.Cos(phi));
                amp *= 1f - gShadow * CraterNoise.Smoothstep(0.2f, 0.85f, -Mathf.Cos(phi));
                rPhi[r] = phi;
                // Lengths are 0.4–1 of rayLength in crater radii. Widths of 0.05–0.14 are angular
                // and become distances in RayTone.
                rLen[r] = (0.4f + 0.6f * rRng.Next()) * c.rayLength;
                rW[r] = 0.05f + 0.09f * rRng.Next();
                rAmp[r] = amp;
                rSeed[r] = (int)(rRng.Next() * 1000f);
            }
        }
        float fxp = cx / s.cellX;
        float fyp = cy / s.cellY;
        // The index box reaches outer on each side and is clipped to the grid. If the crater lies
        // wholly off the grid, the box is empty and nothing is written, touched or blurred.
        int i0 = Mathf.Max(0, Mathf.FloorToInt(fxp - outer / s.cellX));
        int i1 = Mathf.Min(s.w - 1, Mathf.CeilToInt(fxp + outer / s.cellX));
        int j0 = Mathf.Max(0, Mathf.FloorToInt(fyp - outer / s.cellY));
        int j1 = Mathf.Min(s.h - 1, Mathf.CeilToInt(fyp + outer / s.cellY));
        if (i1 >= i0 && j1 >= j0)
        {
            // Fresh tone and ray strength fade linearly with age and vanish at age 1.
            float freshTone = c.freshTone * (1f - c.age);
            float raysStr = c.rayStrength * (1f - c.age);
            // Capping the floor at 0.95 keeps 1 − floorR at least 0.05 for the wall division
            // below.
            float floorR = Mathf.Min(0.95f, c.floor);
            float invR = 1f / rb;
            // domOuter, in crater radii, is where shape stops. It leaves out ray length, so cells
            // between it and outer receive only ray tone.
            float domOuter = Mathf.Max(Mathf.Max(Mathf.Max(reach * 1.2f, 1.7f), c.rampart > 0f ? 3.2f : 0f), PieReach(c)) * (1f + c.rimIrregular);
            bool pieOn = PieOn(c);
            float crustH = 2f * rb * c.pieHeight;
            int gy;
            for (gy = j0; gy <= j1; gy++)
            {
                float hy = gy * s.cellY - cy;
                int gx;
                for (gx = i0; gx <= i1; gx++)
                {
                    float hx = gx * s.cellX - cx;
                    // Rotates the cell offset so px points along dir, then divides px by rPk to
                    // stretch the crater along that axis. theta 0 is therefore downrange.
                    float px = (hx * clDir + hy * slDir) / rPk;
                    float py = -hx * slDir + hy * clDir;
                    float dist = Mathf.Sqrt(px * px + py * py);
                    if (!(dist > outer))
                    {
                        float theta = Mathf.Atan2(py, px);
                        // Beyond domOuter only ray tone is added, at most raysStr per cell; height
                        // is left as is.
                        if (dist * invR > domOuter)
                        {
                            if (rayCount > 0)
                            {
                                float rtt = RayTone(dist * invR, theta, rayCount, rPhi, rLen, rW, rAmp, rSeed, seed);
                                hue[gy * w + gx] += Mathf.Min(1f, rtt) * raysStr;
                            }
                        }
                        else
                        {
                            // lob perturbs the radius with rimLobes-lobed noise of amplitude
                            // rimIrregular, and nr is the distance in lobed radii, 1 on the rim.
                            // xn and yn stay unlobed for the noise lookups.
                            float lob = 1f + c.rimIrregular * CraterNoise.Angular(theta, c.rimLobes, 3, seed);
                            float nr = dist / (rb * lob);
                            float xn = px * invR;
                            float yn = py * invR;
                            float facZ = Mathf.Cos(theta);
                            float facSh = 1f + gRays * 0.8f * facZ;
                            facSh *= 1f - gShadow * CraterNoise.Smoothstep(0.2f, 0.8f, -facZ);
                            facSh *= 1f - gHigh * 0.85f * CraterNoise.Smoothstep(0.5f, 0.95f, facZ);
                            // fac is 1 up to the rim and reaches the full directional factor facSh
                            // at 1.5 radii.
                            float fac = Mathf.Lerp(1f, facSh, CraterNoise.Smoothstep(1.0f, 1.5f, nr));
                            float z;
                            if (nr < 1f)
                            {
                                // tw is 0 across the flat floor (nr ≤ floorR) and 1 at the rim,
                                // and c.wall shapes the slope. floorR 0.5, nr 0.75 and wall 2 give
                                // tw 0.5 and prof 0.25.
                                float tw = Mathf.Clamp01((nr - floorR) / (1f - floorR));
                                float prof = Mathf.Pow(tw, c.wall);
                                if (c.terraces > 0 && tw > 0f)
                                {
                                    // Builds a staircase of c.terraces steps with angularly
                                    // jittered edges, each step rising over the last 35% of its
                                    // span. The blend fades in over the lowest 15% of the wall and
                                    // out over its top 10%, leaving floor and crest alone.
                                    float tPos = prof * c.terraces + 0.25f * CraterNoise.Angular(theta, 9f, 2, seed + 11);
                                    float tBase = Mathf.Floor(tPos);
                                    float sStep = Mathf.Clamp01((tBase + CraterNoise.Smoothstep(0.65f, 1.0f, tPos - tBase)) / c.terraces);
                                    prof += (sStep - prof) * c.terraceAmt * CraterNoise.Smoothstep(0f, 0.15f, tw) * (1f - CraterNoise.Smoothstep(0.9f, 1.0f, tw));
                                }
                                // prof 0 gives −depth on the floor, and prof 1 gives +rim on the
                                // crest.
                                z = -depth + (depth + rim) * prof;
                                if (c.peak > 0f)
                                {
                                    // The central peak is a Gaussian in nr / peakWidth with height
                                    // peak × depth. peakWidth is floored at 0.02 so the division
                                    // stays finite.
                                    float pk = nr / Mathf.Max(0.02f, c.peakWidth);
                                    float pkNoise = 0.75f + 0.4f * CraterNoise.Fbm(xn * 4f, yn * 4f, 3, seed + 5);
                                    z += c.peak * depth * Mathf.Exp(-pk * pk * 2.5f) * pkNoise;
                                }
                                // Floor roughness scales with 1 − prof, so it is strongest on the
                                // floor and absent at the crest.
                                z += depth * 0.05f * c.ejectaRough * CraterNoise.Fbm(xn * 6f, yn * 6f, 3, seed + 9) * (1f - prof);
                            }
                            else
                            {
                                // Ejecta starts at rim height and decays as nr^−ejectaFalloff. It
                                // fades to zero between 0.55 × reach and reach and is shaped by
                                // fac.
                                float ej = rim * Mathf.Pow(nr, -c.ejectaFalloff);
                                ej *= 1f - CraterNoise.Smoothstep(reach * 0.55f, reach, nr);
                                ej *= fac;
                                ej *= 1f + c.ejectaRough * 0.8f * CraterNoise.Fbm(xn * 3f, yn * 3f, 4, seed + 13);
                                if (c.rampart > 0f)
                                {
                                    // The rampart's lobed radius rr lies within 2 ± 0.45. The
                                    // corona plateau ends just past rr and is blended in by
                                    // c.rampart, and a Gaussian ridge 0.16 radii wide is added at
                                    // rr.
                                    float rr = 2f + 0.45f * CraterNoise.Angular(theta, 7f, 3, seed + 21);
                                    float corona = rim * 0.3f * fac * (1f + 0.5f * CraterNoise.Fbm(xn * 2f, yn * 2f, 3, seed + 23));
                                    float cor = 1f - CraterNoise.Smoothstep(rr - 0.05f, rr + 0.12f, nr);
                                    ej = Mathf.Lerp(ej, Mathf.Max(ej, corona) * cor, c.rampart);
                                    float rz = (nr - rr) / 0.16f;
                                    ej += c.rampart * rim * 0.55f * Mathf.Exp(-rz * rz) * fac;
                                }
                                // Outside the rim z is never negative, so ejecta only builds up.
                                z = Mathf.Max(0f, ej);
                            }
                            // Rim roughness is confined to a Gaussian band about 0.15 radii wide
                            // around nr 1.
                            float rz2 = (nr - 1f) / 0.15f;
                            z += rim * 0.3f * c.ejectaRough * CraterNoise.Fbm(xn * 8f, yn * 8f, 2, seed + 17) * Mathf.Exp(-rz2 * rz2);
                            // PieCrust raises z through ref before the height is written; its
                            // return value goes to tone only.
                            float pie = pieOn ? PieCrust(c, nr, theta, xn, yn, crustH, ref z) : 0f;
                            int hi = gy * w + gx;
                            float hv = h[hi];
                            // inB is full below 0.85 radii and zero beyond 1.1. It pulls the old
                            // height towards baseH before z is added: inherit 1 keeps the old
                            // terrain under the crater, and 0 flattens it first.
                            float inB = (1f - CraterNoise.Smoothstep(0.85f, 1.10f, nr)) * (1f - c.inherit);
                            s.SetHeight(hi, hv + (baseH - hv) * inB + z);
                            // an wipes old tone inside 0.9 radii and keeps it from 1.6 on. Fresh
                            // tone is full inside the rim and outside falls as nr^−2.2, fading out
                            // between 0.6 and 1.2 × reach.
                            float an = 1f - CraterNoise.Smoothstep(0.9f, 1.6f, nr);
                            float eh = nr < 1f ? freshTone : freshTone * Mathf.Pow(nr, -2.2f) * (1f - CraterNoise.Smoothstep(reach * 0.6f, reach * 1.2f, nr)) * fac;
                            float tr = 0f;
                            // Rays start at 0.85 radii and fade in until 1.4.
                            if (rayCount > 0 && nr > 0.85f)
                            {
                                float rtt = RayTone(dist * invR, theta, rayCount, rPhi, rLen, rW, rAmp, rSeed, seed);
                                tr = Mathf.Min(1f, rtt) * raysStr * CraterNoise.Smoothstep(0.85f, 1.4f, nr);
                            }
                            hue[hi] = hue[hi] * (1f - an) + eh + tr + pie;
                        }
                    }
                }
            }
            s.Touch(i0, j0, i1, j1);
            if (c.age > 0f)
            {
                // Softens aged craters over 1.8 × rb × rPk, without blurring tone. round(1 + age ×
                // 6) goes to BlurDisc as its pass count and this size-based value as its kernel
                // spacing. Age 0.5 with rb of 30 cells gives 4 passes spaced 2 cells apart at
                // amount 0.65.
                int passes = Mathf.Max(1, Mathf.RoundToInt(rb / cell * 0.07f));
                s.BlurDisc(cx, cy, rb * 1.8f * rPk, Mathf.RoundToInt(1f + c.age * 6f), passes, Mathf.Min(1f, c.age * 1.3f), false);
            }
        }
    }

    /// <summary>
    /// Sums each ray's brightness at normalised distance dR and angle theta. dphi is wrapped into
    /// −π..π, and multiplying by dR turns it into a sideways distance in radii. That distance is
    /// divided by a width that grows 10% per radius, and rays more than three widths away are
    /// skipped. Each ray fades over the last 70% of its length, and the sum can exceed 1.
    /// </summary>
    static float RayTone(float dR, float theta, int rayCount, float[] rPhi, float[] rLen, float[] rW, float[] rAmp, int[] rSeed, int seed)
    {
        float sum = 0f;
        for (int r = 0; r < rayCount; r++)
        {
            float baseD = dR / rLen[r];
            if (!(baseD >= 1f))
            {
                float dphi = theta - rPhi[r];
                dphi -= PI2 * Mathf.Round(dphi / PI2);
                float straight = dphi * dR / (rW[r] * (1f + dR * 0.1f));
                if (!(straight * straight > 9f))
                {
                    sum += rAmp[r] * Mathf.Exp(-straight * straight) * (1f - CraterNoise.Smoothstep(0.3f, 1.0f, baseD)) * (0.5f + 0.5f * CraterNoise.Fbm(dR * 1.3f, rSeed[r], 2, seed + 29));
                }
            }
        }
        return sum;
    }

    /// <summary>
    /// Stamps count random craters on s and returns count, or 0 when count ≤ 0. Every crater's
    /// values are drawn first, and the craters are then stamped in order of falling age, so younger
    /// craters overprint older ones.
    /// </summary>
    public static int Scatter(CraterSurface s, CraterParams baseP, int count, float minR, float maxR, float slope, float ageMin, float ageMax, bool randomAngle, bool morph, float transitionR, int seed)
    {
        if (count <= 0)
        {
            return 0;
        }
        CraterRng rng = new CraterRng(seed * 13 + 1);
        // Keeps 0.001 ≤ minR ≤ maxR. If minR is above maxR, both end up equal. The slope is
        // floored at 0.3.
        minR = Mathf.Max(0.001f, Mathf.Min(minR, maxR));
        maxR = Mathf.Max(minR, maxR);
        float rr = minR / maxR;
        float s2 = Mathf.Max(0.3f, slope);
        float[] R = new float[count];
        float[] U = new float[count];
        float[] V = new float[count];
        float[] A = new float[count];
        float[] A0 = new float[count];
        float[] D = new float[count];
        int[] N = new int[count];
        int[] O = new int[count];
        for (int i = 0; i < count; i++)
        {
            // This inverts a power-law distribution truncated to minR..maxR. A draw of 0 gives
            // minR and a draw of 1 gives maxR. With 0.006, 0.12 and slope 1.8, a draw of 0.5 gives
            // about 0.0088, so half the craters are that small.
            float r = minR * Mathf.Pow(1f - rng.Next() * (1f - Mathf.Pow(rr, s2)), -1f / s2);
            float t = (r - minR) / Mathf.Max(1e-06f, maxR - minR);
            // Age mixes 70% of a random draw with up to 0.5 from size, so larger craters lean
            // towards ageMax.
            float age = Mathf.Lerp(ageMin, ageMax, Mathf.Clamp01(rng.Next() * 0.7f + t * 0.5f));
            // With randomAngle, the angle has cumulative probability sin² of itself, so its median
            // is 45°. Without it this draw is skipped, which shifts all later draws. Angles below
            // 5° are raised to 5°.
            float ang = randomAngle ? Mathf.Asin(Mathf.Sqrt(rng.Next())) * 57.2957764f : baseP.angle;
            R[i] = r;
            // Centres stay between 2% and 98% of the surface size on each axis.
            U[i] = (rng.Next() * 0.96f + 0.02f) * s.sizeX;
            V[i] = (rng.Next() * 0.96f + 0.02f) * s.sizeY;
            A[i] = age;
            A0[i] = Mathf.Max(5f, ang);
            D[i] = rng.Next() * 360f;
            N[i] = (int)(rng.Next() * 1000000f);
            O[i] = i;
        }
        // Comparing rhs against lhs sorts the indices by descending age.
        System.Array.Sort(O, (int lhs, int rhs) => A[rhs].CompareTo(A[lhs]));
        CraterParams P = baseP.Copy();
        for (int k = 0; k < count; k++)
        {
            int q = O[k];
            // P is reused. CopyFrom resets it from baseP each time, and Morph works on a copy, so
            // nothing carries over to the next crater.
            P.CopyFrom(baseP);
            P.radius = R[q];
            P.age = A[q];
            P.angle = A0[q];
            P.dir = D[q];
            P.seed = N[q];
            Stamp(s, (!morph) ? P : Morph(P, transitionR), U[q], V[q]);
        }
        return count;
    }
}
