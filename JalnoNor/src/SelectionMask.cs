/*
 * Keeps one mask per paint-mask texture that marks which texels lie inside the current selection,
 * and uses those masks to limit paint strokes to the selection. Each LateUpdate first drops picks
 * if the loaded model changed. It then rebakes when the mask is dirty, when the selection
 * signature changed, or when a screen-space selection is seen through a moved camera. Bake
 * rasterizes every stored selection's screen polygon through LayerManager, repeats it through the
 * symmetry reflection, and merges the pick RTs on top. Picks are a second RT set written by the
 * pick and invert operations, and each change bumps pickVersion so the signature forces a rebake.
 * Restore then blends a stroke's result with its pre-stroke copy through the inside mask.
 */
using System.Collections.Generic;
using UnityEngine;

public class SelectionMask : MonoBehaviour
{
    public SelectionTool tool;
    public SelectionStore store;
    public SelectionMover mover;
    public PaintMask paintMask;
    public LayerManager layerManager;
    public PaintEngine paintEngine;
    public Camera viewCamera;
    public SymmetrySettings symmetry;
    /// <summary>
    /// Set by Bake to whether the reflected symmetry pass ran in the last bake.
    /// </summary>
    public bool mirrorBaked;
    public bool maskEnabled = true;
    public bool inverted;
    /// <summary>
    /// Only read by Enforcing: while true, Restore does nothing but baking still continues.
    /// </summary>
    public bool suspended;
    // Whether the selection covers all geometry or only the visible surface.
    // Stored in PlayerPrefs.
    public bool throughAll;
    public const string ThroughAllPrefKey = "smp.selection.through";
    public bool baked;
    /// <summary>
    /// Incremented once per successful Bake.
    /// </summary>
    public int bakeCount;
    /// <summary>
    /// Signature() taken at the last bake; LateUpdate compares it against a fresh one to detect
    /// selection edits.
    /// </summary>
    public Vector4 bakedSignature;

    /// <summary>
    /// Starts true so the first LateUpdate that sees a selection bakes it.
    /// </summary>
    public bool dirty = true;
    // Picks drawn by the magic-wand / invert ops.
    public bool hasPicks;
    /// <summary>
    /// Folded into Signature() with weight 7, so every pick change alters sig.w and triggers a
    /// rebake.
    /// </summary>
    public int pickVersion;
    // Human-readable report of the most recent invert attempt (diagnostics only).
    public string lastInvertReport = "";
    // Mip level the last coverage probe read.
    public int lastEmptyCheckMip;
    /// <summary>
    /// Minimum unscaled seconds between camera-driven rebakes of screen-space selections.
    /// </summary>
    public float rebakeInterval = 0.1f;

    // One RT per mask RT of the paint mask (same order as PaintMask.maskRTs): marks the pixels
    // inside the selection.
    public List<RenderTexture> insideRTs = new List<RenderTexture>();

    /// <summary>
    /// Created lazily by EnsureMaterial and destroyed in OnDestroy.
    /// </summary>
    Material restoreMaterial;
    // Cached 4x4 fully transparent texture.
    Texture2D clearTex;
    // One pick RT per mask RT, holding the magic-wand / invert picks.
    public List<RenderTexture> pickRTs = new List<RenderTexture>();
    // Identifies the loaded paint managers (first and last, by UnityIds) so picks can be
    // dropped when the model changes.
    public long modelKey;
    /// <summary>
    /// Only read after a bake has already set it, so the initial value never throttles anything.
    /// </summary>
    float lastBakeTime = -1f;

    /// <summary>
    /// View-projection used by the last bake, compared exactly against the camera's current one.
    /// </summary>
    Matrix4x4 bakedVP;

    // True while restore must run: the mask is enabled, baked and there is a selection.
    public bool Enforcing =>
        maskEnabled && baked && !suspended && HasSelection && (mover == null || (!mover.IsFloating && !mover.lifting));

    // Stored selections (rectangle/lasso) or picks accumulated by the magic wand / invert.
    public bool HasSelection => (store != null && store.items.Count > 0) || hasPicks;

    /// <summary>
    /// Falls back to Camera.main and caches it; it can still return null, which callers treat as
    /// "skip".
    /// </summary>
    Camera Cam()
    {
        if (viewCamera == null) viewCamera = Camera.main;
        return viewCamera;
    }

