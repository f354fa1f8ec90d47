/*
 * Snapshots a canvas session (per-submesh display names, tape and transparency masks, saved tape
 * slots, hidden submeshes and avatar loaded flags) from the live components, and can later push
 * that snapshot back onto them. Capture fills the parallel lists, Restore applies them, and
 * RemoveSubmesh and DuplicateSubmeshToEnd keep the lists aligned while submeshes are removed or
 * appended between the two calls. Textures held here are destroyed by Release, which runs at the
 * start of every Capture and on OnDestroy.
 */
using System.Collections.Generic;
using UnityEngine;

public class CanvasSessionState : MonoBehaviour
{
    /// <summary>
    /// True only between a completed Capture and the next Release; Restore does nothing while it is
    /// false.
    /// </summary>
    public bool hasCapture;

    // Per-submesh parallel lists. Count == paintEngine.GetSubmeshCount().
    public List<string> displayNames = new List<string>();
    public List<Texture2D> tapeMasks = new List<Texture2D>();
    /// <summary>
    /// Outer list is one entry per tape slot; each array is one texture per submesh, as copied by
    /// CopyTexture or handed back by the mask.
    /// </summary>
    public List<Texture2D[]> tapeSlots = new List<Texture2D[]>();
    public List<Texture2D> transparencyMasks = new List<Texture2D>();
    public List<int> hiddenSubmeshes = new List<int>();

    // Avatar armed states.
    public bool robloxArmed;
    public bool robloxR15Armed;
    public bool polytoriaArmed;

    // Dynamic Head avatar state.
    public bool dynamicHeadArmed;

    // Metadata flags.
    public bool hadTape;
    public bool hadTransparency;

    /// <summary>
    /// Any component argument may be null; that part of the state is simply left empty or false.
    /// </summary>
    public void Capture(
        PaintEngine paintEngine,
        PaintMask paintMask,
        TransparencyMask transparencyMask,
        SubmeshVisibilityController visibility,
        RobloxAvatarController roblox,
        RobloxR15AvatarController robloxR15,
        PolytoriaAvatarController polytoria,
        RobloxDynamicHeadController dynamicHead)
    {
        // Clears and destroys the previous snapshot first, so capturing twice does not leak
        // textures or append to old lists.
        Release();

        if (paintEngine == null) return;
        int n = paintEngine.GetSubmeshCount();

        if (paintEngine.submeshDisplayNameOverrides != null)
            displayNames.AddRange(paintEngine.submeshDisplayNameOverrides);

        if (paintMask != null)
        {
            hadTape = paintMask.hasTape;
            for (int s = 0; s < n; s++)
                tapeMasks.Add(paintMask.ReadLiveMask(s));

            // Null slots are skipped, so indices in tapeSlots need not match slot indices in
            // paintMask.
            for (int l = 0; l < paintMask.MaskSlotCount; l++)
            {
                Texture2D[] slot = paintMask.GetSlotTextures(l);
                if (slot == null) continue;
                Texture2D[] copy = new Texture2D[slot.Length];
                // Each slot texture is duplicated through a GPU readback so later edits to the
                // live slot do not alter the snapshot.
                for (int s = 0; s < slot.Length; s++)
                    copy[s] = CopyTexture(slot[s]);
                tapeSlots.Add(copy);
            }
        }

        if (transparencyMask != null)
        {
            hadTransparency = transparencyMask.hasTransparency;
            for (int s = 0; s < n; s++)
                transparencyMasks.Add(transparencyMask.ReadLiveMask(s));
        }

        if (visibility != null)
        {
            for (int s = 0; s < n; s++)
                if (visibility.IsSubmeshHidden(s)) hiddenSubmeshes.Add(s);
        }

        if (roblox != null) robloxArmed = roblox.avatarLoaded;
        if (robloxR15 != null) robloxR15Armed = robloxR15.avatarLoaded;
        if (polytoria != null) polytoriaArmed = polytoria.avatarLoaded;
        if (dynamicHead != null) dynamicHeadArmed = dynamicHead.headLoaded;

        hasCapture = true;
    }

    public void Restore(
        PaintEngine paintEngine,
        PaintMask paintMask,
        TransparencyMask transparencyMask,
        SubmeshVisibilityController visibility,
        RobloxAvatarController roblox,
        RobloxR15AvatarController robloxR15,
        PolytoriaAvatarController polytoria,
        RobloxDynamicHeadController dynamicHead)
    {
        // Without a capture or a paint engine nothing is touched, including the mask and avatar
        // components.
        if (!hasCapture || paintEngine == null) return;

        if (displayNames.Count > 0)
            paintEngine.SetSubmeshDisplayNameOverrides(displayNames);

        if (paintMask != null)
        {
            paintMask.EnsureMasks();
            // Slots are reset before re-adding so restored slots replace the live ones instead of
            // being appended to them.
            paintMask.ResetSlots();
            for (int s = 0; s < tapeMasks.Count; s++)
                if (tapeMasks[s] != null) paintMask.SetLiveMask(s, tapeMasks[s]);
            for (int l = 0; l < tapeSlots.Count; l++)
            {
                paintMask.AddSlotFromTextures(tapeSlots[l]);
                // Nulling the entry keeps Release and RemoveSubmesh from destroying textures now
                // held by paintMask.
                tapeSlots[l] = null; // ownership passed to paintMask
            }
            paintMask.hasTape = hadTape;
        }

        if (transparencyMask != null)
        {
            transparencyMask.EnsureMasks();
            for (int s = 0; s < transparencyMasks.Count; s++)
                if (transparencyMasks[s] != null) transparencyMask.SetLiveMask(s, transparencyMasks[s]);
            transparencyMask.hasTransparency = hadTransparency;
        }

        if (visibility != null)
        {
            // Only hides listed submeshes; ones not listed keep whatever visibility they already
            // have.
            for (int i = 0; i < hiddenSubmeshes.Count; i++)
                visibility.ApplyVisibility(hiddenSubmeshes[i], true);
            // Raised once after the whole batch rather than per submesh.
            visibility.RaiseChanged();
        }

        if (roblox != null) roblox.avatarLoaded = robloxArmed;
        if (robloxR15 != null) robloxR15.avatarLoaded = robloxR15Armed;
        if (polytoria != null) polytoria.avatarLoaded = polytoriaArmed;
        if (dynamicHead != null) dynamicHead.headLoaded = dynamicHeadArmed;
    }

