/*
 * Keeps an in-memory list of material samples and answers free-text searches over it. Each sample
 * is a color plus metallic, roughness and opacity numbers. The list is built lazily: Awake, Count
 * and Search each call EnsureBuilt, which runs Build only while the list is empty, so whichever
 * call comes first fills it and later calls reuse it. Build sends every sample through Add, which
 * clamps the numbers, falls back to gray on a bad hex and precomputes a lowercase search string.
 * Search then tests query words against that string.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The material library. One flat searchable list - the same flat-list pattern the Match
/// Materials catalog uses, no categories or page structure to learn. Every entry is the
/// SAME five-number PBR pack PlainMaterialsPanel and the Plain Stroke path exchange
/// (#MetalHex, roughness, metallic, ambient occlusion, opacity), so a sample dropped on a
/// big area is exactly what painting those numbers by hand would give.
///
/// Skin tone hexes follow the Monk Skin Tone Scale; everything else is a recommended
/// or reference-photo color.
/// </summary>
public class SampleLabCatalog : MonoBehaviour {
    /// <summary>
    /// Search walks this list front to back, so results keep the order in which Build added the
    /// entries.
    /// </summary>
    public List<SampleLabEntry> entries = new List<SampleLabEntry>();
    /// <summary>
    /// Builds on first access, so reading Count before Awake has run still gives the full size
    /// rather than zero.
    /// </summary>
    public int Count { get { EnsureBuilt(); return entries.Count; } }

    void Awake() { EnsureBuilt(); }

    // Called by the panel on open, so search works even if this object's Awake order
    // would otherwise leave the list empty.
    public void EnsureBuilt() {
        // The list counts as built once it holds anything, so entries added through Add before the
        // first build would stop Build from running.
        if (entries.Count > 0) return;
        Build();
    }

    public List<SampleLabEntry> Search(string query) {
        EnsureBuilt();
        List<SampleLabEntry> results = new List<SampleLabEntry>();
        // Null, empty and whitespace-only queries all reduce to "" here. Trim plus lowercase makes
        // matching case-insensitive, because Add lowercases searchText the same way.
        string q = string.IsNullOrEmpty(query) ? "" : query.Trim().ToLowerInvariant();
        // An empty query returns a new list of every entry, so a caller can change the result
        // without touching the catalog.
        if (q.Length == 0) { results.AddRange(entries); return results; }
        // Spaces, commas and tabs separate terms, and RemoveEmptyEntries drops the blanks that a
        // pair like ", " would leave.
        string[] terms = q.Split(new char[] { ' ', ',', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < entries.Count; i++) {
            SampleLabEntry e = entries[i];
            bool allMatch = true;
            for (int t = 0; t < terms.Length; t++) {
                // Every term must appear as a substring (AND, not OR). For example, "wet fur"
                // matches only "Seal Fur, Wet": "Bark, Wet" and "Hair, Wet" lack "fur", and "Deer
                // Fur" lacks "wet".
                if (e.searchText.IndexOf(terms[t], StringComparison.Ordinal) < 0) { allMatch = false; break; }
            }
            if (allMatch) results.Add(e);
        }
        return results;
    }

    /// <summary>
    /// Opacity defaults to 1, fully opaque; only the clear samples pass a lower value.
    /// </summary>
    public void Add(string name, string category, string hex, float metallic, float rough,
                    string note, string tags, float opacity = 1f) {
        SampleLabEntry e = new SampleLabEntry();
        e.name = name;
        e.category = category;
        Color c;
        // A hex that fails to parse becomes gray instead of throwing, so one bad entry cannot
        // break Build.
        if (!ColorUtility.TryParseHtmlString(hex, out c)) c = Color.gray;
        // Alpha is forced to 1 because transparency is carried by the separate opacity field, not
        // by the color.
        c.a = 1f;
        e.color = c;
        // Clamping keeps arguments in 0..1; for example, a roughness of 1.2 would be stored as 1.
        e.metallic = Mathf.Clamp01(metallic);
        e.rough = Mathf.Clamp01(rough);
        e.opacity = Mathf.Clamp01(opacity);
        // Null note or tags become "", so the panel's detail text and searchText never meet a
        // null.
        e.note = note ?? "";
        e.tags = tags ?? "";
        // Name, category and tags are joined once here, so each search is a plain substring test.
        // The note is left out, so words that appear only in a note are not searchable. For
        // example, "oxide" finds Rust through its tags.
        e.searchText = (name + " " + category + " " + e.tags).ToLowerInvariant();
        entries.Add(e);
    }

    void Build() {
        // Clears first so that a second Build cannot duplicate entries.
        entries.Clear();

        // Metal
        Add("Mirror / Silver", "Metal", "#FAF9F5", 1f, 0.02f, "Roughness 0.00-0.05.", "mirror silver chrome reflective polished");
        Add("Chrome", "Metal", "#C4C5C5", 1f, 0.10f, "Roughness 0.05-0.15.", "chrome plated bumper shiny");
        Add("Steel, Dull", "Metal", "#A8A9AD", 1f, 0.52f, "Roughness 0.45-0.60. Brushed or worn steel.", "steel dull brushed iron metal gunmetal");
        Add("Aluminum", "Metal", "#E8E9EA", 1f, 0.40f, "Roughness 0.30-0.50.", "aluminum aluminium alloy can");
        Add("Iron, Raw", "Metal", "#8F9294", 1f, 0.60f, "Roughness 0.50-0.70.", "iron cast raw forged");
        Add("Gold", "Metal", "#FFDC93", 1f, 0.22f, "Roughness 0.15-0.30.", "gold jewelry jewellery coin");
        Add("Copper", "Metal", "#FAD0C0", 1f, 0.28f, "Roughness 0.20-0.35.", "copper pipe penny wire");
        // Metallic is 0 even though the entry is listed under Metal. The category is only a label
        // for listing and search; the numbers define the material.
        Add("Rust", "Metal", "#7A3B1E", 0f, 0.9f, "Roughness 0.85-0.95. Rust is oxide - NOT metal.", "rust oxide corroded corrosion");
        Add("Painted Metal", "Metal", "#6B7F55", 0f, 0.4f, "Roughness 0.30-0.50. Paint is not metal; chip through to M=1 underneath. Swap the color for your paint.", "painted paint metal car hull armor armour mecha");

        // Man-made
        Add("Plastic, Glossy", "Man-made", "#C83A2E", 0f, 0.2f, "Roughness 0.15-0.25. Any color.", "plastic glossy toy lego");
        Add("Plastic, Matte", "Man-made", "#4A5A6A", 0f, 0.62f, "Roughness 0.55-0.70. Any color.", "plastic matte satin");
        Add("Rubber", "Man-made", "#1E1E1E", 0f, 0.85f, "Roughness 0.80-0.90.", "rubber tire tyre hose gasket");
        // The last argument is opacity. At 0.08 the glass is mostly see-through, and any value
        // under 0.999 makes the panel show an Opacity line and switch on the Opacity channel.
        Add("Glass", "Man-made", "#F5F8F8", 0f, 0.02f, "Roughness 0.00-0.05. Low opacity.", "glass window clear transparent", 0.08f);
        Add("Leather", "Man-made", "#5A3A28", 0f, 0.52f, "Roughness 0.45-0.60. Polished shoe 0.25.", "leather hide jacket saddle boot");
        Add("Paper", "Man-made", "#E8E4DA", 0f, 0.9f, "Roughness 0.85-0.95.", "paper cardboard page");
        Add("Blue Jeans", "Man-made", "#2F3F5C", 0f, 0.9f, "Roughness 0.85-0.95.", "jeans denim fabric cloth cotton");
        Add("Brick", "Man-made", "#8A4A36", 0f, 0.9f, "Roughness 0.85-0.95.", "brick wall masonry clay");
        Add("Painted Brick", "Man-made", "#D8D2C4", 0f, 0.62f, "Roughness 0.50-0.75: flat latex high, eggshell mid.", "painted brick wall latex");
        Add("Tile, Glazed", "Man-made", "#E6E6E0", 0f, 0.1f, "Roughness 0.05-0.15. Grout #9A958C R 0.90.", "tile ceramic glazed bathroom");
        Add("Grout", "Man-made", "#9A958C", 0f, 0.9f, "", "grout tile");
        Add("Laminate (Pergo)", "Man-made", "#9C7A55", 0f, 0.38f, "Roughness 0.30-0.45.", "laminate pergo floor flooring wood");
        Add("Concrete", "Man-made", "#8A8781", 0f, 0.9f, "Roughness 0.85-0.95.", "concrete cement sidewalk");
        Add("Asphalt", "Man-made", "#333230", 0f, 0.9f, "Roughness 0.85-0.95.", "asphalt tarmac road");
        Add("Car Paint", "Man-made", "#9A1020", 0f, 0.1f, "Roughness 0.05-0.15. Clearcoat look. Any color.", "car paint clearcoat automotive");
        Add("Porcelain", "Man-made", "#EDEBE6", 0f, 0.1f, "Roughness 0.05-0.15.", "porcelain china ceramic");

        // Circuit board
        Add("Circuit Board", "Man-made", "#1E5A32", 0f, 0.3f, "Solder mask. Pads: use Copper or Gold.", "circuit board pcb solder mask electronics");
        // Solder is one of the metallic = 1 entries outside the Metal category.
        Add("Solder", "Man-made", "#C0C0C0", 1f, 0.32f, "Roughness 0.25-0.40.", "solder tin pcb electronics");
        Add("Chip Package", "Man-made", "#1A1A1A", 0f, 0.42f, "Black IC package.", "chip ic package electronics pcb");

        // Nature
        Add("Chalk", "Nature", "#F0EEE8", 0f, 0.98f, "Roughness 0.95-1.00.", "chalk powder");
        Add("Quartz Crystal", "Nature", "#F2F2F2", 0f, 0.02f, "Low opacity.", "quartz crystal gem", 0.15f);
        Add("Marble, Polished", "Nature", "#E6E2DA", 0f, 0.10f, "Roughness 0.05-0.15.", "marble stone polished");
        Add("Bark, Dry", "Nature", "#5C4B3C", 0f, 0.9f, "Roughness 0.85-0.95.", "bark tree dry wood");
        Add("Bark, Wet", "Nature", "#2E241C", 0f, 0.38f, "Roughness 0.30-0.45.", "bark tree wet wood rain");
        Add("Wood, Raw", "Nature", "#A07A50", 0f, 0.78f, "Roughness 0.70-0.85.", "wood raw lumber plank");
        Add("Sand", "Nature", "#C2A77E", 0f, 0.95f, "", "sand beach desert dirt");
        Add("Snow", "Nature", "#F0F2F4", 0f, 0.7f, "Roughness 0.60-0.80.", "snow winter");
        Add("Ice", "Nature", "#E8F0F4", 0f, 0.05f, "Low opacity.", "ice frozen", 0.3f);
        Add("Bird Feathers", "Nature", "#5A4A3A", 0f, 0.5f, "Roughness 0.40-0.60. Varies; iridescence not captured.", "feathers bird plumage");
        Add("Deer Fur", "Nature", "#8A6A48", 0f, 0.72f, "Roughness 0.65-0.80.", "deer fur animal hide");
        Add("Seal Fur, Dry", "Nature", "#6A625A", 0f, 0.52f, "Roughness 0.45-0.60.", "seal fur dry animal");
        Add("Seal Fur, Wet", "Nature", "#3E3934", 0f, 0.15f, "Roughness 0.10-0.20.", "seal fur wet animal");
        Add("Hair, Dry", "Nature", "#3B2A20", 0f, 0.48f, "Roughness 0.40-0.55. Brown; any color.", "hair dry brown");
        Add("Hair, Wet", "Nature", "#2A1E17", 0f, 0.2f, "Roughness 0.15-0.25. About 20% darker than dry.", "hair wet");
        Add("Bone", "Nature", "#DCD2BE", 0f, 0.6f, "Roughness 0.50-0.70.", "bone skull skeleton");

        // Body
        Add("Skin, Light (dry)", "Body", "#D9A38F", 0f, 0.5f, "Roughness 0.45-0.55; oily areas 0.35.", "skin light face");
        Add("Palm Of Hand", "Body", "#D8A090", 0f, 0.55f, "Roughness 0.50-0.60. Deep crease normals.", "palm hand skin");
        Add("Tongue", "Body", "#C06070", 0f, 0.22f, "Roughness 0.15-0.30. Wet.", "tongue mouth");
        Add("Lips", "Body", "#B0605A", 0f, 0.35f, "Roughness 0.30-0.40; 0.15 with gloss.", "lips mouth");
        Add("Toenail", "Body", "#E0C8BE", 0f, 0.3f, "Roughness 0.25-0.35; polished 0.05.", "toenail fingernail nail");
        Add("Eye, Sclera", "Body", "#E8E0D8", 0f, 0.08f, "Wet.", "eye white sclera eyeball");
        Add("Eye, Iris", "Body", "#4A6A8A", 0f, 0.3f, "Any color, under a clear cornea R 0.0.", "eye iris");
        Add("Blood, Wet", "Body", "#5A0A0A", 0f, 0.08f, "Roughness 0.05-0.10.", "blood wet gore");
        Add("Blood, Dry", "Body", "#3A1410", 0f, 0.52f, "Roughness 0.45-0.60.", "blood dry dried gore");

        // Monk Skin Tone Scale, 10 tones.
        string[] tones = new string[] {
            "#F6EDE4", "#F3E7DB", "#F7EAD0", "#EADABA", "#D7BD96",
            "#A07E56", "#825C43", "#604134", "#3A312A", "#292420"
        };
        // Adds ten entries named "Skin Tone 1" to "Skin Tone 10"; i + 1 makes the numbering
        // 1-based. All ten share roughness 0.5 and the same tags, so "mst" returns all ten. "skin"
        // also matches Body entries such as Palm Of Hand.
        for (int i = 0; i < tones.Length; i++)
            Add("Skin Tone " + (i + 1), "Skin Tone", tones[i], 0f, 0.5f,
                "Monk Skin Tone Scale " + (i + 1) + ". Roughness 0.45-0.55; oily 0.35. Drop color 5-10% if it reads chalky.",
                "skin tone mst monk human body face");

        // Food
        Add("Ketchup", "Food", "#8C1A10", 0f, 0.12f, "Roughness 0.10-0.15.", "ketchup sauce condiment");
        Add("Orange Peel", "Food", "#E07A1A", 0f, 0.4f, "Roughness 0.35-0.45. Needs a dimpled normal map.", "orange peel citrus fruit");
        Add("Peanut Butter", "Food", "#8A5A2E", 0f, 0.35f, "Roughness 0.30-0.40.", "peanut butter spread");
        Add("Pie Crust", "Food", "#C08A4A", 0f, 0.65f, "Roughness 0.60-0.70; egg-washed 0.40.", "pie crust pastry baked");
        Add("Pie Filling", "Food", "#7A2030", 0f, 0.15f, "Roughness 0.10-0.20. Glossy; any color.", "pie filling cherry berry glaze");
        Add("Apple Pie Filling", "Food", "#A06A2A", 0f, 0.15f, "Roughness 0.10-0.20.", "apple pie filling");
        Add("Cheesecake", "Food", "#E8DCC0", 0f, 0.6f, "Roughness 0.55-0.65.", "cheesecake cake dessert");
        // Roughness 0 with opacity 0.6 gives a smooth, partly see-through liquid.
        Add("Dr Pepper", "Food", "#3A0A0A", 0f, 0f, "Liquid. Low opacity.", "dr pepper soda cola drink liquid", 0.6f);
        // An opacity of 0.06 is the lowest in the catalog, so water is close to fully clear.
        Add("Water", "Food", "#F5F8F8", 0f, 0f, "Low opacity.", "water liquid drink glass", 0.06f);
        Add("Pecan Shell", "Food", "#6A3A20", 0f, 0.3f, "Roughness 0.25-0.35. Naturally glossy.", "pecan shell nut");
        Add("Walnut Shell", "Food", "#8A6A4A", 0f, 0.8f, "Roughness 0.75-0.85.", "walnut shell nut");
        Add("Peanut Shell", "Food", "#C8A67A", 0f, 0.9f, "Roughness 0.85-0.95.", "peanut shell nut");
        // The second color in the note is plain text only; nothing parses it, so it creates no
        // separate entry.
        Add("Peanut", "Food", "#D8B890", 0f, 0.55f, "Skinned. Papery skin #9A5A3A R 0.60.", "peanut nut");
    }
}

/// <summary>
/// Plain data filled in by Add. The fields are public and unguarded, so values written directly
/// skip Add's clamping, and changing name or tags does not refresh searchText.
/// </summary>
public class SampleLabEntry {
    public string name;
    public string category;
    /// <summary>
    /// Always opaque when built by Add; see-through samples use opacity instead of this alpha.
    /// </summary>
    public Color color;
    public float metallic;
    public float rough;
    public string note;
    public string tags;
    /// <summary>
    /// Holds the lowercase name, category and tags that Add builds. Search compares query terms
    /// only against this field.
    /// </summary>
    public string searchText;

    /// <summary>
    /// Produces "#RRGGBB" with no alpha, which loses nothing because Add always sets alpha to 1.
    /// The panel uses it for the Color line in the detail pane.
    /// </summary>
    public string HexString() { return "#" + ColorUtility.ToHtmlStringRGB(color); }

    /// <summary>Base color OPACITY, 0..1. 1 = fully opaque. Clear stuff (glass, ice,
    /// quartz) is below that - roughly 0.06-0.3 - and only lands on
    /// the channels you turned on, so leave Opacity off for ordinary paint.</summary>
    public float opacity = 1f;
}
