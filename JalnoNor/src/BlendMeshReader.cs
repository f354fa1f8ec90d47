/*
 * Fills a BlendMeshData from a Mesh struct by trying three readers in order of preference, then
 * building the face offset table, corner-to-point list, per-face material and per-face sharp flags
 * from whatever the file holds. Later steps mostly fill only fields that are still empty, so data
 * from the preferred layout is kept. Negative element counts throw. A face table that cannot be
 * used is reported and emptied instead.
 */
using System.IO;

/// <summary>
/// Reads a Mesh datablock in whichever layout the file uses: Blender 5 attribute storage,
/// the 3.x/4.x named CustomData layers with face offsets, or the older MVert/MPoly/MLoop arrays.
/// </summary>
public static class BlendMeshReader
{
    /// <summary>ME_SMOOTH in MPoly.flag (older files).</summary>
    const int PolySmooth = 1;

    public static BlendMeshData Read(BlendStructView me, BlendReport report)
    {
        BlendMeshData m = new BlendMeshData();
        m.name = me.IdName();
        BlendFile f = me.file;
        int totvert = me.Int("totvert"), totpoly = me.Int("totpoly"), totloop = me.Int("totloop");
        // Negative counts can only come from damaged data and would break every array size below,
        // so they stop the read.
        if (totvert < 0 || totpoly < 0 || totloop < 0)
            throw new InvalidDataException("Mesh '" + m.name + "' has negative element counts; the file is damaged.");

        // Attribute storage is tried first, then named layers. The layout label for those two
        // cases is set here or inside the readers.
        bool read = BlendAttributeStorageReader.TryRead(me, m, report);
        if (!read)
        {
            read = BlendCustomDataReader.ReadNamed(me, m);
            if (read) m.layout = "named layers";
        }
        if (!read && me.Has("mvert"))
        {
            m.positions = BlendArrays.StructFloats(f, me.DerefBlock("mvert"), "MVert", "co", totvert) ?? new float[0];
            // Positions come from MVert here, and the named-layer reader runs as well to pick up
            // the other layers stored alongside them.
            BlendCustomDataReader.ReadNamed(me, m);
            m.layout = "MVert/MPoly";
        }

        BlendBlock offsets = me.Has("poly_offset_indices") ? me.DerefBlock("poly_offset_indices") : null;
        if (offsets != null)
        {
            // The offset table needs totpoly+1 entries; the last one closes the final face.
            m.faceOffsets = BlendArrays.Ints(f, offsets, totpoly + 1) ?? new int[0];
        }
        else if (me.Has("mpoly") && me.DerefBlock("mpoly") != null)
        {
            BlendBlock polys = me.DerefBlock("mpoly");
            int[] start = BlendArrays.StructInts(f, polys, "MPoly", "loopstart", totpoly);
            int[] count = BlendArrays.StructInts(f, polys, "MPoly", "totloop", totpoly);
            if (start != null && count != null)
            {
                m.faceOffsets = new int[totpoly + 1];
                for (int i = 0; i < totpoly; i++) m.faceOffsets[i] = start[i];
                // Older data stores a start and a count per face, so the table takes every start
                // and closes with the last start plus the last count. Starts {0,4,7} with counts
                // {4,3,4} give {0,4,7,11}.
                m.faceOffsets[totpoly] = totpoly > 0 ? start[totpoly - 1] + count[totpoly - 1] : 0;
            }
            // Material and sharp flags from the per-face structs are used only if the preferred
            // readers left those fields empty.
            if (m.faceMaterial == null) m.faceMaterial = BlendArrays.StructInts(f, polys, "MPoly", "mat_nr", totpoly);
            if (m.faceSharp == null)
            {
                int[] flags = BlendArrays.StructInts(f, polys, "MPoly", "flag", totpoly);
                if (flags != null)
                {
                    m.faceSharp = new bool[totpoly];
                    // The smooth bit set means smooth, so sharp is its absence: flag 1 gives false
                    // and flag 0 gives true.
                    for (int i = 0; i < totpoly; i++) m.faceSharp[i] = (flags[i] & PolySmooth) == 0;
                }
            }
        }
        // Corner-to-point indices fall back to MLoop.v when no reader supplied them, and end up as
        // an empty array rather than null.
        if ((m.cornerVerts == null || m.cornerVerts.Length == 0) && me.Has("mloop") && me.DerefBlock("mloop") != null)
            m.cornerVerts = BlendArrays.StructInts(f, me.DerefBlock("mloop"), "MLoop", "v", totloop) ?? new int[0];
        if (m.cornerVerts == null) m.cornerVerts = new int[0];

        // A table of the wrong length is reported and replaced by an empty one.
        if (totpoly > 0 && m.faceOffsets.Length != totpoly + 1)
        {
            report.Add("Mesh '" + m.name + "' has no face table JalnoNor can read; it is skipped.");
            m.faceOffsets = new int[0];
        }
        if (m.hasCustomNormals)
            report.Add("Mesh '" + m.name + "' has custom normals; JalnoNor shades it from its faces instead.");
        return m;
    }
}
