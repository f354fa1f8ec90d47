/*
 * Finds the file's current scene and view layer, then lists the objects to load. It walks the
 * scene's master collection tree depth-first or, when there is none, takes every OB block. Each
 * object records its collection path and whether an enclosing collection is hidden, and it appears
 * once, under the first collection that reaches it. Objects linked from another file become
 * placeholders that carry only a name and a source description. BaseFlags gives view-layer flags
 * keyed by object block index, which callers can combine with collection hiding.
 */
using System.Collections.Generic;

public class BlendSceneObject
{
    public BlendStructView ob;
    public bool collectionHidden;
    public string collectionPath = "";
    public string linkedPlaceholder = "";
}

public static class BlendSceneWalker
{
    public const int CollectionHideViewport = 1;
    public const int BaseHidden = 256;

    public static BlendStructView CurrentScene(BlendFile f)
    {
        // Prefers the scene named by the global block's curscene, but only when it lands in an SC
        // block. Otherwise the first scene block is used, or null when there is none.
        List<BlendBlock> globals = f.table.Code("GLOB");
        if (globals.Count > 0)
        {
            BlendStructView glob = f.ViewOfBlock(globals[0], "FileGlobal", 0);
            if (glob != null)
            {
                BlendStructView scene = glob.DerefAs("curscene", "Scene");
                if (scene != null && scene.block.code == "SC") return scene;
            }
        }
        List<BlendBlock> scenes = f.table.Code("SC");
        return scenes.Count > 0 ? f.ViewOfBlock(scenes[0], "Scene", 0) : null;
    }

    public static BlendStructView CurrentViewLayer(BlendFile f, BlendStructView scene)
    {
        if (scene == null) return null;
        List<BlendStructView> layers = scene.List("view_layers", "ViewLayer");
        List<BlendBlock> globals = f.table.Code("GLOB");
        if (globals.Count > 0)
        {
            BlendStructView glob = f.ViewOfBlock(globals[0], "FileGlobal", 0);
            ulong current = glob != null ? glob.Pointer("cur_view_layer") : 0ul;
            // Compares the global cur_view_layer pointer with each layer's own address; a zero
            // pointer or no match falls back to the first layer.
            for (int i = 0; i < layers.Count && current != 0ul; i++)
                if (BlendNodeTreeReader.AddressOf(layers[i]) == current) return layers[i];
        }
        return layers.Count > 0 ? layers[0] : null;
    }

    // Object block index -> Base flag of the view layer.
    public static Dictionary<int, int> BaseFlags(BlendStructView viewLayer)
    {
        Dictionary<int, int> flags = new Dictionary<int, int>();
        if (viewLayer == null) return flags;
        List<BlendStructView> bases = viewLayer.List("object_bases", "Base");
        for (int i = 0; i < bases.Count; i++)
        {
            BlendStructView ob = bases[i].DerefAs("object", "Object");
            // If two Bases name the same object, the later Base's flag wins.
            if (ob != null) flags[ob.block.index] = bases[i].Int("flag");
        }
        return flags;
    }

    public static List<BlendSceneObject> Walk(BlendFile f, BlendStructView scene)
    {
        List<BlendSceneObject> result = new List<BlendSceneObject>();
        HashSet<int> seen = new HashSet<int>();
        BlendStructView master = scene != null ? scene.Deref("master_collection") : null;
        if (master != null)
        {
            Recurse(master, false, "", result, seen, new HashSet<long>(), true);
            return result;
        }
        // Without a master collection every object block is returned, with no hidden flag and no
        // path.
        List<BlendBlock> objects = f.table.Code("OB");
        for (int i = 0; i < objects.Count; i++)
        {
            BlendSceneObject so = new BlendSceneObject();
            so.ob = f.ViewOfBlock(objects[i], "Object", 0);
            if (so.ob != null) result.Add(so);
        }
        return result;
    }

    public static List<BlendSceneObject> CollectionObjects(BlendStructView collection)
    {
        List<BlendSceneObject> result = new List<BlendSceneObject>();
        if (collection != null)
            Recurse(collection, false, "", result, new HashSet<int>(), new HashSet<long>(), false);
        return result;
    }

    static void Recurse(BlendStructView coll, bool hidden, string path, List<BlendSceneObject> into,
        HashSet<int> seenObjects, HashSet<long> seenCollections, bool isMaster)
    {
        // Collections are tracked by absolute offset, which stops cycles and repeat visits; past
        // 100000 distinct collections the walk stops.
        if (!seenCollections.Add(coll.offset) || seenCollections.Count > 100000) return;
        // Hiding is inherited down the tree; the master collection's own flag is ignored.
        bool hiddenHere = hidden || (!isMaster && (coll.Int("flag") & CollectionHideViewport) != 0);
        // The path joins collection names with '/', leaving the master out, so a child "Props" of
        // "Set" gives "Set/Props".
        string here = isMaster ? "" : (path.Length > 0 ? path + "/" : "") + coll.IdName();

        List<BlendStructView> members = coll.List("gobject", "CollectionObject");
        for (int i = 0; i < members.Count; i++)
        {
            BlendStructView ob = members[i].DerefAs("ob", "Object");
            // A pointer that does not resolve as an Object is resolved again with true as the
            // extra argument. If it lands in an ID block, a placeholder with a null ob is added
            // once for that block.
            if (ob == null)
            {
                BlendBlock linked = members[i].file.table.Resolve(members[i].Pointer("ob"), members[i].Owner, true);
                if (linked != null && linked.code == "ID" && seenObjects.Add(linked.index))
                {
                    BlendStructView id = members[i].file.ViewOfBlock(linked, "ID", 0);
                    BlendSceneObject placeholder = new BlendSceneObject();
                    placeholder.collectionPath = here;
                    placeholder.linkedPlaceholder = id != null ? LinkedName(id) : "an object";
                    into.Add(placeholder);
                }
            }
            else if (seenObjects.Add(ob.block.index))
            {
                BlendSceneObject so = new BlendSceneObject();
                so.ob = ob;
                so.collectionHidden = hiddenHere;
                so.collectionPath = here;
                into.Add(so);
            }
        }

        // Child collections are visited after this collection's own objects, so a parent's objects
        // come before its children's.
        List<BlendStructView> children = coll.List("children", "CollectionChild");
        for (int i = 0; i < children.Count; i++)
        {
            BlendStructView child = children[i].DerefAs("collection", "Collection");
            if (child != null) Recurse(child, hiddenHere, here, into, seenObjects, seenCollections, false);
        }
    }

    public static string LinkedName(BlendStructView id)
    {
        string name = id.String("name");
        // Drops the two-character type prefix, as IdName does.
        if (name.Length > 2) name = name.Substring(2);
        BlendStructView lib = id.DerefAs("lib", "Library");
        string source = "";
        if (lib != null)
        {
            // The source is the library's filepath field, or its name when that is empty; with no
            // library at all the result reads, for example, 'Tree' (another file).
            source = lib.Has("filepath") ? lib.String("filepath") : "";
            if (source.Length == 0) source = lib.String("name");
        }
        return "'" + name + "' (" + (source.Length > 0 ? source : "another file") + ")";
    }
}
