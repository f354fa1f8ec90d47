/*
 * Maps a material's node tree onto flat channel records. It finds the output node and follows its
 * Surface link, through mix and add shaders, to a single shader. Each relevant shader input is
 * then traced upstream through reroutes, muted nodes, Separate, Invert, Normal Map and Bump nodes.
 * The trace ends at an image texture, the socket's constant, or a node counted as procedural.
 * Anything that cannot be represented is written as a readable note on the material rather than
 * raising an error, and displacement is read separately from the output's own Displacement input.
 */
using System.Collections.Generic;

// How a material's node tree resolves onto the load panel's channels: the inputs
// of the Principled BSDF feeding the Material Output, plus its displacement.
public static class BlendPrincipledInputs
{
    public static void Apply(BlendNodeTreeData tree, BlendMaterialData mat)
    {
        // With no output node nothing is read, displacement included.
        BlendNodeData output = FindOutput(tree);
        if (output == null)
        {
            mat.notes.Add("has no Material Output node");
            return;
        }
        BlendNodeData shader = FollowShader(tree, output.Input(new[] { "Surface" }), mat, 0);
        if (shader != null && shader.idname == "ShaderNodeBsdfPrincipled")
        {
            mat.hasPrincipled = true;
            mat.baseColor = Trace(tree, shader.Input(new[] { "Base Color", "Color" }), mat, "Base Color");
            mat.metallic = Trace(tree, shader.Input(new[] { "Metallic" }), mat, "Metallic");
            mat.roughness = Trace(tree, shader.Input(new[] { "Roughness" }), mat, "Roughness");
            mat.alpha = Trace(tree, shader.Input(new[] { "Alpha" }), mat, "Alpha");
            mat.emission = Trace(tree, shader.Input(new[] { "Emission Color", "Emission" }), mat, "Emission");
            // The Normal trace goes into a temporary first: if its chain passed through a Bump
            // node it becomes the height channel instead of the normal channel.
            BlendChannelInput normal = Trace(tree, shader.Input(new[] { "Normal" }), mat, "Normal");
            if (normal.viaBump)
            {
                mat.height = normal;
            }
            else
            {
                // An unlinked Normal socket traces as Scalar holding its default vector; that is
                // not a normal map, so the kind is cleared to None.
                if (normal.kind == BlendInputKind.Scalar) normal.kind = BlendInputKind.None;
                mat.normal = normal;
            }
        }
        else if (shader != null && (shader.idname == "ShaderNodeBsdfDiffuse" || shader.idname == "ShaderNodeEmission"))
        {
            // Only the Color input is read from a Diffuse or Emission surface, and it fills Base
            // Color.
            mat.notes.Add("surface is " + Pretty(shader.idname) + ", not a Principled BSDF - its Color is used as Base Color");
            mat.baseColor = Trace(tree, shader.Input(new[] { "Color" }), mat, "Base Color");
        }
        else if (shader != null)
        {
            mat.notes.Add("surface is " + Pretty(shader.idname) + ", not a Principled BSDF - no channels read");
        }

        // Displacement is checked whatever surface shader was found.
        BlendNodeLinkData displacement = tree.Incoming(output.Input(new[] { "Displacement" }));
        if (displacement != null)
        {
            BlendNodeData node = PassThrough(tree, displacement.fromNode);
            if (node != null && node.idname == "ShaderNodeDisplacement")
            {
                BlendChannelInput height = Trace(tree, node.Input(new[] { "Height" }), mat, "Height");
                BlendNodeSocketData scale = node.Input(new[] { "Scale" });
                // The Displacement node's Scale overrides any strength picked up from a Bump node
                // on the Height chain.
                if (scale != null) height.strength = scale.value[0];
                // Only textured or procedural heights are kept; a constant Height leaves any
                // bump-derived height from the Normal input in place.
                if (height.kind == BlendInputKind.Image || height.kind == BlendInputKind.Procedural)
                    mat.height = height;
            }
            else if (node != null)
            {
                mat.notes.Add("Displacement is driven by " + Pretty(node.idname) + " - not read");
            }
        }
    }

    // The active output node (flag 64), preferring one that targets all render engines.
    public static BlendNodeData FindOutput(BlendNodeTreeData tree)
    {
        List<BlendNodeData> outputs = tree.OfType("ShaderNodeOutputMaterial");
        if (outputs.Count == 0) return null;
        // First pass wants an active output whose custom1 is 0, the second accepts any active
        // output, and failing both the first output found is used.
        for (int i = 0; i < outputs.Count; i++)
            if ((outputs[i].flag & 64) != 0 && outputs[i].custom1 == 0) return outputs[i];
        for (int i = 0; i < outputs.Count; i++)
            if ((outputs[i].flag & 64) != 0) return outputs[i];
        return outputs[0];
    }

