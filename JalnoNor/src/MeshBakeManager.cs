using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using XDPaint;
using XDPaint.Core;
using XDPaint.Tools.Image;
using Debug = UnityEngine.Debug;

// Bakes the selected high-poly source (HighPolyBakeSource) down onto the low-poly meshes being painted, per submesh:
//   - "Normal map": the high-poly's surface normals projected along the low-poly's cage (NormalMapBaker) and
//     applied to the paint material.
//   - "Height map": the same projection's hit distances (HeightMapBaker), written to the paint layer.
// Time-sliced against a frame budget and cancellable.
public class MeshBakeManager : MonoBehaviour
{
    public AppManager appManager;
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public HighPolyBakeSource bakeSource;
    public HighPolyProjector projector;
    public MeshBakeRasterizer rasterizer;
    public NormalMapBaker normalBaker;
    public ColliderBaker colliderBaker;
    public HeightMapBaker heightBaker;
    public StatusBarController statusBar;

    [Header("Resolution (per baked texture)")]
    public int resolution = 1024;

    [Header("Height map")]
    public bool bakeHeightMap = false;

    [Header("Cage distance")]
    [Tooltip("Set > 0 to use a fixed ray length; 0 = auto.")]
    public float cageDistance = 0f;

    [Tooltip("Scales the auto cage. Leave at 1.")]
    public float cageMultiplier = 1f;

    [Tooltip("Skip submeshes that are hidden.")]
    public bool skipHiddenSubmeshes = true;

    [Header("Budget")]
    [Tooltip("Target max milliseconds per frame. The projection yields when crossed. Default 20.")]
    public float frameBudgetMs = 20f;

    public bool isBaking = false;
    public float progress = 0f;
    public bool lastBakeCanceled = false;
    public int lastSubmeshesBaked = 0;
    // The cage length the last normal bake actually used (auto or manual).
    public float lastCageUsed = 0f;

    /// <summary>
    /// Textures applied by the most recent bake; they are destroyed when the next bake starts or on
    /// teardown.
    /// </summary>
    private readonly List<Texture2D> ownedTextures = new List<Texture2D>();
    private bool cancelRequested = false;
    /// <summary>
    /// Set only when the bake itself showed the source, so Restore never hides a source the user
    /// made visible.
    /// </summary>
    private bool donorForcedVisible = false;

    private void OnDestroy()
    {
        // Restore runs before textures are destroyed so that temporary colliders and forced
        // visibility do not outlive this component.
        Restore();
        DestroyOwnedTextures();
    }

    public void RequestCancel()
    {
        // Only raises a flag; each loop checks it at its next step, and teardown then runs through
        // Restore and Finish.
        if (isBaking) cancelRequested = true;
    }

    // onProgress(0..1, detail), onDone(success). Projects the selected source onto the low-poly to bake its surface
    // normals into a map on the paint material. Fails at once when a bake is running, a part is not wired or no
    // source is selected.
    public void StartBakeNormals(Action<float, string> onProgress, Action<bool> onDone)
    {
        if (isBaking) { Debug.LogWarning("[MeshBake] A bake is already running."); onDone?.Invoke(false); return; }
        if (paintEngine == null || rasterizer == null || projector == null || normalBaker == null || bakeSource == null)
        {
            Debug.LogWarning("[MeshBake] Not wired."); onDone?.Invoke(false); return;
        }
        if (!bakeSource.HasSource)
        {
            Debug.LogWarning("[MeshBake] No high-poly source selected."); onDone?.Invoke(false); return;
        }
        StartCoroutine(BakeNormalsRoutine(onProgress, onDone));
    }

