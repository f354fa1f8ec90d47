using System;
using System.Collections.Generic;
using UnityEngine;
using XDPaint;

/// <summary>
/// Hides and locks individual submeshes of the loaded model.
///
/// Mechanism:
///  - When a single-submesh mesh (e.g. a hat) is hidden, its renderer is disabled.
///  - When a submesh of a multi-submesh mesh (e.g. an armor set) is hidden, only that
///    submesh's MeshRenderer slot is swapped to a transparent <b>JalnoNor/InvisibleSubmesh</b>
///    material: the renderer stays enabled, so its other submeshes keep rendering and
///    stay paintable.
///  - On un-hide the submesh's original material slot is restored.
///
/// Paint + hit testing on hidden submeshes:
///  - <see cref="IsPaintManagerBlocked"/> and <see cref="IsHitOnHiddenSubmesh"/>
///    map a paint manager or the hit triangle's submesh to its index, so strokes
///    cannot follow an invisible submesh.
///  - <see cref="RaycastVisible"/> lets the orbit-target pick skip hidden submeshes.
/// </summary>
public class SubmeshVisibilityController : MonoBehaviour
{
    /// <summary>Raised when hidden/locked state changes so UI can repaint.</summary>
    public event Action OnChanged;
    public void RaiseChanged() { OnChanged?.Invoke(); }

    public ModelImporter modelImporter;
    public AppManager appManager;
    public PaintEngine paintEngine;
    public StatusBarController statusBar;
    public SubmeshSelectionController submeshSelection;

    /// <summary>
    /// Keys are indices into paintEngine.activePaintManagers, not mesh submesh slots. Every lookup
    /// below maps a manager back to that list index.
    /// </summary>
    private readonly HashSet<int> hiddenSubmeshes = new HashSet<int>();
    private readonly HashSet<int> lockedSubmeshes = new HashSet<int>();
    /// <summary>
    /// Holds the real material each manager's slot showed before the placeholder went in, so
    /// un-hide can restore that exact material. It is cleared on model load because the managers it
    /// keys on belong to the old model.
    /// </summary>
    private readonly Dictionary<PaintManager, Material> shownMaterials = new Dictionary<PaintManager, Material>();
    /// <summary>
    /// Holds one collider mesh per renderer, built with hidden triangles moved out of the way. Each
    /// clone is owned here and destroyed when it is replaced or reset.
    /// </summary>
    private readonly Dictionary<Renderer, Mesh> colliderClones = new Dictionary<Renderer, Mesh>();
    private Material invisibleMaterial;

    [Tooltip("Frames between guard checks that repair the hidden state. Set 0 to disable.")]
    public int guardEveryFrames = 5;
    /// <summary>
    /// Counts how many submeshes the guard has re-hidden since start. It only ever grows.
    /// </summary>
    public int guardRepairs;
    public string guardLastReason = "";
    private readonly List<Material> guardMats = new List<Material>();
    private readonly List<int> guardFix = new List<int>();
    /// <summary>
    /// Name given to the placeholder. Matching uses StartsWith because Unity renames the instances
    /// made by Renderer.materials, for example by appending " (Instance)".
    /// </summary>
    private const string InvisibleMaterialName = "SMP_InvisibleSubmesh";

    public void Initialize()
    {
        if (modelImporter != null)
            modelImporter.OnModelLoaded += OnModelLoaded;
        if (appManager != null)
            appManager.OnStateChanged += OnAppStateChanged;
    }

    private void OnDestroy()
    {
        if (modelImporter != null)
            modelImporter.OnModelLoaded -= OnModelLoaded;
        if (appManager != null)
            appManager.OnStateChanged -= OnAppStateChanged;
        if (invisibleMaterial != null)
            Destroy(invisibleMaterial);

        // Clones are runtime meshes this controller created, so it must destroy them itself.
        DestroyAllColliderClones();
    }

    private void OnModelLoaded(GameObject model)
    {
        // A new model invalidates every index and renderer held here, so all state is reset,
        // including the recorded materials.
        hiddenSubmeshes.Clear();
        lockedSubmeshes.Clear();
        shownMaterials.Clear();
        DestroyAllColliderClones();
        RaiseChanged();
    }

    private void DestroyAllColliderClones()
    {
        foreach (var kvp in colliderClones)
        {
            if (kvp.Value != null)
                Destroy(kvp.Value);
        }
        colliderClones.Clear();
    }

