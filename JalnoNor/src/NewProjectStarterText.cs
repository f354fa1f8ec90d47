/*
 * Holds the starter picker's text as public string fields and maps a starter button's name to its
 * description and thumbnail path. BodyFor matches exact button names to one of the body fields,
 * and ImageFor builds a path from the same name by dropping its "-btn" suffix and prefixing
 * imageFolder. Because the fields are public on a MonoBehaviour, text set on the component in the
 * Unity inspector replaces these defaults, and both lookups return the serialized values. Neither
 * method changes any state, so they can be called in any order and as often as needed.
 */
using UnityEngine;

/// <summary>
/// Text shown by the starter picker: a description for the selected
/// starter, plus the lead-in above the fixed "Import" pill.
/// </summary>
public class NewProjectStarterText : MonoBehaviour
{
    // The "Import" pill is a fixed button beside the starters; this holds the
    // text around it.
    public string importLead = "Bring in a model, a picture or a brush. Models can be ";
    /// <summary>
    /// The lead ends in a space and the tail starts with the closing period, so the two read as one
    /// sentence around the pill.
    /// </summary>
    public string importTail = ".";

    /// <summary>
    /// Each body field is reachable only through a case in BodyFor, so a new starter needs both a
    /// field here and a matching button name there.
    /// </summary>
    public string clipboardBody =
        "Start from whatever you just copied. A copied picture becomes a flat "
        + "plane ready to paint over; a copied file opens as if you picked it "
        + "in Import.";

    public string squareBody =
        "One flat square to paint on. The quickest way to try a brush, make a "
        + "tiling texture, paint a decal or a sign, or test a material before "
        + "you put it on a real model.";

    public string boxBody =
        "A six-sided cube with every face in its own part of the texture. Good "
        + "for crates, buildings, dice and props, and for seeing how paint and "
        + "materials wrap around a corner.";

    public string sphereBody =
        "A smooth ball to paint on. Try materials under the light, paint planets "
        + "and eyes, or see how a pattern curves away from you.";

    public string nineSquareBody =
        "Nine squares in a 3 x 3 grid sharing one texture. Paint any square and "
        + "it repeats on all nine, so you see how your pattern tiles and where "
        + "seams show.";

    public string canvas2DBody =
        "A flat document of any size: 1920 x 1080, A4, a phone screen or your "
        + "own numbers. Paints like a 2D app and exports at exactly that size.";

    public string polytoriaBody =
        "Paint shirt and pants clothing right on the Polytorian avatar. The paint "
        + "stays on the official template, so the export is ready to upload.";

    public string robloxR6Body =
        "The classic six-part R6 Roblox avatar. Paint Shirt, Pants and T-Shirt "
        + "clothing right on it and export upload-ready clothing PNGs.";

    public string robloxR15Body =
        "The 15-part R15 avatar. Paint clothing on the body and a face on the "
        + "head, then export clothing PNGs or a full Roblox Studio body kit.";

    public string dynamicHeadBody =
        "A Roblox dynamic head with a Face layer and a faint eye and nose guide. "
        + "Paint the face in 3D here, then finish the cage and expressions in "
        + "Roblox Studio.";

    public string grassBody =
        "A paintable grass card. Paint the blades, see them as a clump, and "
        + "export a cutout PNG and OBJ for Roblox, Unity, Unreal or Godot.";

    public string skyboxBody =
        "Stand inside a cube and paint the sky all around you. Export six faces, "
        + "one panorama or a cross layout for Roblox, Unity and Unreal.";

    /// <summary>
    /// Returned for the "np-spherical-btn" button, so the field name and the button name do not
    /// match.
    /// </summary>
    public string panoramaBody =
        "Open a 360 degree panorama, stand in the middle and paint it from the "
        + "inside, then export it back out at the same size.";

    public string iconBody =
        "A 2048 transparent square for painting icons in white. Preview at real "
        + "pixel sizes from 14 to 2048 and export a transparent PNG at any icon "
        + "size.";

    /// <summary>
    /// Declared before photoMeshBody while BodyFor lists them the other way round; the order of
    /// fields and cases has no effect on the lookup.
    /// </summary>
    public string photoPbrBody =
        "Turn one photo into a full material - color, bumps, shine, metal, "
        + "shadow and height - on a flat square. Choose the photo, say Surface "
        + "or Object, press Apply. Brick, bark, fabric, rust.";

    public string photoMeshBody =
        "Turn a photograph into real 3D geometry with clean UVs, ready to paint "
        + "and export as a model. Opens the PhotoMesh window.";

    public string lightMeshBody =
        "Turn a grayscale heightmap into a mesh: bright is high, dark is low. "
        + "Same image, same mesh every time. Great for coins, logos, reliefs and "
        + "tiles.";

