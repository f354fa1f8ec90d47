using System.Diagnostics;
using UnityEngine;

/// <summary>
/// The cut for bone-deformed parts: builds a mesh edit from the part's
/// baked pose, commits it with the general cut's quad settings, records
/// undo / redo, and refreshes the collider, the raycast data and the
/// wireframe / seam overlays afterwards.
/// </summary>
public class ScalpelSkinnedCutter : MonoBehaviour
{
    /// <summary>
    /// The general cut's instance - this class reuses its quad settings,
    /// ghoster, paint engine and overlays.
    /// </summary>
    public DecimateBrushTool polyShave;

    public int cutsMade;
    public int undoApplied;
    public int lastVertsBefore;
    public int lastVertsAfter;
    public int lastQuadsMade;
    public int lastMaxBones;
    public bool lastHadWeights;
    public bool lastColliderRecooked;
    public float lastCommitMs;
    public string lastPart = "";
    public string lastRefusal = "";

    /// <summary>
    /// The decimate data for a skinned part. Refuses a missing or unreadable
    /// mesh, a playing animation, a ghost record that does not fit, and
    /// anything DecimateMeshEdit's own gates refuse.
    /// </summary>
    public DecimateMeshEdit Begin(SkinnedMeshRenderer smr, out string why)
    {
        why = "";
        lastRefusal = "";
        if (smr == null || smr.sharedMesh == null)
        {
            why = "this skinned part has no mesh";
            lastRefusal = why;
            return null;
        }
        lastPart = smr.name;
        Mesh source = smr.sharedMesh;
        SkinnedMeshSnapshot sms = SkinnedMeshSnapshot.Instance;
        // Cutting during playback is refused because the bake below would take a moving pose.
        if (sms != null && sms.modelAnimation != null && sms.modelAnimation.isPlaying)
        {
            why = "the animation is playing - pause it, then cut";
            lastRefusal = why;
            return null;
        }
        // Gate refusals before the ghost window opens.
        if (!source.isReadable)
        {
            why = "the mesh is not readable";
            lastRefusal = why;
            return null;
        }
        MeshGhoster ghoster = polyShave != null ? polyShave.ghoster : null;
        if (ghoster != null && !ghoster.BeginGhostedEdit(source, smr.gameObject))
        {
            why = "the ghost record of this part does not fit it - restore the ghost first";
            lastRefusal = why;
            return null;
        }
        // The snapshot's rebake when there is one; otherwise our own bake,
        // destroyed after the edit has taken its copy.
        Mesh live = null;
        bool bakedOwned = false;
        if (sms != null && sms.enableSnapshots)
            live = sms.RebakeFor(smr);
        // Falls back to a local bake when the snapshot gives nothing or hands back the source mesh
        // itself; the edit must read a posed copy, not the shared mesh.
        if (live == null || live == source)
        {
            live = new Mesh();
            live.indexFormat = source.indexFormat;
            // BakeMesh with useScale true bakes the current pose including the renderer's scale.
            smr.BakeMesh(live, true);
            bakedOwned = true;
        }
        DecimateMeshEdit edit = new DecimateMeshEdit(smr, live);
        if (bakedOwned)
            UnityEngine.Object.Destroy(live);
        if (!edit.Valid)
        {
            // Closes the ghost session opened above, so a refused edit does not leave it hanging.
            if (ghoster != null) ghoster.EndGhostedEdit(source, smr.gameObject);
            why = edit.invalidReason;
            lastRefusal = why;
            return null;
        }
        lastVertsBefore = source.vertexCount;
        lastHadWeights = edit.boneW != null;
        lastMaxBones = edit.maxBonesPerVertex;
        return edit;
    }

    public bool Commit(DecimateMeshEdit edit) { return Commit(edit, false); }