    private void OnAppStateChanged(AppManager.AppState state)
    {
        // With nothing hidden there is nothing another system could have overwritten.
        if (hiddenSubmeshes.Count == 0) return;

        // Only these two states reapply, because other systems may rebuild materials while
        // entering them.
        if (state == AppManager.AppState.Painting || state == AppManager.AppState.Viewing)
        {
            ReapplyAll();
        }
    }

    public bool HasHidden => hiddenSubmeshes.Count > 0;

    public bool IsSubmeshHidden(int submeshIndex) => hiddenSubmeshes.Contains(submeshIndex);
    public bool IsSubmeshLocked(int submeshIndex) => lockedSubmeshes.Contains(submeshIndex);

    /// <summary>
    /// True when the selection tool restricts painting away from this submesh.
    /// </summary>
    public bool IsSubmeshRestricted(int submeshIndex)
        => submeshSelection != null && submeshSelection.IsIndexRestricted(submeshIndex);

    /// <summary>
    /// Visibility check for a specific renderer + submesh index. Finds the XDPaint
    /// PaintManager that claims this renderer and submesh (falling back to any manager on the
    /// same renderer) and reports whether its index is hidden. Returns false when no manager
    /// claims the renderer.
    /// </summary>
    public bool IsRendererSubmeshHidden(GameObject go, int submesh)
    {
        // A null engine or object, or an empty hidden set, always reports visible.
        if (paintEngine == null || go == null || hiddenSubmeshes.Count == 0)
            return false;

        PaintManager claim = null;      // exact renderer + submesh match
        PaintManager anyClaim = null;   // same renderer, different submesh
        foreach (var pm in paintEngine.activePaintManagers)
        {
            if (pm == null || !pm.Initialized || pm.gameObject != go) continue;
            // An exact submesh match wins. Otherwise the first manager on the same object stands
            // in.
            if (pm.SubMesh == submesh) { claim = pm; break; }
            if (anyClaim == null) anyClaim = pm;
        }
        if (claim == null) claim = anyClaim;
        if (claim == null) return false; // nothing claimed → nothing to hide this call

        // Hidden state is keyed by list index, so the claiming manager is converted back to its
        // index.
        int idx = paintEngine.activePaintManagers.IndexOf(claim);
        return idx >= 0 && hiddenSubmeshes.Contains(idx);
    }

    public void ToggleHidden(int submeshIndex) => SetHidden(submeshIndex, !IsSubmeshHidden(submeshIndex));
    public void ToggleLocked(int submeshIndex) => SetLocked(submeshIndex, !IsSubmeshLocked(submeshIndex));

    /// <summary>
    /// Sets the hidden state of a single submesh and applies it immediately.
    /// </summary>
    public void SetHidden(int submeshIndex, bool hidden)
    {
        SetHiddenInternal(submeshIndex, hidden);
        if (statusBar != null)
            statusBar.SetStatus(SubmeshName(submeshIndex) + (hidden ? " hidden." : " shown."));
        RaiseChanged();
    }

    /// <summary>
    /// Shows one submesh and hides every other submesh. If that target is
    /// already the only visible submesh, this restores all submeshes so the
    /// eye icon works as an isolate/show-all toggle.
    /// </summary>
    public void IsolateSubmesh(int submeshIndex)
    {
        int count = paintEngine != null ? paintEngine.GetSubmeshCount() : 0;
        if (count <= 0)
            return;

        // With one submesh there is nothing else to hide, so isolate just makes sure it is shown.
        if (count == 1)
        {
            SetHidden(submeshIndex, false);
            return;
        }

        // Isolating the submesh that is already isolated shows everything again. This makes the
        // eye icon a toggle.
        if (IsIsolated(submeshIndex))
        {
            ShowAll();
            return;
        }

        for (int i = 0; i < count; i++)
            SetHiddenInternal(i, i != submeshIndex);

        if (statusBar != null)
            statusBar.SetStatus("Showing only " + SubmeshName(submeshIndex) + ".");
        RaiseChanged();
    }

    public bool IsIsolated(int submeshIndex)
    {
        int count = paintEngine != null ? paintEngine.GetSubmeshCount() : 0;
        // One or no submesh never counts as isolated, so IsolateSubmesh cannot flip into ShowAll
        // for a single mesh.
        if (count <= 1)
            return false;

        if (IsSubmeshHidden(submeshIndex))
            return false;

        for (int i = 0; i < count; i++)
        {
            if (i == submeshIndex)
                continue;
            if (!IsSubmeshHidden(i))
                return false;
        }

        return true;
    }