    public void MarkDirty()
    {
        dirty = true;
    }

    public void LoadThroughAll()
    {
        // A missing key reads as 0, so the default is surface-only.
        throughAll = PlayerPrefs.GetInt(ThroughAllPrefKey, 0) == 1;
    }

    public void SetThroughAll(bool all)
    {
        throughAll = all;
        PlayerPrefs.SetInt(ThroughAllPrefKey, all ? 1 : 0);
        PlayerPrefs.Save();
        // The mode changes which geometry the region fill reaches, so the mask must be rebaked.
        dirty = true;
    }

    public void ResetMode()
    {
        maskEnabled = true;
        inverted = false;
        dirty = true;
    }

    public void SetInverted(bool on)
    {
        // Choosing inverted or normal mode also re-enables the mask.
        maskEnabled = true;
        inverted = on;
        dirty = true;
    }

    public void SetEnabled(bool on)
    {
        maskEnabled = on;
        dirty = true;
    }

    void OnDestroy()
    {
        // ReleaseRTs also clears hasPicks along with both RT lists.
        ReleaseRTs();
        if (restoreMaterial != null)
        {
            Destroy(restoreMaterial);
            restoreMaterial = null;
        }
        if (clearTex != null)
        {
            Destroy(clearTex);
            clearTex = null;
        }
    }

    void LateUpdate()
    {
        // Runs first so picks left over from a previous model are dropped before HasSelection is
        // read.
        CheckModelChanged();

        bool has = HasSelection;
        // With no selection or a disabled mask the RTs are kept, but the bake is marked stale so
        // it is redone once a selection returns.
        if (!has || !maskEnabled)
        {
            baked = false;
            dirty = true;
            return;
        }

        if (mover != null && mover.IsFloating)
        {
            // keep the current bake while the selection floats
            return;
        }

        Camera cam = Cam();
        if (cam == null) return;

        // Catches edits to stored items that did not call MarkDirty.
        if (!dirty && Signature() != bakedSignature) dirty = true;
        // Only screen-space items trigger camera-driven rebakes, and only after rebakeInterval:
        // with 0.1, an orbiting camera rebakes at most about ten times a second.
        if (!dirty && baked && HasScreenSpaceSelection() &&
            (cam.projectionMatrix * cam.worldToCameraMatrix) != bakedVP &&
            Time.unscaledTime - lastBakeTime >= rebakeInterval) dirty = true;

        if (dirty) Bake();
    }

    /// <summary>
    /// Cheap checksum rather than a hash: w sums counts plus mirror and pick state, and xyz sum
    /// point coordinates weighted by index so reordering points changes them. A store with one item
    /// of 4 world points and no screen points adds 5 to w; with picks and pickVersion 2, w gets a
    /// further 17. Returns zero whenever store is null.
    /// </summary>
    public Vector4 Signature()
    {
        Vector4 sig = Vector4.zero;
        if (store == null) return sig;
        // mirror mode changes the stamped regions
        if (MirrorOn()) sig.w += 100000f + 1000f * (int)symmetry.axis + symmetry.PlaneCoordinate();
        sig.w += pickVersion * 7f + (hasPicks ? 3f : 0f);
        for (int i = 0; i < store.items.Count; i++)
        {
            SelectionData si = store.items[i];
            if (si == null) continue;
            sig.w += 1f + si.worldPoints.Count + si.screenPoints.Count * 3f;
            for (int j = 0; j < si.worldPoints.Count; j++)
            {
                Vector3 p = si.worldPoints[j];
                sig.x += p.x * (j + 1);
                sig.y += p.y * (j + 1);
                sig.z += p.z * (j + 1);
            }
            for (int j = 0; j < si.screenPoints.Count; j++)
            {
                Vector2 sp = si.screenPoints[j];
                // Screen points use weights starting at 7 so they do not line up with the
                // world-point weights.
                sig.x += sp.x * (j + 7);
                sig.y += sp.y * (j + 7);
            }
        }
        return sig;
    }

    bool HasScreenSpaceSelection()
    {
        for (int i = 0; i < store.items.Count; i++)
            if (store.items[i] != null && store.items[i].IsScreenSpace) return true;
        return false;
    }

