using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Layer ordering for the selected objects: MoveLayers moves each selected object's layer one
/// position up or down the LayerManager stack (through LayerChannelLink when it is wired, so the
/// channel follows), or moves members of the active vector layer within it. Also splits decals
/// onto their own layers, joins decals onto the first selected one's layer, and gathers objects
/// into the vector layer. Every action stores its status text in lastResult.
/// </summary>
public class VectorStackReorder : MonoBehaviour
{
    /// <summary>Returns the existing reorderer, or adds one to the VectorStack's object (or a new
    /// GameObject when there is no stack).</summary>
    public static VectorStackReorder Find()
    {
        // Reuses any reorderer already in the scene, inactive ones included, so repeated calls
        // never stack a second component on the host.
        VectorStackReorder existing = UnityEngine.Object.FindObjectOfType<VectorStackReorder>(true);
        if (existing != null) return existing;

        VectorStack stack = UnityEngine.Object.FindObjectOfType<VectorStack>(true);
        // With no VectorStack present the reorderer lives on its own new GameObject and its stack
        // stays null until WireLate finds one.
        GameObject host = stack != null ? stack.gameObject : new GameObject("VectorStackReorder");

        VectorStackReorder result = host.AddComponent<VectorStackReorder>();
        result.stack = stack;
        return result;
    }

    public LayerManager layerManager;
    public LayerChannelLink channelLink;
    public VectorStack stack;
    public int moves;

    private float nextWireTry;

    /// <summary>Late wiring: finds the stack, layer manager and channel link that are still missing.
    /// Re-tries at most once a second until all three exist.</summary>
    public void WireLate()
    {
        // Once all three references are set this returns at once, so calling it at the top of
        // every action costs nothing.
        if (layerManager != null && channelLink != null && stack != null) return;
        if (Time.unscaledTime < nextWireTry) return;
        // The retry clock uses unscaled time, so a paused or slowed time scale does not stop the
        // scene search from being retried.
        nextWireTry = Time.unscaledTime + 1f;

        if (stack == null) stack = UnityEngine.Object.FindObjectOfType<VectorStack>(true);
        // The stack's own LayerManager wins over any other LayerManager in the scene, so both act
        // on the same stack.
        if (layerManager == null)
            layerManager = (stack != null && stack.layerManager != null)
                ? stack.layerManager
                : UnityEngine.Object.FindObjectOfType<LayerManager>(true);
        if (channelLink == null) channelLink = UnityEngine.Object.FindObjectOfType<LayerChannelLink>(true);
    }

