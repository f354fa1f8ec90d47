using JalnoNor.PBR;
using JalnoNor.PBR.Photo;
using UnityEngine;

/// <summary>
/// Turns a capture of the model's paint into one finished, square texture, optionally
/// made seamless or reduced to its luminance detail.
/// </summary>
public static class QuickTextureMaker
{
    public const int MinSize = 256;
    public const int MaxSize = 2048;

    /// <summary>
    /// Render size: the smallest power of two from MinSize up that covers both the screen
    /// side and the layer texels across, capped at MaxSize.
    /// </summary>
    public static int RenderSide(int screenSide, int layerTexelsAcross)
    {
        // Taking at least 1 keeps zero or negative inputs on the MinSize path.
        int needed = Mathf.Max(1, Mathf.Max(screenSide, layerTexelsAcross));
        int side = MinSize;
        while (side < needed && side < MaxSize) side *= 2;
        return Mathf.Clamp(side, MinSize, MaxSize);
    }

    /// <summary>
    /// Output size for a capture of <paramref name="capturedSide"/>: floored to a power of two
    /// and clamped between MinSize and MaxSize.
    /// </summary>
    public static int OutputSide(int capturedSide)
    {
        // Flooring means a capture is never upscaled to fill the size. For example, 1500 floors to
        // 1024, and 100 is raised to MinSize 256.
        return Mathf.Clamp(PhotoResample.PotFloor(Mathf.Max(1, capturedSide)), MinSize, MaxSize);
    }

    /// <summary>Same as the full overload with <c>flatten</c> on.</summary>
    public static Texture2D Make(Texture2D capture, bool tile, bool detailOnly, string name)
    {
        return Make(capture, tile, detailOnly, name, true);
    }

    public static Texture2D Make(Texture2D capture, bool tile, bool detailOnly, string name, bool flatten)
    {
        if (capture == null) return null;
        // Captures smaller than 2 by 2 are rejected and give null instead of a texture.
        if (capture.width < 2 || capture.height < 2) return null;

        PhotoImageRGBA img = PhotoTextureBridge.FromTexture(capture);
        if (img == null) return null;

        // Square output sized from the shorter side of the capture.
        int side = OutputSide(Mathf.Min(capture.width, capture.height));
        // A non-square capture is resized to a square, so its aspect ratio is distorted rather
        // than cropped.
        if (img.w != side || img.h != side)
            img = PhotoResample.ResizeRGBA(img, side, side);

        if (tile)
        {
            // Keep the tile's mean at that of the image it was made from.
            PhotoImageRGBA pre = img;
            img = PhotoSeamless.MakeSeamless(img, 0, flatten);
            img = PhotoExposureMatch.MatchMean(img, pre);
        }

        // Detail output is greyscale luminance and skips the colour conversion at the end.
        if (detailOnly) return PhotoTextureBridge.GrayToTexture(PhotoImageOps.Luminance(img), name, true);

        return PhotoTextureBridge.ToTexture(img, name, false);
    }
}
