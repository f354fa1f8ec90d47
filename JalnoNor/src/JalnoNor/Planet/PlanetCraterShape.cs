using UnityEngine;

namespace JalnoNor.Planet
{
    /// <summary>
    /// The terrain's crater kernel, carved onto one point of the sphere instead of at a UV: theta comes straight off the dot product with the crater's center (acos of it, the arc distance in radians), and the reach caps at 3 rad. Everything inside the falloff runs in the crater's tangent plane, like the terrain's, so the angular noise, fbm, terraces and rays read the same around the ball.
    /// </summary>
    public static class PlanetCraterShape
    {
        /// <summary>
        /// Two pi as a float.
        /// </summary>
        const float PI2 = 6.2831855f;

        /// <summary>
        /// p and the crater's center are unit vectors; hgt and alb are updated at idx.
        /// </summary>
        public static void Apply(PlanetCrater k, Vector3 p, float[] hgt, float[] alb, int idx)
        {
            float cosTheta = Vector3.Dot(p, k.center);
            // A cheap dot-product test that skips the acos and the noise for every point outside
            // the crater's reach.
            if (cosTheta < k.cosOuter) return;                 // nothing from this crater past its reach
            CraterParams pr = k.p;
            int seed = pr.seed;
            // Clamped because rounding can push the dot of two unit vectors just past 1, where
            // acos would return NaN.
            float theta = Mathf.Acos(Mathf.Clamp(cosTheta, -1f, 1f));   // the arc distance from the center, in radians
            Vector3 t = p - k.center * cosTheta;
            float mag = t.magnitude;
            float gx = 0f, gy = 0f;
            // At the exact center the tangent is zero, so the local coordinates stay at 0 and no
            // division by zero occurs.
            if (mag > 1e-7f)
            {
                // Scales the tangent offset to the arc length, so gx and gy are in radians of arc,
                // the same units as R.
                float tangAngle = theta / mag;
                gx = Vector3.Dot(t, k.e1) * tangAngle; gy = Vector3.Dot(t, k.e2) * tangAngle;
            }
            // east/north rotated by the crater's direction, the along-axis squashed by the elongation
            float x = (gx * k.cd + gy * k.sd) / k.elong;
            float y = -gx * k.sd + gy * k.cd;
            float rr = Mathf.Sqrt(x * x + y * y);
            float theta2 = Mathf.Atan2(y, x);
            float R = k.R;
            // Past farR the height is untouched; only the albedo can still gain ray brightness.
            if (rr * k.invR > k.farR) // nothing from this crater out here, except fresh rays
            {
                if (k.rayCount > 0)
                {
                    float rayTone = RayTone(k, rr * k.invR, theta2, seed);
                    alb[idx] += Mathf.Min(1f, rayTone) * k.rayAmt;
                }
                return;
            }
            float irregular = 1f + pr.rimIrregular * CraterNoise.Angular(theta2, pr.rimLobes, 3, seed);
            float dr = rr / (R * irregular);
            float cx = x * k.invR, cy = y * k.invR;
            float cosTheta2 = Mathf.Cos(theta2);
            float asymF = 1f + k.asym * 0.8f * cosTheta2;
            asymF *= 1f - k.forbid * CraterNoise.Smoothstep(0.2f, 0.8f, -cosTheta2);
            asymF *= 1f - k.butterfly * 0.85f * CraterNoise.Smoothstep(0.5f, 0.95f, cosTheta2);
            // The directional asymmetry blends in between 1 and 1.5 radii, so the rim itself stays
            // round.
            float fiB = Mathf.Lerp(1f, asymF, CraterNoise.Smoothstep(1f, 1.5f, dr));
            float D = k.D, rimH = k.rimH;
            float z;
            if (dr < 1f)
            {
                float fl = k.floorF;
                // Normalised wall position: 0 on the flat floor, 1 at the rim. floorF is capped at
                // 0.95 so 1 - fl never reaches zero.
                float wall = Mathf.Clamp01((dr - fl) / (1f - fl));
                float wallF = Mathf.Pow(wall, pr.wall);
                if (pr.terraces > 0 && wall > 0f)
                {
                    float steps = wallF * pr.terraces + 0.7f * CraterNoise.Angular(theta2, 5f, 3, seed + 11) + 0.35f * CraterNoise.Fbm(cx * 3f, cy * 3f, 2, seed + 19);
                    float fl2 = Mathf.Floor(steps);
                    float frac = steps - fl2;
                    // Divides by the terrace count only inside the terraces > 0 branch, so zero
                    // terraces never divides.
                    float stepped = Mathf.Clamp01((fl2 + CraterNoise.Smoothstep(0.65f, 1f, frac)) / pr.terraces);
                    wallF += (stepped - wallF) * pr.terraceAmt * CraterNoise.Smoothstep(0f, 0.15f, wall) * (1f - CraterNoise.Smoothstep(0.9f, 1f, wall));
                }
                // Runs from -D on the floor up to rimH at the rim; for D = 0.02 and rimH = 0.005,
                // halfway up the wall is -0.0075.
                z = -D + (D + rimH) * wallF;
                if (pr.peak > 0f)
                {
                    float pw = dr / Mathf.Max(0.02f, pr.peakWidth);
                    float pn = 0.75f + 0.4f * CraterNoise.Fbm(cx * 4f, cy * 4f, 3, seed + 5);
                    z += pr.peak * D * Mathf.Exp(-pw * pw * 2.5f) * pn;
                }
                z += D * 0.05f * pr.ejectaRough * CraterNoise.Fbm(cx * 6f, cy * 6f, 3, seed + 9) * (1f - wallF);
            }
            else
            {
                float reach = k.reach;
                float ejecta = rimH * Mathf.Pow(dr, -pr.ejectaFalloff);
                ejecta *= 1f - CraterNoise.Smoothstep(reach * 0.55f, reach, dr);
                ejecta *= fiB;
                ejecta *= 1f + pr.ejectaRough * 0.8f * CraterNoise.Fbm(cx * 3f, cy * 3f, 4, seed + 13);
                if (pr.rampart > 0f)
                {
                    float cliff = 2f + 0.45f * CraterNoise.Angular(theta2, 7f, 3, seed + 21);
                    float blanket = rimH * 0.3f * fiB * (1f + 0.5f * CraterNoise.Fbm(cx * 2f, cy * 2f, 3, seed + 23));
                    float lid = 1f - CraterNoise.Smoothstep(cliff - 0.05f, cliff + 0.12f, dr);
                    ejecta = Mathf.Lerp(ejecta, Mathf.Max(ejecta, blanket) * lid, pr.rampart);
                    float z2 = (dr - cliff) / 0.16f;
                    ejecta += pr.rampart * rimH * 0.55f * Mathf.Exp(-z2 * z2) * fiB;
                }
                // Ejecta only raise the ground and never cut below it.
                z = Mathf.Max(0f, ejecta);
            }
            float zMid = (dr - 1f) / 0.15f;
            z += rimH * 0.3f * pr.ejectaRough * CraterNoise.Fbm(cx * 8f, cy * 8f, 2, seed + 17) * Mathf.Exp(-zMid * zMid);
            z *= 1f - 0.6f * pr.age;
            float m1 = hgt[idx];
            float m2 = (1f - CraterNoise.Smoothstep(0.85f, 1.1f, dr)) * (1f - pr.inherit) * (1f - 0.5f * pr.age);
            // Near the bowl the old height is pulled toward datum by m2 before adding z; inherit =
            // 1 keeps the underlying terrain untouched.
            hgt[idx] = m1 + (k.datum - m1) * m2 + z;
            float fade = (1f - CraterNoise.Smoothstep(0.9f, 1.6f, dr)) * (1f - 0.7f * pr.age);
            float ejTone = dr < 1f ? k.fresh : k.fresh * Mathf.Pow(dr, -2.2f) * (1f - CraterNoise.Smoothstep(k.reach * 0.6f, k.reach * 1.2f, dr)) * fiB;
            float ray = 0f;
            if (k.rayCount > 0 && dr > 0.85f)
            {
                float rayTone = RayTone(k, rr * k.invR, theta2, seed);
                ray = Mathf.Min(1f, rayTone) * k.rayAmt * CraterNoise.Smoothstep(0.85f, 1.4f, dr);
            }
            // The old albedo fades out inside about 1.6 radii and the fresh ejecta tone and rays
            // are added on top.
            alb[idx] = alb[idx] * (1f - fade) + ejTone + ray;
        }

        /// <summary>
        /// The summed ray brightness at dR crater radii out and angle theta2: each ray is a gaussian across its heading, cut off past three widths, and fades toward the end of its length.
        /// </summary>
        static float RayTone(PlanetCrater k, float dR, float theta2, int seed)
        {
            float ray = 0f;
            for (int i = 0; i < k.rayCount; i++)
            {
                float len = dR / k.rLen[i];
                if (len >= 1f) continue;
                float dtheta = theta2 - k.rPhi[i];
                // Wraps the angle difference into -pi..pi so rays near the plus or minus pi seam
                // are measured the short way.
                dtheta -= PI2 * Mathf.Round(dtheta / PI2);
                float s = dtheta * dR / (k.rW[i] * (1f + dR * 0.1f));
                // Skips rays more than three widths away, where exp(-9) adds almost nothing.
                if (s * s > 9f) continue;
                ray += k.rAmp[i] * Mathf.Exp(-s * s) * (1f - CraterNoise.Smoothstep(0.3f, 1f, len)) * (0.5f + 0.5f * CraterNoise.Fbm(dR * 1.3f, k.rSeed[i], 2, seed + 29));
            }
            return ray;
        }
    }
}
