/*
 * Holds one editable path as seven parallel per-point lists (points, normals, sharp, floating,
 * handled, handleIn, handleOut) plus style settings stored as plain fields and int codes named by
 * the constants. Every per-point edit first calls Pad, which resizes the six attribute lists to
 * points.Count so index i describes the same point in each list. Reverse flips all lists together
 * and mirrors the span, and Clone builds a copy with its own lists and arrays. PadTicks normalizes
 * the tick settings and CopyKitFrom copies just the kit group.
 */
using UnityEngine;
using System.Collections.Generic;

public class RibbonPathData
{
    public const int FitStretch = 0;
    public const int FitKeepAspect = 1;
    public const int TilingNone = 0;
    public const int TilingAuto = 1;
    public const int TilingCustom = 2;
    public const int KeepFitWidth = 0;
    public const int KeepFitLength = 1;

    /// <summary>
    /// points is the master list: Count reads it, and Pad sizes the six other per-point lists to
    /// its length.
    /// </summary>
    public List<Vector3> points = new List<Vector3>();
    public List<Vector3> normals = new List<Vector3>();
    public List<bool> sharp = new List<bool>();
    public List<bool> floating = new List<bool>();
    public List<bool> handled = new List<bool>();
    /// <summary>
    /// The two handle lists hold meaningful values only where handled is true; ClearHandles and new
    /// points leave them at Vector3.zero.
    /// </summary>
    public List<Vector3> handleIn = new List<Vector3>();
    public List<Vector3> handleOut = new List<Vector3>();

    public bool closed;
    public bool sharpCorners;
    public string brushName = "";
    public float width = 0.03f;
    public float opacity = 1f;
    public float spanStart = 0f;
    public float spanEnd = 1f;
    public int fitMode = FitKeepAspect;
    public int tiling = TilingAuto;
    public float tileCount = 4f;
    public float aspectFactor = 1f;
    public float slide = 0f;
    public bool flipAcross = false;
    public bool useCaps = true;
    public int keepAspectMode = KeepFitLength;
    public bool removeClippedTiles = false;
    public bool mirrorEverySecond = false;
    public const int AcrossFixed = 0;
    public const int AcrossKeepSize = 1;
    public int acrossMode = AcrossFixed;
    public float acrossCount = 1f;
    public bool acrossMirror = false;
    public bool acrossStagger = false;
    /// <summary>
    /// alignment and the fields after it start from constants declared further down, which C#
    /// allows for const members.
    /// </summary>
    public int alignment = AlignStart;
    public bool omitEndsWhenClosed = true;
    public int corner = CornerRound;
    public int overlapAlpha = AlphaMax;
    public int overlapHeight = HeightMax;
    public int overlapNormal = NormalCombine;
    public bool blendBelow = true;
    public bool symmetry = true;
    public float taperIn = 0f;
    public float taperOut = 0f;
    public float taperScale;
    public int seed = 1;
    /// <summary>
    /// Both arrays are read by the integer value of a PaintChannel in ChannelOn and ChannelAmount,
    /// with six entries each.
    /// </summary>
    public bool[] channelOn = { true, true, true, true, true, true };
    public float[] channelAmount = { 1f, 1f, 1f, 1f, 1f, 1f };
    public Color tint = Color.white;
    public bool colorFill;
    public float pbrMetal;
    public float pbrRough = 0.5f;
    public float pbrAO = 1f;
    public float pbrHeight = 0.5f;
    public float pbrNormal;
    public float pbrOpacity = 1f;
    public bool pbrOpacityOn = true;
    public int edgeProfile = EdgeBrush;
    public float depthLimit = 0.6f;
    public float facingMin = 0.15f;
    public bool steepSkip = false;
    public float steepAngle = 30f;
    public string layerName = "";
    public int vectorOrder = 0;
    public string userName = "";
    public string mechaLine = "";
    public bool treatAsClosed = false;
    /// <summary>
    /// Any code asking whether the path loops reads this, so treatAsClosed counts the same as
    /// closed.
    /// </summary>
    public bool LoopsAsCurve => closed || treatAsClosed;
    public const int MaxTicks = 10;
    public bool tickMarks;
    public int tickCount = MaxTicks;
    /// <summary>
    /// The default pattern holds TickLong (2) at indexes 0 and 5 and TickShort (1) at the other
    /// eight; PadTicks keeps the array at MaxTicks entries.
    /// </summary>
    public int[] tickStates = { 2, 1, 1, 1, 1, 2, 1, 1, 1, 1 };
    public float tickShort = 0.5f;
    public float tickThickness = 0.12f;
    public const int TickOff = 0;
    public const int TickShort = 1;
    public const int TickLong = 2;
    public const int TickAlignEdge = 0;
    public const int TickAlignCenter = 1;
    public int tickAlign = TickAlignEdge;

