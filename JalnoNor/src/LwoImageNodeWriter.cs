/*
 * Emits one image node's NDTA form into an LWO stream through LwoNodeBlocks, as either a plain
 * image or a normal map. Each variant opens the form, writes its own leading chunks, then calls
 * Strength and Tail before closing it, so nested forms close in reverse order. Tail holds the
 * chunks both variants share: a nested clip reference built from the neutral path, then fixed
 * mapping values and the UV map name. Apart from the path, the UV map name and invertY, every
 * written value is a constant.
 */
using UnityEngine;

public static class LwoImageNodeWriter
{
    public const uint ProjectionUv = 5;
    public const uint AxisZ = 2;

    public static void WriteImageData(LwoBinaryWriter w, string neutralPath, string uvMapName)
    {
        LwoNodeBlocks.BeginForm(w, "NDTA");

        LwoNodeBlocks.VectorParam(w, "IBGC", 0f, 0f, 0f);
        LwoNodeBlocks.ScalarParam(w, "IOPC", 1f);
        LwoNodeBlocks.ChunkU4(w, "IPIX", 1);
        LwoNodeBlocks.ChunkU4(w, "IMIP", 1);
        Strength(w);
        LwoNodeBlocks.ChunkU4(w, "IMOD", 0);
        LwoNodeBlocks.ChunkU4(w, "IINV", 0);
        LwoNodeBlocks.ChunkU4(w, "INCR", 0);

        Tail(w, neutralPath, uvMapName);
        LwoNodeBlocks.EndForm(w);
    }

    public static void WriteNormalMapData(LwoBinaryWriter w, string neutralPath,
        string uvMapName, bool invertY)
    {
        LwoNodeBlocks.BeginForm(w, "NDTA");

        LwoNodeBlocks.ChunkU4(w, "IPIX", 1);
        LwoNodeBlocks.ChunkU4(w, "IMIP", 1);
        Strength(w);
        LwoNodeBlocks.ChunkU4(w, "IINX", 0);
        // invertY is written as 1 or 0; the neighbouring flags are always 0.
        LwoNodeBlocks.ChunkU4(w, "IINY", invertY ? 1u : 0u);
        LwoNodeBlocks.ChunkU4(w, "IINZ", 0);

        Tail(w, neutralPath, uvMapName);
        LwoNodeBlocks.EndForm(w);
    }

    static void Strength(LwoBinaryWriter w)
    {
        LwoNodeBlocks.BeginForm(w, "IMST");

        // The nested form carries a single float chunk, fixed at 1.
        w.BeginChunk("    ");
        w.F4(1f);
        w.EndChunk();

        LwoNodeBlocks.EndForm(w);
    }

    static void Tail(LwoBinaryWriter w, string neutralPath, string uvMapName)
    {
        LwoNodeBlocks.BeginForm(w, "IIMG");
        LwoNodeBlocks.Clip(w, 0, neutralPath);
        LwoNodeBlocks.EndForm(w);

        LwoNodeBlocks.ScalarParam(w, "IBMP", 1f);
        LwoNodeBlocks.ChunkU4(w, "IMAP", ProjectionUv);
        LwoNodeBlocks.ChunkU4(w, "IAXS", AxisZ);
        LwoNodeBlocks.ScalarParam(w, "IUTD", 1f);
        LwoNodeBlocks.ScalarParam(w, "IVTD", 1f);
        LwoNodeBlocks.VectorParam(w, "ISCL", 1f, 1f, 1f);
        LwoNodeBlocks.VectorParam(w, "IPOS", 0f, 0f, 0f);
        LwoNodeBlocks.VectorParam(w, "IROT", 0f, 0f, 0f);
        LwoNodeBlocks.VectorParam(w, "IFAL", 0f, 0f, 0f);
        LwoNodeBlocks.ChunkU4(w, "IFOT", 0);
        LwoNodeBlocks.ChunkU4(w, "IWRL", 0);
        LwoNodeBlocks.ChunkS0(w, "IREF", "");
        // A null UV map name is written as an empty string.
        LwoNodeBlocks.ChunkS0(w, "IUVI", uvMapName ?? "");
        LwoNodeBlocks.ChunkU4(w, "IUTI", 0);
        LwoNodeBlocks.ChunkU4(w, "ITIM", 0);
        LwoNodeBlocks.ChunkU4(w, "IUTL", 1);
        LwoNodeBlocks.ChunkU4(w, "IVTL", 1);
    }
}