    static BlendNodeData FollowShader(BlendNodeTreeData tree, BlendNodeSocketData input, BlendMaterialData mat, int depth)
    {
        BlendNodeLinkData link = tree.Incoming(input);
        // Depth past 32 stops deeply nested mix and add chains, and loops among them.
        if (link == null || depth > 32) return null;
        BlendNodeData node = PassThrough(tree, link.fromNode);
        if (node == null) return null;
        if (node.idname == "ShaderNodeMixShader" || node.idname == "ShaderNodeAddShader")
        {
            mat.notes.Add("surface goes through a " + Pretty(node.idname) + " - its first shader is used");
            // Inputs are tried in order, and the first shader-typed branch that resolves wins.
            // Non-shader sockets such as a factor are skipped.
            for (int i = 0; i < node.inputs.Count; i++)
            {
                BlendNodeSocketData socket = node.inputs[i];
                if (socket.type != 3) continue;   // shader socket
                BlendNodeData found = FollowShader(tree, socket, mat, depth + 1);
                if (found != null) return found;
            }
            return null;
        }
        return node;
    }

    // Skips reroutes and muted nodes along their first linked input.
    static BlendNodeData PassThrough(BlendNodeTreeData tree, BlendNodeData n)
    {
        // At most 64 hops, which also bounds reroute loops. A reroute with nothing linked into it
        // gives null, while a muted node with no linked input is returned itself.
        int steps = 0;
        while (n != null && (n.idname == "NodeReroute" || n.Muted) && steps++ < 64)
        {
            BlendNodeLinkData link = null;
            // Takes the first input that has any link, whatever its socket type.
            for (int i = 0; i < n.inputs.Count && link == null; i++) link = tree.Incoming(n.inputs[i]);
            if (link == null) return n.idname == "NodeReroute" ? null : n;
            n = link.fromNode;
        }
        return n;
    }

    static BlendChannelInput Trace(BlendNodeTreeData tree, BlendNodeSocketData input, BlendMaterialData mat, string label)
    {
        // A missing socket gives kind None. An existing socket starts as Scalar holding a copy of
        // its default value, and that stays the answer when nothing is linked.
        BlendChannelInput result = new BlendChannelInput();
        if (input == null) return result;
        result.kind = BlendInputKind.Scalar;
        result.value = (float[])input.value.Clone();

        BlendNodeLinkData link = tree.Incoming(input);
        BlendNodeSocketData socket = link != null ? link.fromSocket : null;
        BlendNodeData node = link != null ? link.fromNode : null;
        int steps = 0;
        // Walks upstream one node per step for at most 64 steps. Each recognised node either
        // records something and moves to its source, or ends the trace.
        while (node != null && steps++ < 64)
        {
            string id = node.idname;
            // A muted Image Texture is not skipped; it is still read as the image source.
            if (id == "NodeReroute" || (node.Muted && id != "ShaderNodeTexImage"))
            {
                BlendNodeLinkData through = null;
                for (int i = 0; i < node.inputs.Count && through == null; i++) through = tree.Incoming(node.inputs[i]);
                // A reroute or muted node with nothing linked into it ends the trace as Scalar
                // with the socket's own default.
                if (through == null)
                {
                    result.kind = BlendInputKind.Scalar;
                    return result;
                }
                node = through.fromNode;
                socket = through.fromSocket;
            }
            else if (id == "ShaderNodeTexImage")
            {
                // An Image Texture without an image gives None, so the socket's constant is not
                // used either.
                result.kind = node.imageIndex >= 0 ? BlendInputKind.Image : BlendInputKind.None;
                result.imageIndex = node.imageIndex;
                // Records which texture output fed the chain: its Alpha output, or Color for
                // anything else.
                result.imageOutput = socket != null && (socket.identifier == "Alpha" || socket.name == "Alpha") ? "Alpha" : "Color";
                if (node.imageIndex < 0) mat.notes.Add(label + " uses an Image Texture node with no image");
                return result;
            }
            else if (id == "ShaderNodeSeparateColor" || id == "ShaderNodeSeparateRGB" || id == "ShaderNodeSeparateXYZ")
            {
                // Component 0 is red/X, 1 green/Y and 2 blue/Z. Only the first Separate met, the
                // one nearest the shader input, sets the channel; Separates further upstream do
                // not overwrite it.
                int channel = ChannelOf(socket);
                if (channel >= 0 && result.channel < 0) result.channel = channel;
                // A Separate node with nothing linked into it counts as procedural.
                BlendNodeLinkData source = tree.Incoming(node.Input(new[] { "Color", "Image", "Vector" }));
                if (source == null)
                {
                    Procedural(result, mat, label, node);
                    return result;
                }
                node = source.fromNode;
                socket = source.fromSocket;
            }
            else if (id == "ShaderNodeInvert")
            {
                BlendNodeSocketData fac = node.Input(new[] { "Fac" });
                // An Invert flips the flag unless its Fac is unlinked and below 0.5, and two
                // Inverts in one chain cancel out. An unlinked Fac of 0.3 causes no flip, while
                // 0.7 flips and adds a note "partial Invert (Fac 0.7)". A linked Fac always counts
                // as a full invert.
                if (fac == null || tree.Incoming(fac) != null || !(fac.value[0] < 0.5f))
                {
                    result.invert = !result.invert;
                    if (fac != null && fac.value[0] < 0.999f)
                        mat.notes.Add(label + " goes through a partial Invert (Fac " + fac.value[0].ToString("0.##") + ") - read as a full invert");
                }
                BlendNodeLinkData source = tree.Incoming(node.Input(new[] { "Color" }));
                if (source == null)
                {
                    Procedural(result, mat, label, node);
                    return result;
                }
                node = source.fromNode;
                socket = source.fromSocket;
            }
            else if (id == "ShaderNodeNormalMap")
            {
                // The Normal Map's Strength becomes the channel strength and its Color input is
                // followed; if Color is unlinked the result is None.
                BlendNodeSocketData strength = node.Input(new[] { "Strength" });
                if (strength != null) result.strength = strength.value[0];
                BlendNodeLinkData source = tree.Incoming(node.Input(new[] { "Color" }));
                if (source == null)
                {
                    result.kind = BlendInputKind.None;
                    return result;
                }
                node = source.fromNode;
                socket = source.fromSocket;
            }
            else if (id == "ShaderNodeBump")
            {
                // viaBump tells Apply to send this trace to the height channel. The Bump's
                // Strength is kept, and its Height input is followed.
                result.viaBump = true;
                BlendNodeSocketData strength = node.Input(new[] { "Strength" });
                if (strength != null) result.strength = strength.value[0];
                BlendNodeLinkData source = tree.Incoming(node.Input(new[] { "Height" }));
                if (source == null)
                {
                    result.kind = BlendInputKind.None;
                    return result;
                }
                node = source.fromNode;
                socket = source.fromSocket;
            }
            else
            {
                // Any other node ends the trace as Procedural and is noted by its readable name;
                // this includes constant nodes such as RGB or Value.
                Procedural(result, mat, label, node);
                return result;
            }
        }
        // Reached when the input has no link, giving Scalar with its default, or when a chain runs
        // past 64 steps.
        return result;
    }