    /// <summary>Move every selected object's layer one position: dir > 0 up, otherwise down.
    /// When the first selected object is a member of the active vector layer, the selected members
    /// move within that layer instead.</summary>
    public string MoveLayers(List<SurfaceObjectRef> selection, int dir)
    {
        WireLate();
        if (layerManager == null || !layerManager.HasLayers()) return Done("Pointer: no model.");
        if (selection == null || selection.Count == 0)
            return Done("Pointer: select an object first, then Ctrl+] / Ctrl+[ moves its layer.");

        // A member of the active vector layer: its members reorder in place.
        VectorLayer act = VectorLayer.Active;
        // Only the first selected object decides this branch; a mixed selection whose first entry
        // is a vector member moves only its vector members.
        if (act != null && selection[0] != null && act.IsMember(selection[0].item))
        {
            // Order the selected members so a multi-select keeps its relative order when moved.
            List<object> all = act.Members();
            List<object> subset = new List<object>();
            for (int i = 0; i < selection.Count; i++)
                if (selection[i] != null && act.IsMember(selection[i].item)) subset.Add(selection[i].item);
            // Upward moves process the member with the highest index first and downward moves the
            // lowest first. Members A,B at 2,3 moving up go B then A, so B does not jump over A.
            subset.Sort((a, b) => dir > 0 ? all.IndexOf(b).CompareTo(all.IndexOf(a))
                                          : all.IndexOf(a).CompareTo(all.IndexOf(b)));
            string rejTop = "";
            for (int i = 0; i < subset.Count; i++)
            {
                string rj = act.Move(subset[i], dir);
                // Only the first non-empty rejection text is kept for the report; later ones are
                // dropped.
                if (rj.Length > 0 && rejTop.Length == 0) rejTop = rj;
            }
            moves += subset.Count;
            if (rejTop.Length == 0)
                return Done("Pointer: already at the " + (dir > 0 ? "top" : "bottom") +
                    " of the " + act.layerName + " layer - " + act.Describe(subset[0]) + ".");
            return Done("Pointer: " + act.LabelOf(subset[0]) + " is " + rejTop + ".");
        }

        List<string> layerNames = new List<string>();
        List<string> labels = new List<string>();
        for (int i = 0; i < selection.Count; i++)
        {
            SurfaceObjectRef r = selection[i];
            if (r == null || r.adapter == null) continue;
            string ln = r.adapter.LayerOf(r.item);
            if (string.IsNullOrEmpty(ln)) continue;
            // The name is trimmed before the lookup, and a layer name that matches no row is
            // skipped instead of being counted as blocked.
            if (layerManager.FindLayerByName(ln.Trim()) < 0) continue;   // its layer is not a real row
            bool dup = false;
            for (int d = 0; d < layerNames.Count && !dup; d++)
                dup = VectorReachLog.KeyOf(layerNames[d]) == VectorReachLog.KeyOf(ln);
            if (dup) continue;
            layerNames.Add(ln.Trim());
            labels.Add(r.Label());
        }
        if (layerNames.Count == 0) return Done("Pointer: that object has no layer of its own to move.");

        // Process the leading layer first (highest index for an upward move) so a multi-select keeps its relative order.
        layerNames.Sort((a, b) =>
        {
            // The sort compares current row indices, so for an upward move the highest row goes
            // first. Rows 2 and 3 moving up go 3 to 4, then 2 to 3, and their order is kept.
            int ia = layerManager.FindLayerByName(a), ib = layerManager.FindLayerByName(b);
            return dir > 0 ? ib.CompareTo(ia) : ia.CompareTo(ib);
        });

        // The count is read once, before the loop; moves only swap rows, so it stays valid.
        int count = layerManager.GetLayerCount();
        int moved = 0;
        string blockedLayer = "";
        for (int j = 0; j < layerNames.Count; j++)
        {
            // The index is looked up again on every pass because earlier moves in this loop have
            // already shifted rows.
            int a = layerManager.FindLayerByName(layerNames[j]);
            int b = a + (dir > 0 ? 1 : -1);
            // Moving row 0 down gives b = -1 and moving the last row up gives b = count, and both
            // are skipped. Only the last blocked name is kept for the report.
            if (a < 0 || b < 0 || b >= count)
            {
                // Nothing to move - say so instead of reporting a false "moved".
                blockedLayer = layerNames[j];
                continue;
            }
            // When the channel link is wired it makes the move so the albedo channel follows the
            // layer; otherwise only the LayerManager row moves.
            if (channelLink != null && channelLink.IsWired()) channelLink.MoveAlbedoLayer(a, b);
            else layerManager.MoveLayer(a, b);
            moved++;
        }
        moves += moved;

        if (moved == 0)
            return Done("Pointer: " + blockedLayer + " is already at the " + (dir > 0 ? "top" : "bottom") + " of the stack.");
        // After the sort, the first name is the leading layer, not necessarily the first one
        // selected.
        string pos = stack != null ? stack.Describe(layerNames[0]) : "";
        return Done("Pointer: " + layerNames[0] + (layerNames.Count > 1 ? " (+" + (layerNames.Count - 1) + ")" : "") +
            " moved " + (dir > 0 ? "up" : "down") + (pos.Length > 0 ? " - " + pos : "") + ".");
    }

    /// <summary>Move each selected object one position up/down WITHIN its shared layer.</summary>
    public string MoveWithinLayer(List<SurfaceObjectRef> selection, int dir)
    {
        WireLate();
        if (selection == null || selection.Count == 0) return Done("Pointer: select a decal first.");

        int moved = 0;
        string what = "", where = "";
        for (int i = 0; i < selection.Count; i++)
        {
            SurfaceObjectRef r = selection[i];
            if (r == null || r.adapter == null) continue;
            string pos = r.adapter.MoveWithinLayer(r.item, dir);
            // An empty position text means this object cannot move inside a shared layer, so it is
            // not counted.
            if (pos.Length == 0) continue;
            moved++;
            what = r.Label();
            where = pos;
        }
        moves += moved;
        if (moved == 0)
            return Done("Pointer: only decals share a layer; Ctrl+] / Ctrl+[ moves the whole layer.");
        return Done("Pointer: " + what + " is now " + where + " in its layer (repaints on release).");
    }

