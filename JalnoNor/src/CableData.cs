using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One cable or pipe: a 3-D dot path (RibbonPathData: dots, normals, floating flags) plus, per dot,
/// the uid of the run it is attached to and where along that run it sits, together with the run-level
/// shape, routing, support and material settings.
/// </summary>
public class CableData
{
    public const int KindCable = 0;
    public const int KindPipe = 1;

    public int kind;

    // ---------------- run-level controls ----------
    public const int FlangeOff = 0, FlangeEnds = 1, FlangeJoints = 2;
    /// <summary>
    /// So a pipe attached at 0.00005 or 0.99995 along its host counts as landing on that end.
    /// </summary>
    public const float JointFrac = 0.0001f; // an attachment within this fraction of a host run's end is a joint
    public const float MinRadius = 0.0002f, MaxRadius = 0.01f; // slider range, metres
    public bool twist;
    public int route;                       // overall routing: Straight / Square / Hull
    public const int RouteStraight = 0, RouteSquare = 1, RouteHull = 2;
    public int supports;                    // wall/column supports: Off / Clamps / Brackets
    public const int SupportOff = 0, SupportClamps = 1, SupportBrackets = 2;
    public float supportSpacing = 24f;      // spacing between supports
    public int crossings;                   // how another line that crosses this one is treated: Ignore, Hop or Join
    public const int CrossIgnore = 0, CrossHop = 1, CrossJoin = 2;
    public int cablePattern;                // which entry of the app's material library this tube wears
    public int pipePattern;
    public bool tileWorld = false;          // when off, the tube's UV runs along its own extrusion; on, UV follows the world axes
    public bool tintTile = false;           // multiply the tiling albedo by the base colour
    public int packedLayout;                // how a packed channel map stores its channels (0 = auto)
    public bool normalDirectX = false;      // the normal map uses the DirectX convention
    public bool roughIsGloss = false;       // the roughness map is authored as gloss
    public float lay = 8f;                  // helical twist along the run

    public float tileLength = 0.04f;        // metres per texture period along the run
    public RibbonPathData dots = new RibbonPathData();
    public int uid;
    /// <summary>
    /// Kept the same length as dots; call PadAttach before indexing when they may differ.
    /// </summary>
    public List<int> attachUid = new List<int>(); // per dot: 0, or the uid of the run its marker sits on
    public List<float> attachAt = new List<float>(); // per dot: where along that run it sits, 0 at its first end, 1 at its last

    /// <summary>Keeps attachUid/attachAt the same length as dots.</summary>
    public void PadAttach()
    {
        // Pads or trims both lists to match dots, so a dot added or removed elsewhere cannot shift
        // the attachments.
        dots.Pad();
        while (attachUid.Count < dots.Count) attachUid.Add(0);
        while (attachAt.Count < dots.Count) attachAt.Add(0f);
        while (attachUid.Count > dots.Count) attachUid.RemoveAt(attachUid.Count - 1);
        while (attachAt.Count > dots.Count) attachAt.RemoveAt(attachAt.Count - 1);
    }
    /// <summary>
    /// Bounds-checked, so an index past the attachment lists reads as not attached.
    /// </summary>
    public bool IsAttached(int i) { return i >= 0 && i < attachUid.Count && attachUid[i] != 0; }
    public bool IsEnd(int i) { return i == 0 || i == Count - 1; }
    /// <summary>A pipe's end dot attached at (or within JointFrac of) either end of its host run is a joint.</summary>
    public bool IsEndJoint(int i) { return kind == KindPipe && IsEnd(i) && IsAttached(i) && i < attachAt.Count && (attachAt[i] <= JointFrac || attachAt[i] >= 1f - JointFrac); }
    /// <summary>Which end of the host run a joint lands on: 0 = the first end, 1 = the last end.</summary>
    public static int JointEnd(float at) { return at < 0.5f ? 0 : 1; }
    /// <summary>True when any dot of this run is attached to the run with the given uid.</summary>
    public bool AttachesTo(int otherUid)
    {
        // 0 marks an unattached dot, so it must never match.
        if (otherUid == 0) return false;
        for (int a = 0; a < attachUid.Count; a++) if (attachUid[a] == otherUid) return true;
        return false;
    }

    public static string KindName(int k) { return k == KindPipe ? "pipe" : "cable"; }

    public void AddDot(Vector3 local, Vector3 normal, bool floating, int onUid, float at)
    {
        // Padding first keeps the appended attachment at the same index as the new dot.
        PadAttach();
        dots.AddPoint(local, normal, false, floating);
        attachUid.Add(onUid);
        attachAt.Add(at);
    }

    public void InsertDot(int index, Vector3 local, Vector3 normal, bool floating)
    {
        PadAttach();
        // Out-of-range indices are clamped, so inserting past the end appends.
        index = Mathf.Clamp(index, 0, dots.Count);
        dots.InsertPoint(index, local, normal, floating);
        // A new interior dot starts unattached.
        attachUid.Insert(index, 0);
        attachAt.Insert(index, 0f);
    }

    public void RemoveDot(int index)
    {
        PadAttach();
        // An out-of-range index is ignored and nothing is removed.
        if (index < 0 || index >= dots.Count) return;
        dots.RemovePoint(index);
        attachUid.RemoveAt(index);
        attachAt.RemoveAt(index);
    }