    public string terrainBody =
        "A big flat plate of ground to sculpt: raise, lower, smooth, flatten, "
        + "ridges and roads. Paint it, then export a 16-bit heightmap and normal "
        + "map.";

    public string trimSheetBody =
        "An open-topped room cut into 1 m quads. Pick a piece of your trim sheet "
        + "and paint it onto the quads; the UVs are written as you paint.";

    public string fabricBody =
        "Try a pattern as a rug, flag or curtain: on a pole, a floor or at a "
        + "window. Pick from 10 fabric types and export OBJ, MTL and PNG.";

    public string leafBody =
        "Open a photo of a leaf: it is outlined for you. Tweak the dots, then "
        + "stamp it into a two-sided leaf with a little thickness and a twig, "
        + "ready to paint.";

    public string craterBody =
        "A cratered ground: Moon, Mars, an impact site or a battlefield. Click "
        + "to press craters (bowls, peaks, terraces, rays), scatter hundreds, then "
        + "paint and export it.";

    public string planetBody =
        "A whole moon, planet or asteroid with real crater geometry: Moon, "
        + "Mercury, Mars, a dwarf planet, an asteroid or an ice moon. No seams, "
        + "no pinched poles. Paint it and export it.";

    public string ornamentBody =
        "A Christmas tree ornament at real size, in ten styles (ball, teardrop, "
        + "finial, bell, medallion...) with its cap and loop. Paint it, then make "
        + "a Light Shell: the wall is thin where your picture is bright, so it "
        + "shows when lit from inside. Slice it and print it.";

    public string rollerBody =
        "A seamless texture roller for clay, fondant or paint, made from an image. "
        + "Set its length and diameter, move the area of the image it uses (or "
        + "press Fit), and the image's brightness is cut into the surface as real "
        + "geometry. Export it as STL and print it.";

    /// <summary>
    /// Returns the description for a starter button, or an empty string when the name is not one of
    /// the known buttons.
    /// </summary>
    public string BodyFor(string buttonName)
    {
        // Matching is exact and case-sensitive, so "NP-BOX-BTN" or a name with extra spaces falls
        // through to the default; a null name also reaches the default.
        switch (buttonName)
        {
            case "np-clipboard-btn": return clipboardBody;
            case "np-square-btn": return squareBody;
            case "np-box-btn": return boxBody;
            case "np-sphere-btn": return sphereBody;
            case "np-ninesquare-btn": return nineSquareBody;
            case "np-canvas2d-btn": return canvas2DBody;
            case "np-polytoria-btn": return polytoriaBody;
            // The plain "np-roblox-btn" name maps to the six-part avatar text, while the
            // fifteen-part avatar has its own "np-r15-btn" case below.
            case "np-roblox-btn": return robloxR6Body;
            case "np-r15-btn": return robloxR15Body;
            case "np-dynamichead-btn": return dynamicHeadBody;
            case "np-grass-btn": return grassBody;
            case "np-skybox-btn": return skyboxBody;
            case "np-spherical-btn": return panoramaBody;
            case "np-icon-btn": return iconBody;
            case "np-photomesh-btn": return photoMeshBody;
            case "np-photopbr-btn": return photoPbrBody;
            case "np-lightmesh-btn": return lightMeshBody;
            case "np-terrain-btn": return terrainBody;
            case "np-trimsheet-btn": return trimSheetBody;
            case "np-fabric-btn": return fabricBody;
            case "np-leaf-btn": return leafBody;
            case "np-crater-btn": return craterBody;
            case "np-planet-btn": return planetBody;
            case "np-ornament-btn": return ornamentBody;
            case "np-roller-btn": return rollerBody;
            // An empty string rather than null lets callers assign the result straight to a label
            // without a null check.
            default: return string.Empty;
        }
    }

    // Thumbnails are named after the button, without its "-btn" suffix.
    public string imageFolder = "StarterThumbs";

    /// <summary>
    /// Builds a thumbnail path from a button name; for example "np-box-btn" becomes
    /// "StarterThumbs/np-box". No file extension is added.
    /// </summary>
    public string ImageFor(string buttonName)
    {
        // Without this guard a null name would throw on EndsWith and an empty name would produce
        // "StarterThumbs/" with no file part.
        if (string.IsNullOrEmpty(buttonName)) { return string.Empty; }
        string key = buttonName;
        // Four is the length of "-btn". Only one trailing suffix is removed, and a name without it
        // passes through unchanged, so "np-box" also gives "StarterThumbs/np-box".
        if (key.EndsWith("-btn")) { key = key.Substring(0, key.Length - 4); }
        // The separator is always added, so an empty imageFolder yields a path starting with "/",
        // such as "/np-box".
        return imageFolder + "/" + key;
    }
}
