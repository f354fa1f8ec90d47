using UnityEngine;

/// <summary>
/// One vine's editable state: the guide path it grows along (a RibbonPathData holding the
/// dots), the growth settings, the colours and channels it paints, and the mesh options when
/// its stems are built as geometry.
/// </summary>
public class VinePathData
{
    /// <summary>output values: painted only, stems as mesh with the leaves painted, or both.</summary>
    public const int OutputPaint = 0;
    public const int OutputLeaves = 1;
    public const int OutputBoth = 2;

    public RibbonPathData guide = new RibbonPathData();
    /// <summary>Name of the layer the vine paints into; empty = none yet.</summary>
    public string layerName = "";
    public int vectorOrder;
    public string userName = "";

    [Header("Growth")]
    public int seed = 1;
    /// <summary>Strand length as a share of the guide's length.</summary>
    public float length = 1f;
    /// <summary>How strongly strands follow the guide, 0..1.</summary>
    public float guidance = 0.7f;
    /// <summary>How far strands may stray from the guide, as a share of the model size.</summary>
    public float reach = 0.12f;
    public int stems = 1;
    /// <summary>Stem width as a share of the model size.</summary>
    public float thickness = 0.0082f;
    public float meander = 1f;
    public float droop = 0.5f;
    public float branching = 2f;
    public int maxDepth = 2;
    public float leafSize = 0.0155f;
    public float leafDensity = 1f;
    public float tendrils = 1f;

    [Header("Paint")]
    public Color stemColor = new Color(0.36f, 0.27f, 0.16f, 1f);
    public Color leafColor = new Color(0.24f, 0.48f, 0.16f, 1f);
    public bool writeColor = true;
    public bool writeNormal = true;
    public bool writeRough = true;
    public bool writeHeight = true;
    public float relief = 1f;
    public float opacity = 1f;
    public bool blendBelow = true;
    public int output = OutputPaint;

    [Header("Mesh")]
    public int meshSides = 6;
    public bool meshLeaves;
    public float meshLift = 0.3f;
    public float meshGirth = 1f;
    public bool meshShow = true;

    // Runtime state, not copied by Clone.
    public object colorLayerHandle;
    public int revision;
    public int bakedRevision = -1;
    public int meshRevision = -1;

    public int Count => guide != null ? guide.Count : 0;

    /// <summary>Stems are built as geometry (Mesh or Both).</summary>
    public bool WantsMesh => output == OutputLeaves || output == OutputBoth;

    /// <summary>Something is painted: everything but a mesh vine whose leaves are meshed too.</summary>
    public bool WantsPaint => output != OutputLeaves || !meshLeaves;

    /// <summary>
    /// Deep copy of the guide and settings. colorLayerHandle and the revisions keep their
    /// defaults, so the copy bakes and builds afresh.
    /// </summary>
    public VinePathData Clone()
    {
        var c = (VinePathData)MemberwiseClone();
        c.guide = guide != null ? guide.Clone() : new RibbonPathData();
        c.colorLayerHandle = null;
        c.revision = 0;
        c.bakedRevision = -1;
        c.meshRevision = -1;
        return c;
    }
}
