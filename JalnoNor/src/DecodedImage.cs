using UnityEngine;

/// <summary>
/// The result of one of JalnoNor's own image decoders: either pixels (rows top to bottom, the
/// order image files store them) or the reason decoding failed.
/// </summary>
public class DecodedImage
{
    public bool ok;
    public string error = "";
    public int width;
    public int height;
    public Color32[] pixelsTopDown;

    public static DecodedImage From(int width, int height, Color32[] pixelsTopDown)
    {
        if (width <= 0 || height <= 0 || pixelsTopDown == null || pixelsTopDown.Length < width * height)
            return Fail("The image has no pixels (" + width + " x " + height + ").");
        return new DecodedImage { ok = true, width = width, height = height, pixelsTopDown = pixelsTopDown };
    }

    public static DecodedImage Fail(string error)
    {
        return new DecodedImage { ok = false, error = error ?? "" };
    }
}
