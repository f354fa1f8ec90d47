/*
 * Builds the importer's view of a .blend file. Read opens the file and walks the objects of the
 * current scene. Each object goes through AddObject, which recursively expands collection
 * instances with their combined transforms, counts non-mesh objects as skipped and records mesh
 * objects with their slot materials and modifiers. World matrices come from WorldOf, which
 * memoises per block index in the shared BlendReaderState. All matrices are column-major
 * 16-element double arrays.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

/// <summary>
/// A .blend file read natively into what the importer builds from: the objects of the current
/// scene (collection instances expanded), the meshes, materials and images they use, and a
/// report of everything that was skipped or could not be read.
/// </summary>
public class BlendDocument
{
    /// <summary>Object.type of a mesh object (OB_MESH).</summary>
    public const int ObjectMesh = 1;
    /// <summary>Object.transflag bit for a collection instance (OB_DUPLICOLLECTION).</summary>
    public const int DupliCollection = 256;
    /// <summary>Object.restrictflag bit hiding it in the viewport (OB_HIDE_VIEWPORT).</summary>
    public const int RestrictViewport = 1;

    public string path = "";
    public string blenderVersion = "";
    public List<BlendObjectData> objects = new List<BlendObjectData>();
    public List<BlendMeshData> meshes = new List<BlendMeshData>();
    public List<BlendMaterialData> materials = new List<BlendMaterialData>();
    public List<BlendImageData> images = new List<BlendImageData>();
    /// <summary>Object types left out (not meshes), with how many of each.</summary>
    public Dictionary<string, int> skippedTypes = new Dictionary<string, int>();
    public BlendReport report = new BlendReport();

    public static BlendDocument Read(string filePath)
    {
        BlendFile f = BlendFile.Open(File.ReadAllBytes(filePath));
        BlendDocument doc = new BlendDocument();
        doc.path = filePath;
        int v = f.header.version;
        // For example, version 402 becomes "4.2" and 280 becomes "2.80".
        doc.blenderVersion = (v / 100) + "." + (v % 100);
        BlendReaderState state = new BlendReaderState(f, doc);

        BlendStructView scene = BlendSceneWalker.CurrentScene(f);
        BlendStructView viewLayer = BlendSceneWalker.CurrentViewLayer(f, scene);
        // Keyed by object block index and used below to detect objects hidden in the view layer.
        Dictionary<int, int> baseFlags = BlendSceneWalker.BaseFlags(viewLayer);
        foreach (BlendSceneObject so in BlendSceneWalker.Walk(f, scene))
        {
            if (so.ob == null)
            {
                // Entries without an object view are only noted as linked-library placeholders,
                // when they carry a name.
                if (so.linkedPlaceholder.Length > 0) doc.report.linkedLibraries.Add(so.linkedPlaceholder);
                continue;
            }
            // A hidden collection is the first reason checked; the view-layer flag is checked only
            // when that is absent. Hidden objects are still added, just marked.
            string why = so.collectionHidden ? "its collection is hidden" : "";
            int flag;
            if (why.Length == 0 && baseFlags.TryGetValue(so.ob.block.index, out flag) && (flag & BlendSceneWalker.BaseHidden) != 0)
                why = "it is hidden in the view layer";
            // Top-level objects start at depth 0 with no instancer.
            doc.AddObject(state, so.ob, so.collectionPath, "", WorldOf(state, so.ob), why, 0);
        }
        return doc;
    }

    void AddObject(BlendReaderState state, BlendStructView ob, string collectionPath, string instancedBy,
        double[] world, string hiddenWhy, int depth)
    {
        string name = ob.IdName();
        // A reason inherited from the caller wins over the object's own viewport restriction.
        if (hiddenWhy.Length == 0) hiddenWhy = HiddenReasonOf(ob);
        // Depth is capped at 8, which stops collections that instance each other, directly or in a
        // loop, from recursing without end.
        if ((ob.Int("transflag") & DupliCollection) != 0 && depth < 8)
        {
            BlendStructView coll = ob.DerefAs("instance_collection", "Collection");
            // Falls back to the dup_group field when instance_collection yields nothing.
            if (coll == null && ob.Has("dup_group")) coll = ob.DerefAs("dup_group", "Collection");
            if (coll != null)
            {
                // Translation negates the offset, so instanced children are shifted by minus
                // instance_offset.
                double[] offset = Translation(coll.Floats("instance_offset"));
                foreach (BlendSceneObject child in BlendSceneWalker.CollectionObjects(coll))
                {
                    if (child.ob == null) continue;
                    // Child world = instancer world × offset × child's own world, so the offset is
                    // applied before the instancer transform.
                    double[] childWorld = Multiply(world, Multiply(offset, WorldOf(state, child.ob)));
                    // Children inherit the instancer's collection path and hidden reason, and
                    // record the instancer's name.
                    AddObject(state, child.ob, collectionPath, name, childWorld, hiddenWhy, depth + 1);
                }
            }
        }

        int type = ob.Int("type");
        if (type != ObjectMesh)
        {
            // A plain empty that only instances a collection is not reported as skipped, since its
            // contents were added above.
            if (type != 0 || (ob.Int("transflag") & DupliCollection) == 0)
            {
                string t = TypeName(type);
                int n;
                skippedTypes.TryGetValue(t, out n);
                skippedTypes[t] = n + 1;
                report.skippedObjects.Add(name + " (" + t + ")");
            }
            return;
        }
        BlendStructView me = ob.DerefAs("data", "Mesh");
        // The data pointer must resolve to a block coded "ME"; anything else is reported and the
        // object is skipped.
        if (me == null || me.block.code != "ME")
        {
            report.Add("Object '" + name + "' has no mesh data in this file; it is skipped.");
            return;
        }
        if (me.IsLinked())
        {
            report.linkedLibraries.Add("mesh of '" + name + "'");
            return;
        }

        BlendObjectData obj = new BlendObjectData();
        obj.name = name;
        obj.dataName = me.IdName();
        obj.collectionPath = collectionPath;
        obj.instancedBy = instancedBy;
        obj.world = world;
        obj.hidden = hiddenWhy.Length > 0;
        obj.hiddenReason = hiddenWhy;
        // Meshes go through the shared state, so objects using the same mesh data can share one
        // index.
        obj.meshIndex = state.MeshIndex(me);
        obj.slotMaterials = SlotMaterials(state, ob, me);
        foreach (BlendStructView md in ob.List("modifiers", "ModifierData"))
        {
            BlendModifierData mod = new BlendModifierData();
            mod.name = md.String("name");
            mod.type = md.Int("type");
            mod.enabledInViewport = (md.Int("mode") & BlendModifierData.ModeRealtime) != 0;
            obj.modifiers.Add(mod);
            // Modifier names are collected once each across the document.
            if (!report.modifierNames.Contains(mod.name)) report.modifierNames.Add(mod.name);
        }
        if (obj.modifiers.Count > 0)
        {
            report.objectsWithModifiers++;
            // Modifiers are recorded for the report but not applied to the mesh.
            report.Add("Modifiers are not applied by the native reader (Load With Blender applies them).");
        }
        objects.Add(obj);
    }

    static string HiddenReasonOf(BlendStructView ob)
    {
        return (ob.Int("restrictflag") & RestrictViewport) != 0 ? "it is hidden in the viewport" : "";
    }

    /// <summary>
    /// Slot i takes the object's own material when its matbits entry is set, else the mesh's.
    /// </summary>
    static int[] SlotMaterials(BlendReaderState state, BlendStructView ob, BlendStructView me)
    {
        int meCount = Math.Max(0, me.Int("totcol"));
        int obCount = Math.Max(0, ob.Int("totcol"));
        int count = Math.Max(meCount, obCount);
        int[] fromMesh = state.MaterialArray(me, "mat", meCount);
        int[] fromObject = state.MaterialArray(ob, "mat", obCount);
        BlendBlock bits = ob.DerefBlock("matbits");
        int[] slots = new int[count];
        for (int i = 0; i < count; i++)
        {
            // The matbits flags are read as one raw byte per slot from the file data; a missing
            // block or short array means the slot is mesh-owned.
            bool objectOwned = bits != null && i < bits.length && state.f.data[bits.bodyOffset + i] != 0;
            // Example: mesh totcol 2, object totcol 3 and matbits {0,1,0} give slot 0 = mesh[0],
            // slot 1 = object[1], slot 2 = -1. An object-owned slot at or beyond obCount falls
            // back to the mesh's entry.
            int m = objectOwned && i < obCount ? fromObject[i] : (i < meCount ? fromMesh[i] : -1);
            slots[i] = m;
        }
        return slots;
    }

    /// <summary>
    /// The object's world matrix: the saved obmat when the file has it, else built from
    /// location, rotation and scale through the parent chain (parent world x parentinv x local).
    /// </summary>
    static double[] WorldOf(BlendReaderState state, BlendStructView ob)
    {
        double[] cached;
        if (state.worldCache.TryGetValue(ob.block.index, out cached)) return cached;
        // An identity placeholder goes into the cache first, so a parent chain that loops back
        // returns identity instead of recursing forever.
        state.worldCache[ob.block.index] = BlendObjectData.Identity();
        double[] world;
        float[] obmat = ob.Has("obmat") ? ob.Floats("obmat") : null;
        // A saved obmat is taken as the final world matrix, and the parent chain is not walked.
        if (obmat != null && obmat.Length == 16)
        {
            world = new double[16];
            for (int i = 0; i < 16; i++) world[i] = obmat[i];
        }
        else
        {
            world = Local(ob);
            BlendStructView parent = ob.DerefAs("parent", "Object");
            // An object listed as its own parent is treated as having no parent.
            if (parent != null && parent.block.index != ob.block.index)
            {
                float[] pinv = ob.Floats("parentinv");
                double[] inv = BlendObjectData.Identity();
                if (pinv != null && pinv.Length == 16) for (int i = 0; i < 16; i++) inv[i] = pinv[i];
                // World = parent world × parentinv × local, with parentinv defaulting to identity
                // when absent or malformed.
                world = Multiply(WorldOf(state, parent), Multiply(inv, world));
            }
        }
        state.worldCache[ob.block.index] = world;
        return world;
    }

    static double[] Local(BlendStructView ob)
    {
        float[] loc = ob.Floats("loc") ?? new float[3];
        float[] size = ob.Floats("size") ?? new float[] { 1f, 1f, 1f };
        double[] r;
        // Rotation mode 0 reads the quaternion as w, x, y, z; any other mode composes the Euler
        // angles.
        if (ob.Int("rotmode") == 0)
        {
            float[] q = ob.Floats("quat") ?? new float[] { 1f, 0f, 0f, 0f };
            r = QuatMatrix(q[0], q[1], q[2], q[3]);
        }
        else
        {
            float[] e = ob.Floats("rot") ?? new float[3];
            // The product Z × Y × X applies the X rotation first, then Y, then Z.
            r = Multiply(Axis(2, e[2]), Multiply(Axis(1, e[1]), Axis(0, e[0])));
        }
        double[] m = new double[16];
        for (int c = 0; c < 3; c++)
            for (int row = 0; row < 3; row++)
                m[c * 4 + row] = r[c * 4 + row] * size[c];
        m[12] = loc[0];
        m[13] = loc[1];
        m[14] = loc[2];
        m[15] = 1;
        return m;
    }

    static double[] Axis(int axis, double angle)
    {
        double c = Math.Cos(angle), s = Math.Sin(angle);
        double[] m = BlendObjectData.Identity();
        // For axis 2 (Z), a = 0 and b = 1, so column 0 becomes (c, s) and column 1 becomes (-s,
        // c).
        int a = (axis + 1) % 3, b = (axis + 2) % 3;
        m[a * 4 + a] = c;
        m[a * 4 + b] = s;
        m[b * 4 + a] = -s;
        m[b * 4 + b] = c;
        return m;
    }

    static double[] QuatMatrix(double w, double x, double y, double z)
    {
        double n = Math.Sqrt(w * w + x * x + y * y + z * z);
        // A zero-length quaternion yields identity rather than dividing by zero.
        if (n < 1e-12) return BlendObjectData.Identity();
        w /= n; x /= n; y /= n; z /= n;
        return new double[]
        {
            1 - 2 * (y * y + z * z), 2 * (x * y + w * z), 2 * (x * z - w * y), 0,
            2 * (x * y - w * z), 1 - 2 * (x * x + z * z), 2 * (y * z + w * x), 0,
            2 * (x * z + w * y), 2 * (y * z - w * x), 1 - 2 * (x * x + y * y), 0,
            0, 0, 0, 1
        };
    }

    static double[] Translation(float[] t)
    {
        double[] m = BlendObjectData.Identity();
        if (t == null || t.Length < 3) return m;
        // The offset is negated here; callers pass it straight from the collection.
        m[12] = -t[0];
        m[13] = -t[1];
        m[14] = -t[2];
        return m;
    }

    /// <summary>Column-major 4 x 4 product a x b.</summary>
    public static double[] Multiply(double[] a, double[] b)
    {
        double[] r = new double[16];
        for (int c = 0; c < 4; c++)
            for (int row = 0; row < 4; row++)
            {
                double s = 0;
                // Element (row, c) is row of a dotted with column c of b, so b acts on a vector
                // before a.
                for (int k = 0; k < 4; k++) s += a[k * 4 + row] * b[c * 4 + k];
                r[c * 4 + row] = s;
            }
        return r;
    }

    /// <summary>
    /// The plural labels double as skippedTypes keys, so counts group per label.
    /// </summary>
    static string TypeName(int type)
    {
        switch (type)
        {
            case 0: return "empties";
            case 2: return "curves";
            case 3: return "surfaces";
            case 4: return "text objects";
            case 5: return "metaballs";
            case 10: return "lamps";
            case 11: return "cameras";
            case 12: return "speakers";
            case 13: return "light probes";
            case 22: return "grease pencils";
            case 25: return "armatures";
            case 26: return "lattices";
            case 27: return "curves (hair)";
            case 28: return "point clouds";
            case 29: return "volumes";
            // Unlisted types are grouped by their raw number.
            default: return "objects of type " + type;
        }
    }

    public int MeshObjectCount()
    {
        int n = 0;
        foreach (BlendObjectData o in objects)
        {
            // Counts recorded objects whose meshIndex is not negative.
            if (o.meshIndex >= 0) n++;
        }
        return n;
    }

    /// <summary>A readable summary of what was read and what was left out.</summary>
    public string Describe()
    {
        StringBuilder sb = new StringBuilder();
        sb.Append("Blender ").Append(blenderVersion).Append(" file: ")
          .Append(MeshObjectCount()).Append(" mesh object(s), ")
          .Append(meshes.Count).Append(" mesh(es), ")
          .Append(materials.Count).Append(" material(s), ")
          .Append(images.Count).Append(" image(s).\n");
        // The order is the totals line, then the skipped types, then each non-null material's
        // notes, then the report text.
        foreach (KeyValuePair<string, int> kv in skippedTypes)
            sb.Append("  skipped ").Append(kv.Value).Append(' ').Append(kv.Key).Append('\n');
        foreach (BlendMaterialData m in materials)
        {
            if (m == null) continue;
            foreach (string note in m.notes) sb.Append("  material '").Append(m.name).Append("': ").Append(note).Append('\n');
        }
        sb.Append(report.ToText());
        return sb.ToString();
    }
}