    public void ShowOnly(int submeshIndex)
    {
        int count = paintEngine != null ? paintEngine.GetSubmeshCount() : 0;
        if (count <= 0)
            return;

        for (int i = 0; i < count; i++)
            SetHiddenInternal(i, i != submeshIndex);

        if (statusBar != null)
            statusBar.SetStatus("Showing only " + SubmeshName(submeshIndex) + ".");
        RaiseChanged();
    }

    public void LockOthers(int submeshIndex)
    {
        int count = paintEngine != null ? paintEngine.GetSubmeshCount() : 0;
        if (count <= 0)
            return;

        // Every index other than the target is locked, and the target is unlocked, so any earlier
        // lock on it is cleared.
        for (int i = 0; i < count; i++)
            SetLockedInternal(i, i != submeshIndex);

        if (statusBar != null)
            statusBar.SetStatus("Locked all but " + SubmeshName(submeshIndex) + ".");
        RaiseChanged();
    }

    public void ShowAll()
    {
        // Unlike ShowOnly, this does not return early on zero submeshes. The loop simply does
        // nothing, but the status message and event still fire.
        int count = paintEngine != null ? paintEngine.GetSubmeshCount() : 0;
        for (int i = 0; i < count; i++)
            SetHiddenInternal(i, false);
        if (statusBar != null)
            statusBar.SetStatus("Showing all meshes.");
        RaiseChanged();
    }

    // ----- Grouping (clothing / body-part groups) -------------------------
    // A group is just a list of submesh indices (materials) toggled as one unit. Grouping
    // is pure metadata on top of the existing per-material visibility, so hiding a group
    // and then showing it restores every material in it to its prior visibility (the
    // existing SetHidden/ApplyVisibility path restores the exact material slot it swapped).

    /// <summary>Hides or shows every material in the group as one unit.</summary>
    public void SetHiddenMany(List<int> submeshIndices, bool hidden, string label)
    {
        if (submeshIndices == null) return;
        // Indices outside 0 to count-1 are skipped silently. Duplicates are applied again and
        // counted again in the status number.
        int count = paintEngine != null ? paintEngine.GetSubmeshCount() : 0;
        int affected = 0;
        for (int i = 0; i < submeshIndices.Count; i++)
        {
            int idx = submeshIndices[i];
            if (idx < 0 || idx >= count) continue;
            SetHiddenInternal(idx, hidden);
            affected++;
        }
        if (statusBar != null)
            statusBar.SetStatus((string.IsNullOrEmpty(label) ? affected.ToString() + " meshes" : label)
                                + (hidden ? " hidden." : " shown."));
        RaiseChanged();
    }

    /// <summary>Isolates one group: shows exactly its materials and hides every other one.</summary>
    public void ShowOnlyMany(List<int> submeshIndices, string label)
    {
        if (submeshIndices == null) return;
        // Indices absent from the list end up hidden, including every index when the list is
        // empty.
        var keep = new HashSet<int>(submeshIndices);
        int count = paintEngine != null ? paintEngine.GetSubmeshCount() : 0;
        for (int i = 0; i < count; i++)
            SetHiddenInternal(i, !keep.Contains(i));
        if (statusBar != null)
            statusBar.SetStatus("Showing only " + (string.IsNullOrEmpty(label) ? "these meshes" : label) + ".");
        RaiseChanged();
    }

    /// <summary>
    /// Hides every material in the model. Counterpart of <see cref="ShowAll"/>.
    /// </summary>
    public void HideAll()
    {
        int count = paintEngine != null ? paintEngine.GetSubmeshCount() : 0;
        for (int i = 0; i < count; i++)
            SetHiddenInternal(i, true);
        if (statusBar != null)
            statusBar.SetStatus("Hiding all meshes.");
        RaiseChanged();
    }

    public void UnlockAll()
    {
        lockedSubmeshes.Clear();
        if (statusBar != null)
            statusBar.SetStatus("Unlocked all meshes.");
        RaiseChanged();
    }

    public void SetLocked(int submeshIndex, bool locked)
    {
        SetLockedInternal(submeshIndex, locked);
        if (statusBar != null)
            statusBar.SetStatus(SubmeshName(submeshIndex) + (locked ? " locked - paint protected." : " unlocked."));
        RaiseChanged();
    }

    private void SetHiddenInternal(int submeshIndex, bool hidden)
    {
        if (hidden)
            hiddenSubmeshes.Add(submeshIndex);
        else
            hiddenSubmeshes.Remove(submeshIndex);

        // The visual change happens on every call, even when the set did not change, so this also
        // repairs drifted slots.
        ApplyVisibility(submeshIndex, hidden);
    }

