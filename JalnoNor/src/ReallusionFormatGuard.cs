using System;
using System.IO;

/// <summary>
/// Recognises Reallusion (iClone / Character Creator) files, which cannot be opened
/// directly, and provides the message that tells the user to export them as FBX.
/// </summary>
public static class ReallusionFormatGuard
{
    /// <summary>Reallusion mesh formats - iClone props, Character Creator avatars, projects.</summary>
    public static readonly string[] MeshExtensions =
    {
        "iprop", "iavatar", "iaccessory", "icloth", "ihair", "iproject", "ccavatar", "ccproject",
    };

    /// <summary>Reallusion motion formats - skeleton and keyframes, no geometry.</summary>
    public static readonly string[] MotionExtensions = { "imotion", "imotionplus" };

    /// <summary>Title of the explanatory dialog.</summary>
    public const string DialogTitle = "iClone file";

    /// <summary>True if the extension names a Reallusion mesh or motion format.</summary>
    public static bool IsReallusionFile(string path)
    {
        // Ext lowercases and strips the dot, so extension list entries must stay lowercase without
        // a dot. Example: "Hero.iAvatar" gives "iavatar".
        string ext = Ext(path);
        return Contains(MeshExtensions, ext) || Contains(MotionExtensions, ext);
    }

    /// <summary>True if the extension names a Reallusion motion format (no geometry).</summary>
    public static bool IsMotionFile(string path)
    {
        return Contains(MotionExtensions, Ext(path));
    }

    /// <summary>
    /// The message shown to the user: motion files get their own wording, every other
    /// Reallusion file is asked to be exported as FBX.
    /// </summary>
    public static string MessageFor(string path)
    {
        // Keeps the user's case and dot, e.g. ".iProp". A path with no extension falls back to
        // ".iProp".
        string ext = System.IO.Path.GetExtension(path ?? "");
        if (string.IsNullOrEmpty(ext)) ext = ".iProp";

        if (IsMotionFile(path))
            return ext + " is an iClone motion file. It holds animation only, with no mesh to paint.\n\n" +
                   "To paint the character, open it in iClone and use File > Export > Export FBX, then drop the .fbx here.";

        // Every path that is not a motion file gets this wording, whether or not its extension is
        // in MeshExtensions.
        return ext + " is Reallusion's own iClone / Character Creator format. It is closed (and store-bought content in it is copy protected), so JalnoNor cannot open it directly.\n\n" +
               "To paint it: open it in iClone or Character Creator, choose File > Export > Export FBX, and drop the .fbx here. Keep the .fbm folder iClone writes beside it - the textures are in there.\n\n" +
               "Store-bought props may need Reallusion's Export License before iClone will export them.";
    }

    static string Ext(string path)
    {
        if (string.IsNullOrEmpty(path)) return "";
        string e = System.IO.Path.GetExtension(path);
        if (string.IsNullOrEmpty(e)) return "";
        return e.TrimStart('.').ToLowerInvariant();
    }

    static bool Contains(string[] list, string ext)
    {
        // An empty extension never matches, so paths without one are not Reallusion files.
        if (string.IsNullOrEmpty(ext)) return false;
        for (int i = 0; i < list.Length; i++)
            if (list[i] == ext) return true;
        return false;
    }
}