    private IEnumerator BakeNormalsRoutine(Action<float, string> onProgress, Action<bool> onDone)
    {
        isBaking = true;
        cancelRequested = false;
        lastBakeCanceled = false;
        lastSubmeshesBaked = 0;
        progress = 0f;
        Report(onProgress, 0f, "Preparing the high-poly source...");

        List<GameObject> donor = bakeSource.GetSelectedObjects();
        if (donor == null || donor.Count == 0)
        {
            Debug.LogWarning("[MeshBake] The selected source has no geometry.");
            Finish(onProgress, onDone, false);
            yield break;
        }
        // Show the source for the bake if it is hidden; Restore hides it again.
        if (!bakeSource.sourceVisible) { bakeSource.SetSourceVisible(true); donorForcedVisible = true; yield return null; }

        // Pass 1: collect drawable low-poly submeshes (hidden ones skipped).
        var pms = new List<PaintManager>();
        for (int i = 0; i < paintEngine.activePaintManagers.Count; i++)
        {
            PaintManager pm = paintEngine.activePaintManagers[i];
            if (pm == null || !pm.Initialized) continue;
            // Index i is the position in activePaintManagers, which is what the layer manager's
            // hidden check expects.
            if (skipHiddenSubmeshes && layerManager != null && layerManager.IsPositionalSubmeshHidden(i)) continue;
            if (pm.ObjectForPainting == null) continue;
            // Never bake a normal map onto the high-poly part itself, should it happen to be drawn in the paint.
            if (bakeSource.ContainsTransform(pm.ObjectForPainting.transform)) continue;
            pms.Add(pm);
        }
        if (pms.Count == 0) { Debug.LogWarning("[MeshBake] No eligible low-poly submesh to bake into."); Restore(); Finish(onProgress, onDone, false); yield break; }

        // Give the high-poly parts exact MeshColliders so the ray hits what you see, not their AABB. Cooking is
        // progressive (yields between parts) and cancellable - on Cancel, Restore removes the colliders.
        List<HighPolyProjector.PendingCollider> pending = projector.PrepareHighPolyColliders(donor);
        yield return CookCollidersRoutine(pending, onProgress);
        // A cancel during cooking still has to remove the partly added colliders, so Restore runs
        // before Finish.
        if (cancelRequested) { Restore(); Finish(onProgress, onDone, false); yield break; }

        float cage = cageDistance > 0f
            ? cageDistance
            : projector.AutoCageDistance(donor) * Mathf.Max(0.05f, cageMultiplier);
        lastCageUsed = cage;
        // The ray mask holds only the high-poly layer, so rays cannot hit the low-poly itself.
        int mask = 1 << projector.highPolyLayer;

        DestroyOwnedTextures();
        // A single buffer of resolution squared samples is shared by every submesh; a texel left
        // unmapped in this pass keeps the previous submesh's sample.
        var hits = new HighPolyProjector.HitSample[resolution * resolution];
        int baked = 0;

        for (int s = 0; s < pms.Count; s++)
        {
            if (cancelRequested) break;
            PaintManager pm = pms[s];
            // The posed mesh of the paint manager.
            Mesh mesh = PaintEngine.GetPaintManagerPosedMesh(pm);
            if (mesh == null) continue;
            int submesh = pm.SubMesh;
            if (submesh < 0 || submesh >= mesh.subMeshCount) continue;

            string label = "Submesh " + (s + 1) + " of " + pms.Count;
            // Collider preparation takes 0 to 0.20; the submeshes share 0.20 to 0.95 evenly, so
            // with 4 submeshes the second starts at 0.2 + 0.75 * 0.25 = 0.3875.
            float baseP = 0.20f + 0.75f * (s / (float)pms.Count);
            float spanP = 0.75f / pms.Count;

            Report(onProgress, baseP, label + ": mapping UVs...");
            rasterizer.resolution = resolution;
            if (!rasterizer.Rasterize(mesh, pm.ObjectForPainting.transform, submesh)) continue;
            yield return null;
            if (cancelRequested) break;

            // Project.
            yield return ProjectRoutine(hits, cage, mask, label, baseP, spanP * 0.90f, onProgress);
            if (cancelRequested) break;

            // Height encode first, then the normal encode.
            if (bakeHeightMap && heightBaker != null)
            {
                Report(onProgress, baseP + spanP * 0.90f, label + ": encoding height...");
                Texture2D heightTex = heightBaker.Bake(rasterizer, hits, cage);
                if (heightTex != null)
                {
                    // The layer writer takes the position in the live list, which can differ from
                    // s because skipped managers are not counted.
                    int pi = paintEngine.activePaintManagers.IndexOf(pm);
                    // Ownership passes to this manager only when the write succeeds; otherwise the
                    // texture is destroyed straight away.
                    if (heightBaker.WriteToLayer(heightTex, pi)) ownedTextures.Add(heightTex);
                    else UnityEngine.Object.Destroy(heightTex);
                }
            }

            Report(onProgress, baseP + spanP * 0.90f, label + ": encoding tangent space...");
            Texture2D texture = normalBaker.Bake(rasterizer, hits);
            if (texture == null) continue;
            if (normalBaker.ApplyToMaterial(pm, texture))
            {
                ownedTextures.Add(texture);
                baked++;
            }
            else UnityEngine.Object.Destroy(texture);

            yield return null;
        }

        Restore();
        lastSubmeshesBaked = baked;
        lastBakeCanceled = cancelRequested;
        Debug.Log("[MeshBake] Normal bake done: " + baked + " submesh(es), cage " + cage.ToString("F4") + (lastBakeCanceled ? " (CANCELED)." : "."));
        // A cancelled bake reports failure even if some submeshes were already applied.
        Finish(onProgress, onDone, baked > 0 && !lastBakeCanceled);
    }