    private void SetLockedInternal(int submeshIndex, bool locked)
    {
        if (locked)
            lockedSubmeshes.Add(submeshIndex);
        else
            lockedSubmeshes.Remove(submeshIndex);
    }

    private string SubmeshName(int submeshIndex)
    {
        return paintEngine != null ? paintEngine.GetSubmeshDisplayName(submeshIndex) : "Submesh";
    }

    /// <summary>
    /// Re-applies the hidden state to all hidden submeshes. Called when the app enters
    /// the painting or viewing state, since other systems may overwrite
    /// MeshRenderer.materials during state transitions.
    /// </summary>
    public void ReapplyAll()
    {
        // ApplyVisibility never changes hiddenSubmeshes, so iterating the set directly here is
        // allowed.
        foreach (var submeshIndex in hiddenSubmeshes)
        {
            ApplyVisibility(submeshIndex, true);
        }
    }

    private void LateUpdate()
    {
        // A value of 0 or below turns the guard off. It also skips work when nothing is hidden.
        if (guardEveryFrames <= 0 || hiddenSubmeshes.Count == 0 || paintEngine == null) return;
        // Checks run every Nth frame. For example, with 5, frames 5, 10, 15 and so on run a check.
        if (Time.frameCount % guardEveryFrames != 0) return;

        guardFix.Clear();
        // All drift is found first and repaired afterwards, so the detection pass only reads
        // state.
        foreach (var idx in hiddenSubmeshes)
        {
            string drift = HiddenDrift(idx);
            if (drift != null)
            {
                guardFix.Add(idx);
                guardLastReason = "submesh " + idx + ": " + drift;
            }
        }
        if (guardFix.Count == 0) return;

        for (int i = 0; i < guardFix.Count; i++)
            ApplyVisibility(guardFix[i], true);
        guardRepairs += guardFix.Count;
        Debug.Log("[SubmeshVisibility] guard re-hid " + guardFix.Count
                  + " hidden submesh(es) - last " + guardLastReason + " (total " + guardRepairs + ")");
    }

    /// <summary>
    /// Returns null when the hidden submesh is still visually hidden, else a reason string:
    ///  - a single-submesh mesh's renderer was turned back on;
    ///  - a multi-submesh renderer was turned off;
    ///  - the slot's invisible placeholder was replaced by another material;
    ///  - the placeholder's shader no longer matches the invisible material's shader.
    /// </summary>
    public string HiddenDrift(int submeshIndex)
    {
        PaintManager pm = paintEngine.GetPaintManagerByIndex(submeshIndex);
        // Missing managers, objects or renderers count as no drift, because nothing can be
        // repaired.
        if (pm == null || pm.ObjectForPainting == null) return null;
        Renderer r = pm.ObjectForPainting.GetComponent<Renderer>();
        if (r == null) return null;
        // "Single" means one manager on this object. It is not Mesh.subMeshCount.
        if (RendererSubmeshCount(r) <= 1)
            return r.enabled ? "renderer turned back on" : null;
        if (!r.enabled) return "shared renderer off";
        r.GetSharedMaterials(guardMats);
        int sub = pm.SubMesh;
        // GetSharedMaterials refills the shared guardMats list, so its contents hold only until
        // the next call.
        if (sub < 0 || sub >= guardMats.Count) return null;
        Material m = guardMats[sub];
        if (!IsInvisibleMaterial(m))
            return "slot material replaced (" + (m == null ? "null" : m.name) + ")";
        Material inv = GetInvisibleMaterial();
        // A placeholder whose shader was swapped can render visibly even though its name still
        // matches.
        if (inv != null && m.shader != inv.shader)
            return "placeholder shader changed to " + (m.shader == null ? "null" : m.shader.name);
        return null;
    }

    /// <summary>
    /// For a submesh whose material slot currently holds the invisible placeholder, returns
    /// the real material it showed before it was hidden. Returns null when the slot is not
    /// hidden or no real material was recorded.
    /// </summary>
    public Material RealMaterialFor(XDPaint.PaintManager pm)
    {
        if (pm == null || pm.ObjectForPainting == null) return null;
        Renderer r = pm.ObjectForPainting.GetComponent<Renderer>();
        if (r == null) return null;
        r.GetSharedMaterials(guardMats);
        int sub = pm.SubMesh;
        if (sub < 0 || sub >= guardMats.Count) return null;
        // Only a slot that currently holds the placeholder has a real material to report.
        if (!IsInvisibleMaterial(guardMats[sub])) return null;
        Material real;
        if (shownMaterials.TryGetValue(pm, out real) && real != null && !IsInvisibleMaterial(real))
            return real;
        return null;
    }