    // Fill the inside RTs for the current selection.
    public bool Bake()
    {
        // Every collaborator is required; a false result leaves baked and dirty untouched.
        if (tool == null || store == null || layerManager == null || paintMask == null || paintEngine == null) return false;

        Camera cam = Cam();
        if (cam == null) return false;

        var mgrs = paintEngine.activePaintManagers;
        if (mgrs == null || mgrs.Count == 0) return false;

        List<List<Vector2>> regions = new List<List<Vector2>>();
        for (int i = 0; i < store.items.Count; i++)
        {
            SelectionData si = store.items[i];
            if (si == null) continue;
            // Items the tool cannot turn into a screen polygon are skipped rather than failing the
            // bake.
            if (tool.ScreenPolygon(si, out List<Vector2> poly)) regions.Add(poly);
        }

        // A bake with picks and no regions still proceeds, so pick-only selections get inside RTs.
        if (regions.Count == 0 && !hasPicks) return false;   // nothing to bake
        if (!EnsureRTs()) return false;

        // Cleared on every bake so regions that were removed from the store disappear from the
        // mask.
        for (int i = 0; i < insideRTs.Count; i++) ClearRT(insideRTs[i]);

        Matrix4x4 vp = cam.projectionMatrix * cam.worldToCameraMatrix;
        Rect viewport = cam.pixelRect;
        Vector3 viewForward = cam.transform.forward;
        for (int i = 0; i < regions.Count; i++)
        {
            // Each region is filled into all inside RTs at once; throughAll picks between
            // surface-only and all-geometry filling.
            layerManager.FillScreenRegionMask(regions[i], vp, viewport, viewForward, 0f, false, !throughAll, insideRTs, throughAll);
        }

        mirrorBaked = false;
        if (MirrorOn())
        {
            // The mirrored pass reuses the same screen polygons but projects through vp times the
            // reflection, with the view direction mirrored as well, so the matching region across
            // the symmetry plane is filled too.
            Matrix4x4 mvp = vp * symmetry.ReflectionMatrix();
            Vector3 mirrorFwd = symmetry.MirrorDirection(viewForward);
            for (int i = 0; i < regions.Count; i++)
            {
                layerManager.FillScreenRegionMask(regions[i], mvp, viewport, mirrorFwd, 0f, false, !throughAll, insideRTs, throughAll);
            }
            mirrorBaked = true;
        }

        // Picks are merged after the regions, so the final mask is their union.
        if (hasPicks) AddPicksInto(insideRTs);

        // Recording vp, signature and time here is what stops LateUpdate from rebaking on the next
        // frame.
        bakedVP = vp;
        bakedSignature = Signature();
        lastBakeTime = Time.unscaledTime;
        baked = true;
        dirty = false;
        bakeCount++;
        return true;
    }

    public bool MirrorOn()
    {
        // Searches for SymmetrySettings, including inactive objects, on each call until one is
        // found.
        if (symmetry == null) symmetry = FindObjectOfType<SymmetrySettings>(true);
        return symmetry != null && symmetry.enabled && symmetry.CanMirror();
    }

    // One RT per mask RT (sized like it), cleared every bake.
    bool EnsureRTs()
    {
        // Inside RTs follow PaintMask's list one-to-one, so its masks must exist first.
        paintMask.EnsureMasks();
        int count = paintMask.maskRTs.Count;
        if (count == 0) return false;

        // On a count change everything is released, which also marks the bake stale, and the list
        // is rebuilt.
        if (insideRTs.Count != count) ReleaseInsideRTs();
        while (insideRTs.Count < count) insideRTs.Add(null);

        for (int i = 0; i < count; i++)
        {
            RenderTexture src = paintMask.maskRTs[i];
            // Masks are treated as square with the width as size; a missing source mask uses the
            // fallback resolution, but never less than 16.
            int size = src != null ? src.width : Mathf.Max(16, paintMask.fallbackResolution);
            RenderTexture rt = insideRTs[i];
            // An existing RT is reused only when its size still matches; otherwise it is released
            // and replaced.
            if (rt == null || rt.width != size || rt.height != size)
            {
                if (rt != null)
                {
                    rt.Release();
                    Destroy(rt);
                }
                rt = new RenderTexture(size, size, 0, RenderTextureFormat.ARGB32);
                rt.name = "SMP_SelectionMask_" + i;
                rt.wrapMode = TextureWrapMode.Clamp;
                rt.Create();
                insideRTs[i] = rt;
            }
        }
        return true;
    }

