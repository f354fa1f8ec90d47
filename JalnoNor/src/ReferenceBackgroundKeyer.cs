using UnityEngine;

/// <summary>
/// Colour / background keying for a reference image: a per-pixel loop decides remove/keep from a
/// greyscale-distance key (white or black background) raised by chroma × chromaWeight, compared with
/// the window's threshold, and soft-edges the boundary band with a linear alpha between
/// threshold and threshold+softness (relative distance past the threshold).
///
/// The result is baked into the window's own mark texture. A backup of the original mark pixels is
/// captured once; re-baking always restarts from that backup, so changing a parameter while keyed
/// just re-keys cleanly. None restores the original plate.
/// </summary>
public class ReferenceBackgroundKeyer : MonoBehaviour
{
    /// <summary>
    /// Chroma is scaled by this before competing with the grey key, so saturated pixels near the
    /// background tone stay kept.
    /// </summary>
    public float chromaWeight = 3f;
    public float softness   = 0.16f;
    public float rebuildInterval = 0.10f;
    private float lastBuildTime = -999f;

    public ReferenceImageWindow window;
    public Color32[] originalPixels;
    public int originalWidth, originalHeight;
    public bool backupValid;
    public bool keyDirty;
    public int keyCount;

    void Update()
    {
        if (!keyDirty) return;
        if (window == null || window.keyMode == ReferenceKeyMode.Off) return;
        // Debounces re-keys; lastBuildTime starts at -999 so the first dirty frame bakes at once.
        if (Time.unscaledTime - lastBuildTime < rebuildInterval) return;
        ApplyNow();
    }

    public void MarkDirty() { keyDirty = true; }

    /// Bake (or restore) this window's mark via the CPU keyer. This rewrites window.texture with the
    /// key's alpha.
    public void ApplyNow()
    {
        // Cleared first so an early return below doesn't leave the keyer retrying every frame.
        keyDirty = false;
        lastBuildTime = Time.unscaledTime;
        if (window == null || window.texture == null) return;
        if (window.keyMode == ReferenceKeyMode.Off) { RestoreOriginal(); return; }
        // Keying always reads originalPixels, never the current texture, so repeated bakes don't
        // compound.
        CaptureBackup();
        if (!backupValid) return;

        bool white = window.keyMode == ReferenceKeyMode.White;
        float th = Mathf.Max(0f, window.keyThreshold);
        // Relative distance past the threshold over which to fade — smaller = crisper boundary.
        float soft = Mathf.Max(0.0001f, softness);
        float chromaW = Mathf.Max(0f, chromaWeight);
        // Background colour in the un-blend below: 1 for a white plate, 0 for black.
        float bgMask = white ? 1f : 0f;

        Color32[] keyed = new Color32[originalPixels.Length];
        for (int i = 0; i < originalPixels.Length; i++)
        {
            Color32 c = originalPixels[i];
            float fR = c.r / 255f, fG = c.g / 255f, fB = c.b / 255f;
            // Inline max/min — Mathf.Max/Min are managed C# calls and too slow for up to 4.2M px/rebake.
            float max = fR > fG ? (fR > fB ? fR : fB) : (fG > fB ? fG : fB);
            float min = fR < fG ? (fR < fB ? fR : fB) : (fG < fB ? fG : fB);
            float chroma = max - min;

            // Distance from the background tone: for white, 1 − brightest channel; for black, the
            // darkest channel. E.g. (240,250,255) on white gives 1 − 1 = 0.
            float key = white ? (1f - max) : min;                       // greyscale-distance key
            float chromaKey = chroma * chromaW;                          // chroma carries saturated subject
            if (chromaKey > key) key = chromaKey;

            // With th 0.1 and soft 0.16, key 0.18 gives visRel 0.5, half opacity; soft is floored
            // at 0.0001 so this never divides by zero.
            float visRel = (key - th) / soft;                            // relative distance past threshold
            if (visRel <= 0f)
            {
                keyed[i] = new Color32(0, 0, 0, 0);                      // fully removed
            }
            else if (visRel >= 1f)
            {
                keyed[i] = c;                                            // fully kept, fully opaque
            }
            else
            {
                float kp = 1f - visRel;
                // Un-blends the background: c = visRel·fg + (1−visRel)·bg solved for fg, so the
                // kept edge colour loses its white/black fringe. Result is clamped in ToByte.
                fR = (fR - kp * bgMask) / visRel;
                fG = (fG - kp * bgMask) / visRel;
                fB = (fB - kp * bgMask) / visRel;
                keyed[i] = new Color32(ToByte(fR), ToByte(fG), ToByte(fB),
                    (byte)Mathf.RoundToInt(visRel * c.a));               // straight alpha (CPU blend, no premult)
            }
        }
        WritePixels(keyed);
        keyCount++;
    }

    public void RestoreOriginal()
    {
        if (!backupValid || window == null || window.texture == null) return;
        // A backup of another size would not fit the texture, so restore is skipped.
        if (window.texture.width != originalWidth || window.texture.height != originalHeight) return;
        WritePixels(originalPixels);
    }

    /// Lazily capture the original mark pixels once.
    public void CaptureBackup()
    {
        // Only the first capture counts; later calls keep the original plate until DiscardBackup.
        if (backupValid) return;
        if (window == null || window.texture == null) return;
        originalWidth = window.texture.width;
        originalHeight = window.texture.height;
        originalPixels = window.texture.GetPixels32();
        backupValid = true;
    }

    /// Re-orient the backup in CPU memory, so later key bakes start from the flipped plate.
    public void FlipBackup(bool horizontal)
    {
        if (!backupValid) return;
        int w = originalWidth, h = originalHeight;
        Color32[] src = originalPixels;
        Color32[] dst = new Color32[src.Length];
        if (horizontal)
        {
            for (int y = 0; y < h; y++)
            {
                int row = y * w;
                // Mirrors each row in place: column x takes column w−1−x.
                for (int x = 0; x < w; x++) dst[row + x] = src[row + (w - 1 - x)];
            }
        }
        else
        {
            // Vertical flip copies whole rows: row y takes row h−1−y.
            for (int y = 0; y < h; y++) System.Array.Copy(src, (h - 1 - y) * w, dst, y * w, w);
        }
        // The texture itself is unchanged here; the next bake or restore writes the flipped plate.
        originalPixels = dst;
    }

    public void DiscardBackup() { originalPixels = null; backupValid = false; }

    /// Write pixels to the window's mark texture (SetPixels32 + Apply(false)) and notify the window.
    void WritePixels(Color32[] px)
    {
        window.texture.SetPixels32(px);
        window.texture.Apply(false);
        window.OnTexturePixelsChanged();   // canvas thumbnail still samples the old content otherwise
    }

    static byte ToByte(float v) => (byte)Mathf.RoundToInt(Mathf.Clamp01(v) * 255f);
}