    public void RefreshCollidersForPose()
    {
        if (paintEngine == null || paintEngine.activePaintManagers == null)
            return;
        if (!HasHidden)
            return;
        // Several managers can share one renderer, and each renderer's collider only needs
        // rebuilding once.
        var done = new HashSet<Renderer>();
        var held = paintEngine.activePaintManagers;
        for (int i = 0; i < held.Count; i++)
        {
            var child = held[i];
            if (child == null || child.ObjectForPainting == null) continue;
            var r = child.ObjectForPainting.GetComponent<Renderer>();
            if (r == null || !done.Add(r)) continue;
            UpdateColliderForRenderer(r);
        }
    }

    /// <summary>
    /// Applies visibility to a single submesh index. Hidden submeshes of multi-submesh
    /// meshes are made invisible by replacing the <b>single</b> MeshRenderer slot for that
    /// submesh with a transparent material (JalnoNor/InvisibleSubmesh), so the rest of the
    /// mesh keeps rendering and stays paintable. Single-submesh meshes toggle their renderer.
    /// </summary>
    public void ApplyVisibility(int submeshIndex, bool hidden)
    {
        if (paintEngine == null) return;

        PaintManager pm = paintEngine.GetPaintManagerByIndex(submeshIndex);
        if (pm == null || pm.ObjectForPainting == null) return;

        Renderer r = pm.ObjectForPainting.GetComponent<Renderer>();
        if (r == null) return;

        int submesh = pm.SubMesh;

        // Single-submesh renderers are toggled as a whole. Shared renderers must stay enabled so
        // their other submeshes keep drawing.
        if (RendererSubmeshCount(r) <= 1)
        {
            // Single-submesh mesh (hat, sword): disable the whole renderer.
            r.enabled = !hidden;
        }
        else
        {
            r.enabled = true;

            // Renderer.materials returns an array copy, so every change must be assigned back to
            // take effect.
            Material[] mats = r.materials;
            if (submesh >= 0 && submesh < mats.Length)
            {
                Material invisible = GetInvisibleMaterial();
                if (hidden)
                {
                    // The original is recorded only when the slot is not already the placeholder.
                    // Hiding twice must not overwrite the real material with the placeholder.
                    if (!IsInvisibleMaterial(mats[submesh]))
                    {
                        shownMaterials[pm] = mats[submesh];
                        mats[submesh] = invisible;
                        r.materials = mats;
                    }
                    else if (invisible != null && mats[submesh].shader != invisible.shader)
                    {
                        // Placeholder lost its shader: put the current invisible material back.
                        mats[submesh] = invisible;
                        r.materials = mats;
                    }
                }
                else
                {
                    // Restore exactly the material this submesh had before we swapped it out.
                    Material shown;
                    // With no recorded material, un-hide leaves the slot untouched.
                    if (shownMaterials.TryGetValue(pm, out shown) && shown != null)
                    {
                        // The assignment is skipped when the slot already holds the recorded
                        // material, which avoids needless material rewrites.
                        if (IsInvisibleMaterial(mats[submesh]) || mats[submesh] != shown)
                        {
                            mats[submesh] = shown;
                            r.materials = mats;
                        }
                    }
                }
            }
        }

        // The collider follows every visibility change so that picking and painting ignore hidden
        // geometry.
        UpdateColliderForRenderer(r);
    }

