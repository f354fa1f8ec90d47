/*
 * Converts a project between these public fields and a flat text of key=value lines, one per line,
 * for saving and loading. ToText writes scalars under fixed keys; each list becomes a count key
 * plus one group of keys per item, named with a prefix and the item index, such as
 * "layer.2.opacity". Parse first splits the text into a dictionary, so the order of lines does not
 * matter on load, and for a repeated key the last line wins. It then rebuilds every field through
 * the Get helpers, which fall back to a default whenever a key is absent or does not parse. Escape
 * and Unescape are a matched pair and must stay in step, or strings will not come back unchanged.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

/// <summary>
/// A saved JalnoNor project, stored as a small INI-style list of key=value
/// lines in plain text. Floats are written with round-trip precision, so a
/// save/load cycle keeps values exact.
/// </summary>
public class ProjectData
{
    /// <summary>
    /// Parse uses this as the default when the text has no version key. ToText always writes the
    /// value held in the version field, not this constant.
    /// </summary>
    public const int CurrentVersion = 1;

    /// <summary>
    /// Parse reads this back as an integer. No other code shown here branches on it, so loading
    /// follows the same path whatever version is stored.
    /// </summary>
    public int    version        = CurrentVersion;
    /// <summary>
    /// Written through Escape, so a name may hold newlines and backslashes and still fit on one
    /// line. Parse falls back to "Untitled" when the key is missing.
    /// </summary>
    public string projectName   = "Untitled";

    /// <summary>
    /// Position and scale are saved as three comma-separated floats and rotation as four (x,y,z,w).
    /// On load, an all-zero rotation is replaced by identity.
    /// </summary>
    public Vector3    modelPosition = Vector3.zero;
    public Quaternion modelRotation = Quaternion.identity;
    public Vector3    modelScale    = Vector3.one;

    public int submeshCount;

    /// <summary>
    /// Saved as a plain integer. Parse defaults it to 0, as it does canvasWidth and canvasHeight.
    /// </summary>
    public int paintResolution;
    /// <summary>Per-submesh canvas sizes.</summary>
    public List<Vector2Int> canvasSizes = new List<Vector2Int>();
    /// <summary>
    /// Saved as "onDemandCount" plus one "onDemandPart.i" key per entry. An entry that is missing
    /// or does not parse loads as -1, so the list length always matches the stored count.
    /// </summary>
    public List<int> onDemandParts = new List<int>();
    public int    canvasWidth;
    public int    canvasHeight;
    /// <summary>Which starter look generated the scene — "" when loaded from disk.</summary>
    public string starterKind      = "";
    /// <summary>
    /// File names and paths here are written through Escape and read back through Unescape. Each
    /// defaults to an empty string when absent.
    /// </summary>
    public string sourceModelFileName   = "";
    /// <summary>Full path of the source model at save time.</summary>
    public string sourceModelPath       = "";
    public string blendSourceFileName   = "";
    public string blendSourcePath       = "";
    /// <summary>
    /// These three strings are stored as opaque escaped text. Nothing in this class parses their
    /// contents.
    /// </summary>
    public string uvChannelSwaps        = "";
    public string uvShareLetters        = "";
    public string uvSeamMarks = "";
    public string referenceMeshPath     = "";
    /// <summary>
    /// The reference-mesh defaults in Parse (visible, opacity 0.35, scale 1, zero offsets and
    /// angles) match these initialisers. An older file without these keys therefore loads as a
    /// freshly created project would.
    /// </summary>
    public bool   referenceMeshVisible  = true;
    public float  referenceMeshOpacity  = 0.35f;
    public float  referenceFitScale     = 1f;
    public float  referenceFitX, referenceFitY, referenceFitZ;
    public float  referenceFitYaw, referenceFitPitch;
    public float  referenceFitRoll;
    // Export settings, so a reload remembers where/how things were sent.
    public bool   exportLinked;
    public string exportFolder          = "";
    public string exportStem            = "";
    public int    exportFormat;
    public bool   exportAllSubmeshes    = true;
    public bool   exportAllLayers;
    public bool   exportMerge           = true;
    public bool   exportShared;
    public bool   exportPlanLinked;
    public int    exportPlanMesh;
    public bool   exportPlanSceneRig;
    public bool   exportPlanOrigScale   = true;
    public bool   exportPlanOrigOrient  = true;
    public bool   exportPlanEmbed       = true;
    public bool   exportPlanBlendOriginal = true;
    public bool   exportPlanWeld        = true;
    public bool   exportPlanTextures = true;
    public bool   exportPlanPbr;
    public int    exportPlanFormat;
    public bool   exportPlanMerge       = true;
    public bool   exportPlanAll         = true;
    public bool   exportPlanShared;
    public int    exportPlanNaming;
    public string exportPlanFolder      = "";
    public string exportPlanStem        = "";
    public string exportTarget          = "";
    public string avatarKind            = "";
    /// <summary>
    /// The three name lists are saved independently, each with its own count key ("meshCount",
    /// "submeshNameCount", "submeshFileCount"). Nothing forces them to the same length or ties them
    /// to submeshCount.
    /// </summary>
    public List<string> meshNames       = new List<string>();
    public List<string> submeshDisplayNames = new List<string>();
    public List<string> submeshFileBaseNames = new List<string>();
    /// <summary>
    /// Saved as a plain integer. On load every one of the ideal-texel and measure values defaults
    /// to 0.
    /// </summary>
    public int    maskSlotCount;
    public float  idealTexelUnitsPerMeter;
    public float  idealTexelTarget;
    public float  idealTexelCloseReading;
    public float  idealTexelTypicalReading;
    public int    measureKnownIndex;
    public float  measureKnownLengthMm;
    public float  measureMmPerUnit;
    public float  measureExportMmPerUnit;
    /// <summary>
    /// Stored as escaped opaque text, like the UV strings.
    /// </summary>
    public string spaceMetal = "";

    /// <summary>
    /// Brush colour is saved as four comma-separated floats (r,g,b,a). The size, hardness and
    /// opacity defaults in Parse equal these initialisers.
    /// </summary>
    public Color brushColor     = Color.white;
    public float brushSize      = 0.1f;
    public float brushHardness  = 0.9f;
    public float brushOpacity   = 1f;
    public bool  stampMode;

    /// <summary>
    /// The camera framing is restored as stored. Only a missing key falls back, for example
    /// distance 5 and ortho size 1.
    /// </summary>
    public Vector3 camOffset    = Vector3.zero;
    public float   camDistance  = 5f;
    public float   camYaw;
    public float   camPitch;
    public bool    camOrtho;
    public float   camOrthoSize = 1f;

    /// <summary>
    /// The axis is stored as a plain integer and read back unchanged. Parse does not range-check
    /// it.
    /// </summary>
    public bool  symmetryEnabled;
    public int   symmetryAxis;
    public float symmetryPlane;

    /// <summary>
    /// Both lists are saved as a single comma-separated key, so an empty list becomes an empty
    /// value rather than a missing key. That difference is what hasCutoutKey records on load.
    /// </summary>
    public List<int> transparentSubmeshes = new List<int>();
    public List<int> cutoutSubmeshes      = new List<int>();
    /// <summary>True when the project carries a cut-out key — its lists may be empty deliberately.</summary>
    public bool   hasCutoutKey;

    /// <summary>
    /// These six lists run in parallel by position. ToText walks baseMatIndices and takes the other
    /// five through SafeAt, so a shorter companion list writes a default instead of throwing. Parse
    /// always adds one entry to each list per stored item, so after loading all six have the same
    /// length.
    /// </summary>
    public List<int>   baseMatIndices  = new List<int>();
    public List<Color> baseMatAlbedo   = new List<Color>();
    public List<float> baseMatMetallic = new List<float>();
    public List<float> baseMatRough    = new List<float>();
    public List<float> baseMatAO       = new List<float>();
    public List<float> baseMatHeight   = new List<float>();

    /// <summary>
    /// Only entries with a non-empty channel survive Parse. The loaded list can therefore be
    /// shorter than the stored "channelLayerCount".
    /// </summary>
    public List<ChannelLayerInfo> channelLayers = new List<ChannelLayerInfo>();

    /// <summary>
    /// Saved next to "layerCount" but never checked against it on load. A stored index past the end
    /// of layers is kept as it is.
    /// </summary>
    public int       activeLayer;
    public List<LayerInfo> layers = new List<LayerInfo>();

    /// <summary>
    /// Per-layer settings saved under "layer.i.". The effects string is written only when it is
    /// non-empty and defaults to an empty string on load, so leaving it out and leaving it empty
    /// mean the same thing.
    /// </summary>
    public class LayerInfo
    {
        public string name    = "Layer";
        public float  opacity = 1f;
        public int    blend;
        public bool   visible = true;
        /// <summary>
        /// Parse uses -1 as the default when the group key is absent. ChannelLayerInfo follows the
        /// same rule.
        /// </summary>
        public int    group   = -1;
        public string effects = "";
    }

    /// <summary>
    /// Settings for one layer inside one submesh and channel, saved under "chlayer.i.". Parse
    /// treats an empty channel as invalid and drops that entry.
    /// </summary>
    public class ChannelLayerInfo
    {
        public int    submesh;
        public string channel = "";
        public int    layer;
        public string name    = "Layer";
        public float  opacity = 1f;
        public bool   visible = true;
        public int    group   = -1;
    }

    /// <summary>
    /// An entry in the texture library, saved under "tex.i.". Both names are escaped, and the two
    /// flags are stored as "1" or "0".
    /// </summary>
    public class TextureInfo
    {
        public string fileName = "";
        public string name     = "Texture";
        public bool   builtIn;
        public bool   linear;
    }

    public List<TextureInfo> libraryTextures = new List<TextureInfo>();
    /// <summary>
    /// -1 is the default when "texSelected" is absent. Parse does not check the value against the
    /// number of textures.
    /// </summary>
    public int selectedTexture = -1;
    /// <summary>Assets pulled from an online library, each carrying its title,
    /// authors, licence and source link.</summary>
    public List<OnlineCreditInfo> onlineCredits = new List<OnlineCreditInfo>();

    /// <summary>
    /// Credit details saved under "cred.i.". Every field is escaped text, and the licence key is
    /// spelled "licence" in the file.
    /// </summary>
    public class OnlineCreditInfo
    {
        public string provider    = "";
        public string assetId     = "";
        public string title       = "";
        public string authors     = "";
        /// <summary>
        /// Parse falls back to this same string when the licence key is absent.
        /// </summary>
        public string license     = "CC0 1.0";
        public string sourceUrl   = "";
        public string resolution  = "";
        public string fetchedUtc  = "";
    }

    /// <summary>
    /// One reference image. The rect, pan and relationship groups are each packed into one
    /// comma-separated key per group, and the relationship offset is saved as three floats.
    /// </summary>
    public class ReferenceInfo
    {
        public string fileName = "";
        public float  posX, posY, width, height;
        public float  zoom = 1f, panX, panY;
        public float  rotationDeg;
        public float  projectionScale = 1f;
        public bool   tiled, hidden, active;
        public float  displayOpacity = 0.7f;
        public bool   detailMode;
        public float  detailThreshold = 0.5f;

        /// <summary>
        /// ToText writes these relationship values whether relationshipSaved is set or not. On load
        /// they are read back regardless of the flag.
        /// </summary>
        public bool   relationshipSaved;
        public Vector3 relationshipOffset;
        public float  relationshipDistance;
        public float  relationshipYaw;
        public float  relationshipPitch;
        public float  relationshipOrthoSize;
        public bool   relationshipOrthographic;
        public float  relationshipRoll;
        public float  relationshipX;
        public float  relationshipY;
        public float  relationshipWidth;
        public float  relationshipHeight;
        public float  relationshipRotation;
        public float  relationshipZoom = 1f;
        public float  relationshipPanX;
        public float  relationshipPanY;
    }

    /// <summary>
    /// Selections, live regions, notes, guides, hair lines, text paths and saved views use types
    /// declared outside this file. Only the members this class reads and writes are relied on here.
    /// </summary>
    public List<ReferenceInfo> references = new List<ReferenceInfo>();

    public List<LiveRegionData> liveRegions = new List<LiveRegionData>();

    public List<SelectionData> selections = new List<SelectionData>();
    public List<SavedCameraView> savedViews = new List<SavedCameraView>();

    public List<NoteData> notes = new List<NoteData>();
    public List<GuideData> guides = new List<GuideData>();
    public List<HairBrushLineData> hairLines = new List<HairBrushLineData>();
    public List<TextPathData> textPaths = new List<TextPathData>();
    public List<FavoriteInfo> favorites = new List<FavoriteInfo>();
    public List<JarInfo> jars = new List<JarInfo>();
    public List<PaintUseInfo> paintUses = new List<PaintUseInfo>();

    /// <summary>
    /// Saved under "fav.i.". The four gradient fields are written only when hasGradient is true,
    /// and Parse reads them only in that case. A favourite without a gradient therefore keeps these
    /// initialisers after a round trip.
    /// </summary>
    public class FavoriteInfo
    {
        public Color color = Color.white;
        public bool  preserveColor;
        public int   stampIndex = -1;
        public bool  hasGradient;
        public Color gradientStart = Color.white;
        public Color gradientEnd   = Color.black;
        public int   gradientFillMode;
        public bool  isAuto;
        public string gradientStops = "";
    }

    /// <summary>
    /// Saved under "jar.i.". The text fields are escaped, the colour is stored as four floats, and
    /// normX and normY are stored as plain floats.
    /// </summary>
    public class JarInfo
    {
        public string brand = "", line = "", code = "", paintName = "", hex = "";
        public Color color = Color.white;
        public float normX, normY;
    }

    /// <summary>
    /// Saved under "paintUse.i.". The used flag is written as "1" or "0" but read back through
    /// GetInt, so only an integer other than zero loads as true.
    /// </summary>
    public class PaintUseInfo
    {
        public string brand = "", line = "", code = "", paintName = "", hex = "";
        public Color color = Color.white;
        public int strokes;
        public bool used;
    }

    // ------------------------------------------------------------------
    // Serialisation

    public string ToText()
    {
        // The starting capacity only reduces buffer regrowth. The StringBuilder grows as needed
        // for large projects.
        var sb = new StringBuilder(2048);
        // Integers always go through the invariant culture, so the output parses the same way
        // whatever the machine's locale is.
        Line(sb, "version",       version.ToString(CultureInfo.InvariantCulture));
        Line(sb, "projectName",   Escape(projectName));

        // Every list block below follows one pattern: write the count key first, then the indexed
        // keys. Parse reads the count and loops over exactly that many indices, so a count that
        // does not match the indexed keys is read by index, and any missing keys get their
        // defaults.
        Line(sb, "model.pos",     Vec3(modelPosition));
        Line(sb, "model.rot",     Quat(modelRotation));
        Line(sb, "model.scale",   Vec3(modelScale));

        Line(sb, "submeshCount",  submeshCount.ToString(CultureInfo.InvariantCulture));

        Line(sb, "paintResolution", paintResolution.ToString(CultureInfo.InvariantCulture));
        Line(sb, "canvasWidth",  canvasWidth.ToString(CultureInfo.InvariantCulture));
        Line(sb, "canvasHeight", canvasHeight.ToString(CultureInfo.InvariantCulture));
        // The canvas count comes from the list itself. paintResolution, canvasWidth and
        // canvasHeight are separate keys and are not checked against it.
        Line(sb, "canvasCount",  canvasSizes.Count.ToString(CultureInfo.InvariantCulture));
        for (int i = 0; i < canvasSizes.Count; i++)
            Line(sb, "canvas." + i, canvasSizes[i].x.ToString(CultureInfo.InvariantCulture) + ","
                                  + canvasSizes[i].y.ToString(CultureInfo.InvariantCulture));
        Line(sb, "onDemandCount", onDemandParts.Count.ToString(CultureInfo.InvariantCulture));
        for (int i = 0; i < onDemandParts.Count; i++)
            Line(sb, "onDemandPart." + i, onDemandParts[i].ToString(CultureInfo.InvariantCulture));
        Line(sb, "sourceModel",     Escape(sourceModelFileName));
        Line(sb, "sourceModelPath", Escape(sourceModelPath));
        Line(sb, "blendSource",     Escape(blendSourceFileName));
        Line(sb, "blendSourcePath", Escape(blendSourcePath));
        Line(sb, "uvSwaps",         Escape(uvChannelSwaps));
        Line(sb, "uvShareLetters",  Escape(uvShareLetters));
        Line(sb, "uvSeamMarks",     Escape(uvSeamMarks));
        Line(sb, "referenceMeshPath",    Escape(referenceMeshPath));
        // B writes "1" or "0". GetB also accepts "true" in any case on load.
        Line(sb, "referenceMeshVisible", B(referenceMeshVisible));
        Line(sb, "referenceMeshOpacity", F(referenceMeshOpacity));
        Line(sb, "referenceFitScale",    F(referenceFitScale));
        Line(sb, "referenceFitX",        F(referenceFitX));
        Line(sb, "referenceFitY",        F(referenceFitY));
        Line(sb, "referenceFitZ",        F(referenceFitZ));
        Line(sb, "referenceFitYaw",      F(referenceFitYaw));
        Line(sb, "referenceFitPitch",    F(referenceFitPitch));
        Line(sb, "referenceFitRoll",    F(referenceFitRoll));
        Line(sb, "exportLinked",    B(exportLinked));
        Line(sb, "exportFolder",    Escape(exportFolder));
        Line(sb, "exportStem",      Escape(exportStem));
        Line(sb, "exportFormat",    exportFormat.ToString(CultureInfo.InvariantCulture));
        Line(sb, "exportAllSubmeshes", B(exportAllSubmeshes));
        Line(sb, "exportAllLayers", B(exportAllLayers));
        Line(sb, "exportMerge",     B(exportMerge));
        Line(sb, "exportShared",    B(exportShared));
        Line(sb, "exportPlanLinked", B(exportPlanLinked));
        Line(sb, "exportPlanMesh", exportPlanMesh.ToString(CultureInfo.InvariantCulture));
        Line(sb, "exportPlanSceneRig", B(exportPlanSceneRig));
        Line(sb, "exportPlanOrigScale", B(exportPlanOrigScale));
        Line(sb, "exportPlanOrigOrient", B(exportPlanOrigOrient));
        Line(sb, "exportPlanEmbed", B(exportPlanEmbed));
        Line(sb, "exportPlanBlendOriginal", B(exportPlanBlendOriginal));
        Line(sb, "exportPlanWeld", B(exportPlanWeld));
        Line(sb, "exportPlanTextures", B(exportPlanTextures));
        Line(sb, "exportPlanPbr", B(exportPlanPbr));
        Line(sb, "exportPlanFormat", exportPlanFormat.ToString(CultureInfo.InvariantCulture));
        Line(sb, "exportPlanMerge", B(exportPlanMerge));
        Line(sb, "exportPlanAll", B(exportPlanAll));
        Line(sb, "exportPlanShared", B(exportPlanShared));
        Line(sb, "exportPlanNaming", exportPlanNaming.ToString(CultureInfo.InvariantCulture));
        Line(sb, "exportPlanFolder", Escape(exportPlanFolder));
        Line(sb, "exportPlanStem",   Escape(exportPlanStem));
        Line(sb, "exportTarget",     Escape(exportTarget));
        Line(sb, "avatarKind",       Escape(avatarKind));
        Line(sb, "starterKind",     Escape(starterKind));
        // Mesh names are the only list here whose item key puts a suffix after the index
        // ("mesh.i.name"). The other two name lists use "prefix.i".
        Line(sb, "meshCount", meshNames.Count.ToString(CultureInfo.InvariantCulture));
        for (int i = 0; i < meshNames.Count; i++)
            Line(sb, "mesh." + i + ".name", Escape(meshNames[i]));
        Line(sb, "submeshNameCount", submeshDisplayNames.Count.ToString(CultureInfo.InvariantCulture));
        for (int i = 0; i < submeshDisplayNames.Count; i++)
            Line(sb, "submeshName." + i, Escape(submeshDisplayNames[i]));
        Line(sb, "submeshFileCount", submeshFileBaseNames.Count.ToString(CultureInfo.InvariantCulture));
        for (int i = 0; i < submeshFileBaseNames.Count; i++)
            Line(sb, "submeshFile." + i, Escape(submeshFileBaseNames[i]));
        Line(sb, "maskSlotCount", maskSlotCount.ToString(CultureInfo.InvariantCulture));
        Line(sb, "idealTexels.unitsPerMetre",  F(idealTexelUnitsPerMeter));
        Line(sb, "idealTexels.target",          F(idealTexelTarget));
        Line(sb, "idealTexels.close",           F(idealTexelCloseReading));
        Line(sb, "idealTexels.typical",         F(idealTexelTypicalReading));
        Line(sb, "measure.knownIndex",          measureKnownIndex.ToString(CultureInfo.InvariantCulture));
        Line(sb, "measure.knownLengthMm",       F(measureKnownLengthMm));
        Line(sb, "measure.mmPerUnit",           F(measureMmPerUnit));
        Line(sb, "measure.exportMmPerUnit",     F(measureExportMmPerUnit));
        Line(sb, "spaceMetal",                  Escape(spaceMetal));

        Line(sb, "brush.color",      Col(brushColor));
        Line(sb, "brush.size",       F(brushSize));
        Line(sb, "brush.hardness",   F(brushHardness));
        Line(sb, "brush.opacity",    F(brushOpacity));
        Line(sb, "brush.stampMode",  B(stampMode));

        Line(sb, "cam.offset",     Vec3(camOffset));
        Line(sb, "cam.distance",   F(camDistance));
        Line(sb, "cam.yaw",          F(camYaw));
        Line(sb, "cam.pitch",        F(camPitch));
        Line(sb, "cam.ortho",        B(camOrtho));
        Line(sb, "cam.orthoSize",    F(camOrthoSize));

        Line(sb, "sym.enabled",    B(symmetryEnabled));
        Line(sb, "sym.axis",       symmetryAxis.ToString(CultureInfo.InvariantCulture));
        Line(sb, "sym.plane",      F(symmetryPlane));

        // IntList joins the values with commas, for example [2,5] becomes "2,5". An empty list is
        // still written as "cutout=", and that present-but-empty key is how Parse sets
        // hasCutoutKey.
        Line(sb, "transparent", IntList(transparentSubmeshes));
        Line(sb, "cutout",      IntList(cutoutSubmeshes));
        // The count comes from baseMatIndices alone. The defaults passed to SafeAt are the same
        // ones Parse uses when a per-item key is missing.
        Line(sb, "baseMatCount", baseMatIndices.Count.ToString(CultureInfo.InvariantCulture));
        for (int i = 0; i < baseMatIndices.Count; i++)
        {
            string p = "baseMat." + i + ".";
            Line(sb, p + "index",   baseMatIndices[i].ToString(CultureInfo.InvariantCulture));
            Line(sb, p + "albedo",  Col(SafeAt(baseMatAlbedo, i, new Color(0.5f, 0.5f, 0.5f, 1f))));
            Line(sb, p + "metallic", F(SafeAt(baseMatMetallic, i, 0f)));
            Line(sb, p + "rough",    F(SafeAt(baseMatRough, i, 0.5f)));
            Line(sb, p + "ao",       F(SafeAt(baseMatAO, i, 1f)));
            Line(sb, p + "height",   F(SafeAt(baseMatHeight, i, 0.5f)));
        }

        Line(sb, "layerCount", layers.Count.ToString(CultureInfo.InvariantCulture));
        Line(sb, "activeLayer", activeLayer.ToString(CultureInfo.InvariantCulture));
        for (int i = 0; i < layers.Count; i++)
        {
            LayerInfo l = layers[i];
            string p = "layer." + i + ".";
            Line(sb, p + "name",    Escape(l.name));
            Line(sb, p + "opacity", F(l.opacity));
            Line(sb, p + "blend",   l.blend.ToString(CultureInfo.InvariantCulture));
            Line(sb, p + "visible", B(l.visible));
            Line(sb, p + "group",   l.group.ToString(CultureInfo.InvariantCulture));
            // The effects key is left out when the string is null or empty, which keeps the file
            // shorter. Parse treats the missing key as an empty string.
            if (!string.IsNullOrEmpty(l.effects)) Line(sb, p + "effects", Escape(l.effects));
        }

        // Channel layers are written whatever their channel value is. Entries with an empty
        // channel are dropped only when Parse reads them back.
        Line(sb, "channelLayerCount", channelLayers.Count.ToString(CultureInfo.InvariantCulture));
        for (int i = 0; i < channelLayers.Count; i++)
        {
            ChannelLayerInfo l = channelLayers[i];
            string p = "chlayer." + i + ".";
            Line(sb, p + "submesh", l.submesh.ToString(CultureInfo.InvariantCulture));
            Line(sb, p + "channel", Escape(l.channel));
            Line(sb, p + "layer",   l.layer.ToString(CultureInfo.InvariantCulture));
            Line(sb, p + "name",    Escape(l.name));
            Line(sb, p + "opacity", F(l.opacity));
            Line(sb, p + "visible", B(l.visible));
            Line(sb, p + "group",   l.group.ToString(CultureInfo.InvariantCulture));
        }

        // For each reference, rect, pan and the relationship groups are packed as comma-separated
        // F values. F uses the invariant culture, so the decimal point is always '.', and
        // splitting on ',' cannot cut a number in half.
        Line(sb, "refCount", references.Count.ToString(CultureInfo.InvariantCulture));
        for (int i = 0; i < references.Count; i++)
        {
            ReferenceInfo r = references[i];
            string p = "ref." + i + ".";
            Line(sb, p + "file",   Escape(r.fileName));
            Line(sb, p + "rect",   F(r.posX) + "," + F(r.posY) + "," + F(r.width) + "," + F(r.height));
            Line(sb, p + "zoom",   F(r.zoom));
            Line(sb, p + "pan",    F(r.panX) + "," + F(r.panY));
            Line(sb, p + "rot",    F(r.rotationDeg));
            Line(sb, p + "pscale", F(r.projectionScale));
            Line(sb, p + "tiled",  B(r.tiled));
            Line(sb, p + "hidden", B(r.hidden));
            Line(sb, p + "active", B(r.active));
            Line(sb, p + "opacity", F(r.displayOpacity));
            Line(sb, p + "detail", B(r.detailMode));
            Line(sb, p + "dthresh", F(r.detailThreshold));
            Line(sb, p + "rel.saved", B(r.relationshipSaved));
            Line(sb, p + "rel.offset", F(r.relationshipOffset.x) + "," + F(r.relationshipOffset.y) + "," + F(r.relationshipOffset.z));
            Line(sb, p + "rel.view", F(r.relationshipDistance) + "," + F(r.relationshipYaw) + "," + F(r.relationshipPitch) + "," + F(r.relationshipOrthoSize));
            Line(sb, p + "rel.ortho", B(r.relationshipOrthographic));
            Line(sb, p + "rel.roll", F(r.relationshipRoll));
            Line(sb, p + "rel.rect", F(r.relationshipX) + "," + F(r.relationshipY) + "," + F(r.relationshipWidth) + "," + F(r.relationshipHeight));
            Line(sb, p + "rel.image", F(r.relationshipRotation) + "," + F(r.relationshipZoom) + "," + F(r.relationshipPanX) + "," + F(r.relationshipPanY));
        }

        // Texture library.
        Line(sb, "texCount", libraryTextures.Count.ToString(CultureInfo.InvariantCulture));
        // The selected index is written right after the count and outside the loop, so it is saved
        // even when the library is empty.
        Line(sb, "texSelected", selectedTexture.ToString(CultureInfo.InvariantCulture));
        for (int i = 0; i < libraryTextures.Count; i++)
        {
            TextureInfo t = libraryTextures[i];
            string p = "tex." + i + ".";
            Line(sb, p + "file",    Escape(t.fileName));
            Line(sb, p + "name",    Escape(t.name));
            Line(sb, p + "builtIn", B(t.builtIn));
            Line(sb, p + "linear",  B(t.linear));
        }
        // Credit fields are all escaped, including the URL and the fetch time, so any text in them
        // survives a round trip.
        Line(sb, "credCount", onlineCredits.Count.ToString(CultureInfo.InvariantCulture));
        for (int i = 0; i < onlineCredits.Count; i++)
        {
            OnlineCreditInfo o = onlineCredits[i];
            string p = "cred." + i + ".";
            Line(sb, p + "provider", Escape(o.provider));
            Line(sb, p + "id",       Escape(o.assetId));
            Line(sb, p + "title",    Escape(o.title));
            Line(sb, p + "authors",  Escape(o.authors));
            Line(sb, p + "licence",  Escape(o.license));
            Line(sb, p + "url",      Escape(o.sourceUrl));
            Line(sb, p + "res",      Escape(o.resolution));
            Line(sb, p + "fetched",  Escape(o.fetchedUtc));
        }

        // Selections, each carrying its encoded mask.
        Line(sb, "selCount", selections.Count.ToString(CultureInfo.InvariantCulture));
        // A null selection is written as an empty data value, so the indices stay continuous. On
        // load, whether that entry survives depends on what SelectionData.Decode returns for an
        // empty string.
        for (int i = 0; i < selections.Count; i++)
            Line(sb, "sel." + i + ".data", selections[i] != null ? selections[i].Encode() : "");

        // Live selection regions.
        Line(sb, "regionCount", liveRegions.Count.ToString(CultureInfo.InvariantCulture));
        for (int i = 0; i < liveRegions.Count; i++)
        {
            LiveRegionData r = liveRegions[i];
            string p = "region." + i + ".";
            Line(sb, p + "name", Escape(r.name));
            Line(sb, p + "shape", r.shapeMode.ToString(
                System.Globalization.CultureInfo.InvariantCulture));
            // Region points are written as "x,y" pairs joined by ';'. For example, two points
            // become "0.25,0.5;0.75,0.5". A region with no points writes an empty value.
            var pts = new System.Text.StringBuilder();
            for (int k = 0; k < r.points.Count; k++)
            {
                if (k > 0) pts.Append(';');
                pts.Append(F(r.points[k].x)).Append(',').Append(F(r.points[k].y));
            }
            Line(sb, p + "pts", pts.ToString());
            Line(sb, p + "hasCam", B(r.hasCamera));
            Line(sb, p + "camOff", F(r.camOffset.x) + "," + F(r.camOffset.y) + "," + F(r.camOffset.z));
            Line(sb, p + "camView", F(r.camDistance) + "," + F(r.camYaw) + "," + F(r.camPitch));
            Line(sb, p + "camOrtho", B(r.camOrtho));
            Line(sb, p + "camOrthoSize", F(r.camOrthoSize));
            Line(sb, p + "fillType", r.fillType.ToString(CultureInfo.InvariantCulture));
            Line(sb, p + "solid", Col(r.solidColor));
            Line(sb, p + "gStart", Col(r.gradStart));
            Line(sb, p + "gEnd", Col(r.gradEnd));
            // The gradient stops are written only when they are non-empty. Unlike most strings,
            // they are written and read without Escape and Unescape.
            if (!string.IsNullOrEmpty(r.gradStops)) Line(sb, p + "gStops", r.gradStops);
            Line(sb, p + "gMode", r.gradMode.ToString(CultureInfo.InvariantCulture));
            Line(sb, p + "gAngle", F(r.gradAngleRad));
            Line(sb, p + "gExtent", F(r.gradManualExtentPx));
            Line(sb, p + "gRadCtrSet", B(r.gradRadialCenterSet));
            Line(sb, p + "gRadCtr", F(r.gradRadialCenter.x) + "," + F(r.gradRadialCenter.y));
            Line(sb, p + "gRadRadius", F(r.gradRadialRadiusPx));
            Line(sb, p + "feather", F(r.featherPx));
            Line(sb, p + "invert", B(r.invert));
            Line(sb, p + "through", B(r.paintThrough));
            Line(sb, p + "ovFile", Escape(r.overlayFile));
            Line(sb, p + "ovRect", F(r.overlayCenter.x) + "," + F(r.overlayCenter.y) + "," +
                                   F(r.overlaySize.x) + "," + F(r.overlaySize.y));
            Line(sb, p + "ovRot", F(r.overlayRotRad));
            Line(sb, p + "ovTiled", B(r.overlayTiled));
            Line(sb, p + "ovOpacity", F(r.overlayOpacity));
        }

        // Notes.
        Line(sb, "noteCount", notes.Count.ToString(CultureInfo.InvariantCulture));
        for (int i = 0; i < notes.Count; i++)
        {
            NoteData n = notes[i];
            // A null note writes no keys but still counts in "noteCount". On load, that index is
            // rebuilt entirely from defaults.
            if (n == null) continue;
            string p = "note." + i + ".";
            Line(sb, p + "title",    Escape(n.title));
            Line(sb, p + "body",     Escape(n.body));
            Line(sb, p + "pos",      F(n.windowX) + "," + F(n.windowY));
            Line(sb, p + "size",     F(n.windowW) + "," + F(n.windowH));
            Line(sb, p + "font",     F(n.fontSize));
            Line(sb, p + "hasColor", B(n.hasColor));
            Line(sb, p + "color",    F(n.color.r) + "," + F(n.color.g) + "," + F(n.color.b) + "," + F(n.color.a));
            Line(sb, p + "collapsed", B(n.collapsed));
            Line(sb, p + "marker",   B(n.showMarker));
            Line(sb, p + "hasPtr",   B(n.hasPointer));
            Line(sb, p + "aimed",    B(n.pointerAimed));
            Line(sb, p + "anchor",   Vec3(n.anchorLocal));
        }

        // Guides.
        Line(sb, "guideCount", guides.Count.ToString(CultureInfo.InvariantCulture));
        for (int i = 0; i < guides.Count; i++)
        {
            GuideData g = guides[i];
            // Null guides are skipped in the same way as null notes. The count still includes
            // them.
            if (g == null) continue;
            string p = "guide." + i + ".";
            Line(sb, p + "horiz", B(g.horizontal));
            Line(sb, p + "pos",   F(g.position));
        }

        Line(sb, "hairLineCount", hairLines.Count.ToString(CultureInfo.InvariantCulture));
        for (int i = 0; i < hairLines.Count; i++)
        {
            // A null hair line is replaced by a fresh HairBrushLineData for writing, so its keys
            // are still produced.
            HairBrushLineData s = hairLines[i] ?? new HairBrushLineData();
            string p = "hair." + i + ".";
            Line(sb, p + "radius", F(s.radius));
            Line(sb, p + "strength", F(s.strength));
            Line(sb, p + "lay", F(s.lay));
            // The point count is written first so Parse knows how many "p.j" and "n.j" keys to
            // read.
            Line(sb, p + "pts", s.points.Count.ToString(CultureInfo.InvariantCulture));
            for (int j = 0; j < s.points.Count; j++)
            {
                Line(sb, p + "p." + j, Vec3(s.points[j]));
                // When there are fewer normals than points, the missing normals are written as
                // Vector3.up. Parse uses the same value as its default normal.
                Line(sb, p + "n." + j, Vec3(j < s.normals.Count ? s.normals[j] : Vector3.up));
            }
        }

        Line(sb, "textPathCount", textPaths.Count.ToString(CultureInfo.InvariantCulture));
        for (int i = 0; i < textPaths.Count; i++)
        {
            // Null text paths are handled in the same way as null hair lines: a fresh TextPathData
            // is written in their place.
            TextPathData tp = textPaths[i] ?? new TextPathData();
            string p = "tpath." + i + ".";
            Line(sb, p + "text",    Escape(tp.text));
            Line(sb, p + "font",    Escape(tp.fontName));
            Line(sb, p + "layer",   Escape(tp.layerName));
            Line(sb, p + "color",   Col(tp.color));
            Line(sb, p + "height",  F(tp.height));
            Line(sb, p + "s0",      F(tp.spanStart));
            Line(sb, p + "s1",      F(tp.spanEnd));
            Line(sb, p + "stretch", B(tp.stretch));
            Line(sb, p + "spacing", F(tp.spacing));
            Line(sb, p + "offset",  F(tp.offset));
            Line(sb, p + "align",   tp.align.ToString(CultureInfo.InvariantCulture));
            Line(sb, p + "lsp",     F(tp.lineSpacing));
            Line(sb, p + "sym",     B(tp.symmetry));
            // The point count key is written before tp.Pad() runs, and the loop below then uses
            // tp.points.Count after Pad. The loop reads handleIn and handleOut by index, so it
            // relies on whatever Pad does to those lists.
            Line(sb, p + "pts",     tp.points.Count.ToString(CultureInfo.InvariantCulture));
            tp.Pad();
            for (int j = 0; j < tp.points.Count; j++)
            {
                Line(sb, p + "p." + j, Vec3(tp.points[j]));
                Line(sb, p + "n." + j, Vec3(j < tp.normals.Count ? tp.normals[j] : Vector3.up));
                // Handle keys are written only for points where HasHandles is true. Parse applies
                // handles only where "hi.j" or "ho.j" exists, so points without handles stay that
                // way.
                if (tp.HasHandles(j))
                {
                    Line(sb, p + "hi." + j, Vec3(tp.handleIn[j]));
                    Line(sb, p + "ho." + j, Vec3(tp.handleOut[j]));
                    // The broken flag is written only when true. A missing "hb.j" key reads back
                    // as false.
                    if (tp.IsBroken(j)) Line(sb, p + "hb." + j, B(true));
                }
            }
        }

        // Saved camera views: slot + name + framing, and the thumbnail.
        Line(sb, "viewCount", savedViews.Count.ToString(CultureInfo.InvariantCulture));
        for (int i = 0; i < savedViews.Count; i++)
        {
            SavedCameraView v = savedViews[i];
            if (v == null) continue;
            string p = "view." + i + ".";
            Line(sb, p + "slot",     v.slot.ToString(CultureInfo.InvariantCulture));
            Line(sb, p + "name",     Escape(v.name));
            Line(sb, p + "offset",   Vec3(v.offset));
            Line(sb, p + "distance", F(v.distance));
            Line(sb, p + "yaw",      F(v.yaw));
            Line(sb, p + "pitch",    F(v.pitch));
            Line(sb, p + "roll",     F(v.roll));
            Line(sb, p + "ortho",    B(v.orthographic));
            Line(sb, p + "orthoSize", F(v.orthoSize));
            // The thumbnail key is left out when there is no thumbnail. It goes through Escape
            // like the other strings.
            if (!string.IsNullOrEmpty(v.thumbnailPngBase64))
                Line(sb, p + "thumb", Escape(v.thumbnailPngBase64));
        }

        Line(sb, "favCount", favorites.Count.ToString(CultureInfo.InvariantCulture));
        for (int i = 0; i < favorites.Count; i++)
        {
            FavoriteInfo f = favorites[i];
            string p = "fav." + i + ".";
            Line(sb, p + "color",      Col(f.color));
            Line(sb, p + "stampIndex", f.stampIndex.ToString(CultureInfo.InvariantCulture));
            Line(sb, p + "preserve",   B(f.preserveColor));
            Line(sb, p + "hasGrad",    B(f.hasGradient));
            Line(sb, p + "isAuto",     B(f.isAuto));
            // These keys are written only when hasGradient is true. This matches the guard in
            // Parse.
            if (f.hasGradient)
            {
                Line(sb, p + "gradStart", Col(f.gradientStart));
                Line(sb, p + "gradEnd",   Col(f.gradientEnd));
                Line(sb, p + "gradFill",  f.gradientFillMode.ToString(CultureInfo.InvariantCulture));
                if (!string.IsNullOrEmpty(f.gradientStops)) Line(sb, p + "gradStops", f.gradientStops);
            }
        }

        Line(sb, "jarCount", jars.Count.ToString(CultureInfo.InvariantCulture));
        for (int i = 0; i < jars.Count; i++)
        {
            JarInfo j = jars[i];
            string p = "jar." + i + ".";
            Line(sb, p + "brand", Escape(j.brand));
            Line(sb, p + "line",  Escape(j.line));
            Line(sb, p + "code",  Escape(j.code));
            Line(sb, p + "name",  Escape(j.paintName));
            Line(sb, p + "hex",   Escape(j.hex));
            Line(sb, p + "color", Col(j.color));
            Line(sb, p + "x",     F(j.normX));
            Line(sb, p + "y",     F(j.normY));
        }

        Line(sb, "paintUseCount", paintUses.Count.ToString(CultureInfo.InvariantCulture));
        for (int i = 0; i < paintUses.Count; i++)
        {
            PaintUseInfo u = paintUses[i];
            string p = "paintUse." + i + ".";
            Line(sb, p + "brand",   Escape(u.brand));
            Line(sb, p + "line",    Escape(u.line));
            Line(sb, p + "code",    Escape(u.code));
            Line(sb, p + "name",    Escape(u.paintName));
            Line(sb, p + "hex",     Escape(u.hex));
            Line(sb, p + "color",   Col(u.color));
            Line(sb, p + "strokes", u.strokes.ToString(CultureInfo.InvariantCulture));
            // The flag is written as "1" or "0" directly. This suits the GetInt-based read in
            // Parse.
            Line(sb, p + "used",    u.used ? "1" : "0");
        }

        return sb.ToString();
    }

    /// <summary>Parse wire text into a project. Lines that don't parse fall back
    /// to defaults rather than aborting.</summary>
    public static ProjectData Parse(string text)
    {
        // Returns null only for null or empty text. Text with no usable lines still produces a
        // project built entirely from defaults.
        if (string.IsNullOrEmpty(text)) return null;
        var map = new Dictionary<string, string>();
        // Windows "\r\n" and lone "\r" line endings are first turned into "\n", so one Split
        // handles files saved with any of the three conventions.
        foreach (string raw in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            if (raw.Length == 0) continue;
            // The split is made at the first '=' only. Values may therefore contain '=', but keys
            // may not. Lines with no '=' are ignored.
            int eq = raw.IndexOf('=');
            if (eq < 0) continue;
            string k = raw.Substring(0, eq);
            string v = raw.Substring(eq + 1);
            // Keys and values are not trimmed, so " version" would be a different key from
            // "version". A repeated key overwrites the earlier one, so the last occurrence wins.
            map[k] = v;
        }

        // The object initialiser sets the first group of fields. Everything after it is filled in
        // by assignment, and the order of those steps does not matter because each one reads the
        // map independently.
        var p = new ProjectData
        {
            version     = GetInt(map, "version", CurrentVersion),
            projectName = Unescape(GetStr(map, "projectName", "Untitled")),

            modelPosition = GetVec3(map, "model.pos", Vector3.zero),
            modelRotation = GetQuat(map, "model.rot", Quaternion.identity),
            modelScale    = GetVec3(map, "model.scale", Vector3.one),

            submeshCount  = GetInt(map, "submeshCount", 0),

            paintResolution = GetInt(map, "paintResolution", 0),
            canvasWidth     = GetInt(map, "canvasWidth", 0),
            canvasHeight    = GetInt(map, "canvasHeight", 0),
        };
        // The canvas count drives the loop. A missing "canvas.i" key gives [0,0] through
        // GetFloats, so the list length always equals the stored count.
        int cc = GetInt(map, "canvasCount", 0);
        for (int i = 0; i < cc; i++)
        {
            float[] c = GetFloats(map, "canvas." + i, 2);
            // Each size is parsed as a float and then cast to int, so "1024.7,512" loads as 1024
            // by 512.
            p.canvasSizes.Add(new Vector2Int((int)c[0], (int)c[1]));
        }
        int odn = GetInt(map, "onDemandCount", 0);
        for (int i = 0; i < odn; i++)
            p.onDemandParts.Add(GetInt(map, "onDemandPart." + i, -1));
        p.sourceModelFileName   = Unescape(GetStr(map, "sourceModel", ""));
        p.sourceModelPath       = Unescape(GetStr(map, "sourceModelPath", ""));
        p.blendSourceFileName   = Unescape(GetStr(map, "blendSource", ""));
        p.blendSourcePath       = Unescape(GetStr(map, "blendSourcePath", ""));
        p.uvChannelSwaps        = Unescape(GetStr(map, "uvSwaps", ""));
        p.uvShareLetters        = Unescape(GetStr(map, "uvShareLetters", ""));
        p.uvSeamMarks           = Unescape(GetStr(map, "uvSeamMarks", ""));
        p.referenceMeshPath     = Unescape(GetStr(map, "referenceMeshPath", ""));
        p.referenceMeshVisible  = GetB(map, "referenceMeshVisible", true);
        p.referenceMeshOpacity  = GetF(map, "referenceMeshOpacity", 0.35f);
        p.referenceFitScale     = GetF(map, "referenceFitScale", 1f);
        p.referenceFitX         = GetF(map, "referenceFitX", 0f);
        p.referenceFitY         = GetF(map, "referenceFitY", 0f);
        p.referenceFitZ         = GetF(map, "referenceFitZ", 0f);
        p.referenceFitYaw       = GetF(map, "referenceFitYaw", 0f);
        p.referenceFitPitch     = GetF(map, "referenceFitPitch", 0f);
        p.referenceFitRoll      = GetF(map, "referenceFitRoll", 0f);
        p.exportLinked          = GetB(map, "exportLinked", false);
        p.exportFolder          = Unescape(GetStr(map, "exportFolder", ""));
        p.exportStem            = Unescape(GetStr(map, "exportStem", ""));
        p.exportFormat          = GetInt(map, "exportFormat", 0);
        p.exportAllSubmeshes    = GetB(map, "exportAllSubmeshes", true);
        p.exportAllLayers       = GetB(map, "exportAllLayers", false);
        p.exportMerge           = GetB(map, "exportMerge", true);
        p.exportShared          = GetB(map, "exportShared", false);
        p.exportPlanLinked      = GetB(map, "exportPlanLinked", false);
        p.exportPlanMesh        = GetInt(map, "exportPlanMesh", 0);
        p.exportPlanSceneRig    = GetB(map, "exportPlanSceneRig", false);
        p.exportPlanOrigScale   = GetB(map, "exportPlanOrigScale", true);
        p.exportPlanOrigOrient  = GetB(map, "exportPlanOrigOrient", true);
        p.exportPlanEmbed       = GetB(map, "exportPlanEmbed", true);
        p.exportPlanBlendOriginal = GetB(map, "exportPlanBlendOriginal", true);
        p.exportPlanWeld        = GetB(map, "exportPlanWeld", true);
        p.exportPlanTextures    = GetB(map, "exportPlanTextures", true);
        p.exportPlanPbr         = GetB(map, "exportPlanPbr", false);
        p.exportPlanFormat      = GetInt(map, "exportPlanFormat", 0);
        p.exportPlanMerge       = GetB(map, "exportPlanMerge", true);
        p.exportPlanAll         = GetB(map, "exportPlanAll", true);
        p.exportPlanShared      = GetB(map, "exportPlanShared", false);
        p.exportPlanNaming      = GetInt(map, "exportPlanNaming", 0);
        p.exportPlanFolder      = Unescape(GetStr(map, "exportPlanFolder", ""));
        p.exportPlanStem        = Unescape(GetStr(map, "exportPlanStem", ""));
        p.exportTarget          = Unescape(GetStr(map, "exportTarget", ""));
        p.avatarKind            = Unescape(GetStr(map, "avatarKind", ""));
        // starterKind is read back here as well. Its default is an empty string when the file has
        // no such key.
        p.starterKind           = Unescape(GetStr(map, "starterKind", ""));
        int mc = GetInt(map, "meshCount", 0);
        for (int i = 0; i < mc; i++)
            p.meshNames.Add(Unescape(GetStr(map, "mesh." + i + ".name", "")));
        int sdc = GetInt(map, "submeshNameCount", 0);
        for (int i = 0; i < sdc; i++)
            p.submeshDisplayNames.Add(Unescape(GetStr(map, "submeshName." + i, "")));
        int sfc = GetInt(map, "submeshFileCount", 0);
        for (int i = 0; i < sfc; i++)
            p.submeshFileBaseNames.Add(Unescape(GetStr(map, "submeshFile." + i, "")));
        p.maskSlotCount         = GetInt(map, "maskSlotCount", 0);
        p.idealTexelUnitsPerMeter            = GetF(map, "idealTexels.unitsPerMetre", 0f);
        p.idealTexelTarget                   = GetF(map, "idealTexels.target", 0f);
        p.idealTexelCloseReading             = GetF(map, "idealTexels.close", 0f);
        p.idealTexelTypicalReading           = GetF(map, "idealTexels.typical", 0f);
        p.measureKnownIndex                  = GetInt(map, "measure.knownIndex", 0);
        p.measureKnownLengthMm               = GetF(map, "measure.knownLengthMm", 0f);
        p.measureMmPerUnit                   = GetF(map, "measure.mmPerUnit", 0f);
        p.measureExportMmPerUnit             = GetF(map, "measure.exportMmPerUnit", 0f);
        p.spaceMetal                         = Unescape(GetStr(map, "spaceMetal", ""));

        p.brushColor     = GetCol(map, "brush.color", Color.white);
        p.brushSize      = GetF(map, "brush.size", 0.1f);
        p.brushHardness  = GetF(map, "brush.hardness", 0.9f);
        p.brushOpacity   = GetF(map, "brush.opacity", 1f);
        p.stampMode      = GetB(map, "brush.stampMode", false);

        p.camOffset      = GetVec3(map, "cam.offset", Vector3.zero);
        p.camDistance    = GetF(map, "cam.distance", 5f);
        p.camYaw         = GetF(map, "cam.yaw", 0f);
        p.camPitch       = GetF(map, "cam.pitch", 0f);
        p.camOrtho       = GetB(map, "cam.ortho", false);
        p.camOrthoSize   = GetF(map, "cam.orthoSize", 1f);

        p.symmetryEnabled = GetB(map, "sym.enabled", false);
        p.symmetryAxis    = GetInt(map, "sym.axis", 0);
        p.symmetryPlane   = GetF(map, "sym.plane", 0f);

        p.transparentSubmeshes = GetIntList(map, "transparent");
        p.cutoutSubmeshes      = GetIntList(map, "cutout");
        // This tells "cutout=" with no items apart from a file that never had the key. GetIntList
        // returns an empty list in both cases.
        p.hasCutoutKey         = map.ContainsKey("cutout");
        int bmc                = GetInt(map, "baseMatCount", 0);
        for (int i = 0; i < bmc; i++)
        {
            string bp = "baseMat." + i + ".";
            // The index defaults to the item's position i. The other five defaults match the
            // SafeAt defaults used in ToText.
            p.baseMatIndices.Add(GetInt(map, bp + "index", i));
            p.baseMatAlbedo.Add(GetCol(map, bp + "albedo", new Color(0.5f, 0.5f, 0.5f, 1f)));
            p.baseMatMetallic.Add(GetF(map, bp + "metallic", 0f));
            p.baseMatRough.Add(GetF(map, bp + "rough", 0.5f));
            p.baseMatAO.Add(GetF(map, bp + "ao", 1f));
            p.baseMatHeight.Add(GetF(map, bp + "height", 0.5f));
        }
        // activeLayer is read with no check against the number of loaded layers.
        int lc = GetInt(map, "layerCount", 0);
        p.activeLayer = GetInt(map, "activeLayer", 0);
        for (int i = 0; i < lc; i++)
        {
            string bp = "layer." + i + ".";
            // A layer with no stored name gets "Layer " plus its index, so the layer at index 2
            // loads as "Layer 2".
            var l = new LayerInfo
            {
                name    = Unescape(GetStr(map, bp + "name", "Layer " + i)),
                opacity = GetF(map, bp + "opacity", 1f),
                blend   = GetInt(map, bp + "blend", 0),
                visible = GetB(map, bp + "visible", true),
                group   = GetInt(map, bp + "group", -1),
                effects = Unescape(GetStr(map, bp + "effects", "")),
            };
            p.layers.Add(l);
        }

        int cKey = GetInt(map, "channelLayerCount", 0);
        for (int i = 0; i < cKey; i++)
        {
            string bp = "chlayer." + i + ".";
            var l = new ChannelLayerInfo
            {
                submesh = GetInt(map, bp + "submesh", 0),
                channel = Unescape(GetStr(map, bp + "channel", "")),
                layer   = GetInt(map, bp + "layer", 0),
                name    = Unescape(GetStr(map, bp + "name", "Layer " + i)),
                opacity = GetF(map, bp + "opacity", 1f),
                visible = GetB(map, bp + "visible", true),
                group   = GetInt(map, bp + "group", -1),
            };
            // The ChannelLayerInfo is fully built first and then discarded if its channel is
            // empty. The saved index i and the list position can therefore differ after this
            // point.
            if (!string.IsNullOrEmpty(l.channel)) p.channelLayers.Add(l);
        }

        int rc = GetInt(map, "refCount", 0);
        for (int i = 0; i < rc; i++)
        {
            string bp = "ref." + i + ".";
            var r = new ReferenceInfo
            {
                fileName = Unescape(GetStr(map, bp + "file", "")),
            };
            // GetFloats returns zeros for a missing key or for any part that does not parse. Here
            // that means a rect of 0,0,0,0 and, further down, zeros for every part of rel.view and
            // rel.image, rather than these fields' initialisers.
            float[] rr = GetFloats(map, bp + "rect", 4);
            r.posX = rr[0]; r.posY = rr[1]; r.width = rr[2]; r.height = rr[3];
            r.zoom = GetF(map, bp + "zoom", 1f);
            float[] rp = GetFloats(map, bp + "pan", 2);
            r.panX = rp[0]; r.panY = rp[1];
            r.rotationDeg = GetF(map, bp + "rot", 0f);
            r.projectionScale = GetF(map, bp + "pscale", 1f);
            r.tiled  = GetB(map, bp + "tiled", false);
            r.hidden = GetB(map, bp + "hidden", false);
            r.active = GetB(map, bp + "active", false);
            r.displayOpacity = GetF(map, bp + "opacity", 0.7f);
            r.detailMode = GetB(map, bp + "detail", false);
            r.detailThreshold = GetF(map, bp + "dthresh", 0.5f);
            r.relationshipSaved = GetB(map, bp + "rel.saved", false);
            r.relationshipOffset = GetVec3(map, bp + "rel.offset", Vector3.zero);
            float[] relView = GetFloats(map, bp + "rel.view", 4);
            r.relationshipDistance = relView[0];
            r.relationshipYaw = relView[1];
            r.relationshipPitch = relView[2];
            r.relationshipOrthoSize = relView[3];
            r.relationshipOrthographic = GetB(map, bp + "rel.ortho", false);
            r.relationshipRoll = GetF(map, bp + "rel.roll", 0f);
            float[] relRect = GetFloats(map, bp + "rel.rect", 4);
            r.relationshipX = relRect[0]; r.relationshipY = relRect[1];
            r.relationshipWidth = relRect[2]; r.relationshipHeight = relRect[3];
            float[] relImage = GetFloats(map, bp + "rel.image", 4);
            r.relationshipRotation = relImage[0];
            r.relationshipZoom = relImage[1];
            r.relationshipPanX = relImage[2];
            r.relationshipPanY = relImage[3];
            p.references.Add(r);
        }

        // Texture library.
        int tc = GetInt(map, "texCount", 0);
        p.selectedTexture = GetInt(map, "texSelected", -1);
        for (int i = 0; i < tc; i++)
        {
            string bp = "tex." + i + ".";
            var t = new TextureInfo
            {
                fileName = Unescape(GetStr(map, bp + "file", "")),
                name     = Unescape(GetStr(map, bp + "name", "Texture")),
                builtIn  = GetB(map, bp + "builtIn", false),
                linear   = GetB(map, bp + "linear", false),
            };
            p.libraryTextures.Add(t);
        }
        int crc = GetInt(map, "credCount", 0);
        for (int i = 0; i < crc; i++)
        {
            string bp = "cred." + i + ".";
            var o = new OnlineCreditInfo
            {
                provider   = Unescape(GetStr(map, bp + "provider", "")),
                assetId    = Unescape(GetStr(map, bp + "id", "")),
                title      = Unescape(GetStr(map, bp + "title", "")),
                authors    = Unescape(GetStr(map, bp + "authors", "")),
                license    = Unescape(GetStr(map, bp + "licence", "CC0 1.0")),
                sourceUrl  = Unescape(GetStr(map, bp + "url", "")),
                resolution = Unescape(GetStr(map, bp + "res", "")),
                fetchedUtc = Unescape(GetStr(map, bp + "fetched", "")),
            };
            p.onlineCredits.Add(o);
        }

        // Selections.
        int selc = GetInt(map, "selCount", 0);
        for (int i = 0; i < selc; i++)
        {
            // The raw data string goes to SelectionData.Decode without Unescape, which matches
            // ToText writing Encode() output without Escape. Entries that decode to null are
            // dropped.
            var sd = SelectionData.Decode(GetStr(map, "sel." + i + ".data", ""));
            if (sd != null) p.selections.Add(sd);
        }

        // Live selection regions.
        int lrc = GetInt(map, "regionCount", 0);
        for (int i = 0; i < lrc; i++)
        {
            string bp = "region." + i + ".";
            var r = new LiveRegionData();
            r.name = Unescape(GetStr(map, bp + "name", "Region"));
            r.shapeMode = GetInt(map, bp + "shape", 0);
            // Points are parsed pair by pair, and a pair that fails is skipped rather than failing
            // the whole region. For example, "0.1,0.2;bad;0.3,0.4" yields two points.
            string pts = GetStr(map, bp + "pts", "");
            if (!string.IsNullOrEmpty(pts))
            {
                foreach (string pair in pts.Split(';'))
                {
                    string[] xy = pair.Split(',');
                    float px, py;
                    if (xy.Length >= 2 &&
                        float.TryParse(xy[0], System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out px) &&
                        float.TryParse(xy[1], System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out py))
                        r.points.Add(new Vector2(px, py));
                }
            }
            r.hasCamera = GetB(map, bp + "hasCam", false);
            r.camOffset = GetVec3(map, bp + "camOff", Vector3.zero);
            float[] rcv = GetFloats(map, bp + "camView", 3);
            r.camDistance = rcv[0]; r.camYaw = rcv[1]; r.camPitch = rcv[2];
            r.camOrtho      = GetB(map, bp + "camOrtho", false);
            r.camOrthoSize  = GetF(map, bp + "camOrthoSize", 1f);
            r.fillType      = GetInt(map, bp + "fillType", 0);
            r.solidColor = GetCol(map, bp + "solid", Color.white);
            r.gradStart  = GetCol(map, bp + "gStart", Color.white);
            r.gradEnd    = GetCol(map, bp + "gEnd", Color.black);
            r.gradStops  = GetStr(map, bp + "gStops", "");
            r.gradMode   = GetInt(map, bp + "gMode", 0);
            r.gradAngleRad = GetF(map, bp + "gAngle", 0f);
            // When the key is absent, both gExtent here and gRadRadius below default to -1, not 0.
            r.gradManualExtentPx = GetF(map, bp + "gExtent", -1f);
            r.gradRadialCenterSet = GetB(map, bp + "gRadCtrSet", false);
            float[] gradCenter = GetFloats(map, bp + "gRadCtr", 2);
            r.gradRadialCenter = new Vector2(gradCenter[0], gradCenter[1]);
            r.gradRadialRadiusPx = GetF(map, bp + "gRadRadius", -1f);
            r.featherPx  = GetF(map, bp + "feather", 0f);
            r.invert     = GetB(map, bp + "invert", false);
            r.paintThrough = GetB(map, bp + "through", false);
            r.overlayFile    = Unescape(GetStr(map, bp + "ovFile", ""));
            float[] ovr = GetFloats(map, bp + "ovRect", 4);
            r.overlayCenter  = new Vector2(ovr[0], ovr[1]);
            r.overlaySize    = new Vector2(ovr[2], ovr[3]);
            r.overlayRotRad  = GetF(map, bp + "ovRot", 0f);
            r.overlayTiled   = GetB(map, bp + "ovTiled", false);
            r.overlayOpacity = GetF(map, bp + "ovOpacity", 1f);
            p.liveRegions.Add(r);
        }

        // Notes.
        int noteCount = GetInt(map, "noteCount", 0);
        for (int i = 0; i < noteCount; i++)
        {
            string np = "note." + i + ".";
            var nd = new NoteData();
            // Note ids are not stored. Each loaded note gets its position plus one, so ids run 1,
            // 2, 3 and so on in file order.
            nd.id        = i + 1;
            nd.title     = Unescape(GetStr(map, np + "title", "Note"));
            nd.body      = Unescape(GetStr(map, np + "body", ""));
            float[] w2   = GetFloats(map, np + "pos", 2);
            nd.windowX   = w2[0]; nd.windowY = w2[1];
            float[] w2s = GetFloats(map, np + "size", 2);
            // Any stored width or height of 1 or less, including the zeros GetFloats returns for a
            // missing key, is replaced by 260 wide and 200 high.
            nd.windowW = w2s[0] > 1f ? w2s[0] : 260f;
            nd.windowH = w2s[1] > 1f ? w2s[1] : 200f;
            nd.fontSize  = GetF(map, np + "font", 12f);
            nd.hasColor  = GetB(map, np + "hasColor", false);
            // The colour is read only when hasColor is set, and its alpha is always rebuilt as 1
            // whatever alpha was written.
            if (nd.hasColor)
            {
                float[] nc = GetFloats(map, np + "color", 4);
                nd.color = new Color(nc[0], nc[1], nc[2], 1f);
            }
            nd.collapsed = GetB(map, np + "collapsed", false);
            nd.showMarker = GetB(map, np + "marker", false);
            nd.hasPointer = GetB(map, np + "hasPtr", false);
            // When the "aimed" key is missing, it takes the value of hasPointer.
            nd.pointerAimed = GetB(map, np + "aimed", nd.hasPointer);
            nd.anchorLocal = GetVec3(map, np + "anchor", Vector3.zero);
            p.notes.Add(nd);
        }

        // Guides.
        int guideCount = GetInt(map, "guideCount", 0);
        for (int i = 0; i < guideCount; i++)
        {
            string gp = "guide." + i + ".";
            var gd = new GuideData();
            gd.horizontal = GetB(map, gp + "horiz", true);
            // Positions are clamped to the 0 to 1 range, so a stored 1.4 loads as 1. A missing key
            // gives 0.5.
            gd.position   = Mathf.Clamp01(GetF(map, gp + "pos", 0.5f));
            p.guides.Add(gd);
        }

        int hairCount = GetInt(map, "hairLineCount", 0);
        for (int i = 0; i < hairCount; i++)
        {
            string hp = "hair." + i + ".";
            var hair = new HairBrushLineData();
            // Each stored value is clamped: radius to at least 0.001, and strength and lay to 0 to
            // 1. A missing key keeps the value the new HairBrushLineData already holds.
            hair.radius = Mathf.Max(0.001f, GetF(map, hp + "radius", hair.radius));
            hair.strength = Mathf.Clamp01(GetF(map, hp + "strength", hair.strength));
            hair.lay = Mathf.Clamp01(GetF(map, hp + "lay", hair.lay));
            int pts = GetInt(map, hp + "pts", 0);
            for (int j = 0; j < pts; j++)
                hair.AddPoint(GetVec3(map, hp + "p." + j, Vector3.zero),
                    GetVec3(map, hp + "n." + j, Vector3.up));
            // Hair lines with fewer than two points after loading are dropped, so the list can be
            // shorter than "hairLineCount".
            if (hair.Count >= 2) p.hairLines.Add(hair);
        }

        int tpc = GetInt(map, "textPathCount", 0);
        for (int i = 0; i < tpc; i++)
        {
            string tp = "tpath." + i + ".";
            var tpd = new TextPathData();
            tpd.text = Unescape(GetStr(map, tp + "text", tpd.text));
            tpd.fontName = Unescape(GetStr(map, tp + "font", ""));
            tpd.layerName = Unescape(GetStr(map, tp + "layer", ""));
            tpd.color = GetCol(map, tp + "color", Color.white);
            // Height is kept between 0.002 and 0.6, so a stored 0.8 loads as 0.6.
            tpd.height = Mathf.Clamp(GetF(map, tp + "height", tpd.height), 0.002f, 0.6f);
            tpd.spanStart = Mathf.Clamp01(GetF(map, tp + "s0", 0f));
            // The span end is forced to be at least 0.001 past the start. For example, s0=0.5 with
            // s1=0.2 gives spanEnd 0.501.
            tpd.spanEnd = Mathf.Max(tpd.spanStart + 0.001f, GetF(map, tp + "s1", 1f));
            tpd.stretch = GetB(map, tp + "stretch", false);
            tpd.spacing = GetF(map, tp + "spacing", 0f);
            tpd.offset = GetF(map, tp + "offset", 0f);
            // Align is clamped to 0 to 2 and defaults to 1. Line spacing is clamped to -80 to 200.
            tpd.align = Mathf.Clamp(GetInt(map, tp + "align", 1), 0, 2);
            tpd.lineSpacing = Mathf.Clamp(GetF(map, tp + "lsp", 0f), -80f, 200f);
            tpd.symmetry = GetB(map, tp + "sym", true);
            int pts = GetInt(map, tp + "pts", 0);
            for (int j = 0; j < pts; j++)
            {
                tpd.AddPoint(GetVec3(map, tp + "p." + j, Vector3.zero),
                    GetVec3(map, tp + "n." + j, Vector3.up));
                // Handles are set only when at least one handle key exists for this point. A
                // missing half of the pair defaults to Vector3.zero.
                if (map.ContainsKey(tp + "hi." + j) || map.ContainsKey(tp + "ho." + j))
                {
                    tpd.SetHandles(j, GetVec3(map, tp + "hi." + j, Vector3.zero),
                        GetVec3(map, tp + "ho." + j, Vector3.zero));
                    tpd.SetBroken(j, GetB(map, tp + "hb." + j, false));
                }
            }
            // As with hair lines, text paths with fewer than two points are left out.
            if (tpd.Count >= 2) p.textPaths.Add(tpd);
        }

        // Saved camera views.
        int vc = GetInt(map, "viewCount", 0);
        for (int i = 0; i < vc; i++)
        {
            string vp = "view." + i + ".";
            var v = new SavedCameraView();
            int rawSlot = GetInt(map, vp + "slot", 0);
            // Only slots 1 to 9 are kept, and anything else becomes 0. For example, a stored 12
            // loads as slot 0.
            v.slot = (rawSlot >= 1 && rawSlot <= 9) ? rawSlot : 0;
            v.name          = Unescape(GetStr(map, vp + "name", ""));
            v.offset        = GetVec3(map, vp + "offset", Vector3.zero);
            v.distance      = GetF(map, vp + "distance", 5f);
            v.yaw           = GetF(map, vp + "yaw", 0f);
            v.pitch         = GetF(map, vp + "pitch", 0f);
            v.roll          = GetF(map, vp + "roll", 0f);
            v.orthographic  = GetB(map, vp + "ortho", false);
            v.orthoSize     = GetF(map, vp + "orthoSize", 1f);
            // Unescape reverses the Escape applied in ToText. A missing thumbnail gives an empty
            // string.
            v.thumbnailPngBase64 = Unescape(GetStr(map, vp + "thumb", ""));
            p.savedViews.Add(v);
        }

        int favc = GetInt(map, "favCount", 0);
        for (int i = 0; i < favc; i++)
        {
            string fp = "fav." + i + ".";
            var f = new FavoriteInfo();
            f.color         = GetCol(map, fp + "color", Color.white);
            f.stampIndex    = GetInt(map, fp + "stampIndex", -1);
            f.preserveColor = GetB(map, fp + "preserve", false);
            f.hasGradient   = GetB(map, fp + "hasGrad", false);
            f.isAuto        = GetB(map, fp + "isAuto", false);
            // The gradient keys are read only when "hasGrad" is true, matching ToText. When it is
            // false, the gradient fields keep the FavoriteInfo initialisers.
            if (f.hasGradient)
            {
                f.gradientStart    = GetCol(map, fp + "gradStart", Color.white);
                f.gradientEnd      = GetCol(map, fp + "gradEnd", Color.black);
                f.gradientFillMode = GetInt(map, fp + "gradFill", 0);
                f.gradientStops    = GetStr(map, fp + "gradStops", "");
            }
            p.favorites.Add(f);
        }

        int jarc = GetInt(map, "jarCount", 0);
        for (int i = 0; i < jarc; i++)
        {
            string jp = "jar." + i + ".";
            var j = new JarInfo();
            j.brand     = Unescape(GetStr(map, jp + "brand", ""));
            j.line      = Unescape(GetStr(map, jp + "line", ""));
            j.code      = Unescape(GetStr(map, jp + "code", ""));
            j.paintName = Unescape(GetStr(map, jp + "name", ""));
            j.hex       = Unescape(GetStr(map, jp + "hex", ""));
            j.color     = GetCol(map, jp + "color", Color.white);
            j.normX     = GetF(map, jp + "x", 0f);
            j.normY     = GetF(map, jp + "y", 0f);
            p.jars.Add(j);
        }

        int puc = GetInt(map, "paintUseCount", 0);
        for (int i = 0; i < puc; i++)
        {
            string up = "paintUse." + i + ".";
            var u = new PaintUseInfo();
            u.brand     = Unescape(GetStr(map, up + "brand", ""));
            u.line      = Unescape(GetStr(map, up + "line", ""));
            u.code      = Unescape(GetStr(map, up + "code", ""));
            u.paintName = Unescape(GetStr(map, up + "name", ""));
            u.hex       = Unescape(GetStr(map, up + "hex", ""));
            u.color     = GetCol(map, up + "color", Color.white);
            u.strokes   = GetInt(map, up + "strokes", 0);
            // Reading the flag as an integer means "1" loads as true and "0" or "true" load as
            // false, because "true" does not parse as an int.
            u.used      = GetInt(map, up + "used", 0) != 0;
            p.paintUses.Add(u);
        }

        return p;
    }

    // ------------------------------------------------------------------

    static void Line(StringBuilder sb, string key, string value)
    {
        // Every line ends with '\n', never "\r\n". The key is written as is, so a key must not
        // contain '=' or a newline.
        sb.Append(key).Append('=').Append(value).Append('\n');
    }

    /// <summary>
    /// The "R" round-trip format with the invariant culture gives text that float.TryParse reads
    /// back to the same value, with '.' as the decimal mark so that ',' can safely separate values.
    /// </summary>
    static string F(float v) { return v.ToString("R", CultureInfo.InvariantCulture); }
    /// <summary>
    /// Parse accepts "1" or any casing of "true". Every other present value reads as false.
    /// </summary>
    static string B(bool v) { return v ? "1" : "0"; }
    /// <summary>
    /// Writes three comma-separated round-trip floats, for example "0,1.5,-2". GetVec3 reads this
    /// back.
    /// </summary>
    static string Vec3(Vector3 v) { return F(v.x) + "," + F(v.y) + "," + F(v.z); }
    static string Quat(Quaternion q) { return F(q.x) + "," + F(q.y) + "," + F(q.z) + "," + F(q.w); }
    /// <summary>
    /// Colours are written in r,g,b,a order to match GetCol.
    /// </summary>
    static string Col(Color c) { return F(c.r) + "," + F(c.g) + "," + F(c.b) + "," + F(c.a); }
    /// <summary>
    /// Returns the fallback instead of throwing for a null list or an index outside its bounds.
    /// This lets the parallel base-material lists differ in length when saved.
    /// </summary>
    static T SafeAt<T>(List<T> list, int index, T fallback)
    {
        if (list == null || index < 0 || index >= list.Count) return fallback;
        return list[index];
    }

    /// <summary>
    /// Returns an empty string for a null or empty list, so the key is still written with an empty
    /// value.
    /// </summary>
    static string IntList(List<int> values)
    {
        if (values == null || values.Count == 0) return "";
        var sb = new StringBuilder();
        for (int i = 0; i < values.Count; i++)
        {
            if (i > 0) sb.Append(',');
            sb.Append(values[i].ToString(CultureInfo.InvariantCulture));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Backslashes are doubled before newlines become "\n", so Unescape can tell a newline from
    /// literal text. For example, the path C:\new becomes C:\\new and comes back unchanged.
    /// Carriage returns are removed entirely.
    /// </summary>
    static string Escape(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        return s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "");
    }

    /// <summary>
    /// Reads the string left to right. "\\n" becomes a newline, "\\\\" becomes one backslash, and a
    /// backslash before any other character, or at the very end, is kept as it is.
    /// </summary>
    static string Unescape(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var sb = new StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            // The bounds check means a trailing lone backslash falls through and is copied
            // unchanged.
            if (c == '\\' && i + 1 < s.Length)
            {
                char next = s[i + 1];
                if (next == 'n') { sb.Append('\n'); i++; continue; }
                if (next == '\\') { sb.Append('\\'); i++; continue; }
            }
            sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Returns the raw value, still escaped. Callers apply Unescape where ToText used Escape.
    /// </summary>
    static string GetStr(Dictionary<string, string> m, string k, string def)
    { string v; return m.TryGetValue(k, out v) ? v : def; }

    /// <summary>
    /// A value that is missing, or is not a valid invariant-culture integer, gives the default.
    /// Out-of-range numbers also give the default, because TryParse fails on overflow.
    /// </summary>
    static int GetInt(Dictionary<string, string> m, string k, int def)
    {
        string s; int v;
        if (m.TryGetValue(k, out s) && int.TryParse(s, NumberStyles.Integer,
            CultureInfo.InvariantCulture, out v)) return v;
        return def;
    }

    /// <summary>
    /// As with GetInt, a missing key or a failed parse gives the default.
    /// </summary>
    static float GetF(Dictionary<string, string> m, string k, float def)
    {
        string s; float v;
        if (m.TryGetValue(k, out s) && float.TryParse(s, NumberStyles.Float,
            CultureInfo.InvariantCulture, out v)) return v;
        return def;
    }

    /// <summary>
    /// A present key never falls back to the default. An empty or unrecognised value reads as
    /// false, even where the default is true.
    /// </summary>
    static bool GetB(Dictionary<string, string> m, string k, bool def)
    {
        string s;
        if (!m.TryGetValue(k, out s)) return def;
        return s == "1" || s.Equals("true", System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Always returns an array of exactly count floats. Missing parts, extra parts and parts that
    /// do not parse are handled slot by slot, so "1.5,x" with a count of 2 gives [1.5, 0].
    /// </summary>
    static float[] GetFloats(Dictionary<string, string> m, string k, int count)
    {
        var result = new float[count];
        string s;
        if (m.TryGetValue(k, out s))
        {
            string[] parts = s.Split(',');
            for (int i = 0; i < count && i < parts.Length; i++)
            {
                float v;
                if (float.TryParse(parts[i], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out v)) result[i] = v;
            }
        }
        return result;
    }

    /// <summary>
    /// The default is used only when the key is absent. A present but short value such as "1,2"
    /// gives (1,2,0) through GetFloats.
    /// </summary>
    static Vector3 GetVec3(Dictionary<string, string> m, string k, Vector3 def)
    {
        if (!m.ContainsKey(k)) return def;
        float[] v = GetFloats(m, k, 3);
        return new Vector3(v[0], v[1], v[2]);
    }

    static Quaternion GetQuat(Dictionary<string, string> m, string k, Quaternion def)
    {
        if (!m.ContainsKey(k)) return def;
        float[] v = GetFloats(m, k, 4);
        Quaternion q = new Quaternion(v[0], v[1], v[2], v[3]);
        // A rotation of all zeros is not a valid rotation, so it falls back to the default. This
        // also covers a present key whose parts all fail to parse.
        if (q.x == 0 && q.y == 0 && q.z == 0 && q.w == 0) return def;
        return q;
    }

    /// <summary>
    /// Like GetVec3, the default applies only to a missing key. A present value with three parts
    /// loads with alpha 0.
    /// </summary>
    static Color GetCol(Dictionary<string, string> m, string k, Color def)
    {
        if (!m.ContainsKey(k)) return def;
        float[] v = GetFloats(m, k, 4);
        return new Color(v[0], v[1], v[2], v[3]);
    }

    /// <summary>
    /// Parts that do not parse are skipped, so "3,,5" gives [3,5]. A missing or empty value gives
    /// an empty list, never null.
    /// </summary>
    static List<int> GetIntList(Dictionary<string, string> m, string k)
    {
        var result = new List<int>();
        string s;
        if (m.TryGetValue(k, out s) && s.Length > 0)
        {
            foreach (string part in s.Split(','))
            {
                int v;
                if (int.TryParse(part, NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out v)) result.Add(v);
            }
        }
        return result;
    }
}