    public void ReleaseRTs()
    {
        ReleasePickRTs();
        ReleaseInsideRTs();
    }

    public void ReleaseInsideRTs()
    {
        for (int i = 0; i < insideRTs.Count; i++)
        {
            if (insideRTs[i] == null) continue;
            insideRTs[i].Release();
            Destroy(insideRTs[i]);
        }
        insideRTs.Clear();
        baked = false;
        dirty = true;
    }

    static void ClearRT(RenderTexture rt)
    {
        if (rt == null) return;
        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = rt;
        // Clears colour only, to transparent black, and restores the previously active RT
        // afterwards.
        GL.Clear(false, true, new Color(0f, 0f, 0f, 0f));
        RenderTexture.active = prev;
    }

    // Key over the first and last active paint manager and their count; 0 when none.
    public long ComputeModelKey()
    {
        var mgrs = paintEngine != null ? paintEngine.activePaintManagers : null;
        if (mgrs == null) return 0;
        int n = mgrs.Count;
        if (n == 0) return 0;
        long a = UnityIds.Of(mgrs[0]), b = UnityIds.Of(mgrs[n - 1]);
        // Example: ids 5 and 9 with 3 managers give 5*31 + 9*17 + 3 = 311.
        return a * 31 + b * 17 + n;
    }

    public void SyncModelKey()
    {
        modelKey = ComputeModelKey();
    }

    public event System.Action OnModelChanged;

    // Picks belong to the loaded model: drop them whenever the model changes.
    public void CheckModelChanged()
    {
        long key = ComputeModelKey();
        if (key == modelKey) return;
        // Going from no model (key 0) to a loaded one with no picks just records the key; any
        // other change drops the picks, bumps pickVersion and raises OnModelChanged.
        bool hadModel = modelKey != 0;
        modelKey = key;
        if (!hadModel && !hasPicks) return;
        ReleasePickRTs();
        pickVersion++;
        dirty = true;
        if (OnModelChanged != null) OnModelChanged();
    }

    // One pick RT per mask RT, sized like it; newly created ones start cleared.
    public bool EnsurePickRTs()
    {
        if (paintMask == null) return false;
        // Checked first so stale picks from another model are released rather than reused.
        CheckModelChanged();
        paintMask.EnsureMasks();
        int mcount = paintMask.maskRTs.Count;
        if (mcount == 0) return false;

        // Extra RTs are trimmed from the end, while matching ones are kept so existing picks
        // survive.
        while (pickRTs.Count > mcount)
        {
            RenderTexture extra = pickRTs[pickRTs.Count - 1];
            if (extra != null)
            {
                extra.Release();
                Destroy(extra);
            }
            pickRTs.RemoveAt(pickRTs.Count - 1);
        }
        while (pickRTs.Count < mcount) pickRTs.Add(null);
        for (int i = 0; i < mcount; i++)
        {
            RenderTexture src = paintMask.maskRTs[i];
            int size = src != null ? src.width : Mathf.Max(16, paintMask.fallbackResolution);
            RenderTexture rt = pickRTs[i];
            if (rt != null && rt.width == size && rt.height == size) continue;
            if (rt != null)
            {
                rt.Release();
                Destroy(rt);
            }
            rt = new RenderTexture(size, size, 0, RenderTextureFormat.ARGB32);
            rt.name = "SMP_SelectionPick_" + i;
            rt.wrapMode = TextureWrapMode.Clamp;
            rt.Create();
            // Only newly created RTs are cleared; reused ones keep their picks.
            ClearRT(rt);
            pickRTs[i] = rt;
        }
        return true;
    }

    public void ReleasePickRTs()
    {
        for (int i = 0; i < pickRTs.Count; i++)
        {
            if (pickRTs[i] == null) continue;
            pickRTs[i].Release();
            Destroy(pickRTs[i]);
        }
        pickRTs.Clear();
        hasPicks = false;
    }

