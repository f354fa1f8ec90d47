using System.Collections.Generic;

/// <summary>
/// Walks a Blender ListBase (first/last pointers over items linked by their own next pointer).
/// Stops at a null or unresolved link and never visits an item twice, so a damaged or circular
/// list still ends.
/// </summary>
public static class BlendListBase
{
    public static List<BlendStructView> Walk(BlendStructView owner, string field, string itemStruct)
    {
        List<BlendStructView> items = new List<BlendStructView>();
        if (owner == null) return items;
        BlendStructView list = owner.Embedded(field);
        if (list == null) return items;
        ulong p = list.Pointer("first");
        HashSet<ulong> seen = new HashSet<ulong>();
        while (p != 0ul && seen.Add(p))
        {
            BlendStructView item = owner.file.ViewOfPointer(p, owner.Owner, itemStruct);
            if (item == null) break;
            items.Add(item);
            p = item.Pointer("next");
        }
        return items;
    }
}
