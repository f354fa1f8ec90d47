/// <summary>
/// What the operating system is asked to open JalnoNor for.
///
/// These lists drive the places that must agree, which is why they sit in one file:
///
///   - WindowsFileAssociations registers every extension here with Windows.
///   - OSFileOpenReceiver checks a path against them before treating it as something worth opening.
/// </summary>
public static class OSDocumentTypes
{
    // The display names shown for each kind of file.
    public const string ProjectTypeName = "JalnoNor Project";
    public const string ArchiveTypeName = "JalnoNor Project Archive";
    public const string ModelTypeName   = "3D Model";
    public const string ImageTypeName   = "Image";
    public const string BrushTypeName   = "Photoshop Brush";

    /// <summary>
    /// Extensions here and in the registries have no leading dot, and IsOpenable compares them
    /// case-sensitively against the normalized extension.
    /// </summary>
    public static readonly string[] ProjectExtensions = { "mpaint", "mpaintz" };

    // Photoshop brush sets.
    public static readonly string[] BrushExtensions = { "abr" };

    // The format registries, not second copies of their lists.
    public static string[] ModelExtensions { get { return ModelFileExtensions.All; } }
    /// <summary>
    /// These read the registry arrays live, so registration and IsOpenable follow any change to
    /// them.
    /// </summary>
    public static string[] ImageExtensions { get { return ImageFileExtensions.All; } }
    
    // -------------------------------------------------------------------------------------------

    /// <summary>Whether a path names a kind of file JalnoNor opens.
    /// 
    /// Args:
    ///     path (string): 
    ///         A project file, a model, an image or a brush set.
    /// 
    /// Returns:
    ///     bool: 
    ///         False for anything that cannot be read, which is then dropped rather than opened to an error.
    /// </summary>
    public static bool IsOpenable(string path)
    {
        // An empty or null path is always rejected.
        if (string.IsNullOrEmpty(path)) return false;

        // Project files are accepted before the folder test.
        if (OpenFileRouter.IsProjectPath(path)) return true;

        // This runs after the project test, so a folder can still count as a project if
        // OpenFileRouter accepts it.
        if (System.IO.Directory.Exists(path)) return false;     // a folder is never openable

        // The image registry's Normalize is used for every kind, so models and brushes get the
        // same form of extension as images.
        string ext = ImageFileExtensions.Normalize(path);
        return Contains(ModelFileExtensions.All, ext) ||
               Contains(ImageFileExtensions.All, ext) ||
               Contains(BrushExtensions, ext);
    }

    /// <summary>
    /// Every extension claimed, with duplicates removed.
    /// 
    /// Returns:
    ///     string[]: 
    ///         The extensions, without dots.
    /// </summary>
    public static string[] AllExtensions()
    {
        // Order is project, model, image, brush, and the first copy of an extension wins. That
        // keeps Signature stable for the same lists.
        System.Collections.Generic.List<string> all = new System.Collections.Generic.List<string>();

        AddAll(all, ProjectExtensions);
        AddAll(all, ModelFileExtensions.All);
        AddAll(all, ImageFileExtensions.All);
        AddAll(all, BrushExtensions);

        return all.ToArray();
    }

    /// <summary>
    /// A stable fingerprint of the type lists.
    /// 
    /// Returns:
    ///     string: 
    ///         The version tag and every extension.
    /// </summary>
    public static string Signature()
    {
        // "v1" is hand-bumped whenever the meaning of an entry (and so the registration) changes.
        return "v1:" + string.Join(",", AllExtensions());
    }

    // -------------------------------------------------------------------------------------------

    static void AddAll(System.Collections.Generic.List<string> into, string[] from)
    {
        for (int i = 0; i < from.Length; i++)
        {
            if (!into.Contains(from[i])) { into.Add(from[i]); }
        }
    }

    static bool Contains(string[] list, string ext)
    {
        for (int i = 0; i < list.Length; i++)
        {
            // This is an exact ordinal match, so it depends on Normalize giving the same case and
            // dot form as the lists.
            if (list[i] == ext) { return true; }
        }
        return false;
    }
}