    /// <summary>
    /// Existing values are kept by index and missing ones become TickShort, so a null array becomes
    /// ten TickShort entries, {2,0,1} becomes {2,0,1,1,1,1,1,1,1,1}, and a longer array is cut to
    /// ten. Each state is then clamped to TickOff..TickLong and tickCount to 1..MaxTicks.
    /// </summary>
    public void PadTicks()
    {
        if (tickStates == null || tickStates.Length != MaxTicks)
        {
            int[] n = new int[MaxTicks];
            for (int i = 0; i < MaxTicks; i++)
            {
                n[i] = (tickStates != null && i < tickStates.Length) ? tickStates[i] : TickShort;
            }
            tickStates = n;
        }
        for (int j = 0; j < MaxTicks; j++)
        {
            tickStates[j] = Mathf.Clamp(tickStates[j], TickOff, TickLong);
        }
        tickCount = Mathf.Clamp(tickCount, 1, MaxTicks);
    }
    public string tickPrevBrush = "";
    public int tickPrevFit = FitKeepAspect;
    public int tickPrevTiling = TilingAuto;
    public bool tickPrevSaved = false;
    public bool tickPrevColorFill = false;
    public Color tickPrevTint = Color.white;
    public bool[] tickPrevChannels = null;
    public string tickPrevMechaLine = "";
    public string kitStart = "";
    public string kitEnd = "";
    public string kitCornerL = "";
    public string kitCornerR = "";
    public string kitAccent = "";
    public float kitEndSize = 1f;
    public float kitCornerSize = 1.5f;
    public float kitAccentSize = 1f;
    public int kitAccentEvery = 1;
    public float kitTurn = 0f;
    public bool kitGapAtCorners = true;

    /// <summary>
    /// Only the five piece names count; sizes, turn and the corner gap setting leave this false
    /// when every name is null or empty.
    /// </summary>
    public bool HasKit =>
        !string.IsNullOrEmpty(kitStart) || !string.IsNullOrEmpty(kitEnd) ||
        !string.IsNullOrEmpty(kitCornerL) || !string.IsNullOrEmpty(kitCornerR) ||
        !string.IsNullOrEmpty(kitAccent);

    /// <summary>
    /// Copies all eleven kit fields, so the two paths end up with identical kit settings; a null
    /// source leaves this path unchanged.
    /// </summary>
    public void CopyKitFrom(RibbonPathData o)
    {
        if (o == null) return;
        kitStart = o.kitStart; kitEnd = o.kitEnd; kitCornerL = o.kitCornerL;
        kitCornerR = o.kitCornerR; kitAccent = o.kitAccent;
        kitEndSize = o.kitEndSize; kitCornerSize = o.kitCornerSize;
        kitAccentSize = o.kitAccentSize; kitAccentEvery = o.kitAccentEvery;
        kitTurn = o.kitTurn; kitGapAtCorners = o.kitGapAtCorners;
    }
    public const int KeepSpaced = 2;
    public const int AlignStart = 0;
    public const int AlignCenter = 1;
    public const int AlignEnd = 2;
    public const int CornerRound = 0;
    public const int CornerMiter = 1;
    public const int CornerBevel = 2;
    public const int CornerCut = 3;
    public const int AlphaTop = 0;
    public const int AlphaMax = 1;
    public const int AlphaAdd = 2;
    public const int HeightTop = 0;
    public const int HeightAdd = 1;
    public const int HeightMin = 2;
    public const int HeightMax = 3;
    public const int HeightScreen = 4;
    public const int NormalTop = 0;
    public const int NormalCombine = 1;
    public const int NormalDetail = 2;
    /// <summary>
    /// Clone does not copy colorLayerHandle, revision, uid, bakedRevision, needsUndoRepaint or
    /// treatAsClosed, so a clone starts with their defaults.
    /// </summary>
    public object colorLayerHandle;
    public int revision = 0;
    public int uid = 0;
    public int bakedRevision = -1;
    public bool needsUndoRepaint = false;
    public const int EdgeBrush = -1;
    public const int EdgeSmooth = 0;
    public const int EdgeChamfer = 1;
    public const int EdgeRound = 2;
    public const int EdgeCove = 3;
    public const int EdgeStep = 4;
    public const int EdgeGroove = 5;