    // Temporary cleared ARGB32 RTs, one per pick RT, for a pick op to draw regions into
    // before EndPickWrite(stamps, remove, checkEmpty) merges and releases them.
    public List<RenderTexture> BeginPickWrite()
    {
        // Returns null when pick RTs cannot be prepared; null entries keep indices aligned with
        // pickRTs.
        if (!EnsurePickRTs()) return null;
        List<RenderTexture> stamps = new List<RenderTexture>(pickRTs.Count);
        for (int i = 0; i < pickRTs.Count; i++)
        {
            RenderTexture rt = pickRTs[i];
            if (rt == null) { stamps.Add(null); continue; }
            RenderTexture tmp = RenderTexture.GetTemporary(rt.width, rt.height, 0,
                RenderTextureFormat.ARGB32);
            // Temporaries may hold old contents, so each stamp starts transparent.
            ClearRT(tmp);
            stamps.Add(tmp);
        }
        return stamps;
    }

    // Merges the stamps into the pick RTs with the restore material (white adds, clear removes),
    // then releases the stamp RTs.
    public void EndPickWrite(List<RenderTexture> stamps, bool remove, bool checkEmpty)
    {
        if (stamps == null) return;
        if (EnsureMaterial())
        {
            for (int i = 0; i < stamps.Count && i < pickRTs.Count; i++)
            {
                RenderTexture stamp = stamps[i];
                RenderTexture rt = pickRTs[i];
                if (stamp == null || rt == null) continue;
                RenderTexture tmp = RenderTexture.GetTemporary(rt.descriptor);
                // The stamp is the _Mask: where it covers, the pick takes _PreStroke (white to
                // add, the transparent texture to remove); elsewhere the pick RT is kept.
                restoreMaterial.SetTexture("_PreStroke", remove ? ClearTexture() : Texture2D.whiteTexture);
                restoreMaterial.SetTexture("_Mask", stamp);
                Graphics.Blit(rt, tmp, restoreMaterial);
                Graphics.Blit(tmp, rt);   // copy-back, never swap: overlay refs stay valid
                RenderTexture.ReleaseTemporary(tmp);
            }
        }
        // Stamps are released even when the material is unavailable and nothing was merged.
        for (int i = 0; i < stamps.Count; i++)
            if (stamps[i] != null) RenderTexture.ReleaseTemporary(stamps[i]);

        // Adding sets hasPicks without a readback; removing rechecks coverage only when asked,
        // because AnyPickCoverage stalls on a GPU readback.
        if (!remove) hasPicks = true;
        else if (checkEmpty && hasPicks) hasPicks = AnyPickCoverage();
        pickVersion++;
        dirty = true;
    }

    // Clears hasPicks once no pick RT has any coverage left.
    public void RecheckEmpty()
    {
        // A cheap early exit avoids the blocking readback when there are no picks.
        if (!hasPicks) return;
        if (AnyPickCoverage()) return;
        hasPicks = false;
        pickVersion++;
        dirty = true;
    }

    public void ClearPicks()
    {
        bool hadPicks = hasPicks;
        // The RTs stay allocated and are only cleared; pickVersion changes only if picks existed.
        for (int i = 0; i < pickRTs.Count; i++) ClearRT(pickRTs[i]);
        hasPicks = false;
        if (hadPicks) pickVersion++;
        dirty = true;
    }

    // Whether any pick RT has coverage: copies each into a mipmapped half-float RT and reads
    // back a mip three levels above the smallest, waiting for the readback.
    public bool AnyPickCoverage()
    {
        for (int i = 0; i < pickRTs.Count; i++)
        {
            RenderTexture rt = pickRTs[i];
            if (rt == null) continue;
            RenderTexture rgba16 = RenderTexture.GetTemporary(
                new RenderTextureDescriptor(rt.width, rt.height, RenderTextureFormat.ARGBHalf, 0)
                {
                    useMipMap = true,
                    autoGenerateMips = true
                });
            Graphics.Blit(rt, rgba16);
            // Reads a small mip whose texels average large blocks. A 1024 RT has 11 mips, so this
            // reads mip 8, which is 4x4 (16 texels). Half floats keep tiny averages such as one
            // covered texel in 65536, which 8-bit storage would round to zero.
            int mip = Mathf.Max(0, rgba16.mipmapCount - 3);
            lastEmptyCheckMip = mip;
            bool any = false;
            var request = UnityEngine.Rendering.AsyncGPUReadback.Request(
                rgba16, mip, TextureFormat.RGBAFloat);
            // Blocks the CPU until the GPU has finished the copy and mip generation.
            request.WaitForCompletion();
            if (!request.hasError)
            {
                var data = request.GetData<Color>(0);
                for (int j = 0; j < data.Length; j++)
                {
                    if (data[j].a > 1e-7f)
                    {
                        any = true;
                        break;
                    }
                }
            }
            else any = true;   // never report empty on a failed read
            RenderTexture.ReleaseTemporary(rgba16);
            if (any) return true;
        }
        return false;
    }

