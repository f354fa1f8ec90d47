// Shared writers for the FORM and chunk boilerplate of shader-node blocks: parameters, values, entries
// and clips.
public static class LwoNodeBlocks
{
    // A block chunk's "anonymous" sub-ID slot is written as four spaces - it stands for no name.
    public const string Anonymous = "    ";

    /// <summary>
    /// Every BeginForm must be closed by a matching EndForm. The writer's chunk nesting depends on
    /// that pairing.
    /// </summary>
    public static void BeginForm(LwoBinaryWriter w, string type)
    {
        w.BeginChunk("FORM");
        w.ID4(type);
    }

    public static void EndForm(LwoBinaryWriter w)
    {
        w.EndChunk();
    }

    public static void ChunkS0(LwoBinaryWriter w, string id, string s)
    {
        w.BeginChunk(id);
        w.S0(s);
        w.EndChunk();
    }

    public static void ChunkU4(LwoBinaryWriter w, string id, uint v)
    {
        w.BeginChunk(id);
        w.U4(v);
        w.EndChunk();
    }

    // A FORM <TAG> { VPRM + VPVL float }: one named scalar input of a shader node.
    public static void ScalarParam(LwoBinaryWriter w, string tag, float v)
    {
        BeginForm(w, tag);
        BeginForm(w, "VPRM");
        w.BeginChunk(Anonymous);
        // These are the same two header values for every scalar and vector parameter.
        w.U4(3u);
        w.U4(0u);
        w.EndChunk();
        BeginForm(w, "VPVL");
        w.BeginChunk(Anonymous);
        w.F4(v);
        // The trailing U2 follows the value or values.
        w.U2(0);
        w.EndChunk();
        EndForm(w); // VPVL
        EndForm(w); // VPRM
        EndForm(w); // tag
    }

    // A FORM <TAG> { VPRM + VPVL xyz }: one named vector input of a shader node.
    public static void VectorParam(LwoBinaryWriter w, string tag, float x, float y, float z)
    {
        BeginForm(w, tag);
        BeginForm(w, "VPRM");
        w.BeginChunk(Anonymous);
        w.U4(3u);
        w.U4(0u);
        w.EndChunk();
        BeginForm(w, "VPVL");
        w.BeginChunk(Anonymous);
        w.F4(x);
        w.F4(y);
        w.F4(z);
        w.U2(0);
        w.EndChunk();
        EndForm(w); // VPVL
        EndForm(w); // VPRM
        EndForm(w); // tag
    }

    public static void BeginEntry(LwoBinaryWriter w, string name)
    {
        BeginForm(w, "ENTR");
        ChunkS0(w, "NAME", name);
        ChunkU4(w, "FLAG", 0u);
    }

    public static void Tag(LwoBinaryWriter w, string key, string value)
    {
        w.BeginChunk("TAG ");
        w.S0(key);
        w.S0(value);
        w.EndChunk();
    }

    /// <summary>
    /// Writes a type-name VALU with the vparam VALU nested inside it, so two EndForms close it.
    /// </summary>
    public static void ValueVparam(LwoBinaryWriter w, double v)
    {
        BeginForm(w, "VALU");
        w.BeginChunk(Anonymous);
        w.S0("vparam");
        w.EndChunk();
        BeginForm(w, "VALU");
        w.BeginChunk(Anonymous);
        w.U4(1u); // one value
        w.D8(v);
        w.EndChunk();
        EndForm(w);
        EndForm(w);
    }

    public static void ValueVparam3(LwoBinaryWriter w, double r, double g, double b)
    {
        BeginForm(w, "VALU");
        w.BeginChunk(Anonymous);
        w.S0("vparam3");
        w.EndChunk();
        BeginForm(w, "VALU");
        w.BeginChunk(Anonymous);
        w.U4(3u); // three values
        w.D8(r);
        w.D8(g);
        w.D8(b);
        w.EndChunk();
        EndForm(w);
        EndForm(w);
    }

    public static void ValueInt(LwoBinaryWriter w, int v)
    {
        BeginForm(w, "VALU");
        w.BeginChunk(Anonymous);
        w.S0("int");
        // ValueInt and ValueDouble put the type name and the value in the same chunk, with no
        // nested form.
        w.I4(v);
        w.EndChunk();
        EndForm(w);
    }

    public static void ValueDouble(LwoBinaryWriter w, double v)
    {
        BeginForm(w, "VALU");
        w.BeginChunk(Anonymous);
        w.S0("double");
        w.D8(v);
        w.EndChunk();
        EndForm(w);
    }

    // A ClipID value that names no clip.
    public static void ValueNoClip(LwoBinaryWriter w)
    {
        BeginForm(w, "VALU");
        w.BeginChunk(Anonymous);
        w.S0("ClipID");
        w.EndChunk();
        EndForm(w);
    }

    // A CLIP sub-FORM - the index (omitted when not positive), then a STIL with the path, then a FLAG.
    public static void Clip(LwoBinaryWriter w, int index, string neutralPath)
    {
        BeginForm(w, "CLIP");
        // Index 0 or below writes no index chunk at all.
        if (index > 0)
        {
            w.BeginChunk(Anonymous);
            w.U4((uint)index);
            w.EndChunk();
        }

        BeginForm(w, "STIL");
        w.BeginChunk(Anonymous);
        w.S0(neutralPath);
        w.EndChunk();
        EndForm(w); // STIL

        // Every clip written here carries the same flag value.
        ChunkU4(w, "FLAG", 128u);
        EndForm(w); // CLIP
    }
}