    /// <summary>Give each selected object its own layer, so Ctrl+] / Ctrl+[ can order each on its own.</summary>
    public string SplitToOwnLayers(List<SurfaceObjectRef> selection)
    {
        WireLate();
        if (selection == null || selection.Count == 0)
            return Done("Pointer: select a decal first, then Ctrl+Shift+N gives it its own layer.");

        int moved = 0;
        string lastName = "";
        for (int i = 0; i < selection.Count; i++)
        {
            SurfaceObjectRef r = selection[i];
            if (r == null || r.adapter == null) continue;
            string got = r.adapter.SplitToOwnLayer(r.item);
            if (got.Length == 0) continue;
            moved++;
            lastName = got;
        }
        moves += moved;
        if (moved == 0)
            return Done("Pointer: already on a layer of its own (only decals / Biomechs share layers).");
        return Done("Pointer: " + (moved == 1 ? "own layer \"" + lastName + "\"" : moved + " own layers") +
            " - Ctrl+] / Ctrl+[ to order it.");
    }

    /// <summary>Put every other selected object on the FIRST selected one's layer and report the
    /// layers they left.</summary>
    public string JoinFirstLayer(List<SurfaceObjectRef> selection)
    {
        WireLate();
        if (selection == null || selection.Count < 2)
            return Done("Pointer: select two or more decals (Shift+click), then Ctrl+Shift+J puts them on the first one's layer.");

        SurfaceObjectRef target = selection[0];
        // A null first entry, or one without an adapter, is treated like an entry with no layer,
        // and nothing is joined.
        string t = target != null && target.adapter != null ? target.adapter.LayerOf(target.item) : "";
        if (string.IsNullOrEmpty(t)) return Done("Pointer: the first selected object has no layer to share.");

        int count = 0;
        List<string> freed = new List<string>();
        for (int i = 1; i < selection.Count; i++)
        {
            SurfaceObjectRef r = selection[i];
            if (r == null || r.adapter == null) continue;
            // The old layer is read before the join, since after it LayerOf would return the
            // target layer.
            string from = r.adapter.LayerOf(r.item);
            if (!r.adapter.JoinLayer(r.item, t)) continue;
            count++;
            // Freed names are gathered without duplicates for the report; the rows themselves are
            // left in place.
            if (!string.IsNullOrEmpty(from) && !freed.Contains(from)) freed.Add(from);
        }
        moves += count;
        if (count == 0) return Done("Pointer: nothing joined (only decals / Biomechs share layers).");
        return Done("Pointer: " + count + " joined \"" + t + "\". Rows left empty (" + string.Join(", ", freed.ToArray()) +
            ") can be deleted in Layers to free memory.");
    }

    /// <summary>Move the selected objects into the active vector layer. <paramref name="selection"/> may be
    /// null or empty - then the vector layer gathers every object that is not yet in it.</summary>
    public string GatherIntoVector(List<SurfaceObjectRef> selection)
    {
        VectorLayer act = VectorLayer.Active;
        if (act == null || !act.enableVectorLayer) return Done("Pointer: the Vector layer is off.");

        List<object> subset = null;
        // A null or empty selection leaves subset null, and Gather then takes every object not yet
        // in the layer.
        if (selection != null && selection.Count > 0)
        {
            subset = new List<object>();
            for (int i = 0; i < selection.Count; i++)
                if (selection[i] != null) subset.Add(selection[i].item);
        }

        int moved = act.Gather(subset);
        moves += moved;
        if (moved == 0)
            return Done("Pointer: nothing to gather - " + (subset != null ? "the selection is" : "every vector object is") +
                " already in the " + act.layerName + " layer.");
        return Done("Pointer: " + moved + " object" + (moved == 1 ? "" : "s") + " moved into the " + act.layerName +
            " layer (their own rows are gone). Ctrl+] / Ctrl+[ orders them.");
    }

    private string Done(string s) { lastResult = s; return s; }
    public string lastResult = "";
}