    void AddPicksInto(List<RenderTexture> into)
    {
        // Without the material, the inside masks keep only the region fills.
        if (!EnsureMaterial()) return;
        for (int i = 0; i < into.Count && i < pickRTs.Count; i++)
        {
            RenderTexture base_ = into[i];
            RenderTexture pick = pickRTs[i];
            if (base_ == null || pick == null) continue;
            RenderTexture tmp = RenderTexture.GetTemporary(base_.descriptor);
            // White is written wherever the pick covers, adding pick texels to the inside mask.
            restoreMaterial.SetTexture("_PreStroke", Texture2D.whiteTexture);
            restoreMaterial.SetTexture("_Mask", pick);
            Graphics.Blit(base_, tmp, restoreMaterial);
            Graphics.Blit(tmp, base_);
            RenderTexture.ReleaseTemporary(tmp);
        }
    }

    // 4x4 fully transparent texture, created once.
    Texture ClearTexture()
    {
        if (clearTex != null) return clearTex;
        clearTex = new Texture2D(4, 4, TextureFormat.RGBA32, false);
        // A fresh Color32 array is zeroed, giving transparent black.
        clearTex.SetPixels32(new Color32[16]);
        clearTex.Apply();
        // Hidden and not saved with the scene; OnDestroy destroys it.
        clearTex.hideFlags = HideFlags.HideAndDontSave;
        return clearTex;
    }

    // Writes the complement of the current selection into the picks and clears the stored
    // selections.
    public bool InvertIntoPicks()
    {
        lastInvertReport = "";
        if (!EnsurePickRTs())
        {
            lastInvertReport = "pick RTs not ready";
            return false;
        }
        bool hadSel = HasSelection;
        // Baking first makes the inside RTs reflect the current regions and picks together, so the
        // complement covers both.
        if (hadSel && !Bake())
        {
            lastInvertReport = "bake failed";
            return false;
        }

        Texture2D[] read = new Texture2D[pickRTs.Count];
        long total = 0, onIn = 0, onOut = 0;
        RenderTexture prev = RenderTexture.active;
        for (int i = 0; i < pickRTs.Count; i++)
        {
            RenderTexture rt = pickRTs[i];
            if (rt == null) continue;
            // Without a selection there is nothing to read, so the zeroed array below inverts to
            // full coverage.
            RenderTexture inside = hadSel && i < insideRTs.Count ? insideRTs[i] : null;
            int w = rt.width, h = rt.height;
            Color32[] pix;
            if (inside != null)
            {
                Texture2D ins = new Texture2D(inside.width, inside.height, TextureFormat.RGBA32, false);
                RenderTexture.active = inside;
                ins.ReadPixels(new Rect(0, 0, inside.width, inside.height), 0, 0, false);
                ins.Apply(false);
                pix = ins.GetPixels32();
                w = inside.width;
                h = inside.height;
                Destroy(ins);
            }
            else
                pix = new Color32[w * h];
            for (int j = 0; j < pix.Length; j++)
            {
                // Counts texels at least half covered. Example: alpha 200 counts as inside before;
                // its complement 55 does not count after.
                byte before = pix[j].a;
                if (before > 127) onIn++;
                byte after = (byte)(255 - before);
                if (after > 127) onOut++;
                // Only alpha carries coverage; RGB is set to white.
                pix[j] = new Color32(255, 255, 255, after);
            }
            total += pix.Length;
            Texture2D outTex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            outTex.SetPixels32(pix);
            outTex.Apply(false);
            read[i] = outTex;
        }
        RenderTexture.active = prev;

        // The complement now lives entirely in the picks, so the stored regions are dropped.
        if (store != null) store.Clear();
        WritePicks(read);
        for (int i = 0; i < read.Length; i++)
            if (read[i] != null) Destroy(read[i]);
        // Inverting a selection that covered everything yields no coverage, which only the
        // readback can detect.
        if (hasPicks) hasPicks = AnyPickCoverage();
        dirty = true;
        lastInvertReport = "parts=" + pickRTs.Count + " had=" + hadSel +
            " before=" + (total > 0 ? (100.0 * onIn / total).ToString("0.0") : "0") + "% after=" +
            (total > 0 ? (100.0 * onOut / total).ToString("0.0") : "0") + "% hasPicks=" + hasPicks +
            " enabled=" + maskEnabled + " inverted=" + inverted;
        return true;
    }

