/*
 * Turns a saved node tree into BlendNodeTreeData in two passes. The first pass walks the nodes and
 * their input and output sockets and files each under the address it had when saved. The second
 * pass resolves every link's saved pointers through those two maps. Image texture nodes get an
 * image index from the caller's callback. Float, vector and colour sockets copy their default into
 * a four-slot value array.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Reads a bNodeTree from a .blend: the nodes (bNode) with their sockets (bNodeSocket) and
/// default values, and the links (bNodeLink), which point at nodes and sockets by saved address.
/// </summary>
public static class BlendNodeTreeReader
{
    /// <summary>NODE_LINK_MUTED in bNodeLink.flag.</summary>
    const int LinkMuted = 16;

    /// <summary>The address the struct had when the file was saved.</summary>
    public static ulong AddressOf(BlendStructView view)
    {
        // 0 stands for no address, and the callers never register a node or socket under it.
        if (view == null || view.block == null) return 0ul;
        // Saved address = the block's saved address plus the struct's distance into the block
        // body. With oldPtr 0x1000, the body at file offset 200 and the struct at 248, the result
        // is 0x1030.
        return view.block.oldPtr + (ulong)(view.offset - view.block.bodyOffset);
    }

    public static BlendNodeTreeData Read(BlendStructView tree, Func<BlendStructView, int> imageIndex)
    {
        BlendNodeTreeData data = new BlendNodeTreeData();
        // A null tree gives empty data, never null.
        if (tree == null) return data;
        Dictionary<ulong, BlendNodeData> nodeAt = new Dictionary<ulong, BlendNodeData>();
        Dictionary<ulong, BlendNodeSocketData> socketAt = new Dictionary<ulong, BlendNodeSocketData>();
        foreach (BlendStructView nv in tree.List("nodes", "bNode"))
        {
            BlendNodeData node = new BlendNodeData();
            node.address = AddressOf(nv);
            node.idname = nv.String("idname");
            node.name = nv.String("name");
            node.flag = nv.Int("flag");
            node.custom1 = nv.Int("custom1");
            if (node.idname == "ShaderNodeTexImage" && imageIndex != null)
            {
                BlendStructView im = nv.DerefAs("id", "Image");
                // Only images held in their own image block and not linked from another file are
                // passed to the callback; otherwise imageIndex keeps its initial value.
                if (im != null && im.block.code == "IM" && !im.IsLinked()) node.imageIndex = imageIndex(im);
            }
            ReadSockets(nv, "inputs", node, node.inputs, socketAt);
            ReadSockets(nv, "outputs", node, node.outputs, socketAt);
            data.nodes.Add(node);
            // A later node with the same address replaces the earlier one in the lookup, though
            // both stay in the node list.
            if (node.address != 0ul) nodeAt[node.address] = node;
        }
        foreach (BlendStructView lv in tree.List("links", "bNodeLink"))
        {
            BlendNodeLinkData link = new BlendNodeLinkData();
            // TryGetValue leaves the field null when the pointer matches no recorded node or
            // socket.
            nodeAt.TryGetValue(lv.Pointer("fromnode"), out link.fromNode);
            nodeAt.TryGetValue(lv.Pointer("tonode"), out link.toNode);
            socketAt.TryGetValue(lv.Pointer("fromsock"), out link.fromSocket);
            socketAt.TryGetValue(lv.Pointer("tosock"), out link.toSocket);
            link.muted = (lv.Int("flag") & LinkMuted) != 0;
            // A link is kept only if its source node and target socket were both found. A missing
            // target node or source socket still lets it through, and muted links are kept with
            // their flag set.
            if (link.fromNode != null && link.toSocket != null) data.links.Add(link);
        }
        return data;
    }

    static void ReadSockets(BlendStructView node, string field, BlendNodeData owner, List<BlendNodeSocketData> into,
        Dictionary<ulong, BlendNodeSocketData> socketAt)
    {
        foreach (BlendStructView sv in node.List(field, "bNodeSocket"))
        {
            BlendNodeSocketData s = new BlendNodeSocketData();
            s.address = AddressOf(sv);
            s.identifier = sv.String("identifier");
            s.name = sv.String("name");
            s.type = sv.Int("type");
            // Each socket keeps a back-reference to its node, so a link's socket alone is enough
            // to find the node it belongs to.
            s.node = owner;
            ReadDefault(sv, s);
            into.Add(s);
            if (s.address != 0ul) socketAt[s.address] = s;
        }
    }

    /// <summary>default_value points at bNodeSocketValueFloat, ...RGBA or ...Vector by socket type.</summary>
    static void ReadDefault(BlendStructView socket, BlendNodeSocketData s)
    {
        string structName;
        switch (s.type)
        {
            case BlendNodeSocketData.TypeFloat: structName = "bNodeSocketValueFloat"; break;
            case BlendNodeSocketData.TypeVector: structName = "bNodeSocketValueVector"; break;
            case BlendNodeSocketData.TypeRgba: structName = "bNodeSocketValueRGBA"; break;
            // Other socket types keep whatever value array they started with.
            default: return;
        }
        BlendStructView v = socket.DerefAs("default_value", structName);
        if (v == null) return;
        float[] values = v.Floats("value");
        if (values == null) return;
        // At most four floats are copied, whatever length the stored array has.
        for (int i = 0; i < values.Length && i < 4; i++) s.value[i] = values[i];
        if (s.type == BlendNodeSocketData.TypeFloat)
        {
            // A float default is repeated into the first three slots and leaves the fourth
            // untouched, so 0.5 reads as the colour (0.5, 0.5, 0.5).
            s.value[1] = s.value[0];
            s.value[2] = s.value[0];
        }
    }
}