    public void RemoveSubmesh(int s, int submeshCount)
    {
        if (s < 0 || s >= submeshCount) return;

        if (s < displayNames.Count) displayNames.RemoveAt(s);

        if (s < tapeMasks.Count)
        {
            if (tapeMasks[s] != null) Destroy(tapeMasks[s]);
            tapeMasks.RemoveAt(s);
        }
        for (int l = 0; l < tapeSlots.Count; l++)
        {
            Texture2D[] slot = tapeSlots[l];
            // Arrays whose length differs from the current submesh count are left as they are.
            if (slot == null || slot.Length != submeshCount) continue;
            Texture2D[] shifted = new Texture2D[slot.Length - 1];
            for (int i = 0, k = 0; i < slot.Length; i++)
            {
                if (i == s) { if (slot[i] != null) Destroy(slot[i]); continue; }
                shifted[k++] = slot[i];
            }
            tapeSlots[l] = shifted;
        }

        if (s < transparencyMasks.Count)
        {
            if (transparencyMasks[s] != null) Destroy(transparencyMasks[s]);
            transparencyMasks.RemoveAt(s);
        }

        // Walks backwards so RemoveAt does not skip entries; indices above s shift down by one,
        // e.g. hidden {1,3,5} with s=3 becomes {1,4}.
        for (int i = hiddenSubmeshes.Count - 1; i >= 0; i--)
            if (hiddenSubmeshes[i] == s) hiddenSubmeshes.RemoveAt(i);
            else if (hiddenSubmeshes[i] > s) hiddenSubmeshes[i]--;
    }

    public void DuplicateSubmeshToEnd(int s, int submeshCount, string newName)
    {
        if (s < 0 || s >= submeshCount) return;

        // Lists left empty by Capture stay empty; non-empty ones are padded to submeshCount so the
        // copy lands at index submeshCount, e.g. count 1 with submeshCount 3 pads two entries then
        // appends at index 3.
        if (displayNames.Count > 0)
        {
            while (displayNames.Count < submeshCount) displayNames.Add("");
            displayNames.Add(newName != null ? newName : "");
        }

        if (tapeMasks.Count > 0)
        {
            while (tapeMasks.Count < submeshCount) tapeMasks.Add(null);
            tapeMasks.Add(tapeMasks[s] != null ? Object.Instantiate(tapeMasks[s]) : null);
        }
        for (int l = 0; l < tapeSlots.Count; l++)
        {
            Texture2D[] slot = tapeSlots[l];
            if (slot == null || slot.Length != submeshCount) continue;
            Texture2D[] grown = new Texture2D[submeshCount + 1];
            for (int i = 0; i < submeshCount; i++) grown[i] = slot[i];
            grown[submeshCount] = slot[s] != null ? Object.Instantiate(slot[s]) : null;
            tapeSlots[l] = grown;
        }

        if (transparencyMasks.Count > 0)
        {
            while (transparencyMasks.Count < submeshCount) transparencyMasks.Add(null);
            transparencyMasks.Add(transparencyMasks[s] != null ? Object.Instantiate(transparencyMasks[s]) : null);
        }
    }

    /// <summary>
    /// Blits into a temporary ARGB32 render texture and reads it back, giving a readable RGBA32
    /// copy without mipmaps regardless of the source format.
    /// </summary>
    private static Texture2D CopyTexture(Texture2D src)
    {
        if (src == null) return null;
        RenderTexture rt = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32);
        Graphics.Blit(src, rt);
        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = rt;
        Texture2D copy = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false);
        copy.ReadPixels(new Rect(0f, 0f, src.width, src.height), 0, 0);
        copy.Apply(false);
        // Restores the previously active render target so callers that rely on it are unaffected.
        RenderTexture.active = prev;
        RenderTexture.ReleaseTemporary(rt);
        return copy;
    }

    public void Release()
    {
        for (int i = 0; i < tapeMasks.Count; i++)
            if (tapeMasks[i] != null) Destroy(tapeMasks[i]);
        tapeMasks.Clear();

        for (int l = 0; l < tapeSlots.Count; l++)
        {
            Texture2D[] slot = tapeSlots[l];
            if (slot != null)
                for (int s = 0; s < slot.Length; s++)
                    if (slot[s] != null) Destroy(slot[s]);
        }
        tapeSlots.Clear();

        for (int i = 0; i < transparencyMasks.Count; i++)
            if (transparencyMasks[i] != null) Destroy(transparencyMasks[i]);
        transparencyMasks.Clear();

        displayNames.Clear();
        hiddenSubmeshes.Clear();
        hadTape = false;
        hadTransparency = false;
        robloxArmed = false;
        robloxR15Armed = false;
        polytoriaArmed = false;
        dynamicHeadArmed = false;
        hasCapture = false;
    }

    void OnDestroy() { Release(); }
}
