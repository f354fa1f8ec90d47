// The project's pinned style picture for the AI Brush: kept as a PNG beside the AI settings, sent with every request while pinned.
using System;
using System.IO;
using UnityEngine;

public static class NanoBananaStyleRef
{
    public const string FileName = "nanobanana_style.png";

    public static string FilePath()
    {
        return Path.Combine(Application.persistentDataPath, FileName);
    }

    public static bool IsPinned()
    {
        return File.Exists(FilePath());
    }

    /// <summary>Saves a copy of <paramref name="picture"/> as the style reference.</summary>
    public static bool Pin(Texture2D picture, out string error)
    {
        error = "";
        if (picture == null)
        {
            error = "There is no picture to pin.";
            return false;
        }
        try
        {
            Texture2D readable = picture;
            if (!picture.isReadable)
            {
                RenderTexture rt = RenderTexture.GetTemporary(picture.width, picture.height, 0, RenderTextureFormat.ARGB32);
                Graphics.Blit(picture, rt);
                RenderTexture prev = RenderTexture.active;
                RenderTexture.active = rt;
                readable = new Texture2D(picture.width, picture.height, TextureFormat.RGBA32, false);
                readable.ReadPixels(new Rect(0, 0, picture.width, picture.height), 0, 0);
                readable.Apply(false);
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
            }
            byte[] png = readable.EncodeToPNG();
            if (readable != picture) UnityEngine.Object.Destroy(readable);
            if (png == null || png.Length == 0)
            {
                error = "The picture could not be encoded.";
                return false;
            }
            File.WriteAllBytes(FilePath(), png);
            return true;
        }
        catch (Exception ex)
        {
            error = "Could not save the style picture: " + ex.Message;
            return false;
        }
    }

    /// <summary>The pinned picture (a new texture the caller owns), or null when none is pinned or it cannot be read.</summary>
    public static Texture2D Load()
    {
        string path = FilePath();
        if (!File.Exists(path)) return null;
        try
        {
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "AI style reference" };
            if (tex.LoadImage(File.ReadAllBytes(path))) return tex;
            UnityEngine.Object.Destroy(tex);
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[NanoBananaStyleRef] " + ex.Message);
        }
        return null;
    }

    public static void Clear()
    {
        string path = FilePath();
        if (File.Exists(path)) File.Delete(path);
    }
}