    /// <summary>
    /// Commit the edit. plain: no quad densification.
    /// </summary>
    public bool Commit(DecimateMeshEdit edit, bool plain)
    {
        if (edit == null || !edit.Valid || edit.skin == null) return false;
        Stopwatch sw = Stopwatch.StartNew();
        SkinnedMeshRenderer smr = edit.skin;
        // The two UV helpers are static toggles shared with the general cut; their state is saved
        // so it can be put back even if the upload throws.
        bool savedCorridor = DecimateUvKeeper.enabled;
        bool savedPatcher = DecimateUvPatcher.enabled;
        DecimateUvKeeper.enabled = false;
        DecimateUvPatcher.enabled = false;
        // Defaults used when no general cut instance is linked.
        float bend = polyShave != null ? polyShave.quadMaxBendDegrees : 30f;
        float square = polyShave != null ? polyShave.quadMinSquareness : 0.35f;
        // The UV helpers are switched off only for the upload and always
        // restored.
        try { edit.FinalUpload(!plain, bend, square); }
        finally
        {
            DecimateUvKeeper.enabled = savedCorridor;
            DecimateUvPatcher.enabled = savedPatcher;
        }
        lastQuadsMade = edit.quadsMade;
        lastVertsAfter = edit.mesh.vertexCount;
        DecimateRecord rec = edit.BuildRecord();
        MeshGhoster g2 = polyShave != null ? polyShave.ghoster : null;
        if (g2 != null)
        {
            // Hidden ghost triangles are captured after the upload so undo and redo can put them
            // back alongside the visible ones.
            rec.ghostTris = g2.OpenEditHiddenTris(edit.mesh);
            rec.ghostSizes = g2.OpenEditHiddenSizes(edit.mesh);
        }
        // Refresh also ends the ghost session that Begin opened.
        Refresh(smr, edit.mesh);
        PaintEngine pe = polyShave != null ? polyShave.paintEngine : null;
        if (pe != null && pe.undoJournal != null)
        {
            pe.undoJournal.AddObjectStep(new UndoObjectStep("scalpel skinned",
                () => ApplyRecord(smr, rec, false),
                () => ApplyRecord(smr, rec, true)));
        }
        MarkProjectChanged();
        cutsMade++;
        lastCommitMs = (float)sw.Elapsed.TotalMilliseconds;
        UnityEngine.Debug.Log("[ScalpelSkinned] part=" + smr.name + " verts " + lastVertsBefore + "->"
            + lastVertsAfter + " tris " + edit.startTris + "->" + edit.liveTris
            + " quads=" + lastQuadsMade + " weights=" + lastHadWeights + " maxBones=" + lastMaxBones
            + " colliderRecooked=" + lastColliderRecooked + " commitMs=" + lastCommitMs.ToString("F0"));
        return true;
    }

    /// <summary>
    /// Put the mesh in its recorded state (undo / redo). Does nothing when
    /// the part no longer carries the recorded mesh.
    /// </summary>
    public void ApplyRecord(SkinnedMeshRenderer smr, DecimateRecord rec, bool after)
    {
        if (smr == null || rec == null || rec.mesh == null) return;
        // A record is only applied to the exact mesh it was taken from; after the part's mesh is
        // swapped, undo and redo do nothing.
        if (smr.sharedMesh != rec.mesh) return;
        Mesh mesh = rec.mesh;
        MeshGhoster g = polyShave != null ? polyShave.ghoster : null;
        // Stops if the ghost record no longer fits; nothing has been written yet at this point.
        if (g != null && !g.BeginGhostedEdit(mesh, smr.gameObject)) return;
        int n = mesh.vertexCount;
        Vector3[] pos = mesh.vertices;
        Vector3[] posSet = after ? rec.afterPos : rec.beforePos;
        // Indexed assignments: only the recorded vertices change.
        for (int i = 0; i < rec.indices.Length; i++)
        {
            int vi = rec.indices[i];
            // Out-of-range indices are skipped so a record never writes past the mesh.
            if (vi < 0 || vi >= n) continue;
            pos[vi] = posSet[i];
        }
        mesh.vertices = pos;
        Vector3[] nrm = after ? rec.afterNrm : rec.beforeNrm;
        if (nrm != null)
        {
            Vector3[] arr = mesh.normals;
            // Each optional channel is written only when the mesh still has that channel at full
            // vertex count.
            if (arr != null && arr.Length == n)
            {
                for (int i = 0; i < rec.indices.Length; i++)
                {
                    int vi = rec.indices[i];
                    if (vi >= 0 && vi < n) arr[vi] = nrm[i];
                }
                mesh.normals = arr;
            }
        }
        Vector2[] uvs = after ? rec.afterUv : rec.beforeUv;
        if (uvs != null)
        {
            Vector2[] arr = mesh.uv;
            if (arr != null && arr.Length == n)
            {
                for (int i = 0; i < rec.indices.Length; i++)
                {
                    int vi = rec.indices[i];
                    if (vi >= 0 && vi < n) arr[vi] = uvs[i];
                }
                mesh.uv = arr;
            }
        }
        Vector4[] tangs = after ? rec.afterTan : rec.beforeTan;
        if (tangs != null)
        {
            Vector4[] arr = mesh.tangents;
            if (arr != null && arr.Length == n)
            {
                for (int i = 0; i < rec.indices.Length; i++)
                {
                    int vi = rec.indices[i];
                    if (vi >= 0 && vi < n) arr[vi] = tangs[i];
                }
                mesh.tangents = arr;
            }
        }
        Color[] cols = after ? rec.afterCol : rec.beforeCol;
        if (cols != null)
        {
            Color[] arr = mesh.colors;
            if (arr != null && arr.Length == n)
            {
                for (int i = 0; i < rec.indices.Length; i++)
                {
                    int vi = rec.indices[i];
                    if (vi >= 0 && vi < n) arr[vi] = cols[i];
                }
                mesh.colors = arr;
            }
        }
        int[][] tris = after ? rec.afterTris : rec.beforeTris;
        int nv = mesh.vertexCount;
        // Triangles are restored only when the sub-mesh count still matches; ghosted triangles are
        // merged back per sub-mesh.
        if (tris != null && tris.Length == mesh.subMeshCount)
        {
            for (int i = 0; i < tris.Length; i++)
                mesh.SetTriangles(MeshGhoster.WithGhosted(tris[i], rec.ghostTris, i, nv), i, false);
        }
        mesh.RecalculateBounds();
        if (rec.polyRecord != null)
        {
            DecimateSourcePolygons.Apply(rec.polyRecord, mesh,
                MeshGhoster.WithGhostedSizes(after ? rec.afterSizes : rec.beforeSizes,
                    tris, rec.ghostTris, rec.ghostSizes, nv));
        }
        Refresh(smr, mesh);
        MarkProjectChanged();
        undoApplied++;
    }

