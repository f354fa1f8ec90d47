/*
 * BeginPart labels each four-connected island of mapped texels in a row-major grid of width
 * resolution and stores one value per texel, which Raw then reads back by index. Islands are
 * numbered in scan order, and that number plus seed feeds Hash, whose 0..1 output is lerped
 * between minValue and maxValue. Unmapped texels keep 0.
 */
using System.Collections.Generic;
using UnityEngine;

// Gives each UV island one deterministic random value. Islands are found by flood fill over mapped texels.
public class UVRandomMaskGenerator : MaskGenerator
{
    public float seed = 0f;
    public float minValue = 0f;
    public float maxValue = 1f;
    public int lastIslandCount;
    public float[] lastValues;

    public override string DisplayName { get { return "UV Random"; } }

    protected override void BeginPart(MaskGenInputs part, MaskGenInputCache cache)
    {
        int res = part.resolution;
        int total = part.Total();
        lastValues = new float[total];
        bool[] seen = new bool[total];
        Stack<int> stack = new Stack<int>();
        int count = 0;
        for (int idx = 0; idx < total; idx++)
        {
            if (!part.mapped[idx] || seen[idx]) { continue; }
            float value = Mathf.Lerp(minValue, maxValue, Hash(count, seed));
            count++;
            // Marking texels as seen when they are pushed, not when they are popped, keeps any
            // texel from entering the stack twice.
            seen[idx] = true;
            stack.Push(idx);
            while (stack.Count > 0)
            {
                int at = stack.Pop();
                lastValues[at] = value;
                int x = at % res;
                int y = at / res;
                // The x and y checks stop neighbors from wrapping across row ends or past the grid
                // edges.
                if (x > 0) { Visit(at - 1, part.mapped, seen, stack); }
                if (x < res - 1) { Visit(at + 1, part.mapped, seen, stack); }
                if (y > 0) { Visit(at - res, part.mapped, seen, stack); }
                if (y < res - 1) { Visit(at + res, part.mapped, seen, stack); }
            }
        }
        lastIslandCount = count;
    }

    private void Visit(int j, bool[] mapped, bool[] seen, Stack<int> stack)
    {
        if (!mapped[j] || seen[j]) { return; }
        seen[j] = true;
        stack.Push(j);
    }

    // Small deterministic hash in 0..1. Same island index and seed gives the same value on every run.
    public float Hash(int n, float s)
    {
        float x = Mathf.Sin(n * 12.9898f + s * 78.233f + 1.37f) * 43758.5453f;
        // Taking the fractional part of the scaled sine keeps the result in [0, 1).
        return x - Mathf.Floor(x);
    }

    protected override float Raw(MaskGenInputs part, int i, MaskGenInputCache cache)
    {
        // Reads the value filled in by BeginPart, so BeginPart must run for this part first.
        return lastValues[i];
    }
}
