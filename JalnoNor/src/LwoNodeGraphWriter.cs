using System.Collections.Generic;

/// <summary>
/// LWO3 node-editor export for a Principled-shader surface: a "Principled BSDF" node whose
/// scalar inputs carry the material's roughness/metallic, per-slot "Image" nodes for the baked
/// color/roughness/metallic files, a "NormalMap" node when a baked normal map exists, and the
/// connection table wiring them to the shader and the shader to the Surface node.
/// </summary>
public static class LwoNodeGraphWriter
{
    /// <summary>
    /// Both colours are written byte by byte into NCOL, so each array holds three RGB bytes.
    /// </summary>
    private static readonly byte[] SurfaceColor = { 95, 100, 120 };   // Surface node title colour
    private static readonly byte[] NodeColor = { 130, 140, 153 };     // every other node

    /// <summary>
    /// Layout record for one Image node: the unique node name, the clip it shows and its editor
    /// position.
    /// </summary>
    private class ImageNode
    {
        public string name;
        public string clip;
        public int x, y;
    }

    /// <summary>
    /// One NCON row, wiring the source node's output into the target node's input.
    /// </summary>
    private class Link
    {
        public string target, input, source, output;
    }

    /// <summary>
    /// Builds the whole NODS form. Image nodes and links are decided before anything is written,
    /// because the shader data needs to know which inputs are wired.
    /// </summary>
    public static void Write(LwoBinaryWriter w, LwoPrincipledSurface s, string uvMapName)
    {
        // Fixed instance name: the connection table references this exact node name.
        string shaderServer = "Principled BSDF (1)";

        var images = new List<ImageNode>();
        var links = new List<Link>();

        // The shader's Material output always feeds the Surface node, even when no image is wired.
        links.Add(NewLink("Surface", "Material", shaderServer, "Material"));

        bool haveColor = !string.IsNullOrEmpty(s.colorClip);
        // A smoothness image is never wired to Roughness, since its values run the opposite way.
        bool haveRough = !string.IsNullOrEmpty(s.roughnessClip) && !s.roughnessIsSmoothness;
        bool haveMetal = !string.IsNullOrEmpty(s.metallicClip);
        bool haveNormal = !string.IsNullOrEmpty(s.normalClip);

        // Image nodes are laid out to the left of the shader; a clip shared by several slots
        // gets a single node.
        ImageNode colorNode = haveColor ? NodeFor(images, s.colorClip, -200, 0) : null;
        // Metallic is resolved before roughness, so when the two slots use different clips, the
        // metallic one is named "Image (2)" and the roughness one "Image (3)".
        ImageNode metalNode = haveMetal ? NodeFor(images, s.metallicClip, -260, -380) : null;
        // When roughness shares a clip with colour or metallic, the existing node and its position
        // are reused and these coordinates are ignored.
        ImageNode roughNode = haveRough ? NodeFor(images, s.roughnessClip, -420, -140) : null;

        if (colorNode != null) links.Add(NewLink(shaderServer, "Color", colorNode.name, "Color"));
        // Roughness and metallic read one channel of a shared image, so the link names that
        // channel's output rather than "Color".
        if (roughNode != null) links.Add(NewLink(shaderServer, "Roughness", roughNode.name, Output(s.roughnessChannel)));
        if (metalNode != null) links.Add(NewLink(shaderServer, "Metallic", metalNode.name, Output(s.metallicChannel)));
        // This source name must match the name given to the NormalMap node below.
        if (haveNormal) links.Add(NewLink(shaderServer, "Normal", "NormalMap (1)", "Normal"));

        // The nesting order is NODS { NROT, NVER, NNDS, NCON, NFRS }, and every BeginForm needs a
        // matching EndForm for the sizes to close correctly.
        LwoNodeBlocks.BeginForm(w, "NODS");

        // ---------------- NROT ----------------
        LwoNodeBlocks.BeginForm(w, "NROT");
        // Fixed editor view state: pan offset, a zoom of 1.0 and a state flag of 1.
        w.BeginChunk("NLOC");
        w.I4(-17); w.I4(22);
        w.EndChunk();
        w.BeginChunk("NZOM");
        w.F4(1.0f);
        w.EndChunk();
        w.BeginChunk("NSTA");
        w.U2(1);
        w.EndChunk();
        LwoNodeBlocks.EndForm(w);

        // ---------------- NVER ----------------
        LwoNodeBlocks.ChunkU4(w, "NVER", 1);

        // ---------------- NNDS ----------------
        LwoNodeBlocks.BeginForm(w, "NNDS");
        // Surface and Input nodes carry empty NDTA forms, but the forms are still written.
        BeginNode(w, "Surface", "Surface", -1060, -100);
        LwoNodeBlocks.BeginForm(w, "NDTA");
        LwoNodeBlocks.EndForm(w);
        EndNode(w, "", SurfaceColor);

        BeginNode(w, "Input", "Input", -11, -75);
        LwoNodeBlocks.BeginForm(w, "NDTA");
        LwoNodeBlocks.EndForm(w);
        EndNode(w, "Item ID", SurfaceColor);

        // ---------------- Principled BSDF subnode ----------------
        BeginNode(w, "Principled BSDF", shaderServer, -820, -100);
        LwoPrincipledInputs.WriteData(w, s, haveColor, haveRough, haveMetal);
        EndNode(w, "Material", NodeColor);

        // ---------------- per-slot Image nodes ----------------
        for (int i = 0; i < images.Count; i++)
        {
            // Nodes are written in list order, which is also the order of their "(n)" name
            // suffixes.
            BeginNode(w, "Image", images[i].name, images[i].x, images[i].y);
            LwoImageNodeWriter.WriteImageData(w, images[i].clip, uvMapName);
            EndNode(w, "Color", NodeColor);
        }

        if (haveNormal)
        {
            BeginNode(w, "NormalMap", "NormalMap (1)", -560, -520);
            // The per-surface flag and the global toggle combine, so either can flip the Y channel.
            LwoImageNodeWriter.WriteNormalMapData(w, s.normalClip, uvMapName, s.normalFlipGreen != invertAllNormalY);
            EndNode(w, "Normal", NodeColor);
        }

        LwoNodeBlocks.EndForm(w);

        // ---------------- NCON ----------------
        LwoNodeBlocks.BeginForm(w, "NCON");
        // Each row is written as four strings in a fixed order: target node, target input, source
        // node, source output.
        for (int i = 0; i < links.Count; i++)
        {
            LwoNodeBlocks.ChunkS0(w, "INME", links[i].target);
            LwoNodeBlocks.ChunkS0(w, "IINM", links[i].input);
            LwoNodeBlocks.ChunkS0(w, "IINN", links[i].source);
            LwoNodeBlocks.ChunkS0(w, "IONM", links[i].output);
        }
        LwoNodeBlocks.EndForm(w);

        // Written even though it is empty.
        LwoNodeBlocks.BeginForm(w, "NFRS");   // empty-but-present
        LwoNodeBlocks.EndForm(w);

        LwoNodeBlocks.EndForm(w);             // NODS
    }

