/*
 * Cuts the subject out of a photo by computing a subject matte and multiplying it into the photo's
 * alpha channel. Pixels are copied into the float RGBA image the matte code takes, with row order
 * flipped between the two layouts, and the matte is read back with the same flip. Any failure
 * returns null, which the controller treats as a declined cutout and then keeps the uncut photo.
 * The source texture is left unchanged, and a new texture is returned.
 */
using JalnoNor.PBR.Photo;
using UnityEngine;

public static class HeadJarMatte
{
    public const float DefaultTolerance = 0.22f;
    public const int DefaultFeather = 10;

    public static Texture2D CutOut(Texture2D source, float tolerance, int feather)
    {
        if (source == null) return null;

        PhotoImageRGBA img = ToRGBA(source);
        if (img == null) return null;

        PhotoMatteParams p = new PhotoMatteParams();
        p.mode = "auto";
        // Example: a tolerance of 1.5 becomes 1, and a feather of 200 becomes 128.
        p.tolerance = Mathf.Clamp01(tolerance);
        p.feather = Mathf.Clamp(feather, 0, 128);

        PhotoImageGray matte;
        try
        {
            matte = PhotoMatte.SubjectMatte(img, p);
        }
        catch (System.Exception ex)
        {
            // An exception from the matte code becomes a warning and a null result rather than
            // aborting the rebuild.
            Debug.LogWarning("[HeadJarMatte] Subject matte failed; keeping the whole frame. " + ex.Message);
            return null;
        }
        if (matte == null) return null;

        return ApplyAlpha(source, matte);
    }

    public static Texture2D CutOut(Texture2D source)
    {
        return CutOut(source, DefaultTolerance, DefaultFeather);
    }

    static PhotoImageRGBA ToRGBA(Texture2D tex)
    {
        Color32[] px;
        try
        {
            px = tex.GetPixels32();
        }
        catch (System.Exception)
        {
            return null;
        }
        // Unreadable or empty pixel data yields null.
        if (px == null || px.Length == 0) return null;

        int w = tex.width;
        int h = tex.height;
        PhotoImageRGBA img = PhotoImageRGBA.Make(w, h);

        for (int y = 0; y < h; y++)
        {
            // Example: with h = 4, destination row 0 reads source row 3.
            int srcRow = (h - 1 - y) * w;
            int dstRow = y * w;
            for (int x = 0; x < w; x++)
            {
                Color32 c = px[srcRow + x];
                int o = (dstRow + x) * 4;
                img.data[o] = c.r / 255f;
                img.data[o + 1] = c.g / 255f;
                img.data[o + 2] = c.b / 255f;
                img.data[o + 3] = c.a / 255f;
            }
        }
        return img;
    }

    static Texture2D ApplyAlpha(Texture2D source, PhotoImageGray matte)
    {
        int w = source.width;
        int h = source.height;
        // A matte whose size differs from the photo is rejected with null.
        if (matte.w != w || matte.h != h) return null;

        Color32[] px = source.GetPixels32();

        for (int y = 0; y < h; y++)
        {
            int imgRow = (h - 1 - y) * w;
            int mRow = y * w;
            for (int x = 0; x < w; x++)
            {
                // The matte multiplies the existing alpha, so transparent pixels stay transparent.
                // Example: a matte value of 0.5 on alpha 200 gives 100.
                float hold = Mathf.Clamp01(matte.data[mRow + x]);
                int i = imgRow + x;
                float existing = px[i].a / 255f;
                float a = Mathf.Clamp01(hold * existing);
                px[i].a = (byte)Mathf.RoundToInt(a * 255f);
            }
        }

        Texture2D outTex = new Texture2D(w, h, TextureFormat.RGBA32, false);
        outTex.wrapMode = TextureWrapMode.Clamp;
        outTex.filterMode = FilterMode.Bilinear;
        outTex.SetPixels32(px);
        outTex.Apply(false, false);
        return outTex;
    }
}
