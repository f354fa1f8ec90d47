/*
 * Copies primitive values out of a block's body in the loaded file image into new managed arrays.
 * The values come either as one packed run (Floats, Ints, Bools) or as one field strided across an
 * array of DNA structs (StructFloats, StructInts). A null block or a non-positive count gives
 * null. A block holding fewer elements than asked for throws InvalidDataException through
 * ShortArray, so callers get a full-length array or nothing.
 */
using System;
using System.IO;

/// <summary>
/// Flat reads of primitive DNA arrays (float[], int[], bool[]).
/// </summary>
public static class BlendArrays
{
    public static float[] Floats(BlendFile f, BlendBlock b, int count)
    {
        if (b == null || count <= 0) return null;
        // Capacity is length / 4 rounded down: a 10-byte block holds 2 floats, so a count of 3
        // throws here.
        if (count > b.length / 4) throw ShortArray();
        int n = (int)Math.Min(count, b.length / 4);
        float[] r = new float[count];
        // Buffer.BlockCopy counts bytes, not elements, hence n * 4; once the check above has
        // passed, n equals count.
        Buffer.BlockCopy(f.data, (int)b.bodyOffset, r, 0, n * 4);
        return r;
    }

    public static int[] Ints(BlendFile f, BlendBlock b, int count)
    {
        if (b == null || count <= 0) return null;
        if (count > b.length / 4) throw ShortArray();
        int n = (int)Math.Min(count, b.length / 4);
        int[] r = new int[count];
        Buffer.BlockCopy(f.data, (int)b.bodyOffset, r, 0, n * 4);
        return r;
    }

    public static bool[] Bools(BlendFile f, BlendBlock b, int count)
    {
        if (b == null || count <= 0) return null;
        // Bools take one byte each, so the capacity is the block length itself; any nonzero byte
        // reads as true.
        if (count > b.length) throw ShortArray();
        int n = (int)Math.Min(count, b.length);
        bool[] r = new bool[count];
        int off = (int)b.bodyOffset;
        for (int i = 0; i < n; i++) r[i] = f.data[off + i] != 0;
        return r;
    }

    /// <summary>
    /// Bytes per element when count elements share b.length bytes, by integer division: 48 bytes
    /// over 6 elements gives 8. Returns 0 for a null block or a non-positive count.
    /// </summary>
    public static int ElementSize(BlendBlock b, int count)
    {
        if (b == null || count <= 0) return 0;
        return (int)(b.length / count);
    }

    /// <summary>Read a float[count] member of an array of structs (for example
    /// MLoopUV.uv from an MLoopUV block): element i's field at blockOffset + i * structSize.</summary>
    public static float[] StructFloats(BlendFile f, BlendBlock b, string structName, string field,
        int count)
    {
        BlendDnaStruct s = f.dna.Struct(structName);
        if (b == null || s == null) return null;
        BlendDnaField fd = s.Find(field);
        if (fd == null) return null;
        int per = fd.arrayCount;
        // Refuses a field whose per floats would run past the struct's end: at offset 8 with
        // arrayCount 2 the field needs 8 + 8 = 16 bytes, so a 12-byte struct returns null.
        if (s.size <= 0 || per <= 0 || (long)fd.offset + 4L * per > s.size) return null;
        if (count > b.length / s.size) throw ShortArray();
        int n = (int)Math.Min(count, b.length / s.size);
        // The output is flattened with per values for each element: with per 2, element i's pair
        // lands at r[2i] and r[2i+1].
        float[] r = new float[count * per];
        long baseOff = b.bodyOffset + fd.offset;
        for (int i = 0; i < n; i++)
        {
            int o = (int)(baseOff + (long)i * s.size);
            for (int k = 0; k < per; k++)
                r[i * per + k] = BitConverter.ToSingle(f.data, o + 4 * k);
        }
        return r;
    }

    public static int[] StructInts(BlendFile f, BlendBlock b, string structName, string field,
        int count)
    {
        BlendDnaStruct s = f.dna.Struct(structName);
        if (b == null || s == null) return null;
        BlendDnaField fd = s.Find(field);
        if (fd == null) return null;
        // Only the field's first element is read, and at least one byte of it must fit inside the
        // struct.
        if (s.size <= 0 || (long)fd.offset + Math.Max(fd.elementSize, 1) > s.size) return null;
        if (count > b.length / s.size) throw ShortArray();
        int n = (int)Math.Min(count, b.length / s.size);
        int[] r = new int[count];
        long baseOff = b.bodyOffset + fd.offset;
        for (int i = 0; i < n; i++)
        {
            int o = (int)(baseOff + (long)i * s.size);
            // The field's element size picks the read width: 4 bytes as an int, 2 as a
            // sign-extended short, and anything else as a single unsigned byte.
            if (fd.elementSize == 4) r[i] = BitConverter.ToInt32(f.data, o);
            else if (fd.elementSize == 2) r[i] = BitConverter.ToInt16(f.data, o);
            else r[i] = f.data[o];
        }
        return r;
    }

    private static InvalidDataException ShortArray()
    {
        return new InvalidDataException(
            "This Blender file is damaged (an array holds fewer values than its count).");
    }
}