    /// <summary>
    /// A global switch, applied through XOR with each surface's own flip flag.
    /// </summary>
    public static bool invertAllNormalY = false;

    // bake-channel index -> LWO3 named image-node output.
    public static string Output(int channel)
    {
        switch (channel)
        {
            case 0: return "Red";
            case 1: return "Green";
            case 2: return "Blue";
            case 3: return "Alpha";
            default: return "Luma";
        }
    }

    /// <summary>
    /// Clips are compared by exact string equality. Names follow the list size, e.g. the third new
    /// clip becomes "Image (3)".
    /// </summary>
    private static ImageNode NodeFor(List<ImageNode> images, string clip, int x, int y)
    {
        for (int i = 0; i < images.Count; i++)
            if (images[i].clip == clip)
                return images[i];
        ImageNode n = new ImageNode();
        n.name = "Image (" + (images.Count + 1) + ")";
        n.clip = clip;
        n.x = x;
        n.y = y;
        images.Add(n);
        return n;
    }

    private static Link NewLink(string target, string input, string source, string output)
    {
        Link lk = new Link();
        lk.target = target;
        lk.input = input;
        lk.source = source;
        lk.output = output;
        return lk;
    }

    // NSRV, then NTAG with NRNM/NNME server/name, NCRD x/y, NMOD 1, NSEL 0.
    private static void BeginNode(LwoBinaryWriter w, string server, string name, int x, int y)
    {
        LwoNodeBlocks.ChunkS0(w, "NSRV", server);
        LwoNodeBlocks.BeginForm(w, "NTAG");
        LwoNodeBlocks.ChunkS0(w, "NRNM", server);
        LwoNodeBlocks.ChunkS0(w, "NNME", name);
        w.BeginChunk("NCRD");
        w.I4(x);
        w.I4(y);
        w.EndChunk();
        LwoNodeBlocks.ChunkU4(w, "NMOD", 1);
        LwoNodeBlocks.ChunkU4(w, "NSEL", 0);
    }

    /// <summary>
    /// The preview output name is written as given, even when it is empty.
    /// </summary>
    private static void EndNode(LwoBinaryWriter w, string previewOutput, byte[] color)
    {
        LwoNodeBlocks.ChunkS0(w, "NPRW", previewOutput);
        w.BeginChunk("NCOL");
        for (int i = 0; i < color.Length; i++)
            w.U1(color[i]);
        w.EndChunk();
        LwoNodeBlocks.EndForm(w);             // NTAG
    }
}
