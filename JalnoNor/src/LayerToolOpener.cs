using UnityEngine;

// A tool layer is edited by opening the tool that owns it, rather than by painting on it directly.

public class LayerToolOpener : MonoBehaviour
{
    public bool enableOpen = true;

    public LayerManager layerManager;
    public SurfacePointerTool pointer;
    public StatusBarController statusBar;

    // Set when a tool layer is requested; acted on in LateUpdate.
    public int pendingLayer = -1;

    public string lastLayerName = "";
    public string lastOpenedKind = "";

    /// <summary>
    /// Returns true only when the index is in range and some tool item claims that layer name; the
    /// opening itself waits for LateUpdate, so a second request in the same frame replaces the
    /// first.
    /// </summary>
    public bool OpenForLayer(int albedoIdx)
    {
        if (!enableOpen || layerManager == null) return false;
        if (albedoIdx < 0 || albedoIdx >= layerManager.GetLayerCount()) return false;
        if (FindOwner(layerManager.GetLayerName(albedoIdx)) == null) return false;
        pendingLayer = albedoIdx;                            // applied in LateUpdate
        return true;
    }

    // The item whose own layer this is, across every kind. Exact, case-insensitive name match
    // on the trimmed names.
    public SurfaceObjectRef FindOwner(string layerName)
    {
        if (string.IsNullOrEmpty(layerName)) return null;
        if (pointer == null) pointer = FindObjectOfType<SurfacePointerTool>(true);
        if (pointer == null) return null;

        string want = layerName.Trim();
        // Walking adapters and their items backwards means that when two items carry the same
        // layer name, the later one wins.
        for (int ai = pointer.adapters.Count - 1; ai >= 0; ai--)      // most recently added first
        {
            SurfaceObjectAdapter a = pointer.adapters[ai];
            if (a == null) continue;
            for (int i = a.Count - 1; i >= 0; i--)
            {
                object item = a.Item(i);
                if (item == null) continue;
                string ln = a.LayerOf(item);
                if (string.IsNullOrEmpty(ln)) continue;
                if (string.Equals(ln.Trim(), want, System.StringComparison.OrdinalIgnoreCase))
                    return new SurfaceObjectRef(a, item);
            }
        }
        return null;
    }

    private void LateUpdate()
    {
        // -1 means nothing is pending; any negative value is ignored.
        if (pendingLayer < 0) return;

        // Pending edits are flushed first, then the owner is opened in its tool and the status
        // line explains the hand-over.
        int l = pendingLayer;
        // Cleared before any early return, so a request that no longer resolves is dropped rather
        // than retried every frame.
        pendingLayer = -1;
        // The layer count may have shrunk since the request, so the index is checked again.
        if (layerManager == null || l >= layerManager.GetLayerCount()) return;

        lastLayerName = layerManager.GetLayerName(l);
        SurfaceObjectRef owner = FindOwner(lastLayerName);
        if (owner == null || !owner.Alive()) return;

        // The flush must come before OpenInTool, or uncommitted edits from the current tool would
        // be lost or mixed into the newly opened item.
        if (pointer != null) pointer.FlushCommitAll();
        lastOpenedKind = owner.adapter.kindName;
        owner.adapter.OpenInTool(owner.item);
        if (statusBar != null)
            statusBar.SetStatus("Layer \"" + lastLayerName + "\" belongs to " + owner.adapter.kindName
                + ": opened " + owner.Label() + " in its tool.");
    }
}