    private void UpdateColliderForRenderer(Renderer r)
    {
        if (r == null || paintEngine == null) return;

        var col = r.GetComponent<MeshCollider>();
        if (col == null) return;

        var sharedMesh = GetRenderMesh(r);
        if (sharedMesh == null) return;

        var hiddenList = new List<int>();
        var held = paintEngine.activePaintManagers;
        for (int i = 0; i < held.Count; i++)
        {
            var pm = held[i];
            if (pm == null || pm.ObjectForPainting == null) continue;
            if (pm.ObjectForPainting != r.gameObject) continue;
            // The list index i, not pm.SubMesh, is what hiddenSubmeshes stores. The renderer's
            // submesh slot is what the clone needs.
            if (!hiddenSubmeshes.Contains(i)) continue;
            hiddenList.Add(pm.SubMesh);
        }

        if (RendererSubmeshCount(r) <= 1)
        {
            // Single-submesh objects drop their collider entirely while hidden.
            col.enabled = (hiddenList.Count == 0);
            return;
        }

        col.enabled = true;

        if (hiddenList.Count == 0)
        {
            ColliderBaker.ApplyPaintTargetOptions(col);
            col.sharedMesh = sharedMesh;
            DestroyColliderClone(r);
            return;
        }

        // Triangles cannot be read from a non-readable mesh, so the full mesh is used as the
        // collider and hidden parts stay hittable.
        if (!sharedMesh.isReadable)
        {
            ColliderBaker.ApplyPaintTargetOptions(col);
            col.sharedMesh = sharedMesh;
            DestroyColliderClone(r);
            return;
        }

        var clone = new Mesh();
        clone.name = sharedMesh.name + "_smpHideCollider";
        // Extra vertices are added for every hidden triangle, which can push the count past the
        // 16-bit index limit of 65535.
        clone.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;

        var vertices = new List<Vector3>(sharedMesh.vertices);
        var hiddenSet = new HashSet<int>(hiddenList);

        // Hidden triangles are not removed. Each one is replaced by a tiny triangle far below the
        // model, so triangle order and count stay the same and triangleIndex still maps to the
        // correct submesh.
        Vector3 detachedPos = new Vector3(0, -100000, 0);
        clone.subMeshCount = sharedMesh.subMeshCount;
        var newTris = new int[sharedMesh.subMeshCount][];

        for (int si = 0; si < sharedMesh.subMeshCount; si++)
        {
            var tris = sharedMesh.GetTriangles(si);

            if (hiddenSet.Contains(si))
            {
                // Each hidden triangle gets its own three vertices. Example: 3 hidden triangles
                // add 9 vertices, placed at x = 0, 0.02 and 0.04 with y at -100000.
                for (int t = 0; t + 2 < tris.Length; t += 3)
                {
                    int newIdx = vertices.Count;
                    vertices.Add(detachedPos);
                    vertices.Add(detachedPos + new Vector3(0.01f, 0, 0));
                    vertices.Add(detachedPos + new Vector3(0, 0, 0.01f));

                    tris[t] = newIdx;
                    tris[t + 1] = newIdx + 1;
                    tris[t + 2] = newIdx + 2;

                    // A 0.02 step with 0.01-wide triangles keeps neighbouring detached triangles
                    // from overlapping.
                    detachedPos.x += 0.02f;
                }
            }

            newTris[si] = tris;
        }

        clone.SetVertices(vertices);

        var uvs = new List<Vector2>();
        sharedMesh.GetUVs(0, uvs);
        // UVs are copied only when there is one per original vertex. The added vertices are padded
        // with zero so the counts match.
        if (uvs.Count > 0 && uvs.Count == sharedMesh.vertexCount)
        {
            while (uvs.Count < vertices.Count)
                uvs.Add(Vector2.zero);
            clone.SetUVs(0, uvs);
        }

        for (int si = 0; si < sharedMesh.subMeshCount; si++)
        {
            // The false argument skips per-submesh bounds calculation. Bounds are recalculated
            // once below.
            clone.SetTriangles(newTris[si], si, false);
        }

        clone.RecalculateBounds();

        ColliderBaker.ApplyPaintTargetOptions(col);
        col.sharedMesh = clone;

        // The previous clone for this renderer is destroyed before the new one is stored, so only
        // one clone per renderer is ever alive.
        DestroyColliderClone(r);
        colliderClones[r] = clone;
    }

    private static Mesh GetRenderMesh(Renderer r)
    {
        return SkinnedMeshSnapshot.MeshFor(r);
    }

    private void DestroyColliderClone(Renderer r)
    {
        if (colliderClones.TryGetValue(r, out Mesh existing))
        {
            if (existing != null) Destroy(existing);
            colliderClones.Remove(r);
        }
    }

    private int RendererSubmeshCount(Renderer r)
    {
        if (r == null || paintEngine == null) return 0;
        int count = 0;
        // This counts the paint managers that target this object. It decides between toggling the
        // whole renderer and swapping one slot.
        foreach (var pm in paintEngine.activePaintManagers)
        {
            if (pm == null || pm.ObjectForPainting == null) continue;
            if (pm.ObjectForPainting == r.gameObject) count++;
        }
        return count;
    }

    private static bool IsInvisibleMaterial(Material m)
    {
        return m != null && m.name.StartsWith(InvisibleMaterialName);
    }

