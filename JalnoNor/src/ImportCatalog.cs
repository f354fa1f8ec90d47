using System.Collections.Generic;

/// <summary>
/// Every way something can come in, in one place.
///
/// The Import menu and the browser's drop both read this single list, so a
/// thing added here appears everywhere and cannot go missing from one.
///
/// It says what a thing is called, what kind of file it takes, whether a model
/// has to be loaded first, and which action handles it. The action asks for a
/// file itself. This file only organises and filters, so it can be tested with
/// no window open and no model loaded.
/// </summary>
public static class ImportCatalog
{
    public const string GroupModels = "MODELS AND SCENES";
    public const string GroupImages = "IMAGES";
    public const string GroupBrushes = "BRUSHES AND TEXTURES";
    public const string GroupMaterials = "MATERIALS";
    public const string GroupUtility = "TEXT AND UTILITIES";

    /// <summary>
    /// Extensions a mesh import accepts, with no leading dots.
    /// </summary>
    public const string ModelExtensions = "fbx obj lwo lxo 3dm dxf dwg gltf glb dae stl ply 3mf usd usda usdc blend";

    public const string ImageExtensions = "png jpg webp tga tif psd exr hdr bmp";

    /// <summary>
    /// Order here is menu order within each group. A null router yields an empty list rather than
    /// rows with null actions.
    /// </summary>
    public static List<ImportCategory> Build(ImportRouter r)
    {
        List<ImportCategory> all = new List<ImportCategory>();
        if (r == null)
        {
            return all;
        }

        all.Add(new ImportCategory(
            "addmesh", GroupModels, "Add a mesh",
            ModelExtensions,
            "Adds more parts to the model on screen. Painted on, saved and exported with it.",
            true, r.AddMesh));

        all.Add(new ImportCategory(
            "zip", GroupModels, "Zip of files",
            "zip",
            "Adds what is inside: meshes join the model, maps go on as a material, other images open as references.",
            true, r.ZipFile));

        all.Add(new ImportCategory(
            "refmesh", GroupModels, "Reference mesh",
            ModelExtensions,
            "A second model to match proportions against. Not painted on.",
            false, r.ReferenceMesh));

        all.Add(new ImportCategory(
            "animation", GroupModels, "Animation",
            "fbx dae gltf glb bvh",
            "Plays the file's animation on the loaded model.",
            true, r.Animation));

        all.Add(new ImportCategory(
            "imagelayer", GroupImages, "Image into layer",
            ImageExtensions,
            "Fills the active paint layer, scaled to fit.",
            true, r.ImageIntoLayer));

        all.Add(new ImportCategory(
            "refimage", GroupImages, "Reference image",
            ImageExtensions,
            "A floating window to work from. Never painted on.",
            false, r.ReferenceImage));

        all.Add(new ImportCategory(
            "skybox", GroupImages, "Skybox or HDRI",
            ImageExtensions,
            "Lights and surrounds the scene. Equirect, cross, or six faces.",
            false, r.Skybox));

        all.Add(new ImportCategory(
            "brush", GroupBrushes, "Image brush",
            ImageExtensions,
            "An image becomes a brush shape. Multi-select for several.",
            false, r.ImageBrush));

        all.Add(new ImportCategory(
            "abr", GroupBrushes, "Photoshop brushes",
            "abr",
            "Every brush in a Photoshop set, added as presets.",
            false, r.AbrBrushes));

        all.Add(new ImportCategory(
            "texture", GroupBrushes, "Texture",
            ImageExtensions,
            "The pattern a brush paints WITH, not the shape it paints IN.",
            false, r.Texture));

        all.Add(new ImportCategory(
            "materialfolder", GroupMaterials, "Material folder",
            "a folder of maps",
            "Megascans or AmbientCG shape. Maps sorted by suffix.",
            false, r.MaterialFolder));

        all.Add(new ImportCategory(
            "online", GroupMaterials, "Online materials",
            "downloaded",
            "Browse and download from AmbientCG and Poly Haven.",
            false, r.OnlineMaterials));

        all.Add(new ImportCategory(
            "font", GroupUtility, "Font",
            "ttf otf",
            "Adds a font to the text tool, kept for later projects.",
            false, r.Font));

        all.Add(new ImportCategory(
            "uvtransfer", GroupUtility, "UV transfer",
            "obj + an image",
            "Moves a texture onto this model's UVs via a matching OBJ.",
            true, r.UvTransfer));

        return all;
    }
}

/// <summary>
/// One row in the Import menu and one target the browser can drop onto.
/// </summary>
public class ImportCategory
{
    /// <summary>Short and stable. The drop screen keys off it, and a row in the
    /// browser names its target by it.</summary>
    public string id;

    /// <summary>Which heading it sits under in the menu.</summary>
    public string group;

    public string title;

    /// <summary>What the picker offers. Words and patterns both, because the same
    /// spec drives the picker's filter and is printed under the title.</summary>
    public string extensions;

    public string blurb;

    /// <summary>True when the import needs a model already loaded, so the menu
    /// greys it out.</summary>
    public bool needsModel;

    /// <summary>What running it does. Asks for its own file, reports back through
    /// the router's status line, and changes nothing when cancelled.</summary>
    public System.Action act;

    public ImportCategory(string id, string group, string title, string extensions,
                          string blurb, bool needsModel, System.Action act)
    {
        this.id = id;
        this.group = group;
        this.title = title;
        this.extensions = extensions;
        this.blurb = blurb;
        this.needsModel = needsModel;
        this.act = act;
    }
}
