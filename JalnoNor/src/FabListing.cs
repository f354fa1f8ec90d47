using System.Collections.Generic;

/// <summary>
/// One listing from an online asset search (Fab / Megascans, Sketchfab): what to show in the
/// library grid and popover, where it lives, its licence terms and how to get it.
/// </summary>
public class FabListing
{
    public string uid = "";
    /// <summary>The site it comes from, e.g. "sketchfab.com".</summary>
    public string site = "";
    /// <summary>Kind key from the source, e.g. "sketchfab-model"; TypeWord() reads it.</summary>
    public string listingType = "";

    public string rawTitle = "";
    public string title = "";
    public string seller = "";
    public string category = "";
    public List<string> tags = new List<string>();
    public long faceCount;

    public string listingUrl = "";
    /// <summary>Where more detail can be fetched; empty when the search row already had all.</summary>
    public string detailUrl = "";
    public string thumbUrl = "";
    public string bigUrl = "";

    public bool free;
    public float price;
    public string license = "";
    public string licenseShort = "";
    public bool nonCommercial;
    public bool attributionRequired;

    public string description = "";
    public bool descriptionLoaded;

    public string getLabel = "";
    public string howTo = "";
    public string disclaimer = "";

    /// <summary>A short word for the kind of asset, from listingType.</summary>
    public string TypeWord()
    {
        string t = (listingType ?? "").ToLowerInvariant();
        if (t.Contains("model")) return "3D model";
        if (t.Contains("material") || t.Contains("surface")) return "Material";
        if (t.Contains("decal")) return "Decal";
        if (t.Contains("atlas")) return "Atlas";
        if (t.Contains("plant")) return "Plant";
        if (t.Contains("brush")) return "Brush";
        if (t.Length == 0) return "Asset";
        string word = t.Replace('-', ' ');
        return char.ToUpperInvariant(word[0]) + word.Substring(1);
    }
}
