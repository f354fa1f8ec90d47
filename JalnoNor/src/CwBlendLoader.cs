/*
 * Holds the per-load state that turns file blocks into document list indices. Each mesh, material
 * and image block is read once and appended to the document. Its block index is then remembered,
 * so later references reuse the same slot. BlendReport gathers the load's messages without
 * duplicates and renders them as indented text.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class BlendReaderState
{
    public BlendFile f;
    public BlendDocument doc;
    public Dictionary<int, double[]> worldCache = new Dictionary<int, double[]>();
    public Dictionary<int, int> meshByBlock = new Dictionary<int, int>();
    public Dictionary<int, int> materialByBlock = new Dictionary<int, int>();
    public Dictionary<int, int> imageByBlock = new Dictionary<int, int>();

    public BlendReaderState(BlendFile file, BlendDocument document) { f = file; doc = document; }

    public int MeshIndex(BlendStructView me)
    {
        // Keyed by block index, so every object sharing a mesh block shares one mesh entry.
        if (meshByBlock.TryGetValue(me.block.index, out int at)) return at;
        BlendMeshData m = BlendMeshReader.Read(me, doc.report);
        at = doc.meshes.Count;
        doc.meshes.Add(m);
        meshByBlock[me.block.index] = at;
        return at;
    }

    public int MaterialIndex(BlendStructView ma)
    {
        if (materialByBlock.TryGetValue(ma.block.index, out int at)) return at;
        at = doc.materials.Count;
        // The index and a null placeholder are registered before reading, so a recursive reference
        // to this material during the read finds the index instead of reading the material again.
        materialByBlock[ma.block.index] = at;
        doc.materials.Add(null);           // a node group may refer back to this material
        // ImageIndex is passed in so that images reached from the node tree also go through the
        // shared cache.
        doc.materials[at] = BlendMaterialReader.Read(ma, f.header.version, ImageIndex);
        return at;
    }

    public int ImageIndex(BlendStructView im)
    {
        if (imageByBlock.TryGetValue(im.block.index, out int at)) return at;
        BlendImageData img = BlendImageReader.Read(im);
        img.resolvedPath = "";
        at = doc.images.Count;
        doc.images.Add(img);
        imageByBlock[im.block.index] = at;
        return at;
    }

    // Material* array, count `count`; -1 where the slot is empty or unreadable.
    public int[] MaterialArray(BlendStructView owner, string field, int count)
    {
        int[] result = new int[count];
        for (int i = 0; i < count; i++) result[i] = -1;

        BlendBlock arr = owner.DerefBlock(field);
        if (arr == null) return result;
        // The slot count comes from the array block's byte length: a 24-byte block with 8-byte
        // pointers gives 3 slots. Slots from there up to count stay -1.
        int slots = (int)(arr.length / f.header.pointerSize);
        for (int i = 0; i < count && i < slots; i++)
        {
            ulong p = f.ReadPointer(arr.bodyOffset + (long)i * f.header.pointerSize);
            BlendStructView ma = f.ViewOfPointer(p, arr.owner, "Material");
            // Pointers that do not resolve to a Material in an MA block leave the slot at -1.
            if (ma == null || ma.block.code != "MA") continue;
            if (ma.IsLinked())
                doc.report.Add("Material '" + ma.IdName() + "' is linked from another file; that slot loads white.");
            else result[i] = MaterialIndex(ma);
        }
        return result;
    }
}

public class BlendReport
{
    public List<string> lines = new List<string>();
    public List<string> skippedObjects = new List<string>();
    public List<string> modifierNames = new List<string>();
    public List<string> linkedLibraries = new List<string>();
    public List<string> proceduralInputs = new List<string>();
    public int objectsWithModifiers;

    public void Add(string sentence)
    {
        // Empty sentences and exact repeats are dropped, so a warning raised by many objects
        // appears once.
        if (string.IsNullOrEmpty(sentence) || lines.Contains(sentence)) return;
        lines.Add(sentence);
    }

    public string ToText()
    {
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        // Each line is indented by two spaces and ends with a newline.
        for (int i = 0; i < lines.Count; i++) sb.Append("  ").Append(lines[i]).Append('\n');
        return sb.ToString();
    }
}
