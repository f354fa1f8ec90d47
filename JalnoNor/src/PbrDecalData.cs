using UnityEngine;
using JalnoNor.PBR;

/// <summary>
/// One decal's settings. Kept apart from the image it carries, so a decal can
/// be re-sized or re-channelled without painting it again.
///
/// The image sets which channels it has; <see cref="channelOn"/> switches each
/// one off per decal.
/// </summary>
[System.Serializable]
public class PbrDecalData
{
    // ---------- Identity ----------

    public int id;

    public string decalName = "";

    // ---------- Placement ----------

    public Vector3 localPos;

    public Vector3 localNormal = Vector3.up;

    public Vector3 localRight = Vector3.right;

    /// <summary>Spin about the normal, degrees.</summary>
    public float rotationDeg;

    public float width = 0.08f;

    public float height = 0.08f;

    /// <summary>Multiplier on box depth. 1 is the default depth.</summary>
    public float depthFactor = 1f;

    /// <summary>
    /// How far around the surface the decal reaches, in degrees.
    /// </summary>
    public float maxAngleDeg = 80f;

    public bool flipX;

    public bool flipY;

    /// <summary>Wrap mode index.</summary>
    public int wrapMode;

    /// <summary>Repeats across one side of the box when wrapping.</summary>
    public float wrapLength = 2f;

    // ---------- Channels ----------

    /// <summary>
    /// Which channels the decal writes, indexed by <see cref="PaintChannel"/>
    /// order: Albedo, Normal, Metallic, Rough, AO, Height.
    /// </summary>
    public bool[] channelOn = { true, true, true, true, true, true };

    /// <summary>Per-channel strength, 0-1, same indexing as <see cref="channelOn"/>.</summary>
    public float[] channelAmount = { 1, 1, 1, 1, 1, 1 };

    /// <summary>Overall strength, 0-1.</summary>
    public float opacity = 1f;

    /// <summary>
    /// Depth test tolerance.
    /// </summary>
    public float seeThrough = 1f;

    // ---------- Tint & nine-slice ----------

    /// <summary>Multiplies the base colour.</summary>
    public Color tint = Color.white;

    public bool nineSlice;

    /// <summary>Fraction of each side held as a fixed corner.</summary>
    public float sliceBorder = 0.25f;

    /// <summary>How much corner and side edge cells are sheared to follow the
    /// surface.</summary>
    public float sliceCorner = 1f;

    // ---------- Ordering ----------

    /// <summary>
    /// Bumps when the image changes, so the raster pass knows to re-read it.
    /// </summary>
    public int revision;

    // ---------- Named-layer identity ----------

    /// <summary>Name of the decal layer ("" until tagged).</summary>
    public string layerName = "";

    public string userName = "";

    public int vectorOrder;

    // ---------- Room to grow ----------

    public const string GeneratorSkeleton = "skeleton";

    /// <summary>What created the placement ("skeleton"); other generators slot in beside it.</summary>
    public string generator = "";

    /// <summary>Opaque state for that generator's own panel.</summary>
    public object generatorState;

    /// <summary>
    /// Compared with the constant, so the string must match exactly, case included.
    /// </summary>
    public bool IsSkeleton => generator == GeneratorSkeleton;

    // ---------- Helpers ----------

    public static int Index(PaintChannel ch)
    {
        int i = (int)ch;
        // Only indices 0 to 5 map into the channel arrays; any other enum value gives -1, which
        // every caller treats as "no slot".
        return (i >= 0 && i < 6) ? i : -1;
    }

    public bool ChannelOn(PaintChannel ch)
    {
        int i = Index(ch);
        // A missing or short array reads as off, so an unknown channel never writes.
        return i >= 0 && channelOn != null && i < channelOn.Length && channelOn[i];
    }

    public float ChannelAmount(PaintChannel ch)
    {
        int i = Index(ch);
        // Unlike the on switch, a missing or short array reads as full strength, 1.
        if (i < 0 || channelAmount == null || i >= channelAmount.Length) return 1f;
        return channelAmount[i];
    }

    public void SetChannelOn(PaintChannel ch, bool on)
    {
        int i = Index(ch);
        // Out-of-range channels are ignored; a null array here throws, unlike the getters.
        if (i >= 0 && i < channelOn.Length) channelOn[i] = on;
    }

    public void SetChannelAmount(PaintChannel ch, float amount)
    {
        int i = Index(ch);
        if (i >= 0 && i < channelAmount.Length) channelAmount[i] = amount;
    }

    /// <summary>A unit vector perpendicular to <paramref name="n"/> - any does,
    /// used to seed <see cref="localRight"/> the first time.</summary>
    public static Vector3 AnyPerpendicular(Vector3 n)
    {
        // Crossing with forward fails when n is almost along z, so right is used there instead;
        // for n = up this gives (1,0,0) or its negative.
        Vector3 a = Vector3.Cross(Mathf.Abs(n.z) < 0.999f ? Vector3.forward : Vector3.right, n);
        return a.sqrMagnitude > 1e-12f ? a.normalized : Vector3.right;
    }

    /// <summary>Set <see cref="localRight"/> from a hint direction, projected
    /// onto the surface so it is always perpendicular to the normal.</summary>
    public void SetRightFromHint(Vector3 localHint)
    {
        // A zero normal falls back to up, so the projection below always has a unit axis.
        Vector3 n = localNormal.sqrMagnitude > 1e-12f ? localNormal.normalized : Vector3.up;
        // Removes the part of the hint along the normal; for n = up and hint (1,1,0) this leaves
        // (1,0,0).
        Vector3 p = localHint - n * Vector3.Dot(localHint, n);
        // A hint parallel to the normal projects to nearly nothing, so any perpendicular is used.
        localRight = p.sqrMagnitude > 1e-8f ? p.normalized : AnyPerpendicular(n);
    }

    /// <summary>The channels, in the order the arrays index them.</summary>
    public static readonly PaintChannel[] Channels =
    {
        PaintChannel.Albedo, PaintChannel.Normal, PaintChannel.Metallic,
        PaintChannel.Rough, PaintChannel.AO, PaintChannel.Height
    };

    /// <summary>
    /// The channel arrays are copied so edits to the clone leave the source alone; generatorState
    /// is shared, not copied.
    /// </summary>
    public PbrDecalData Clone() => new PbrDecalData
    {
        id = id, decalName = decalName, localPos = localPos, localNormal = localNormal,
        localRight = localRight, rotationDeg = rotationDeg, width = width, height = height,
        depthFactor = depthFactor, maxAngleDeg = maxAngleDeg, flipX = flipX, flipY = flipY,
        wrapMode = wrapMode, wrapLength = wrapLength, opacity = opacity, seeThrough = seeThrough,
        nineSlice = nineSlice, sliceBorder = sliceBorder, sliceCorner = sliceCorner,
        tint = tint, channelOn = (bool[])channelOn.Clone(),
        channelAmount = (float[])channelAmount.Clone(), revision = revision,
        generator = generator, generatorState = generatorState, layerName = layerName, vectorOrder = vectorOrder, userName = userName
    };
}
