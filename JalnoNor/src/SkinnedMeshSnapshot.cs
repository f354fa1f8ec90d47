using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Posed copies of the loaded model's skinned meshes. A skinned renderer's shared mesh is the
/// bind pose; raycasts, colliders, outlines and welds need the pose on screen, so each skinned
/// renderer gets a baked mesh, re-baked while the animation plays, when a sample or a stop changes
/// the pose, or on RefreshNow.
/// poseVersion counts the re-bakes and OnSnapshotsRebuilt announces them.
/// </summary>
public class SkinnedMeshSnapshot : MonoBehaviour
{
    public static SkinnedMeshSnapshot Instance { get; private set; }

    /// <summary>Off: every accessor answers with the bind-pose shared mesh.</summary>
    public bool enableSnapshots = true;
    public ModelAnimationController modelAnimation;
    /// <summary>Bumped on every re-bake of the snapshots.</summary>
    public int poseVersion;

    public event Action OnSnapshotsRebuilt;

    private readonly Dictionary<SkinnedMeshRenderer, Mesh> posed = new Dictionary<SkinnedMeshRenderer, Mesh>();

    void Awake()
    {
        if (Instance == null) Instance = this;
    }

    void Start()
    {
        if (modelAnimation == null) modelAnimation = FindObjectOfType<ModelAnimationController>(true);
        if (modelAnimation != null) modelAnimation.OnPoseChanged += HandlePoseChanged;
    }

    // While playing, LateUpdate re-bakes after the frame's sample and anything that adjusts it.
    void HandlePoseChanged()
    {
        if (!modelAnimation.isPlaying) RefreshNow();
    }

    void OnDestroy()
    {
        if (modelAnimation != null) modelAnimation.OnPoseChanged -= HandlePoseChanged;
        ReleaseAll();
        if (Instance == this) Instance = null;
    }

    void LateUpdate()
    {
        if (!enableSnapshots || posed.Count == 0) return;
        if (modelAnimation != null && modelAnimation.isPlaying) RefreshNow();
    }

    /// <summary>Takes snapshots of every skinned renderer under model, dropping the old ones.</summary>
    public void Bind(GameObject model)
    {
        ReleaseAll();
        if (model == null || !enableSnapshots) return;
        foreach (SkinnedMeshRenderer smr in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            Bake(smr);
        Rebuilt();
    }

    /// <summary>Destroys the baked meshes.</summary>
    public void ReleaseAll()
    {
        foreach (Mesh m in posed.Values)
            if (m != null) Destroy(m);
        posed.Clear();
    }

    /// <summary>Re-bakes every snapshot in the current pose and repoints colliders that used them.</summary>
    public void RefreshNow()
    {
        var keys = new List<SkinnedMeshRenderer>(posed.Keys);
        foreach (SkinnedMeshRenderer smr in keys)
        {
            if (smr == null) { posed.Remove(smr); continue; }
            Bake(smr);
            MeshCollider mc = smr.GetComponent<MeshCollider>();
            if (mc != null && mc.sharedMesh == posed[smr])
            {
                mc.sharedMesh = null;
                mc.sharedMesh = posed[smr];
            }
        }
        Rebuilt();
    }

    /// <summary>The snapshot of smr (baked on first request), or null when snapshots are off.</summary>
    public Mesh PosedMesh(SkinnedMeshRenderer smr)
    {
        if (smr == null || !enableSnapshots || smr.sharedMesh == null) return null;
        Mesh m;
        if (posed.TryGetValue(smr, out m) && m != null) return m;
        return Bake(smr);
    }

    /// <summary>Bakes smr's snapshot again now, in the pose it has this moment.</summary>
    public Mesh RebakeFor(SkinnedMeshRenderer smr)
    {
        if (smr == null || smr.sharedMesh == null) return null;
        if (!enableSnapshots) return smr.sharedMesh;
        return Bake(smr);
    }

    /// <summary>Writes the posed vertices of smr into target when the vertex counts agree.</summary>
    public bool ApplyPosedVertices(SkinnedMeshRenderer smr, Mesh target)
    {
        Mesh m = PosedMesh(smr);
        if (m == null || target == null || m.vertexCount != target.vertexCount) return false;
        target.vertices = m.vertices;
        target.RecalculateBounds();
        return true;
    }

    private Mesh Bake(SkinnedMeshRenderer smr)
    {
        Mesh m;
        if (!posed.TryGetValue(smr, out m) || m == null)
        {
            m = new Mesh();
            m.name = smr.sharedMesh.name + " (posed)";
            m.indexFormat = smr.sharedMesh.indexFormat;
            posed[smr] = m;
        }
        smr.BakeMesh(m, false);
        return m;
    }

    private void Rebuilt()
    {
        poseVersion++;
        if (OnSnapshotsRebuilt != null) OnSnapshotsRebuilt();
    }

    /// <summary>The mesh as it shows: a skinned renderer's snapshot, else its shared or filter mesh.</summary>
    public static Mesh MeshFor(Renderer r)
    {
        if (r == null) return null;
        SkinnedMeshRenderer smr = r as SkinnedMeshRenderer;
        if (smr != null)
        {
            Mesh m = Instance != null ? Instance.PosedMesh(smr) : null;
            return m != null ? m : smr.sharedMesh;
        }
        MeshFilter mf = r.GetComponent<MeshFilter>();
        return mf != null ? mf.sharedMesh : null;
    }

    /// <summary>Points mc at smr's posed mesh (re-cooking it), falling back to the bind pose.</summary>
    public static void PointColliderAtPosed(SkinnedMeshRenderer smr, MeshCollider mc)
    {
        if (smr == null || mc == null) return;
        Mesh m = MeshFor(smr);
        mc.sharedMesh = null;
        mc.sharedMesh = m;
    }
}