    /// <summary>The dot stays where it is but forgets what it was attached to.</summary>
    public void Detach(int index)
    {
        PadAttach();
        if (index < 0 || index >= attachUid.Count) return;
        attachUid[index] = 0;
        attachAt[index] = 0f;
    }

    public int MinDots { get { return 2; } }

    public int Count { get { return dots.Count; } }

    // per-kind pattern / colour / sides (kind chooses which set)
    public int Pattern { get { return kind == KindPipe ? pipePattern : cablePattern; } }
    /// <summary>
    /// The kind decides which colour, pattern and side count apply; the other kind's set is kept
    /// untouched.
    /// </summary>
    public Color TubeColor { get { return kind == KindPipe ? pipeColor : cableColor; } }
    public int Sides { get { return kind == KindPipe ? pipeSides : cableSides; } }

    public int revision;
    public int seed = 4242;
    public float radius = 0.006f; // 6 mm
    public float sag = 0.12f;
    public float bend = 3f;
    public int count = 1;
    public float spread = 0.25f;
    public bool drape = true;
    public bool plugs = true;
    public int flanges = 1; // pipe flange fittings: 0 off, 1 at the ends, 2 at ends and interior joints
    public float gap = 0.3f;
    public int cableSides = 10;
    public int pipeSides = 16;
    public bool show = true;
    public string name = "";

    public Color cableColor = new Color(0.10f, 0.10f, 0.11f, 1f); // charcoal jacket
    public Color pipeColor = new Color(0.55f, 0.57f, 0.60f, 1f);  // galvanised steel
    public float tile = 1f;
    /// <summary>A custom image (file path) replacing the pattern's tiling base texture. Empty = the chosen pattern's own.</summary>
    public string customTile = "";
    // run-level material overrides - negative = the render pattern's value
    public float roughness = -1f;
    public float roughVariation = 1f;
    public float metallic = -1f;
    public float normalStrength = 1f;
    public string normalImage = ""; // a tangent-space normal map image (file path)
    public string roughImage = "";
    public string metalImage = "";
    public string heightImage = "";
    public string packedImage = "";

    public bool HasChannelMaps()
    {
        return !string.IsNullOrEmpty(normalImage) || !string.IsNullOrEmpty(roughImage)
            || !string.IsNullOrEmpty(metalImage) || !string.IsNullOrEmpty(heightImage)
            || !string.IsNullOrEmpty(packedImage);
    }

    /// <summary>Back to all-inherit: no map of any kind</summary>
    public void ClearAllMaps()
    {
        customTile = "";
        normalImage = ""; roughImage = ""; metalImage = ""; heightImage = ""; packedImage = "";
        // 0 is the auto layout, so clearing also returns the packed-map reading to default.
        packedLayout = 0;
        normalDirectX = false;
        roughIsGloss = false;
    }

    /// <summary>Copies the whole material look (pattern selections, colours, tiling, channel maps and scalar
    /// overrides) from another run. Geometry and identity stay the caller's.</summary>
    public void CopyLookFrom(CableData o)
    {
        // Copying from itself is skipped as a no-op.
        if (o == null || o == this) return;
        cablePattern = o.cablePattern; pipePattern = o.pipePattern;
        cableColor = o.cableColor; pipeColor = o.pipeColor;
        tile = o.tile; tileWorld = o.tileWorld; tileLength = o.tileLength; customTile = o.customTile;
        tintTile = o.tintTile;
        roughness = o.roughness; roughVariation = o.roughVariation; metallic = o.metallic; normalStrength = o.normalStrength;
        normalImage = o.normalImage; roughImage = o.roughImage; metalImage = o.metalImage;
        heightImage = o.heightImage; packedImage = o.packedImage; packedLayout = o.packedLayout;
        normalDirectX = o.normalDirectX; roughIsGloss = o.roughIsGloss;
    }

    /// <summary>A full standalone copy: identity, dots, attachments, shape and routing settings, and the material look.</summary>
    public CableData Clone()
    {
        // Lists and dots are copied, so editing the clone leaves this run's path and attachments
        // unchanged.
        var c = new CableData
        {
            kind = kind, uid = uid,
            dots = dots.Clone(),
            attachUid = new List<int>(attachUid), attachAt = new List<float>(attachAt),
            seed = seed, radius = radius, sag = sag, bend = bend, count = count,
            spread = spread, drape = drape, plugs = plugs,
            flanges = flanges, gap = gap,
            route = route, supports = supports, supportSpacing = supportSpacing, crossings = crossings,
            twist = twist, lay = lay,
            tileWorld = tileWorld, tileLength = tileLength, customTile = customTile,
            cablePattern = cablePattern, pipePattern = pipePattern,
            cableColor = cableColor, pipeColor = pipeColor,
            tile = tile, cableSides = cableSides, pipeSides = pipeSides,
            show = show, name = name
        };
        // Brings over the look fields the initializer leaves out, such as roughness and the
        // channel-map images.
        c.CopyLookFrom(this);
        return c;
    }

    // runtime caches
    public List<int> jointHosts = new List<int>();
    /// <summary>
    /// -1 never equals a real revision, so a fresh run always counts as not yet built.
    /// </summary>
    public int builtRevision = -1;
}