    public static readonly JalnoNor.PBR.PaintChannel[] Channels =
    {
        JalnoNor.PBR.PaintChannel.Albedo,
        JalnoNor.PBR.PaintChannel.Normal,
        JalnoNor.PBR.PaintChannel.Metallic,
        JalnoNor.PBR.PaintChannel.Rough,
        JalnoNor.PBR.PaintChannel.AO,
        JalnoNor.PBR.PaintChannel.Height,
    };

    public int Count => points.Count;

    /// <summary>
    /// Grows each list with defaults (Vector3.up normal, false flags, zero handles) and trims
    /// surplus from the end, keeping existing entries by index; for example, 4 points and 2 normals
    /// gain two up normals, and 6 sharp flags lose the last two.
    /// </summary>
    public void Pad()
    {
        while (normals.Count < points.Count) normals.Add(Vector3.up);
        while (sharp.Count < points.Count) sharp.Add(false);
        while (floating.Count < points.Count) floating.Add(false);
        while (handled.Count < points.Count) handled.Add(false);
        while (handleIn.Count < points.Count) handleIn.Add(Vector3.zero);
        while (handleOut.Count < points.Count) handleOut.Add(Vector3.zero);
        while (normals.Count > points.Count) normals.RemoveAt(normals.Count - 1);
        while (sharp.Count > points.Count) sharp.RemoveAt(sharp.Count - 1);
        while (floating.Count > points.Count) floating.RemoveAt(floating.Count - 1);
        while (handled.Count > points.Count) handled.RemoveAt(handled.Count - 1);
        while (handleIn.Count > points.Count) handleIn.RemoveAt(handleIn.Count - 1);
        while (handleOut.Count > points.Count) handleOut.RemoveAt(handleOut.Count - 1);
    }

    /// <summary>True when the point at index is flagged floating.</summary>
    public bool IsFloating(int index)
    {
        // Out-of-range indexes and lists shorter than points give false rather than throwing.
        return index >= 0 && index < floating.Count && floating[index];
    }

    public void SetFloating(int index, bool on)
    {
        // Indexes outside points are ignored; Pad runs before the write so floating has a slot at
        // index even if the list was short.
        if (index < 0 || index >= points.Count) return;
        Pad();
        floating[index] = on;
    }

    public bool AnyFloating()
    {
        // Bounded by both counts, so the scan works without Pad and ignores any surplus flags past
        // the last point.
        for (int i = 0; i < floating.Count && i < points.Count; i++)
            if (floating[i]) return true;
        return false;
    }

    /// <summary>True when the point at index is flagged sharp.</summary>
    public bool IsSharp(int index)
    {
        return index >= 0 && index < sharp.Count && sharp[index];
    }

    public void SetSharp(int index, bool on)
    {
        if (index < 0 || index >= points.Count) return;
        Pad();
        sharp[index] = on;
    }

    /// <summary>True when this point carries in/out handles.</summary>
    public bool HasHandles(int index)
    {
        return index >= 0 && index < handled.Count && handled[index];
    }

    /// <summary>Set the handles for one point. Marks the point handled.</summary>
    public void SetHandles(int index, Vector3 localIn, Vector3 localOut)
    {
        if (index < 0 || index >= points.Count) return;
        Pad();
        // Handles are stored exactly as given, with no relation between in and out enforced.
        handled[index] = true;
        handleIn[index] = localIn;
        handleOut[index] = localOut;
    }

    public void ClearHandles(int index)
    {
        if (index < 0 || index >= points.Count) return;
        Pad();
        handled[index] = false;
        handleIn[index] = Vector3.zero;
        handleOut[index] = Vector3.zero;
    }