    /// <summary>
    /// Declare a live edit dead: end the ghost session without restoring
    /// anything. The sharedMesh is left wherever it is.
    /// </summary>
    public void Abandon(DecimateMeshEdit edit)
    {
        if (edit == null || edit.mesh == null || polyShave == null || polyShave.ghoster == null)
            return;
        polyShave.ghoster.EndGhostedEdit(edit.mesh, edit.owner);
    }

    public void Refresh(SkinnedMeshRenderer smr, Mesh mesh)
    {
        lastColliderRecooked = false;
        if (smr == null || mesh == null) return;
        if (polyShave != null && polyShave.ghoster != null)
            polyShave.ghoster.EndGhostedEdit(mesh, smr.gameObject);
        Mesh posed = null;
        SkinnedMeshSnapshot sms = SkinnedMeshSnapshot.Instance;
        if (sms != null && sms.enableSnapshots)
        {
            // The posed mesh is fetched before the snapshot refresh and used for the collider and
            // raycast vertices, while UVs always come from the rest mesh.
            posed = sms.PosedMesh(smr);
            sms.RefreshNow();
        }
        MeshCollider mc = smr.GetComponent<MeshCollider>();
        if (mc != null)
        {
            Mesh cur = mc.sharedMesh;
            // The collider already holds the fresh posed mesh.
            if (posed != null && posed != mesh && cur == posed)
                lastColliderRecooked = true;
            else if (cur == null || cur == mesh)
                Recook(mc, posed != null ? posed : mesh);
            else if (cur.isReadable && cur.name.EndsWith("_PosedCollider"))
            {
                smr.BakeMesh(cur, true);
                Recook(mc, cur);
            }
        }
        XDPaint.Controllers.RaycastController rc =
            XDPaint.Utils.Singleton<XDPaint.Controllers.RaycastController>.Instance;
        if (rc != null)
        {
            rc.JalnoNorRefreshVertices(smr.transform, posed != null ? posed : mesh);
            rc.JalnoNorRefreshUVs(smr.transform, mesh);
        }
        if (polyShave == null) return;
        if (polyShave.ghoster != null) polyShave.ghoster.NoteVerticesMoved(mesh);
        if (polyShave.wireframe != null)
        {
            // A visible wireframe rebuilds now; a hidden one only notes the change.
            if (polyShave.wireframe.IsEnabled())
                polyShave.wireframe.RebuildKeepingOld(null);
            else
                polyShave.wireframe.HandlePoseRebuilt();
        }
        if (polyShave.uvSeams != null) polyShave.uvSeams.HandlePoseRebuilt();
    }

    /// <summary>
    /// Cook the mesh into the collider; sharedMesh is assigned null first so
    /// the cook cannot be skipped as unchanged.
    /// </summary>
    private void Recook(MeshCollider mc, Mesh m)
    {
        ColliderBaker.ApplyPaintTargetOptions(mc);
        // Assigning the same mesh again would not re-cook the collider.
        mc.sharedMesh = null;
        mc.sharedMesh = m;
        lastColliderRecooked = true;
    }

    /// <summary>
    /// A cut changes a shared mesh: mark the project's assets and export as
    /// changed.
    /// </summary>
    private void MarkProjectChanged()
    {
        ProjectManager pm = polyShave != null ? polyShave.projectManager : null;
        if (pm == null) return;
        pm.MarkAssetsDirty();
        // Export is flagged separately from assets so an export reflects the cut.
        if (pm.exportDirty != null) pm.exportDirty.MarkDirty("Scalpel cut a skinned part");
    }
}