    static void Procedural(BlendChannelInput c, BlendMaterialData mat, string label, BlendNodeData node)
    {
        c.kind = BlendInputKind.Procedural;
        c.procedural = Pretty(node.idname);
        mat.notes.Add(label + " is procedural (" + c.procedural + ")");
    }

    static int ChannelOf(BlendNodeSocketData s)
    {
        if (s == null) return -1;
        string id = s.identifier;
        // Matches both the colour component names and the XYZ names, so Separate Color, RGB and
        // XYZ nodes share one lookup.
        if (id == "Red" || id == "R" || id == "X") return 0;
        if (id == "Green" || id == "G" || id == "Y") return 1;
        if (id == "Blue" || id == "B" || id == "Z") return 2;
        return -1;
    }

    /// <summary>
    /// Readable node names for notes. An unknown ShaderNode id loses its ten-character "ShaderNode"
    /// prefix, so ShaderNodeTexSky becomes TexSky; any other id is returned unchanged.
    /// </summary>
    public static string Pretty(string idname)
    {
        switch (idname)
        {
            case "ShaderNodeTexNoise": return "Noise Texture";
            case "ShaderNodeTexVoronoi": return "Voronoi Texture";
            case "ShaderNodeTexMusgrave": return "Musgrave Texture";
            case "ShaderNodeTexWave": return "Wave Texture";
            case "ShaderNodeTexChecker": return "Checker Texture";
            case "ShaderNodeTexGradient": return "Gradient Texture";
            case "ShaderNodeTexBrick": return "Brick Texture";
            case "ShaderNodeValToRGB": return "Color Ramp";
            case "ShaderNodeMix": return "Mix";
            case "ShaderNodeMixRGB": return "Mix RGB";
            case "ShaderNodeMath": return "Math";
            case "ShaderNodeGroup": return "Node Group";
            case "ShaderNodeMixShader": return "Mix Shader";
            case "ShaderNodeAddShader": return "Add Shader";
            case "ShaderNodeBsdfDiffuse": return "Diffuse BSDF";
            case "ShaderNodeEmission": return "Emission";
            case "ShaderNodeAttribute": return "Attribute";
            case "ShaderNodeVertexColor": return "Color Attribute";
            case "ShaderNodeRGB": return "RGB";
            case "ShaderNodeValue": return "Value";
            case "ShaderNodeHueSaturation": return "Hue Saturation Value";
            case "ShaderNodeBrightContrast": return "Bright Contrast";
            case "ShaderNodeGamma": return "Gamma";
            case "ShaderNodeAmbientOcclusion": return "Ambient Occlusion";
            default:
                if (idname.StartsWith("ShaderNode")) return idname.Substring(10);
                return idname;
        }
    }
}
