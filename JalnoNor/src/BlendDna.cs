/*
 * Parses the SDNA block into tables of names, type names and type lengths, then into structs whose
 * fields get byte offsets by summing field sizes in declaration order. A field's size is the type
 * length, or the pointer size for pointers, times the product of its array dimensions. Lookups by
 * struct name and by field name return the first occurrence. Each table count is checked against
 * the block's end, and a bad tag or count throws InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

/// <summary>
/// A .blend file's SDNA block: Blender describes its own struct layouts inside
/// every file (names, types, sizes, and each field's byte offset), and a parser
/// has to read that before it can read a single mesh. Field order, sizes and padding
/// belong to the exact Blender version the file was written with.
/// </summary>
public class BlendDnaField
{
    public string typeName;
    public int typeIndex;
    public string rawName;          // as written in the DNA, e.g. "*next" or "name[64]"
    public string name;
    public bool isPointer;          // the variable itself is a pointer ("*" or "(*")
    public bool isDoublePointer;    // "**ma"
    public int arrayCount = 1;      // product of the [] dimensions in the name
    public int elementSize;         // bytes for one element
    /// <summary>
    /// elementSize times arrayCount: with a 4-byte float type, "co[3]" is 4 * 3 = 12 bytes.
    /// </summary>
    public int size;                // bytes for the whole field
    public int offset;              // bytes from the start of the struct
}

public class BlendDnaStruct
{
    public List<BlendDnaField> fields = new List<BlendDnaField>();
    public Dictionary<string, BlendDnaField> byName = new Dictionary<string, BlendDnaField>();
    public string name;
    public int typeIndex;
    public int size;                // the struct's length from the type table
    public int index;               // position in the file's own struct list
    public BlendDnaField Find(string fieldName)
    {
        BlendDnaField f;
        return byName.TryGetValue(fieldName, out f) ? f : null;
    }

    public bool Has(string fieldName)
    {
        return byName.ContainsKey(fieldName);
    }
}

public class BlendDna
{
    public string[] names;
    public string[] types;
    public short[] typeLengths;
    public int pointerSize;
    public List<BlendDnaStruct> structs = new List<BlendDnaStruct>();
    public Dictionary<string, BlendDnaStruct> structByName = new Dictionary<string, BlendDnaStruct>();
    public BlendDnaStruct Struct(string name)
    {
        BlendDnaStruct s;
        return structByName.TryGetValue(name, out s) ? s : null;
    }

    public BlendDnaStruct StructAt(int index)
    {
        return index >= 0 && index < structs.Count ? structs[index] : null;
    }
    public static BlendDna Parse(byte[] data, long start, long length, int pointerSize)
    {
        BlendDna d = new BlendDna();
        d.pointerSize = pointerSize;
        int p = (int)start;
        // Table reads are bounded by end, the end of the DNA block itself, not of the whole file.
        int end = (int)(start + length);

        Expect(data, ref p, "SDNA");
        Expect(data, ref p, "NAME");
        d.names = ReadStrings(data, ref p, end);
        // Sections are padded to four bytes counted from the block start: a string table ending 13
        // bytes in puts the next tag at offset 16.
        p = Align4(p, (int)start);

        Expect(data, ref p, "TYPE");
        d.types = ReadStrings(data, ref p, end);
        p = Align4(p, (int)start);

        Expect(data, ref p, "TLEN");
        // The table needs two bytes per type before it may be read.
        if ((long)d.types.Length * 2 > end - p) throw Damaged("TLEN");
        d.typeLengths = new short[d.types.Length];
        for (int i = 0; i < d.types.Length; i++)
        {
            d.typeLengths[i] = BitConverter.ToInt16(data, p);
            p += 2;
        }
        p = Align4(p, (int)start);

        Expect(data, ref p, "STRC");
        if (p + 4 > end) throw Damaged("STRC");
        int structCount = BitConverter.ToInt32(data, p);
        p += 4;
        // Every struct header takes at least four bytes, which bounds structCount by the bytes
        // left.
        if (structCount < 0 || structCount > (end - p) / 4) throw Damaged("STRC");
        for (int s = 0; s < structCount; s++)
        {
            BlendDnaStruct st = new BlendDnaStruct();
            st.index = s;
            if (p + 4 > end) throw Damaged("STRC");
            st.typeIndex = BitConverter.ToInt16(data, p);
            int fieldCount = BitConverter.ToInt16(data, p + 2);
            p += 4;
            if (st.typeIndex < 0 || st.typeIndex >= d.types.Length) throw Damaged("STRC");
            // Every field takes four bytes, a type index and a name index, which bounds
            // fieldCount.
            if (fieldCount < 0 || fieldCount > (end - p) / 4) throw Damaged("STRC");
            st.name = d.types[st.typeIndex];
            st.size = d.typeLengths[st.typeIndex];
            // Each offset is the running total of the earlier field sizes: fields of 8, 4 and 12
            // bytes sit at 0, 8 and 12.
            int offset = 0;
            for (int f = 0; f < fieldCount; f++)
            {
                BlendDnaField fd = new BlendDnaField();
                fd.typeIndex = BitConverter.ToInt16(data, p);
                int nameIndex = BitConverter.ToInt16(data, p + 2);
                p += 4;
                if (fd.typeIndex < 0 || fd.typeIndex >= d.types.Length
                    || nameIndex < 0 || nameIndex >= d.names.Length)
                    throw Damaged("STRC");
                fd.typeName = d.types[fd.typeIndex];
                fd.rawName = d.names[nameIndex];
                ParseName(fd);
                // Pointers, including function pointers, take the file's pointer size whatever
                // their declared type.
                fd.elementSize = fd.isPointer ? pointerSize : d.typeLengths[fd.typeIndex];
                fd.size = fd.elementSize * fd.arrayCount;
                fd.offset = offset;
                offset += fd.size;
                st.fields.Add(fd);
                // First field with a name wins for lookup.
                if (!st.byName.ContainsKey(fd.name)) st.byName[fd.name] = fd;
            }
            d.structs.Add(st);
            // Struct names likewise keep their first occurrence.
            if (!d.structByName.ContainsKey(st.name)) d.structByName[st.name] = st;
        }
        return d;
    }

    /// <summary>
    /// Linear search over the type names; returns -1 when the name is absent.
    /// </summary>
    public int TypeLength(string typeName)
    {
        for (int i = 0; i < types.Length; i++)
            if (types[i] == typeName) return typeLengths[i];
        return -1;
    }

    /// <summary>Field names look like "*next", "**ma", "(*doit)", "name[64]".</summary>
    private static void ParseName(BlendDnaField f)
    {
        string raw = f.rawName;
        // Examples: "(*doit)()" is a pointer named doit, "**mat" a double pointer named mat, and
        // "vec[3][2]" has arrayCount 6 and name vec.
        f.isPointer = raw.StartsWith("*") || raw.StartsWith("(*");
        f.isDoublePointer = raw.StartsWith("**");
        int count = 1;
        int i = raw.IndexOf('[');
        while (i >= 0)
        {
            int j = raw.IndexOf(']', i);
            if (j < 0) break;
            int dim;
            // A non-numeric dimension is skipped and leaves the count unchanged.
            if (int.TryParse(raw.Substring(i + 1, j - i - 1), out dim)) count *= dim;
            i = raw.IndexOf('[', j);
        }
        f.arrayCount = count;
        StringBuilder sb = new StringBuilder();
        for (int k = 0; k < raw.Length; k++)
        {
            char c = raw[k];
            if (c == '[') break;
            if (c != '*' && c != '(' && c != ')') sb.Append(c);
        }
        f.name = sb.ToString();
    }

    private static void Expect(byte[] data, ref int p, string tag)
    {
        // This check is against the whole array rather than the block's end.
        if (p + 4 > data.Length || Encoding.ASCII.GetString(data, p, 4) != tag)
            throw new InvalidDataException("The Blender file's DNA is damaged (expected " + tag + ").");
        p += 4;
    }

    private static InvalidDataException Damaged(string tag)
    {
        return new InvalidDataException("The Blender file's DNA is damaged (bad " + tag + " table).");
    }

    private static string[] ReadStrings(byte[] data, ref int p, int end)
    {
        if (p + 4 > end) throw Damaged("string");
        int count = BitConverter.ToInt32(data, p);
        p += 4;
        // Every string needs at least its terminator byte, so count can't exceed the bytes left.
        if (count < 0 || count > end - p) throw Damaged("string");
        string[] list = new string[count];
        for (int i = 0; i < count; i++)
        {
            int start = p;
            while (p < end && data[p] != 0) p++;
            list[i] = Encoding.ASCII.GetString(data, start, p - start);
            p++;          // skip the terminator
        }
        return list;
    }

    private static int Align4(int p, int start)
    {
        int rel = p - start;
        // Rounds up to a multiple of four: 13 becomes 16 and 16 stays 16.
        rel = (rel + 3) & ~3;
        return start + rel;
    }
}
