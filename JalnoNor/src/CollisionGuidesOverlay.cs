/*
 * Draws line guides for the scene's physics colliders each frame and builds a text report that
 * flags colliders likely to behave unlike they look. LateUpdate rescans on a timer, creates
 * materials and unit line meshes on demand in EnsureResources, then DrawCollider picks a shape per
 * collider type. Submit draws each shape once with a material that passes the depth test and,
 * optionally, again with one that fails it, so occluded parts show faded. Mesh colliders are
 * converted once into line meshes and cached per source mesh with a stamp, so Rescan can drop
 * copies whose source changed. The report works from the collider array of the last Rescan, so
 * LogReport rescans first.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

public class CollisionGuidesOverlay : MonoBehaviour
{
    /// <summary>
    /// Master switch read by LateUpdate. SetShow turns it on with a rescan and report, and
    /// EnsureResources clears it when the shader cannot be found.
    /// </summary>
    public bool showGuides = false;
    /// <summary>
    /// When true, every guide is drawn a second time with the Greater depth test, so parts behind
    /// other geometry appear in hiddenColor.
    /// </summary>
    public bool showHidden = true;

    public Color visibleColor = new Color(0f, 1f, 0.25f, 1f);
    public Color hiddenColor = new Color(0f, 1f, 0.25f, 0.3f);

    public float backFacingAlpha = 0.12f;

    /// <summary>
    /// Interval in unscaled seconds between automatic rescans; Rescan clamps it to at least 0.05.
    /// </summary>
    public float rescanSeconds = 0.5f;

    /// <summary>
    /// Meshes with more triangles than this are not baked into lines; a world bounds box is drawn
    /// for them instead.
    /// </summary>
    public int maxTrianglesPerMesh = 3000000;

    /// <summary>
    /// When false, disabled colliders still count toward the report header's disabled total but get
    /// no line of their own.
    /// </summary>
    public bool reportDisabled = true;

    public string lastReport = "";
    public List<string> colliderReport = new List<string>();

    /// <summary>
    /// The collider and mesh-collider counts cover only enabled colliders on active objects and are
    /// set by Rescan; the triangle and flagged counts are set by BuildReport.
    /// </summary>
    public int lastColliderCount;
    public int lastMeshColliderCount;
    public int lastTriangleCount;
    public int lastFlaggedCount;

    public Camera viewCamera;

    /// <summary>
    /// Snapshot from the last Rescan; entries can be destroyed before the next scan, so every
    /// reader null-checks them.
    /// </summary>
    public Collider[] colliders = new Collider[0];

    /// <summary>
    /// Maps a collider's source mesh to its baked line mesh, or to null when it could not be baked,
    /// so a failed bake is not retried every frame.
    /// </summary>
    private readonly Dictionary<Mesh, Mesh> lineMeshes = new Dictionary<Mesh, Mesh>();
    /// <summary>
    /// Stamp of each source mesh taken at bake time, compared in Rescan to spot in-place edits.
    /// </summary>
    private readonly Dictionary<Mesh, long> lineMeshStamp = new Dictionary<Mesh, long>();
    private Material visibleMat;
    private Material hiddenMat;
    private Mesh unitCube;
    private Mesh unitRings;
    private Mesh unitCylinderSides;
    private float nextScan;
    /// <summary>
    /// Lets LateUpdate free the baked meshes once, on the first frame after guides turn off, rather
    /// than on every hidden frame.
    /// </summary>
    private bool wasShowing;

    public void SetShow(bool on)
    {
        bool was = showGuides;
        showGuides = on;
        // Only an off-to-on change triggers the rescan and report, so calling SetShow(true)
        // repeatedly does not flood the log.
        if (on && !was) { Rescan(); LogReport(); }
    }

    [ContextMenu("Log Report")]
    public void LogReport()
    {
        // Rescanning here makes the report and its header counts reflect the scene now rather than
        // the last timed scan.
        Rescan();
        BuildReport();
        Debug.Log(lastReport);
    }

    public void LateUpdate()
    {
        if (!showGuides)
        {
            // Baked copies are freed while hidden and rebuilt lazily by GetLineMesh when guides
            // come back.
            if (wasShowing) ReleaseLineMeshes();
            wasShowing = false;
            return;
        }
        wasShowing = true;

        // Unscaled time keeps rescans running while the game is paused with a time scale of zero.
        if (Time.unscaledTime >= nextScan) Rescan();
        // A missing shader clears showGuides inside EnsureResources, so nothing is drawn from then
        // on.
        if (!EnsureResources()) return;

        // Parameters are rebuilt each frame so a changed viewCamera or its culling mask takes
        // effect at once.
        RenderParams vis = MakeParams(visibleMat);
        RenderParams hid = MakeParams(hiddenMat);

        for (int i = 0; i < colliders.Length; i++)
        {
            Collider c = colliders[i];
            if (c == null || !c.enabled || !c.gameObject.activeInHierarchy) continue;
            DrawCollider(c, vis, hid);
        }
    }

    public void OnDisable()
    {
        // Only the baked copies are freed here; the materials and unit meshes stay for reuse and
        // are destroyed in OnDestroy.
        ReleaseLineMeshes();
        wasShowing = false;
    }

    public void OnDestroy()
    {
        ReleaseLineMeshes();
        if (visibleMat != null) Destroy(visibleMat);
        if (hiddenMat != null) Destroy(hiddenMat);
        if (unitCube != null) Destroy(unitCube);
        if (unitRings != null) Destroy(unitRings);
        if (unitCylinderSides != null) Destroy(unitCylinderSides);
    }

    /// <summary>
    /// Tries the types in this order: mesh, box, sphere, capsule. Any other collider type gets its
    /// world bounds box.
    /// </summary>
    private void DrawCollider(Collider c, RenderParams vis, RenderParams hid)
    {
        Transform t = c.transform;

        MeshCollider mc = c as MeshCollider;
        if (mc != null)
        {
            // The baked mesh is in the source mesh's local space, so it takes the full transform
            // matrix. A null, unreadable, triangle-less or over-cap mesh yields null and falls
            // back to bounds.
            Mesh line = GetLineMesh(mc.sharedMesh);
            if (line != null) Submit(line, t.localToWorldMatrix, vis, hid);
            else DrawBounds(c, vis, hid);
            return;
        }

        BoxCollider bc = c as BoxCollider;
        if (bc != null)
        {
            // The unit cube spans -0.5 to 0.5, so size (2,1,4) gives a box from -1..1, -0.5..0.5
            // and -2..2 around center, before the transform applies rotation and scale.
            Matrix4x4 m = t.localToWorldMatrix * Matrix4x4.TRS(bc.center, Quaternion.identity, bc.size);
            Submit(unitCube, m, vis, hid);
            return;
        }

        SphereCollider sc = c as SphereCollider;
        if (sc != null)
        {
            Vector3 ls = t.lossyScale;
            // A sphere collider stays round under non-uniform scale, using the largest absolute
            // axis; scale (1,-3,2) with radius 0.5 draws rings of radius 1.5.
            float maxS = Mathf.Max(Mathf.Abs(ls.x), Mathf.Max(Mathf.Abs(ls.y), Mathf.Abs(ls.z)));
            float r = sc.radius * maxS;
            Matrix4x4 m = Matrix4x4.TRS(t.TransformPoint(sc.center), t.rotation, new Vector3(r, r, r));
            Submit(unitRings, m, vis, hid);
            return;
        }

        CapsuleCollider cc = c as CapsuleCollider;
        if (cc != null)
        {
            DrawCapsule(cc, vis, hid);
            return;
        }

        DrawBounds(c, vis, hid);
    }

    private void DrawCapsule(CapsuleCollider cc, RenderParams vis, RenderParams hid)
    {
        Transform t = cc.transform;
        Vector3 ls = t.lossyScale;
        ls = new Vector3(Mathf.Abs(ls.x), Mathf.Abs(ls.y), Mathf.Abs(ls.z));

        Quaternion capRot = Quaternion.identity;
        float lenMul = ls.y;
        float radMul = Mathf.Max(ls.x, ls.z);
        // Direction 0 is X, 1 is Y, 2 is Z. capRot turns the unit meshes' Y axis onto the capsule
        // axis; the length uses that axis's scale and the radius uses the larger of the other two.
        if (cc.direction == 0) { capRot = Quaternion.Euler(0f, 0f, 90f); lenMul = ls.x; radMul = Mathf.Max(ls.y, ls.z); }
        else if (cc.direction == 2) { capRot = Quaternion.Euler(90f, 0f, 0f); lenMul = ls.z; radMul = Mathf.Max(ls.x, ls.y); }

        float r = cc.radius * radMul;
        // Distance from the center to each end sphere's center. Height 2 and radius 0.5 at unit
        // scale give 0.5. It is clamped to 0 when the height is at most twice the radius, and the
        // capsule is then drawn as a sphere with no side lines.
        float half = Mathf.Max(cc.height * lenMul * 0.5f - r, 0f);
        Quaternion rot = t.rotation * capRot;
        Vector3 center = t.TransformPoint(cc.center);
        Vector3 axis = rot * Vector3.up;

        Vector3 sc = new Vector3(r, r, r);
        Submit(unitRings, Matrix4x4.TRS(center + axis * half, rot, sc), vis, hid);
        Submit(unitRings, Matrix4x4.TRS(center - axis * half, rot, sc), vis, hid);
        // The side mesh spans y -0.5 to 0.5 at radius 1, so scale (r, 2·half, r) joins the two
        // ring centers.
        if (half > 0f) Submit(unitCylinderSides, Matrix4x4.TRS(center, rot, new Vector3(r, half * 2f, r)), vis, hid);
    }

    private void DrawBounds(Collider c, RenderParams vis, RenderParams hid)
    {
        // Collider bounds are world-space and axis-aligned, so this box ignores the object's
        // rotation.
        Bounds b = c.bounds;
        Submit(unitCube, Matrix4x4.TRS(b.center, Quaternion.identity, b.size), vis, hid);
    }

    private void Submit(Mesh mesh, Matrix4x4 m, RenderParams vis, RenderParams hid)
    {
        if (mesh == null) return;
        Graphics.RenderMesh(vis, mesh, 0, m);
        // Both draws share the mesh and matrix; only the material's depth test and color differ.
        if (showHidden) Graphics.RenderMesh(hid, mesh, 0, m);
    }

    private RenderParams MakeParams(Material mat)
    {
        return new RenderParams(mat)
        {
            camera = viewCamera,
            layer = FirstRenderedLayer(viewCamera),
            shadowCastingMode = ShadowCastingMode.Off,
            receiveShadows = false,
            worldBounds = new Bounds(Vector3.zero, Vector3.one * 1000000f)
        };
    }

    /// <summary>
    /// Picks the lowest layer in the camera's culling mask so the camera does not cull the draws. A
    /// mask of 0b1100 gives layer 2. A null camera or an empty mask gives 0.
    /// </summary>
    private static int FirstRenderedLayer(Camera cam)
    {
        if (cam == null) return 0;
        int m = cam.cullingMask;
        if ((m & 1) != 0) return 0;
        for (int i = 0; i < 32; i++) if ((m & (1 << i)) != 0) return i;
        return 0;
    }

    // Colliders come and go over a run, so find them fresh every interval and
    // prune baked mesh copies whose source changed.
    public void Rescan()
    {
        // The next scan time is set first, so every call restarts the interval, including calls
        // from SetShow and LogReport.
        nextScan = Time.unscaledTime + Mathf.Max(0.05f, rescanSeconds);
        colliders = FindObjectsByType<Collider>(FindObjectsSortMode.None);

        if (viewCamera == null) viewCamera = GetComponent<Camera>();
        if (viewCamera == null) viewCamera = Camera.main;

        List<Mesh> stale = null;
        // Stale keys are gathered before removal because changing a dictionary while enumerating
        // it throws.
        foreach (KeyValuePair<Mesh, Mesh> kv in lineMeshes)
        {
            // A destroyed source mesh compares equal to null under Unity's overloaded equality.
            bool dead = kv.Key == null;
            if (!dead && lineMeshStamp.ContainsKey(kv.Key) && lineMeshStamp[kv.Key] != Stamp(kv.Key))
                dead = true;
            if (dead)
            {
                if (stale == null) stale = new List<Mesh>();
                stale.Add(kv.Key);
            }
        }
        if (stale != null)
        {
            for (int i = 0; i < stale.Count; i++)
            {
                Mesh baked;
                // The baked copy is destroyed before the entry goes; the next GetLineMesh call
                // rebakes the source.
                if (lineMeshes.TryGetValue(stale[i], out baked) && baked != null) Destroy(baked);
                lineMeshes.Remove(stale[i]);
                lineMeshStamp.Remove(stale[i]);
            }
        }

        int n = 0, nMesh = 0;
        for (int i = 0; i < colliders.Length; i++)
        {
            Collider c = colliders[i];
            if (c == null || !c.enabled || !c.gameObject.activeInHierarchy) continue;
            n++;
            if (c is MeshCollider) nMesh++;
        }
        lastColliderCount = n;
        lastMeshColliderCount = nMesh;
    }

    // Catches a mesh edited in place.
    private static long Stamp(Mesh m)
    {
        // Folds the vertex count with each submesh's index count using factor 31. Four vertices
        // and one submesh of six indices give 4·31+6 = 130. Only edits that change these counts
        // alter the stamp.
        if (m == null) return -1L;
        long s = m.vertexCount;
        for (int i = 0; i < m.subMeshCount; i++) s = s * 31L + m.GetIndexCount(i);
        return s;
    }

    private static long TriangleCount(Mesh m)
    {
        if (m == null) return 0L;
        long tris = 0L;
        for (int i = 0; i < m.subMeshCount; i++)
            if (m.GetTopology(i) == MeshTopology.Triangles) tris += m.GetIndexCount(i) / 3L;
        return tris;
    }

    private Mesh GetLineMesh(Mesh src)
    {
        if (src == null) return null;
        Mesh cached;
        // A hit returns the cached value even when it is null, which is how failed bakes stay
        // skipped.
        if (lineMeshes.TryGetValue(src, out cached)) return cached;

        Mesh baked = null;
        long tris = TriangleCount(src);
        // Reading vertices and indices needs CPU access, hence the readability check.
        if (src.isReadable && tris > 0L && tris <= maxTrianglesPerMesh)
        {
            Vector3[] v = src.vertices;
            // Each triangle gets its own three vertices so each can carry its face normal, and six
            // indices form its three edges a-b, b-c and c-a. Shared edges are therefore drawn
            // twice.
            Vector3[] pos = new Vector3[tris * 3L];
            Vector3[] nrm = new Vector3[tris * 3L];
            int[] idx = new int[tris * 6L];
            int p = 0, q = 0;
            for (int sm = 0; sm < src.subMeshCount; sm++)
            {
                if (src.GetTopology(sm) != MeshTopology.Triangles) continue;
                int[] ind = src.GetIndices(sm);
                for (int t = 0; t + 2 < ind.Length; t += 3)
                {
                    Vector3 a = v[ind[t]], b = v[ind[t + 1]], cc = v[ind[t + 2]];
                    Vector3 fn = Vector3.Cross(b - a, cc - a);
                    float fm = fn.magnitude;
                    // A zero-area triangle gets a zero normal instead of dividing by a near-zero
                    // length.
                    fn = fm > 1e-12f ? fn / fm : Vector3.zero;
                    pos[p] = a; pos[p + 1] = b; pos[p + 2] = cc;
                    nrm[p] = fn; nrm[p + 1] = fn; nrm[p + 2] = fn;
                    idx[q++] = p; idx[q++] = p + 1;
                    idx[q++] = p + 1; idx[q++] = p + 2;
                    idx[q++] = p + 2; idx[q++] = p;
                    p += 3;
                }
            }

            baked = new Mesh();
            baked.name = "CollisionGuideLines";
            // 16-bit indices address at most 65535 vertices; for example, 30,000 triangles give
            // 90,000 vertices and need 32-bit indices.
            if (p > 65535) baked.indexFormat = IndexFormat.UInt32;
            baked.SetVertices(pos, 0, p);
            baked.SetNormals(nrm, 0, p);
            baked.SetIndices(idx, 0, q, MeshTopology.Lines, 0, false);
            // Bounds are skipped in SetIndices and copied from the source, which shares the same
            // local space.
            baked.bounds = src.bounds;
        }
        // Cache the miss too, so an unreadable/oversized mesh doesn't re-read every
        // LateUpdate.
        lineMeshes[src] = baked;
        // Failed bakes are stamped too, so an edit that makes a mesh bakeable can clear its cached
        // null in Rescan.
        lineMeshStamp[src] = Stamp(src);
        return baked;
    }

    private void ReleaseLineMeshes()
    {
        foreach (KeyValuePair<Mesh, Mesh> kv in lineMeshes)
            if (kv.Value != null) Destroy(kv.Value);
        lineMeshes.Clear();
        lineMeshStamp.Clear();
    }

    // A MeshCollider's real extents are its mesh, not its transform or its render
    // mesh, and the two can be far apart. Every collider is checked for the ways
    // that happens.
    private void BuildReport()
    {
        // Reads the colliders array from the last Rescan; the header's live counts also come from
        // there.
        colliderReport.Clear();
        lastTriangleCount = 0;
        lastFlaggedCount = 0;
        int nDisabled = 0;
        for (int i = 0; i < colliders.Length; i++)
        {
            Collider c = colliders[i];
            if (c == null) continue;

            bool active = c.enabled && c.gameObject.activeInHierarchy;
            if (!active)
            {
                nDisabled++;
                if (!reportDisabled) continue;
            }

            List<string> flags = new List<string>();
            if (!active) flags.Add("DISABLED (not drawn, not hit)");
            if (c.isTrigger) flags.Add("TRIGGER");

            Vector3 ls = c.transform.lossyScale;
            // Scale near zero on any axis is flagged first; otherwise a negative product means an
            // odd number of negative axes.
            if (Mathf.Abs(ls.x) < 1e-6f || Mathf.Abs(ls.y) < 1e-6f || Mathf.Abs(ls.z) < 1e-6f)
                flags.Add("ZERO SCALE");
            else if (ls.x * ls.y * ls.z < 0f)
                flags.Add("MIRRORED SCALE");

            string kind = c.GetType().Name;

            MeshCollider mc = c as MeshCollider;
            if (mc != null)
            {
                Mesh m = mc.sharedMesh;
                if (m == null)
                {
                    flags.Add("NO MESH");
                }
                else
                {
                    long tris = TriangleCount(m);
                    // Only active colliders add to the total, each clamped to the int range before
                    // being added.
                    if (active) lastTriangleCount += (int)Mathf.Min((float)tris, 2147483647f);
                    kind += " '" + m.name + "' " + tris + " tris" + (mc.convex ? " CONVEX" : "");
                    // These two flags match the cases where DrawCollider falls back to a bounds
                    // box.
                    if (!m.isReadable) flags.Add("MESH NOT READABLE (box drawn)");
                    if (tris > maxTrianglesPerMesh) flags.Add("OVER LINE CAP (box drawn)");

                    Mesh visual = RenderMeshOf(c.gameObject);
                    // Meshes are compared by reference, so an identical copy still counts as a
                    // different mesh.
                    if (visual != null && visual != m)
                        flags.Add("NOT THE RENDER MESH (render '" + visual.name + "' " +
                                  TriangleCount(visual) + " tris)");
                }
            }

            // Only a Renderer on the collider's own object is checked, not one on a parent or
            // child.
            Renderer r = c.GetComponent<Renderer>();
            if (r == null) flags.Add("NO RENDERER (invisible collider)");
            else if (!r.enabled) flags.Add("RENDERER OFF (invisible collider)");

            Bounds b = c.bounds;
            string line = Path(c.transform) + " | " + kind + " | layer " +
                          LayerMask.LayerToName(c.gameObject.layer) + " | size " +
                          b.size.ToString("F3") + " at " + b.center.ToString("F3");
            if (flags.Count > 0)
            {
                lastFlaggedCount++;
                line += " | !! " + string.Join(", ", flags.ToArray());
            }
            colliderReport.Add(line);
        }

        StringBuilder sb = new StringBuilder();
        sb.Append("[CollisionGuides] ").Append(lastColliderCount).Append(" live colliders (")
          .Append(lastMeshColliderCount).Append(" mesh, ").Append(lastTriangleCount)
          .Append(" tris), ").Append(nDisabled).Append(" disabled, ")
          .Append(lastFlaggedCount).Append(" flagged (!!)\n");
        for (int i = 0; i < colliderReport.Count; i++)
            sb.Append("  ").Append(colliderReport[i]).Append('\n');
        lastReport = sb.ToString();
    }

    private static Mesh RenderMeshOf(GameObject go)
    {
        MeshFilter mf = go.GetComponent<MeshFilter>();
        if (mf != null) return mf.sharedMesh;
        SkinnedMeshRenderer smr = go.GetComponent<SkinnedMeshRenderer>();
        if (smr != null) return smr.sharedMesh;
        return null;
    }

    private static string Path(Transform t)
    {
        string p = t.name;
        Transform b = t.parent;
        int guard = 0;
        // Stops after 64 ancestors, so deeper hierarchies lose their topmost names.
        while (b != null && guard++ < 64) { p = b.name + "/" + p; b = b.parent; }
        return p;
    }

    private bool EnsureResources()
    {
        // Materials are created once; colors and fade are pushed every frame so inspector edits
        // show at once.
        if (visibleMat == null || hiddenMat == null)
        {
            Shader sh = Resources.Load<Shader>("Shaders/CollisionGuideLines");
            if (sh == null) sh = Shader.Find("Hidden/ELVOVEX/CollisionGuideLines");
            if (sh == null)
            {
                Debug.LogError("[CollisionGuides] Shader Hidden/ELVOVEX/CollisionGuideLines not " +
                               "found (Assets/Resources/Shaders).");
                showGuides = false;
                return false;
            }
            visibleMat = new Material(sh);
            // LessEqual draws the parts in front of existing depth, and Greater draws only the
            // parts behind it.
            visibleMat.SetFloat("_ZTest", (float)CompareFunction.LessEqual);
            hiddenMat = new Material(sh);
            hiddenMat.SetFloat("_ZTest", (float)CompareFunction.Greater);
        }
        visibleMat.SetColor("_Color", visibleColor);
        hiddenMat.SetColor("_Color", hiddenColor);
        visibleMat.SetFloat("_BackFade", backFacingAlpha);
        hiddenMat.SetFloat("_BackFade", backFacingAlpha);

        if (unitCube == null) unitCube = BuildUnitCube();
        if (unitRings == null) unitRings = BuildUnitRings(48);
        if (unitCylinderSides == null) unitCylinderSides = BuildCylinderSides();
        return true;
    }

    private static Mesh BuildUnitCube()
    {
        Vector3[] pts = new Vector3[8];
        // The bits of i choose the corner: bit 0 sets x, bit 1 y, bit 2 z, so i = 5 is (0.5, -0.5,
        // 0.5).
        for (int i = 0; i < 8; i++)
            pts[i] = new Vector3((i & 1) != 0 ? 0.5f : -0.5f, (i & 2) != 0 ? 0.5f : -0.5f,
                                 (i & 4) != 0 ? 0.5f : -0.5f);
        // Each row pairs corners that differ in one bit, giving the four x, four y and four z
        // edges: twelve in all.
        int[] idx = new int[]
        {
            0, 1, 2, 3, 4, 5, 6, 7,
            0, 2, 1, 3, 4, 6, 5, 7,
            0, 4, 1, 5, 2, 6, 3, 7
        };
        Mesh m = new Mesh { name = "CollisionGuideCube", vertices = pts };
        m.SetIndices(idx, MeshTopology.Lines, 0);
        return m;
    }

    private static Mesh BuildUnitRings(int seg)
    {
        // Three radius-1 rings of seg points each, and each point links to the next with a wrap
        // through the modulo; 48 segments give 144 points and 288 indices.
        Vector3[] pts = new Vector3[seg * 3];
        int[] idx = new int[seg * 6];
        // plane 0 = XY, 1 = YZ, 2 = XZ.
        for (int p = 0; p < 3; p++)
        {
            for (int i = 0; i < seg; i++)
            {
                float ang = i * Mathf.PI * 2f / seg;
                float cs = Mathf.Cos(ang), sn = Mathf.Sin(ang);
                Vector3 v = p == 0 ? new Vector3(cs, sn, 0f)
                          : p == 1 ? new Vector3(0f, cs, sn)
                                   : new Vector3(cs, 0f, sn);
                pts[p * seg + i] = v;
                idx[(p * seg + i) * 2] = p * seg + i;
                idx[(p * seg + i) * 2 + 1] = p * seg + (i + 1) % seg;
            }
        }
        Mesh m = new Mesh { name = "CollisionGuideRings", vertices = pts };
        m.SetIndices(idx, MeshTopology.Lines, 0);
        return m;
    }

    private static Mesh BuildCylinderSides()
    {
        // Four vertical lines at radius 1 on the positive and negative X and Z axes, from y -0.5
        // to 0.5.
        Vector3[] pts = new Vector3[]
        {
            new Vector3(1f, -0.5f, 0f), new Vector3(1f, 0.5f, 0f),
            new Vector3(-1f, -0.5f, 0f), new Vector3(-1f, 0.5f, 0f),
            new Vector3(0f, -0.5f, 1f), new Vector3(0f, 0.5f, 1f),
            new Vector3(0f, -0.5f, -1f), new Vector3(0f, 0.5f, -1f)
        };
        int[] idx = new int[] { 0, 1, 2, 3, 4, 5, 6, 7 };
        Mesh m = new Mesh { name = "CollisionGuideCylinder", vertices = pts };
        m.SetIndices(idx, MeshTopology.Lines, 0);
        return m;
    }
}
