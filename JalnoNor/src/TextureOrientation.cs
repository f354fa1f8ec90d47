/*
 * Rebuilds a texture so it shows upright for an EXIF orientation from 1 to 8. The orientation is
 * either read from the file bytes or passed in directly. Apply copies the pixels into a new RGBA32
 * texture and destroys the input, so callers must use only the returned texture afterwards. When
 * nothing needs to change, the input itself is returned.
 */
using System;
using UnityEngine;

public static class TextureOrientation {
    public static Texture2D Correct(Texture2D tex, byte[] fileBytes) {
        return Apply(tex, ExifOrientation.Read(fileBytes));
    }

    public static Texture2D Correct(Texture2D tex, byte[] fileBytes, bool mipmaps, bool linear) {
        return Apply(tex, ExifOrientation.Read(fileBytes), mipmaps, linear);
    }

    public static Texture2D Rotate90(Texture2D tex, bool clockwise) {
        // EXIF 6 and 8 are the quarter turns, so Rotate90 reuses the same remap.
        return Apply(tex, clockwise ? 6 : 8);
    }

    public static Texture2D Apply(Texture2D tex, int orientation) {
        return Apply(tex, orientation, false, false);
    }

    public static Texture2D Apply(Texture2D tex, int orientation, bool mipmaps, bool linear) {
        if (tex == null) return null;
        // Orientation 1, out-of-range values and textures whose pixels cannot be read all come
        // back unchanged.
        if (orientation <= 1 || orientation > 8) return tex;
        Color32[] src;
        try { src = tex.GetPixels32(); } catch (Exception) { return tex; }
        int w = tex.width, h = tex.height;
        // Orientations 5 to 8 swap width and height.
        bool transpose = orientation >= 5;
        int nw = transpose ? h : w;
        int nh = transpose ? w : h;
        Color32[] dst = new Color32[nw * nh];
        for (int y = 0; y < nh; y++) {
            for (int x = 0; x < nw; x++) {
                int sx, sy;
                // sx, sy is the source pixel, counted from the top row, for destination x, y.
                // Example: orientation 6 on a 4x2 texture gives a 2x4 result, and its top-left
                // (0,0) comes from sx = 0, sy = 2 - 1 - 0 = 1, the source's bottom-left.
                switch (orientation) {
                    case 2: sx = w - 1 - x; sy = y; break;
                    case 3: sx = w - 1 - x; sy = h - 1 - y; break;
                    case 4: sx = x; sy = h - 1 - y; break;
                    case 5: sx = y; sy = x; break;
                    case 6: sx = y; sy = h - 1 - x; break;
                    case 7: sx = w - 1 - y; sy = h - 1 - x; break;
                    case 8: sx = w - 1 - y; sy = x; break;
                    default: sx = x; sy = y; break;
                }
                // GetPixels32 arrays start at the bottom row, so both indices flip y to turn
                // top-row coordinates into array positions.
                int s = (h - 1 - sy) * w + sx;
                int de = (nh - 1 - y) * nw + x;
                dst[de] = src[s];
            }
        }
        Texture2D fixedTexture = new Texture2D(nw, nh, TextureFormat.RGBA32, mipmaps, linear);
        fixedTexture.name = tex.name;
        fixedTexture.wrapMode = tex.wrapMode;
        fixedTexture.filterMode = tex.filterMode;
        fixedTexture.SetPixels32(dst);
        fixedTexture.Apply(false);
        DestroyTexture(tex);
        return fixedTexture;
    }

    private static void DestroyTexture(Texture2D t) {
        if (t == null) return;
        // Uses Destroy while playing and DestroyImmediate in the editor outside play mode.
        if (Application.isPlaying) UnityEngine.Object.Destroy(t);
        else UnityEngine.Object.DestroyImmediate(t);
    }
}