    public bool AnyHandles()
    {
        for (int i = 0; i < handled.Count && i < points.Count; i++)
            if (handled[i]) return true;
        return false;
    }
    public void AddPoint(Vector3 localPos, Vector3 localNormal, bool isSharp)
    {
        AddPoint(localPos, localNormal, isSharp, false);
    }

    public void AddPoint(Vector3 localPos, Vector3 localNormal, bool isSharp, bool isFloating)
    {
        // Pad first so that appending one entry to each list puts the new point's attributes at
        // the same index; a short list would otherwise attach them to an earlier point.
        Pad();
        points.Add(localPos);
        normals.Add(localNormal);
        sharp.Add(isSharp);
        floating.Add(isFloating);
        handled.Add(false);
        handleIn.Add(Vector3.zero);
        handleOut.Add(Vector3.zero);
    }

    /// <summary>Insert a point at index. Index is clamped to the list.</summary>
    public void InsertPoint(int index, Vector3 localPos, Vector3 localNormal)
    {
        InsertPoint(index, localPos, localNormal, false);
    }

    public void InsertPoint(int index, Vector3 localPos, Vector3 localNormal, bool isFloating)
    {
        // Clamping to 0..Count means Count appends and a negative index inserts at the front, e.g.
        // -3 becomes 0.
        index = Mathf.Clamp(index, 0, points.Count);
        Pad();
        points.Insert(index, localPos);
        normals.Insert(index, localNormal);
        // An inserted point always starts not sharp and without handles.
        sharp.Insert(index, false);
        floating.Insert(index, isFloating);
        handled.Insert(index, false);
        handleIn.Insert(index, Vector3.zero);
        handleOut.Insert(index, Vector3.zero);
    }

    public void RemovePoint(int index)
    {
        if (index < 0 || index >= points.Count)
            return;
        // Pad guarantees each list has an entry at index, so every RemoveAt succeeds and the lists
        // stay aligned.
        Pad();
        points.RemoveAt(index);
        normals.RemoveAt(index);
        sharp.RemoveAt(index);
        floating.RemoveAt(index);
        handled.RemoveAt(index);
        handleIn.RemoveAt(index);
        handleOut.RemoveAt(index);
    }

    public void SetPoint(int index, Vector3 localPos, Vector3 localNormal)
    {
        // This overload writes false into floating, so it clears an existing floating flag.
        SetPoint(index, localPos, localNormal, false);
    }

    public void SetPoint(int index, Vector3 localPos, Vector3 localNormal, bool isFloating)
    {
        if (index < 0 || index >= points.Count)
            return;
        Pad();
        points[index] = localPos;
        normals[index] = localNormal;
        // sharp and the handles are left as they were.
        floating[index] = isFloating;
    }

    public void Reverse()
    {
        // Pad runs before reversing so lists of different lengths do not end up misaligned after
        // the flip.
        Pad();
        points.Reverse();
        normals.Reverse();
        sharp.Reverse();
        floating.Reverse();
        handled.Reverse();
        handleIn.Reverse();
        handleOut.Reverse();
        // A point's in and out handles swap with the direction of travel.
        List<Vector3> previousIn = handleIn;
        handleIn = handleOut;
        handleOut = previousIn;
        float previousSpanStart = spanStart;
        float previousSpanEnd = spanEnd;
        // The span is mirrored so it covers the same stretch of path in the new direction: start
        // 0.2 and end 0.7 become start 0.3 and end 0.8.
        spanStart = Mathf.Clamp01(1f - previousSpanEnd);
        spanEnd = Mathf.Clamp01(1f - previousSpanStart);
    }

    public bool ChannelOn(JalnoNor.PBR.PaintChannel c)
    {
        int i = (int)c;
        // A channel whose value falls outside the array counts as off.
        return i >= 0 && i < channelOn.Length && channelOn[i];
    }

    public float ChannelAmount(JalnoNor.PBR.PaintChannel c)
    {
        int i = (int)c;
        // A channel whose value falls outside the array uses the full amount 1.
        return i >= 0 && i < channelAmount.Length ? channelAmount[i] : 1f;
    }