    private Material GetInvisibleMaterial()
    {
        // There is one placeholder per controller. It is created lazily and destroyed in
        // OnDestroy.
        if (invisibleMaterial != null) return invisibleMaterial;
        Shader shader = Shader.Find("JalnoNor/InvisibleSubmesh");
        if (shader == null)
            shader = Resources.Load<Shader>("Shaders/InvisibleSubmesh");
        // Surface a missing/unsupported shader instead of failing silently.
        if (shader == null || !shader.isSupported)
            Debug.LogError("[SubmeshVisibility] InvisibleSubmesh shader missing/unsupported ("
                           + (shader == null ? "null" : "unsupported") + ") - falling back to URP/Lit transparent, hidden parts may render dark.");
        if (shader != null && shader.isSupported)
        {
            invisibleMaterial = new Material(shader);
            invisibleMaterial.name = InvisibleMaterialName;
            return invisibleMaterial;
        }

        // Fallback to URP Lit transparent
        Shader urpLit = Shader.Find("Universal Render Pipeline/Lit");
        if (urpLit == null)
        {
            urpLit = Shader.Find("Standard");
        }
        // In the fallback, the material is made transparent with zero alpha so the slot draws
        // nothing. Each property is set only if the shader has it.
        invisibleMaterial = new Material(urpLit);
        invisibleMaterial.name = InvisibleMaterialName;

        if (invisibleMaterial.HasProperty("_Surface"))
            invisibleMaterial.SetFloat("_Surface", 1f);
        if (invisibleMaterial.HasProperty("_SrcBlend"))
            invisibleMaterial.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
        if (invisibleMaterial.HasProperty("_DstBlend"))
            invisibleMaterial.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        if (invisibleMaterial.HasProperty("_ZWrite"))
            invisibleMaterial.SetFloat("_ZWrite", 0f);

        invisibleMaterial.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        // Render queue 3000 is Unity's Transparent queue.
        invisibleMaterial.renderQueue = 3000;
        if (invisibleMaterial.HasProperty("_BaseColor"))
            invisibleMaterial.SetColor("_BaseColor", new Color(0, 0, 0, 0));
        if (invisibleMaterial.HasProperty("_Color"))
            invisibleMaterial.SetColor("_Color", new Color(0, 0, 0, 0));

        return invisibleMaterial;
    }

    /// <summary>
    /// True when <paramref name="pm"/> (an XDPaint manager) targets a submesh that must not be
    /// painted: hidden, locked, or restricted by the selection tool.
    /// </summary>
    public bool IsPaintManagerBlocked(PaintManager pm)
    {
        if (pm == null || paintEngine == null) return false;
        // Managers not in the active list are never blocked.
        int idx = paintEngine.activePaintManagers.IndexOf(pm);
        if (idx < 0) return false;
        if (hiddenSubmeshes.Contains(idx) || lockedSubmeshes.Contains(idx)) return true;
        return submeshSelection != null && submeshSelection.IsIndexRestricted(idx);
    }

    /// <summary>
    /// Screen-point variant of <see cref="IsPaintManagerBlocked"/>: raycasts from the camera,
    /// maps the hit triangle's submesh to the PaintManager on the hit object and reports
    /// whether painting there is blocked.
    /// </summary>
    public bool IsScreenPointBlocked(Camera cam, Vector2 screenPos)
    {
        if (cam == null || paintEngine == null) return false;

        RaycastHit hit;
        if (!Physics.Raycast(cam.ScreenPointToRay(screenPos), out hit,
                             float.PositiveInfinity, OrientationGizmo.PaintRaycastMask())
            || hit.triangleIndex < 0)
            return false;

        GameObject hitGo = hit.collider != null ? hit.collider.gameObject : null;
        if (hitGo == null) return false;

        Mesh hitMesh = GetHitMesh(hit);
        // When the hit mesh cannot be resolved, submesh 0 is assumed, and the fallback below still
        // picks some manager on the object.
        int submesh = hitMesh != null ? SubMeshFromTriangle(hitMesh, hit.triangleIndex) : 0;

        PaintManager match = null;
        PaintManager anyOnRenderer = null;
        foreach (var pm in paintEngine.activePaintManagers)
        {
            if (pm == null || !pm.Initialized || pm.gameObject != hitGo) continue;
            if (pm.SubMesh == submesh) { match = pm; break; }
            if (anyOnRenderer == null) anyOnRenderer = pm;
        }
        if (match == null) match = anyOnRenderer;

        // A hit with no claiming manager passes null, which reports not blocked.
        return IsPaintManagerBlocked(match);
    }

