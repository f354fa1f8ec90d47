using System;
using UnityEngine;

/// <summary>
/// Rust dripping under its sources: pick where the rust starts (creases or convex
/// points), let it flow downhill under gravity over uv neighbours, fading down the
/// streak, with a grunge break-up.
/// </summary>
public class DrippingRustMaskGenerator : MaskGenerator
{
    public Vector3 gravity = Vector3.down;
    public float dripLength = 0.2f;   // fraction of the model diagonal
    public float density = 0.45f;     // how broken up the streaks are
    public float streakWidth = 0.5f;
    public float sourceThreshold = 0.35f;
    public bool fromCreases = true;   // creases vs convex points as the seed
    public float sourceStrength = 1f;
    public float seed = 0f;

    public float[] lastFlow;
    public int lastSourceCount;

    public override string DisplayName { get { return "Dripping Rust"; } }

    protected override void BeginPart(MaskGenInputs part, MaskGenInputCache cache)
    {
        int total = part.Total();
        lastFlow = new float[total];
        lastSourceCount = 0;
        // Without mapped texels or neighbour links the flow stays all zero, so the mask is empty.
        if (part.mappedCount <= 0 || part.neighbors == null) return;

        // grav points up, against gravity, so a dot with it is height; a zero gravity falls back
        // to world up.
        Vector3 grav = gravity.sqrMagnitude > 1e-12f ? -gravity.normalized : Vector3.up;
        float diag = Mathf.Max(1e-6f, cache.modelDiag);
        float drop = Mathf.Max(1e-6f, dripLength * diag);
        // Noise frequency per world unit: wider streaks use fewer cells. Example: streakWidth 0.5
        // on diagonal 2 gives 150 / 2 = 75.
        float cell = Mathf.Lerp(260f, 40f, Mathf.Clamp01(streakWidth)) / diag;
        Vector3 shift = new Vector3(seed * 127.1f, seed * 311.7f, seed * 74.7f);
        // Noise must exceed 1 - density to seed, so higher density lets more sources pass.
        float over = 1f - Mathf.Clamp01(density);

        // Visit mapped texels from the top of the model downhill.
        int[] order = new int[part.mappedCount];
        float[] key = new float[part.mappedCount];
        int n = 0;
        for (int i = 0; i < total; i++)
        {
            if (!part.mapped[i]) continue;
            Vector3 wp = part.worldPos[i];
            float h = Vector3.Dot(wp, grav);
            order[n] = i;
            key[n] = -h;        // highest first
            n++;

            // Seed: a point where rust starts, broken up by grunge noise.
            float c = part.curvature != null ? part.curvature[i] : 0f;
            // Creases take curvature of either sign; convex mode takes only positive curvature.
            float seedShape = fromCreases ? Mathf.Abs(c) : Mathf.Max(0f, c);
            float source = MaskGenMath.SmoothStep(sourceThreshold, sourceThreshold + 0.2f, seedShape);
            if (source <= 0f) continue;
            // Height is removed from the noise position so a source's grunge does not change along
            // the gravity axis.
            Vector3 p = wp - grav * h;
            float g = DirtBaker.GrungeNoise(p * cell + shift);
            float pass = MaskGenMath.SmoothStep(over - 0.08f, over + 0.08f, g);
            float value = Mathf.Clamp01(source * pass * sourceStrength);
            if (value <= 0f) continue;
            lastFlow[i] = value;
            lastSourceCount++;
        }
        // Sorting by negative height puts the highest texels first, so every uphill neighbour is
        // final before its downhill texels read it.
        Array.Sort(key, order, 0, n);

        // Each texel takes the weighted flow of its up-surface neighbours, fading with the
        // distance in world space (so seams and densities do not change the drip length)
        // and drying out on up-facing surfaces.
        for (int k = 0; k < n; k++)
        {
            int i = order[k];
            Vector3 wp = part.worldPos[i];
            float h = Vector3.Dot(wp, grav);
            float parent = 0f, parentH = 0f, parentD = 0f;
            // Four neighbour slots per texel; -1, self or unmapped slots are skipped.
            for (int c = 0; c < 4; c++)
            {
                int j = part.neighbors[i * 4 + c];
                if (j < 0 || j == i || !part.mapped[j]) continue;
                float dh = Vector3.Dot(part.worldPos[j], grav) - h;
                if (dh <= 1e-7f) continue;          // only look up-surface
                // Steeper uphill neighbours weigh more, by the square of the height difference.
                float wInv = dh * dh;
                parent += lastFlow[j] * wInv;
                parentH += Vector3.Distance(part.worldPos[j], wp) * wInv;
                parentD += wInv;
            }
            if (parentD <= 0f) continue;
            parent /= parentD;
            parentH /= parentD;
            if (parent <= 0f) continue;

            float down = Vector3.Dot(part.worldNormal[i], grav);
            float dry = 1f - MaskGenMath.SmoothStep(0.55f, 0.9f, down);
            // Flow fades exponentially with world step length over drop, and dries where the
            // normal faces up.
            float flow = parent * Mathf.Exp(-parentH / drop) * dry;
            // Keeps the larger of its own source and the inflow, so sources are never dimmed.
            if (flow > lastFlow[i]) lastFlow[i] = flow;
        }
    }

    protected override float Raw(MaskGenInputs part, int i, MaskGenInputCache cache)
    {
        return lastFlow[i];
    }
}