    public RibbonPathData Clone()
    {
        var c = new RibbonPathData();
        // Pad runs on this path, not the clone, so the copied lists come out aligned; it can also
        // resize this path's own lists.
        Pad();
        c.points = new List<Vector3>(points);
        c.normals = new List<Vector3>(normals);
        c.sharp = new List<bool>(sharp);
        c.floating = new List<bool>(floating);
        c.handled = new List<bool>(handled);
        c.handleIn = new List<Vector3>(handleIn);
        c.handleOut = new List<Vector3>(handleOut);
        c.closed = closed;
        c.sharpCorners = sharpCorners;
        c.brushName = brushName;
        c.width = width;
        c.opacity = opacity;
        c.spanStart = spanStart;
        c.spanEnd = spanEnd;
        c.fitMode = fitMode;
        c.tiling = tiling;
        c.tileCount = tileCount;
        c.aspectFactor = aspectFactor;
        c.slide = slide;
        c.flipAcross = flipAcross;
        c.useCaps = useCaps;
        c.keepAspectMode = keepAspectMode;
        c.removeClippedTiles = removeClippedTiles;
        c.mirrorEverySecond = mirrorEverySecond;
        c.acrossCount = acrossCount;
        c.acrossMode = acrossMode;
        c.acrossMirror = acrossMirror;
        c.acrossStagger = acrossStagger;
        c.alignment = alignment;
        c.omitEndsWhenClosed = omitEndsWhenClosed;
        c.corner = corner;
        c.overlapAlpha = overlapAlpha;
        c.overlapHeight = overlapHeight;
        c.overlapNormal = overlapNormal;
        c.blendBelow = blendBelow;
        c.symmetry = symmetry;
        c.taperIn = taperIn;
        c.taperOut = taperOut;
        c.taperScale = taperScale;
        c.seed = seed;
        c.channelOn = (bool[])channelOn.Clone();
        c.channelAmount = (float[])channelAmount.Clone();
        c.tint = tint;
        c.colorFill = colorFill;
        c.pbrMetal = pbrMetal;
        c.pbrRough = pbrRough;
        c.pbrAO = pbrAO;
        c.pbrHeight = pbrHeight;
        c.pbrNormal = pbrNormal;
        c.pbrOpacity = pbrOpacity;
        c.pbrOpacityOn = pbrOpacityOn;
        c.edgeProfile = edgeProfile;
        c.depthLimit = depthLimit;
        c.facingMin = facingMin;
        c.steepSkip = steepSkip;
        c.steepAngle = steepAngle;
        c.layerName = layerName;
        c.vectorOrder = vectorOrder;
        c.userName = userName;
        c.mechaLine = mechaLine;
        c.tickMarks = tickMarks;
        c.tickCount = tickCount;
        // A null tickStates stays null in the clone instead of being replaced.
        c.tickStates = tickStates != null ? (int[])tickStates.Clone() : null;
        c.tickShort = tickShort;
        c.tickThickness = tickThickness;
        c.tickAlign = tickAlign;
        c.tickPrevBrush = tickPrevBrush;
        c.tickPrevFit = tickPrevFit;
        c.tickPrevTiling = tickPrevTiling;
        c.tickPrevSaved = tickPrevSaved;
        c.tickPrevColorFill = tickPrevColorFill;
        c.tickPrevTint = tickPrevTint;
        c.tickPrevChannels = tickPrevChannels != null ? (bool[])tickPrevChannels.Clone() : null;
        c.tickPrevMechaLine = tickPrevMechaLine;
        c.kitStart = kitStart; c.kitEnd = kitEnd; c.kitCornerL = kitCornerL;
        c.kitCornerR = kitCornerR; c.kitAccent = kitAccent;
        c.kitEndSize = kitEndSize; c.kitCornerSize = kitCornerSize;
        c.kitAccentSize = kitAccentSize; c.kitAccentEvery = kitAccentEvery;
        c.kitTurn = kitTurn; c.kitGapAtCorners = kitGapAtCorners;
        return c;
    }

    public string Label()
    {
        // A missing name falls back to "Track"; a name of only spaces trims to an empty label
        // instead.
        string b = string.IsNullOrEmpty(brushName) ? "Track" : brushName.Trim();
        // Longer names are cut to 22 characters plus "...", so a 30-character name gives a
        // 25-character label.
        if (b.Length > 22) b = b.Substring(0, 22) + "...";
        return b;
    }
}
