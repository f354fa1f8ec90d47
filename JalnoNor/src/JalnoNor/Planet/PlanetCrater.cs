using UnityEngine;

namespace JalnoNor.Planet
{
    /// <summary>
    /// One crater being carved: the frame math (center, east/north on the tangent plane, the elongation squash cos/sin) and every per-crater constant, precomputed once per crater instead of once per point per crater. rayCount is 0 whenever the crater has no rays.
    /// </summary>
    public class PlanetCrater
    {
        public Vector3 center = Vector3.forward;
        public Vector3 e1 = Vector3.right;
        public Vector3 e2 = Vector3.up;
        public CraterParams p = new CraterParams();

        public float datum, R, D, rimH, invR, cd, sd, elong, asym, forbid, butterfly;
        public float reach, farR, outer, cosOuter;   // outer = the angle past which nothing lands
        public float relief = 1f;

        public float fresh, rayAmt, floorF;          // fresh tone, ray strength, floor fraction
        public int rayCount;
        public float[] rPhi, rLen, rW, rAmp;
        public int[] rSeed;

        /// <summary>
        /// Must run again after any change to p, relief or center, because Apply reads only these
        /// cached values.
        /// </summary>
        public void Prepare()
        {
            CraterParams p = this.p;
            // The radius is floored at 0.002 so invR stays finite.
            R = Mathf.Max(0.002f, p.radius);
            D = 2f * R * p.depth * relief;
            rimH = 2f * R * p.rim * relief;
            invR = 1f / R;
            float angle = p.angle;
            float phi = p.dir * Mathf.Deg2Rad;          // radians from here
            cd = Mathf.Cos(phi); sd = Mathf.Sin(phi);
            // Elongation, asymmetry, the forbidden zone and the butterfly pattern all grow as the
            // impact angle drops: below 20 degrees elong rises toward 1.9, and at angle 10 it is
            // 1.45.
            elong = 1f + Mathf.Max(0f, (20f - angle) / 20f) * 0.9f;
            asym = Mathf.Clamp01((60f - angle) / 50f);
            forbid = Mathf.Clamp01((30f - angle) / 25f);
            butterfly = Mathf.Clamp01((12f - angle) / 8f);
            reach = Mathf.Max(1.05f, p.ejectaReach);
            // A crater has rays only if it has a count, a non-zero strength and an age under 1.
            bool ray = p.rays > 0 && Mathf.Abs(p.rayStrength) > 0f && p.age < 1f;
            farR = Mathf.Max(Mathf.Max(reach * 1.2f, 1.7f), p.rampart > 0f ? 3.2f : 0f) * (1f + p.rimIrregular);
            float outerR = Mathf.Max(farR, ray ? p.rayLength : 0f);
            // The reach is capped at 3 rad so cosOuter stays a meaningful cut-off near the far
            // pole.
            outer = Mathf.Min(3f, R * outerR * elong);
            cosOuter = Mathf.Cos(outer);
            fresh = p.freshTone * (1f - p.age);
            rayAmt = p.rayStrength * (1f - p.age);
            floorF = Mathf.Min(0.95f, p.floor);
            rayCount = ray ? p.rays : 0;
            rPhi = new float[rayCount]; rLen = new float[rayCount]; rW = new float[rayCount]; rAmp = new float[rayCount]; rSeed = new int[rayCount];
            if (rayCount > 0)
            {
                // The ray layout depends only on the crater seed, so a crater rolls the same rays
                // every time.
                var rng = new CraterRng(p.seed * 7 + 3);
                for (int i = 0; i < rayCount; i++)
                {
                    float a = rng.Next() * Mathf.PI * 2f;
                    float amp = (0.45f + 0.55f * rng.Next()) * (1f + asym * 0.9f * Mathf.Cos(a));
                    // Rays pointing back along the incoming direction are dimmed by the forbidden
                    // factor.
                    amp *= 1f - forbid * CraterNoise.Smoothstep(0.2f, 0.85f, -Mathf.Cos(a));
                    rPhi[i] = a;
                    rLen[i] = (0.4f + 0.6f * rng.Next()) * p.rayLength;
                    rW[i] = 0.05f + 0.09f * rng.Next();
                    rAmp[i] = amp;
                    rSeed[i] = (int)(rng.Next() * 1000f);
                }
            }
            // east/north on the crater's tangent plane
            Vector3 up = Mathf.Abs(center.y) < 0.9f ? Vector3.up : Vector3.right;
            e1 = Vector3.Cross(up, center).normalized;
            e2 = Vector3.Cross(center, e1);
        }
    }
}
