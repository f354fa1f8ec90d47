/// <summary>
/// Writes one fixed surface-shader block of nested forms with constant attribute values and no
/// input from the caller besides the writer. Each BeginForm or BeginEntry is matched by an EndForm
/// in reverse order, and the private helpers each write one complete named entry.
/// </summary>
public static class LwoSurfaceShaderWriter
{
    public static void Write(LwoBinaryWriter w)
    {
        LwoNodeBlocks.BeginForm(w, "SSHA");
        LwoNodeBlocks.ChunkS0(w, "SSHN", "Photoreal Integrator");
        LwoNodeBlocks.BeginForm(w, "SSHD");
        LwoNodeBlocks.BeginForm(w, "VERS");
        // The inner VERS form holds a single chunk with a four-space ID carrying the value 2, and
        // it is closed before ATTR opens.
        w.BeginChunk("    ");
        w.U4(2);
        w.EndChunk();
        LwoNodeBlocks.EndForm(w);
        LwoNodeBlocks.BeginForm(w, "ATTR");
        LwoNodeBlocks.BeginForm(w, "META");
        LwoNodeBlocks.ChunkU4(w, "VERS", 1);
        LwoNodeBlocks.ChunkU4(w, "ENUM", 0);
        LwoNodeBlocks.BeginForm(w, "ADAT");
        Angle(w, "Reflection Map Seam Angle");
        NoClip(w, "Reflection Map Image");
        Angle(w, "Refraction Map Seam Angle");
        NoClip(w, "Refraction Map Image");
        Int(w, "AlphaChannel", 2);
        Int(w, "SurfaceID", 0);
        // ConstantAlpha is written inline as a plain double entry, because Angle also adds a
        // FORMAT tag.
        LwoNodeBlocks.BeginEntry(w, "ConstantAlpha");
        LwoNodeBlocks.ValueDouble(w, 1.0);
        LwoNodeBlocks.EndForm(w);
        Int(w, "Glossy Reflections", 1);
        Int(w, "Reflection Options", 0);
        Int(w, "Refraction Options", 0);
        Int(w, "Reflection Override Sampling", 0);
        Int(w, "Refraction Override Sampling", 0);
        Int(w, "Reflection Samples", 1);
        Int(w, "Refraction Samples", 1);
        // These five closes unwind ADAT, META, ATTR, SSHD and SSHA; omitting one leaves the outer
        // forms unterminated.
        LwoNodeBlocks.EndForm(w);
        LwoNodeBlocks.EndForm(w);
        LwoNodeBlocks.EndForm(w);
        LwoNodeBlocks.EndForm(w);
        LwoNodeBlocks.EndForm(w);
    }

    private static void Angle(LwoBinaryWriter w, string name)
    {
        LwoNodeBlocks.BeginEntry(w, name);
        LwoNodeBlocks.Tag(w, "FORMAT", "Angle");
        LwoNodeBlocks.ValueDouble(w, 0.0);
        LwoNodeBlocks.EndForm(w);
    }
    private static void NoClip(LwoBinaryWriter w, string name)
    {
        LwoNodeBlocks.BeginEntry(w, name);
        LwoNodeBlocks.ValueNoClip(w);
        LwoNodeBlocks.EndForm(w);
    }
    /// <summary>
    /// Each helper closes its own entry, so successive calls stay at the same nesting level inside
    /// ADAT.
    /// </summary>
    private static void Int(LwoBinaryWriter w, string name, int v)
    {
        LwoNodeBlocks.BeginEntry(w, name);
        LwoNodeBlocks.ValueInt(w, v);
        LwoNodeBlocks.EndForm(w);
    }
}
