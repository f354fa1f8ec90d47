/*
 * Routes clipboard image and file requests to one platform backend picked by Resolve, converting
 * between native top-down BGRA buffers and Unity's bottom-up RGBA textures. Reads try raw PNG
 * bytes from the Windows registered PNG format first and fall back to the native BGRA getter. That
 * getter's buffer is copied into managed memory and then released through FreeNative by the same
 * backend that allocated it. Writes go the other way: a readable texture or PNG becomes Color32
 * pixels, which are flipped and swizzled to BGRA and passed to the backend setter, where a return
 * of 1 means success.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;

public static class CWClipboardBridge
{
    // Backend override. None resolves to WindowsDLL.
    public static CWClipboardBackend Backend;

    /// <summary>
    /// Resolve never returns None, so the None checks in TryGetImageBGRA and TrySetImageFromPixels
    /// cannot trigger.
    /// </summary>
    private static CWClipboardBackend Resolve()
    {
        if (Backend != CWClipboardBackend.None) return Backend;
        return CWClipboardBackend.WindowsDLL;
    }

    public static bool HasImage()
    {
        switch (Resolve())
        {
            case CWClipboardBackend.MacBundle: return CWClipboardNativeMac.HasImage() == 1;
            // A registered PNG format counts as an image even when the native plugin reports none;
            // the PNG check runs first and short-circuits the plugin call.
            case CWClipboardBackend.WindowsDLL: return CWClipboardPngWindows.HasPng() || CWClipboardNativeWindows.HasImage() == 1;
            case CWClipboardBackend.IOSNative: return CWClipboardNativeIOS.HasImage() == 1;
            default: return false;
        }
    }

    public static byte[] TryGetNativePngBytes()
    {
        // Only the Windows backend has a PNG reader; other backends give null so callers fall
        // through to the BGRA path.
        if (Resolve() != CWClipboardBackend.WindowsDLL) return null;
        return CWClipboardPngWindows.GetPngBytes();
    }

    public static bool TryGetImageTexture(out Texture2D tex)
    {
        tex = null;

        // A non-empty PNG that decodes wins; an empty or undecodable one drops through to the BGRA
        // conversion below.
        byte[] png = TryGetNativePngBytes();
        if (png != null && png.Length != 0)
        {
            var decoded = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            // LoadImage resizes the 2x2 placeholder to the image's real size; on failure the
            // texture is destroyed so no orphan Unity object remains.
            if (decoded.LoadImage(png, false))
            {
                tex = decoded;
                return true;
            }
            UnityEngine.Object.Destroy(decoded);
        }

        byte[] bgra;
        int width, height;
        if (!TryGetImageBGRA(out bgra, out width, out height)) return false;

        var pixels = new Color32[width * height];
        for (int y = 0; y < height; y++)
        {
            // Rows are flipped vertically and BGRA is swizzled to RGBA.
            int src = y * width * 4;
            // src is a byte index, dst a pixel index: with width 3 and height 2, source row 0
            // starts at byte 0 and lands at pixel 3, and row 1 starts at byte 12 and lands at
            // pixel 0.
            int dst = (height - 1 - y) * width;
            for (int x = 0; x < width; x++)
            {
                byte b = bgra[src];
                byte g = bgra[src + 1];
                byte r = bgra[src + 2];
                byte a = bgra[src + 3];
                pixels[dst + x] = new Color32(r, g, b, a);
                src += 4;
            }
        }

        tex = new Texture2D(width, height, TextureFormat.RGBA32, false);
        tex.SetPixels32(pixels);
        // The caller owns the returned texture and must destroy it.
        tex.Apply(false);
        return true;
    }

    public static bool TryGetImagePng(out byte[] png)
    {
        // Native PNG bytes are returned untouched; otherwise the image is decoded to a texture and
        // re-encoded, and that temporary texture is destroyed even if encoding throws.
        png = TryGetNativePngBytes();
        if (png != null && png.Length != 0) return true;

        // Reset because the native reader may have returned an empty array.
        png = null;
        Texture2D tex;
        if (!TryGetImageTexture(out tex) || tex == null) return false;

        try
        {
            png = tex.EncodeToPNG();
        }
        finally
        {
            UnityEngine.Object.Destroy(tex);
        }
        return png != null && png.Length != 0;
    }

    public static bool TryGetImageBGRA(out byte[] bgra, out int width, out int height)
    {
        bgra = null;
        width = 0;
        height = 0;

        CWClipboardBackend backend = Resolve();
        if (backend == CWClipboardBackend.None) return false;

        // The native getter hands over a w*h*4 byte buffer that must go back through FreeNative on
        // both the failure and the success path.
        IntPtr data = IntPtr.Zero;
        int w = 0;
        int h = 0;
        int result;
        switch (backend)
        {
            case CWClipboardBackend.MacBundle: result = CWClipboardNativeMac.GetImageBGRA(out data, out w, out h); break;
            case CWClipboardBackend.WindowsDLL: result = CWClipboardNativeWindows.GetImageBGRA(out data, out w, out h); break;
            case CWClipboardBackend.IOSNative: result = CWClipboardNativeIOS.GetImageBGRA(out data, out w, out h); break;
            default: return false;
        }

        // A failed call may still return a pointer, so it is released before returning false;
        // FreeNative skips a zero pointer.
        if (result != 1 || data == IntPtr.Zero || w <= 0 || h <= 0)
        {
            FreeNative(backend, data);
            return false;
        }

        try
        {
            // The product is formed in long, so w*h*4 does not overflow int during multiplication;
            // 1920x1080 gives 8,294,400 bytes.
            long size = (long)w * h * 4;
            bgra = new byte[size];
            Marshal.Copy(data, bgra, 0, (int)size);
            width = w;
            height = h;
        }
        finally
        {
            FreeNative(backend, data);
        }
        return bgra != null && bgra.Length != 0;
    }

    public static bool HasFiles()
    {
        switch (Resolve())
        {
            case CWClipboardBackend.MacBundle: return CWClipboardFilesMac.HasFiles();
            case CWClipboardBackend.WindowsDLL: return CWClipboardFilesWindows.HasFiles();
            default: return false;
        }
    }

    public static bool TryGetFilePaths(out string[] paths)
    {
        paths = null;
        switch (Resolve())
        {
            case CWClipboardBackend.MacBundle: paths = CWClipboardFilesMac.GetFilePaths(); break;
            case CWClipboardBackend.WindowsDLL: paths = CWClipboardFilesWindows.GetFilePaths(); break;
            default: return false;
        }

        // An empty array is turned into null so the return value and paths agree.
        if (paths != null && paths.Length == 0) paths = null;
        return paths != null;
    }

    /// <summary>
    /// GetPixels32 throws when the texture is not CPU-readable; that becomes a logged warning and
    /// false instead of an exception.
    /// </summary>
    public static bool TrySetImage(Texture2D tex)
    {
        if (tex == null) return false;

        Color32[] pixels;
        try
        {
            pixels = tex.GetPixels32();
        }
        catch (Exception e)
        {
            Debug.LogWarning("[CWClipboardBridge] Texture is not readable: " + e.Message);
            return false;
        }
        return TrySetImageFromPixels(pixels, tex.width, tex.height);
    }

    public static bool TrySetImagePng(byte[] png)
    {
        if (png == null || png.Length == 0) return false;

        // The decoded texture is destroyed in finally whether decoding or setting succeeds.
        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        try
        {
            if (!tex.LoadImage(png)) return false;
            return TrySetImage(tex);
        }
        finally
        {
            UnityEngine.Object.Destroy(tex);
        }
    }

    public static bool TrySetImageFromPixels(Color32[] px, int width, int height)
    {
        // A pixel array shorter than width*height is rejected; a longer one is accepted and its
        // extra entries ignored.
        if (px == null || width <= 0 || height <= 0 || px.Length < width * height) return false;

        CWClipboardBackend backend = Resolve();
        if (backend == CWClipboardBackend.None) return false;

        // The inverse of TryGetImageTexture's conversion: with height 2, output row 0 reads
        // texture row 1, and each pixel is written as b, g, r, a.
        byte[] bgra = new byte[width * height * 4];
        for (int y = 0; y < height; y++)
        {
            int src = (height - 1 - y) * width;
            int dst = y * width * 4;
            for (int x = 0; x < width; x++)
            {
                Color32 c = px[src + x];
                bgra[dst] = c.b;
                bgra[dst + 1] = c.g;
                bgra[dst + 2] = c.r;
                bgra[dst + 3] = c.a;
                dst += 4;
            }
        }

        switch (backend)
        {
            case CWClipboardBackend.MacBundle: return CWClipboardNativeMac.SetImageBGRA(bgra, width, height) == 1;
            case CWClipboardBackend.WindowsDLL: return CWClipboardNativeWindows.SetImageBGRA(bgra, width, height) == 1;
            case CWClipboardBackend.IOSNative: return CWClipboardNativeIOS.SetImageBGRA(bgra, width, height) == 1;
            default: return false;
        }
    }

    /// <summary>
    /// A zero pointer is skipped, and a backend with no case here frees nothing.
    /// </summary>
    private static void FreeNative(CWClipboardBackend backend, IntPtr data)
    {
        if (data == IntPtr.Zero) return;

        switch (backend)
        {
            case CWClipboardBackend.MacBundle: CWClipboardNativeMac.FreeImage(data); break;
            case CWClipboardBackend.WindowsDLL: CWClipboardNativeWindows.FreeImage(data); break;
            case CWClipboardBackend.IOSNative: CWClipboardNativeIOS.FreeImage(data); break;
        }
    }

    public static string GetVersion()
    {
        IntPtr p;
        switch (Resolve())
        {
            case CWClipboardBackend.MacBundle: p = CWClipboardNativeMac.Version(); break;
            case CWClipboardBackend.WindowsDLL: p = CWClipboardNativeWindows.Version(); break;
            case CWClipboardBackend.IOSNative: p = CWClipboardNativeIOS.Version(); break;
            default: p = IntPtr.Zero; break;
        }

        // The version pointer is read as a null-terminated ANSI string and is not freed.
        if (p == IntPtr.Zero) return string.Empty;
        return Marshal.PtrToStringAnsi(p);
    }
}
