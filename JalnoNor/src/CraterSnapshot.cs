using System;

// A copy of the ground (height and tone).
public class CraterSnapshot
{
    public float[] height, tone;

    // Copy the surface's current height and tone.
    public static CraterSnapshot Take(CraterSurface s)
    {
        if (s == null) return null;
        // The arrays are cloned, so later stamping on the surface leaves the snapshot unchanged.
        return new CraterSnapshot { height = (float[])s.height.Clone(), tone = (float[])s.tone.Clone() };
    }

    // Record the surface's current height and tone into this snapshot.
    public void CopyFrom(CraterSurface s)
    {
        if (s == null) return;
        // The arrays are reused when the lengths match, so repeated captures of one surface
        // allocate nothing.
        if (height == null || height.Length != s.height.Length) height = new float[s.height.Length];
        if (tone == null || tone.Length != s.tone.Length) tone = new float[s.tone.Length];
        Array.Copy(s.height, height, height.Length);
        Array.Copy(s.tone, tone, tone.Length);
    }

    // Restore this snapshot's height and tone into the surface. False if the sizes don't match.
    public bool RestoreInto(CraterSurface s)
    {
        if (s == null || height == null || tone == null) return false;
        // A size mismatch leaves the surface untouched instead of copying only part of it.
        if (height.Length != s.height.Length || tone.Length != s.tone.Length) return false;
        Array.Copy(height, s.height, height.Length);
        Array.Copy(tone, s.tone, tone.Length);
        // TouchAll runs after both copies, once the full height and tone data is in place.
        s.TouchAll();
        return true;
    }
}