    /// <summary>Hidden-part hits the ghost intercepted.</summary>
    public long ghostHitsSkipped;

    /// <summary>
    /// Maps a hit to the index of the PaintManager that owns the hit submesh (falling back to
    /// any manager on the hit object). Returns -1 when no manager claims the hit.
    /// </summary>
    public int ResolveSubmeshIndex(RaycastHit hit)
    {
        if (paintEngine == null || hit.triangleIndex < 0) return -1;

        GameObject hitGo = hit.collider != null ? hit.collider.gameObject : null;
        if (hitGo == null) return -1;

        Mesh hitMesh = GetHitMesh(hit);
        int submesh = hitMesh != null ? SubMeshFromTriangle(hitMesh, hit.triangleIndex) : 0;

        PaintManager match = null;
        PaintManager anyOnRenderer = null;
        foreach (var pm in paintEngine.activePaintManagers)
        {
            if (pm == null || !pm.Initialized || pm.gameObject != hitGo) continue;
            if (pm.SubMesh == submesh) { match = pm; break; }
            if (anyOnRenderer == null) anyOnRenderer = pm;
        }
        if (match == null) match = anyOnRenderer;
        // -1 means no manager on the hit object claims the hit.
        if (match == null) return -1;

        return paintEngine.activePaintManagers.IndexOf(match);
    }

    /// <summary>
    /// Maps the hit triangle to a PaintManager, then asks whether that
    /// submesh is in <see cref="hiddenSubmeshes"/>.
    /// </summary>
    public bool IsHitOnHiddenSubmesh(RaycastHit hit)
    {
        if (paintEngine == null || hit.triangleIndex < 0) return false;

        GameObject hitGo = hit.collider != null ? hit.collider.gameObject : null;
        if (hitGo == null) return false;

        Mesh hitMesh = GetHitMesh(hit);
        int submesh = hitMesh != null ? SubMeshFromTriangle(hitMesh, hit.triangleIndex) : 0;

        PaintManager match = null;
        PaintManager anyOnRenderer = null;
        foreach (var pm in paintEngine.activePaintManagers)
        {
            if (pm == null || !pm.Initialized || pm.gameObject != hitGo) continue;
            if (pm.SubMesh == submesh) { match = pm; break; }
            if (anyOnRenderer == null) anyOnRenderer = pm;
        }
        if (match == null) match = anyOnRenderer;
        if (match == null) return false;

        int idx = paintEngine.activePaintManagers.IndexOf(match);
        return idx >= 0 && hiddenSubmeshes.Contains(idx);
    }

    /// <summary>
    /// Visibility-and-ghost-aware raycast: skips geometry this controller has hidden
    /// (IsHitOnHiddenSubmesh) and - through MeshGhoster.Active - hidden ghosted parts,
    /// then reports the nearest visible surface. Short-circuits to a plain Physics.Raycast
    /// while nothing is hidden.
    /// </summary>
    public bool RaycastVisible(Ray ray, float maxDistance, int layerMask, out RaycastHit hit)
    {
        MeshGhoster ghoster = MeshGhoster.Active;
        bool ghosting = ghoster != null && ghoster.AnyHiddenNow;
        // The cheap single raycast is used whenever neither this controller nor the ghoster hides
        // anything.
        if (hiddenSubmeshes.Count == 0 && !ghosting)
            return Physics.Raycast(ray, out hit, maxDistance, layerMask);

        hit = default;
        RaycastHit[] hits = Physics.RaycastAll(ray, maxDistance, layerMask);
        if (hits == null || hits.Length == 0) return false;

        // RaycastAll returns hits in no guaranteed order. Sorting by distance lets the first
        // visible hit be the nearest one.
        System.Array.Sort(hits, CompareHitDistance);
        for (int i = 0; i < hits.Length; i++)
        {
            if (IsHitOnHiddenSubmesh(hits[i])) continue;
            if (ghosting && ghoster.IsHitHidden(hits[i]))
            {
                // A hidden ghosted part passes through to the next surface behind it.
                ghostHitsSkipped++;
                continue;
            }
            hit = hits[i];
            return true;
        }
        return false;
    }

    private static int CompareHitDistance(RaycastHit a, RaycastHit b)
    {
        return a.distance.CompareTo(b.distance);
    }

    private static Mesh GetHitMesh(RaycastHit hit)
    {
        return PaintGate.HitMesh(hit);
    }

    private static int SubMeshFromTriangle(Mesh mesh, int triangleIndex)
    {
        return PaintGate.SubmeshOf(mesh, triangleIndex);
    }
}
