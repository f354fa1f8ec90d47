/*
 * Reads the fields of one DNA-described struct straight from the loaded file's byte array. Each
 * field is located by name through the struct's layout and converted using its element size and
 * type name. Pointers are resolved through the file's block table, with the owning block's owner
 * as context, so views can be chained into referenced or embedded structs. Missing or mistyped
 * fields yield fallbacks such as 0, empty strings or null rather than exceptions.
 */
using System;
using System.Collections.Generic;

// One DNA struct at an absolute offset of the file's bytes; fields are read by name.
public class BlendStructView
{
    public BlendFile file;
    public BlendBlock block;
    public BlendDnaStruct type;
    public long offset;

    /// <summary>
    /// offset is an absolute position in file.data, not relative to the block; embedded views add
    /// field offsets to it.
    /// </summary>
    public BlendStructView(BlendFile f, BlendBlock b, BlendDnaStruct s, long absoluteOffset)
    {
        file = f;
        block = b;
        type = s;
        offset = absoluteOffset;
    }

    public int Owner
    {
        // -1 when the view has no block; it is passed as context whenever a pointer is resolved.
        get { return block == null ? -1 : block.owner; }
    }

    public bool Has(string field) { return type.Has(field); }

    public BlendDnaField Field(string field) { return type.Find(field); }

    public double Number(string field, int element, double fallback)
    {
        BlendDnaField fd = type.Find(field);
        // A pointer field, or an element at or beyond arrayCount, returns the fallback.
        if (fd == null || fd.isPointer || element >= fd.arrayCount) return fallback;
        return ReadNumber(fd, element);
    }

    /// <summary>
    /// Integer readers truncate the double toward zero, so a float field holding 2.7 reads as 2.
    /// </summary>
    public int Int(string field) { return (int)Number(field, 0, 0.0); }

    public int Int(string field, int fallback) { return (int)Number(field, 0, fallback); }

    public long Long(string field) { return (long)Number(field, 0, 0.0); }

    public float Float(string field, float fallback) { return (float)Number(field, 0, fallback); }

    public float[] Floats(string field)
    {
        BlendDnaField fd = type.Find(field);
        if (fd == null || fd.isPointer) return null;
        float[] values = new float[fd.arrayCount];
        for (int i = 0; i < values.Length; i++) values[i] = (float)ReadNumber(fd, i);
        return values;
    }

    double ReadNumber(BlendDnaField f, int element)
    {
        // Element address is the struct offset plus the field offset plus element times
        // elementSize; it is narrowed to int to index the byte array.
        long at = offset + f.offset + (long)element * f.elementSize;
        byte[] data = file.data;
        int pos = (int)at;
        string tn = f.typeName;
        // Size picks the width and the type name picks signed, unsigned or floating. char and
        // int8_t are signed bytes, while other one-byte types are unsigned. A 4-byte ulong reads
        // as 32-bit unsigned, and any other size reads as 0. BitConverter uses the machine's byte
        // order.
        switch (f.elementSize)
        {
            case 1:
                if (tn == "char" || tn == "int8_t") return (sbyte)data[pos];
                return data[pos];
            case 2:
                if (tn == "ushort" || tn == "uint16_t") return BitConverter.ToUInt16(data, pos);
                return BitConverter.ToInt16(data, pos);
            case 4:
                if (tn == "float") return BitConverter.ToSingle(data, pos);
                if (tn == "uint" || tn == "uint32_t" || tn == "ulong") return BitConverter.ToUInt32(data, pos);
                return BitConverter.ToInt32(data, pos);
            case 8:
                if (tn == "double") return BitConverter.ToDouble(data, pos);
                if (tn == "uint64_t") return BitConverter.ToUInt64(data, pos);
                return BitConverter.ToInt64(data, pos);
            default:
                return 0.0;
        }
    }

    public string String(string field)
    {
        BlendDnaField fd = type.Find(field);
        if (fd == null || fd.isPointer) return "";
        // The C string is read within the field's byte size.
        return file.ReadCString(offset + fd.offset, fd.size);
    }

    public string PointedString(string field)
    {
        ulong p = Pointer(field);
        // A null pointer gives null here, whereas String gives "" for a missing field.
        if (p == 0ul) return null;
        return file.CString(p, Owner);
    }

    public ulong Pointer(string field) { return Pointer(field, 0); }

    public ulong Pointer(string field, int element)
    {
        BlendDnaField fd = type.Find(field);
        if (fd == null || !fd.isPointer || element >= fd.arrayCount) return 0ul;
        return file.ReadPointer(offset + fd.offset + (long)element * fd.elementSize);
    }

    public BlendStructView Deref(string field)
    {
        BlendDnaField fd = type.Find(field);
        if (fd == null || !fd.isPointer) return null;
        // Follows the pointer as the struct type that the field itself declares.
        return DerefAs(field, fd.typeName);
    }

    public BlendStructView DerefAs(string field, string structName)
    {
        return file.ViewOfPointer(Pointer(field), Owner, structName);
    }

    public BlendBlock DerefBlock(string field)
    {
        ulong p = Pointer(field);
        if (p == 0ul) return null;
        // Gives the raw block the pointer lands in, without laying a struct over it.
        return file.table.Resolve(p, Owner);
    }

    public BlendStructView Embedded(string field)
    {
        BlendDnaField fd = type.Find(field);
        if (fd == null || fd.isPointer) return null;
        BlendDnaStruct s = file.dna.Struct(fd.typeName);
        if (s == null) return null;
        // An embedded struct keeps the parent's block, and so its owner; only the offset and the
        // layout change.
        return new BlendStructView(file, block, s, offset + fd.offset);
    }

    // ID name without its two-letter type code.
    public string IdName()
    {
        BlendStructView id = Embedded("id");
        if (id == null) return "";
        string name = id.String("name");
        // Names of two characters or fewer are returned whole; "OBCube" gives "Cube".
        return name.Length <= 2 ? name : name.Substring(2);
    }

    public bool IsLinked()
    {
        BlendStructView id = Embedded("id");
        // Linked means the embedded ID has a non-zero lib pointer.
        return id != null && id.Pointer("lib") != 0ul;
    }

    public List<BlendStructView> List(string field, string itemStruct)
    {
        return BlendListBase.Walk(this, field, itemStruct);
    }

    public override string ToString()
    {
        return type.name + " @" + offset + " in " + (block != null ? block.code : "?");
    }
}
