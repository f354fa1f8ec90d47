using System;

/// <summary>
/// Reads a Material datablock: through its node tree (the Principled BSDF on the active
/// output) when it uses nodes, else from its viewport colour, metalness and roughness.
/// </summary>
public static class BlendMaterialReader
{
    /// <param name="version">The file's Blender version times 100; before 2.80 materials had no Principled nodes worth reading.</param>
    /// <param name="imageIndex">Turns an Image datablock into its document index.</param>
    public static BlendMaterialData Read(BlendStructView ma, int version, Func<BlendStructView, int> imageIndex)
    {
        BlendMaterialData mat = new BlendMaterialData();
        if (ma == null) return mat;
        mat.name = ma.IdName();
        bool useNodes = ma.Int("use_nodes") != 0;
        BlendStructView tree = useNodes ? ma.DerefAs("nodetree", "bNodeTree") : null;
        if (tree != null && version >= 280)
        {
            BlendPrincipledInputs.Apply(BlendNodeTreeReader.Read(tree, imageIndex), mat);
            if (mat.hasPrincipled || mat.baseColor.kind != BlendInputKind.None) return mat;
        }
        else if (useNodes && version < 280)
        {
            mat.notes.Add("saved by Blender " + (version / 100) + "." + (version % 100) + ", whose node materials are not read - its viewport colour is used");
        }
        mat.baseColor = Scalar(ma.Float("r", 0.8f), ma.Float("g", 0.8f), ma.Float("b", 0.8f), ma.Float("a", 1f));
        mat.metallic = Scalar(ma.Float("metallic", 0f));
        mat.roughness = Scalar(ma.Float("roughness", 0.5f));
        mat.alpha = Scalar(ma.Float("a", 1f));
        return mat;
    }

    static BlendChannelInput Scalar(float r, float g, float b, float a)
    {
        BlendChannelInput c = new BlendChannelInput();
        c.kind = BlendInputKind.Scalar;
        c.value = new[] { r, g, b, a };
        return c;
    }

    static BlendChannelInput Scalar(float v)
    {
        return Scalar(v, v, v, 1f);
    }
}