    // Cooks the high-poly parts' MeshColliders one part at a time, yielding between each. Uses the ColliderBaker
    // when wired and waits for it; otherwise assigns the mesh directly. Cancellable (the caller restores).
    private IEnumerator CookCollidersRoutine(List<HighPolyProjector.PendingCollider> pending, Action<float, string> onProgress)
    {
        if (pending == null || pending.Count == 0) yield break;
        for (int c = 0; c < pending.Count; c++)
        {
            if (cancelRequested) yield break;
            HighPolyProjector.PendingCollider pc = pending[c];
            if (pc.collider == null || pc.mesh == null) continue;
            Report(onProgress, 0.02f + 0.18f * (c / (float)pending.Count), "Preparing the high-poly source (" + (c + 1) + " of " + pending.Count + ")...");
            if (colliderBaker != null)
            {
                bool done = false;
                colliderBaker.BakeSingleCollider(pc.collider, pc.mesh, () => done = true);
                while (!done && !cancelRequested) yield return null;
            }
            else
            {
                pc.collider.sharedMesh = pc.mesh;
                yield return null;
            }
        }
    }

    // Fires one projection ray per mapped texel of the rasterized submesh, time-sliced against a frame budget so
    // a big bake stays responsive. Results land in the row-major `hits` buffer.
    private IEnumerator ProjectRoutine(HighPolyProjector.HitSample[] hits, float cage, int mask,
        string label, float baseP, float spanP, Action<float, string> onProgress)
    {
        bool[] mapped = rasterizer.texelMapped;
        Vector3[] pos = rasterizer.texelWorldPos;
        Vector3[] nrm = rasterizer.texelWorldNormal;
        int count = hits.Length;
        Stopwatch sw = Stopwatch.StartNew();
        int found = 0;
        for (int i = 0; i < count; i++)
        {
            if (cancelRequested) yield break;
            if (mapped[i])
            {
                hits[i] = projector.ProjectTexel(pos[i], nrm[i], cage, mask);
                if (hits[i].mapped) found++;
            }
            // The budget is checked after each texel, so a single slow ray can overrun it by one
            // ray's cost.
            if (sw.Elapsed.TotalMilliseconds >= frameBudgetMs)
            {
                float f = (i + 1) / (float)count;
                Report(onProgress, baseP + spanP * f, label + ": projecting onto the high-poly (" + Mathf.RoundToInt(f * 100f) + "%, " + found.ToString("N0") + " hits)");
                yield return null;
                sw.Restart();
            }
        }
    }

    public void Restore()
    {
        if (projector != null) projector.CleanupHighPolyColliders();
        // Hide the source again if the bake is what made it visible.
        if (donorForcedVisible)
        {
            if (bakeSource != null) bakeSource.SetSourceVisible(false);
            donorForcedVisible = false;
        }
    }

    private void DestroyOwnedTextures()
    {
        for (int i = 0; i < ownedTextures.Count; i++)
            if (ownedTextures[i] != null) UnityEngine.Object.Destroy(ownedTextures[i]);
        ownedTextures.Clear();
    }

    private void Report(Action<float, string> onProgress, float p, string detail)
    {
        progress = p;
        onProgress?.Invoke(p, detail);
    }

    private void Finish(Action<float, string> onProgress, Action<bool> onDone, bool ok)
    {
        isBaking = false;
        progress = 1f;
        // A null detail marks the end of progress for listeners.
        onProgress?.Invoke(1f, null);
        onDone?.Invoke(ok);
    }
}