    // RGBA32 captures of the pick RTs for undo records; the caller owns the textures.
    public Texture2D[] ReadPicks()
    {
        // Returns null when there are no picks; entries stay null where a pick RT is missing.
        if (!hasPicks || pickRTs.Count == 0) return null;
        Texture2D[] result = new Texture2D[pickRTs.Count];
        RenderTexture prev = RenderTexture.active;
        for (int i = 0; i < pickRTs.Count; i++)
        {
            RenderTexture src = pickRTs[i];
            if (src == null) continue;
            Texture2D tex = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false);
            // ReadPixels reads from the active RT, so each source is made active in turn and the
            // previous one restored.
            RenderTexture.active = src;
            tex.ReadPixels(new Rect(0, 0, src.width, src.height), 0, 0, false);
            tex.Apply(false);
            result[i] = tex;
        }
        RenderTexture.active = prev;
        return result;
    }

    // Overwrites every pick RT from a captured set by Blit. tex == null (or a null entry)
    // clears the pick RT.
    public void WritePicks(Texture2D[] tex)
    {
        bool any = false;
        // EnsurePickRTs may drop stale picks or resize them first; if it fails, or tex is null,
        // the existing RTs are cleared.
        if (tex != null && EnsurePickRTs())
        {
            for (int i = 0; i < pickRTs.Count; i++)
            {
                RenderTexture rt = pickRTs[i];
                if (rt == null) continue;
                Texture2D src = i < tex.Length ? tex[i] : null;
                if (src == null)
                    ClearRT(rt);
                else
                {
                    // Blit rescales when the captured size differs from the current RT.
                    Graphics.Blit(src, rt);
                    any = true;
                }
            }
        }
        else
        {
            for (int i = 0; i < pickRTs.Count; i++) ClearRT(pickRTs[i]);
        }
        // hasPicks is set from which entries were non-null, not from their contents.
        hasPicks = any;
        pickVersion++;
        dirty = true;
    }

    // Limits a stroke on material `index` to the selection using its inside mask; inverted swaps
    // which side keeps the new result.
    public void Restore(int index, RenderTexture preStroke, RenderTexture resultRT)
    {
        // Does nothing unless Enforcing, so strokes pass unchanged while the selection floats,
        // lifts or is suspended.
        if (!Enforcing || preStroke == null || resultRT == null) return;
        if (index < 0 || index >= insideRTs.Count || insideRTs[index] == null) return;
        if (!EnsureMaterial()) return;

        RenderTexture inside = insideRTs[index];
        RenderTexture tmp = RenderTexture.GetTemporary(resultRT.descriptor);
        restoreMaterial.SetTexture("_Mask", inside);
        // Inverted: inside the selection the pre-stroke is restored and outside keeps the stroke;
        // normal mode is the reverse.
        if (inverted)
        {
            restoreMaterial.SetTexture("_PreStroke", preStroke);
            Graphics.Blit(resultRT, tmp, restoreMaterial);
        }
        else
        {
            restoreMaterial.SetTexture("_PreStroke", resultRT);
            Graphics.Blit(preStroke, tmp, restoreMaterial);
        }
        // The blend is copied back into resultRT so callers' references to it stay valid.
        Graphics.Blit(tmp, resultRT);
        RenderTexture.ReleaseTemporary(tmp);
    }

    bool EnsureMaterial()
    {
        if (restoreMaterial != null) return true;
        // PaintMask's shader reference is preferred, with a lookup by name as fallback; with
        // neither, every masking step is skipped.
        Shader shader = paintMask != null && paintMask.maskRestoreShader != null ? paintMask.maskRestoreShader : Shader.Find("Hidden/SMP/MaskRestore");
        if (shader == null) return false;
        restoreMaterial = new Material(shader);
        restoreMaterial.hideFlags = HideFlags.HideAndDontSave;
        return true;
    }
}
