using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// The tube MESH — one per tube instance. It sweeps the route's strands plus
/// the fittings into a single stored Mesh and hangs it on an identity child of
/// the build root.
///
///  - Freshness is a revision (CableData.revision) — a mutation count.
///  - Maps are built ON DEMAND, once per look key, as owned copies that are
///    destroyed with this builder.
/// </summary>
public class CableMeshBuilder : MonoBehaviour
{
    public CableData data;
    public CableLook look;
    public Mesh mesh;
    public Material material;
    public Texture2D baseMap;        // owned map copies, destroyed
    public Texture2D normalMap;      // when replaced or with this
    public Texture2D metalSmoothMap; // builder.
    public float metallic;
    public MeshRenderer meshRenderer;
    public int vertexCount;
    public int triangleCount;
    public int strandsBuilt;
    public int fittingsBuilt;
    public int buildMs;
    public int rebuilds;
    public int mapBuilds;
    public bool showMesh = true;
    public string mapKey = "";
    public float averageRoughness = 0.5f;
    public int builtRevision = -1;
    public float tileLocal;
    public float uRepeat = 1f;
    public Bounds localBounds;

    static readonly List<Vector3> axisPos = new List<Vector3>();
    static readonly List<float> axisRad = new List<float>();

    // -----------------------------------------------------------------
    //  Construction
    // -----------------------------------------------------------------

    public static CableMeshBuilder Create(Transform root, CableData d,
                                          CableLook look, string name)
    {
        if (root == null || d == null) return null;
        GameObject go = new GameObject(string.IsNullOrEmpty(name) ? "Cable" : name);
        go.transform.SetParent(root, false);
        // Identity under the root: the mesh lives in the root's local space.
        go.transform.localPosition = Vector3.zero;
        go.transform.localRotation = Quaternion.identity;
        go.transform.localScale = Vector3.one;
        go.AddComponent<CableMeshTag>().data = d;
        go.AddComponent<PaintSurfaceExclude>();
        CableMeshBuilder b = go.AddComponent<CableMeshBuilder>();
        b.data = d;
        b.look = look;
        b.mesh = new Mesh();
        b.mesh.name = go.name;
        b.mesh.MarkDynamic();
        go.AddComponent<MeshFilter>().sharedMesh = b.mesh;
        b.meshRenderer = go.AddComponent<MeshRenderer>();
        b.material = look != null ? look.TubeMaterial(go.name) : null;
        b.meshRenderer.sharedMaterial = b.material;
        b.meshRenderer.shadowCastingMode = ShadowCastingMode.On;
        b.meshRenderer.receiveShadows = true;
        // Starts hidden until a build produces triangles.
        go.SetActive(false);
        return b;
    }

    // -----------------------------------------------------------------
    //  Queries and state
    // -----------------------------------------------------------------

    /// <summary>True when this part holds a mesh with real triangles and is
    /// shown.</summary>
    public bool HasGeometry()
    {
        return mesh != null && triangleCount > 0 && gameObject.activeSelf;
    }

    public void SetShow(bool on)
    {
        showMesh = on;
        // Showing still hides a mesh with no triangles.
        gameObject.SetActive(on && triangleCount > 0);
    }

    public void Rename(string name)
    {
        if (string.IsNullOrEmpty(name) || gameObject.name == name) return;
        gameObject.name = name;
        if (mesh != null) mesh.name = name;
        if (material != null) material.name = name;
    }

    // -----------------------------------------------------------------
    //  Maps — built once per look key
    // -----------------------------------------------------------------

    /// <summary>The key a look's maps are derived from.</summary>
    public static string MapKey(CableData d)
    {
        if (d == null) return "";
        // Every field that changes the baked maps must appear here, otherwise an edit would leave
        // stale maps cached.
        Color c = d.TubeColor;
        StringBuilder sb = new StringBuilder();
        sb.Append(d.kind).Append('|').Append(d.Pattern).Append('|')
          .Append(ColorUtility.ToHtmlStringRGB(c));
        // Externally loaded maps join the key — loading a map is a rebake the
        // same way a colour change is.
        sb.Append('|').Append(d.customTile ?? "").Append('|').Append(d.tintTile ? 1 : 0);
        // The finish belongs to the look too.
        sb.Append('|').Append(d.roughness.ToString("0.###"))
          .Append('|').Append(d.roughVariation.ToString("0.###"));
        sb.Append('|').Append(d.metallic.ToString("0.###"));
        sb.Append('|').Append(d.normalStrength.ToString("0.###"));
        sb.Append('|').Append(d.normalImage ?? "").Append('|').Append(d.normalDirectX ? 1 : 0);
        sb.Append('|').Append(d.heightImage ?? "");
        sb.Append('|').Append(d.roughImage ?? "").Append('|').Append(d.roughIsGloss ? 1 : 0);
        sb.Append('|').Append(d.metalImage ?? "");
        sb.Append('|').Append(d.packedImage ?? "").Append('|').Append(d.packedLayout);
        return sb.ToString();
    }

    /// <summary>Build this look's maps if their key changed. No-op when the
    /// cached maps already match.</summary>
    public void EnsureMaps()
    {
        if (data == null || look == null) return;
        string want = MapKey(data);
        // A missing base map forces a rebuild even when the key matches.
        if (mapKey == want && baseMap != null) return;
        // Current maps are passed in by ref so MakeMaps may reuse them; only replaced ones are
        // destroyed below.
        Texture2D newBase = baseMap;
        Texture2D newNormal = normalMap;
        Texture2D newMetalSmooth = metalSmoothMap;
        float newMetallic;
        averageRoughness = look.MakeMaps(data, gameObject.name,
            ref newBase, ref newNormal, ref newMetalSmooth, out newMetallic);
        // An owned copy that MakeMaps replaced is freed here.
        if (baseMap != null && baseMap != newBase) Destroy(baseMap);
        if (normalMap != null && normalMap != newNormal) Destroy(normalMap);
        if (metalSmoothMap != null && metalSmoothMap != newMetalSmooth) Destroy(metalSmoothMap);
        baseMap = newBase;
        normalMap = newNormal;
        metalSmoothMap = newMetalSmooth;
        metallic = newMetallic;
        mapKey = want;
        mapBuilds++;
        if (material == null)
        {
            material = look.TubeMaterial(gameObject.name);
            if (meshRenderer != null) meshRenderer.sharedMaterial = material;
        }
        look.Apply(material, baseMap, normalMap, metalSmoothMap);
    }

    // -----------------------------------------------------------------
    //  Build — the sweep
    // -----------------------------------------------------------------

    /// <summary>Sweep the route + fittings into the mesh. The route's points
    /// are taken through `root`'s world-to-local matrix into this object's
    /// space; radii are divided by the root's mean scale.</summary>
    public void Build(CableRoute route, CableData d, Transform root)
    {
        data = d;
        Stopwatch sw = Stopwatch.StartNew();
        strandsBuilt = 0;
        fittingsBuilt = 0;

        // Maps first, then the geometry.
        EnsureMaps();

        TubeMeshBuffer buf = new TubeMeshBuffer(1);
        if (route != null && root != null && d != null)
        {
            Matrix4x4 c = root.worldToLocalMatrix;
            Vector3 rs = root.lossyScale;
            // Mean of absolute axis scales; e.g. scale (2, 2, -2) gives 2, so a radius of 0.1
            // becomes 0.05 locally.
            float rootScale = (Mathf.Abs(rs.x) + Mathf.Abs(rs.y) + Mathf.Abs(rs.z)) / 3f;
            // A zero-scale root would divide by zero, so the scale falls back to 1.
            if (rootScale < 1e-9f) rootScale = 1f;
            // A floor stops a degenerate radius from poisoning the whole sweep.
            float baseRadius = Mathf.Max(1e-7f, route.radius / rootScale);
            float circumference = 2f * Mathf.PI * baseRadius;
            uRepeat = 1f;
            if (d.tileWorld)
            {
                // World-unit repeat, rounded to WHOLE copies so the loop seam
                // lands on a pattern boundary.
                tileLocal = Mathf.Max(1e-6f,
                    Mathf.Clamp(d.tileLength, 0.0005f, 2f) * route.modelSize / rootScale);
                // e.g. circumference 1.0 and tile 0.3 gives 3.33, rounded to 3 copies; at least 1
                // copy always.
                uRepeat = Mathf.Max(1f, Mathf.Round(circumference / tileLocal));
            }
            else
            {
                tileLocal = Mathf.Max(1e-6f,
                    circumference * Mathf.Clamp(d.tile, 0.1f, 20f));
            }
            // Fewer than 3 sides cannot enclose a tube; 48 caps the cost per ring.
            int sides = Mathf.Clamp(d.Sides, 3, 48);
            for (int r = 0; r < route.strands.Count; r++)
            {
                CableStrand s = route.strands[r];
                // A strand needs two points to form a segment.
                if (s.Count < 2) continue;
                // The shared static buffers make Build unsafe to run concurrently.
                axisPos.Clear();
                axisRad.Clear();
                for (int i = 0; i < s.Count; i++)
                {
                    axisPos.Add(c.MultiplyPoint3x4(s.pos[i]));
                    axisRad.Add(Mathf.Max(1e-7f, s.rad[i] / rootScale));
                }
                Vector3 dir = c.MultiplyVector(s.up);
                // A zero up vector would give no frame, so world up is used instead.
                if (dir.sqrMagnitude < 1e-12f) dir = Vector3.up;
                bool fitting = s.role != CableStrand.RoleBody;
                // A fitting's loops need more roundness at the same scale — a
                // ring is small and close to the eye.
                int segs = fitting ? Mathf.Max(sides, 12) : sides;
                int rings = CableSweep.Sweep(buf, 0, axisPos, axisRad, dir.normalized,
                    segs, tileLocal, uRepeat, 0f, s.capStart, s.capEnd);
                if (rings > 0)
                {
                    if (fitting) fittingsBuilt++; else strandsBuilt++;
                }
            }
        }

        if (mesh == null)
        {
            mesh = new Mesh();
            mesh.name = gameObject.name;
            mesh.MarkDynamic();
        }
        buf.ToMesh(mesh);
        vertexCount = buf.VertexCount;
        triangleCount = buf.TriangleCount();
        localBounds = mesh.bounds;

        // An empty mesh is always hidden whatever showMesh says.
        gameObject.SetActive(showMesh && triangleCount > 0);
        // With no data the revision is -1, which never matches a live revision, so the next check
        // rebuilds.
        builtRevision = d != null ? d.revision : -1;
        buildMs = (int)sw.ElapsedMilliseconds;
        rebuilds++;

    }

    public bool HasBadVertex()
    {
        if (mesh == null) return false;
        Vector3[] vs = mesh.vertices;
        for (int i = 0; i < vs.Length; i++)
        {
            if (float.IsNaN(vs[i].x) || float.IsNaN(vs[i].y) || float.IsNaN(vs[i].z))
                return true;
            if (float.IsInfinity(vs[i].x) || float.IsInfinity(vs[i].y) || float.IsInfinity(vs[i].z))
                return true;
        }
        return false;
    }

    void DestroyMaps()
    {
        if (baseMap != null) Destroy(baseMap);
        if (normalMap != null) Destroy(normalMap);
        if (metalSmoothMap != null) Destroy(metalSmoothMap);
        baseMap = null;
        normalMap = null;
        metalSmoothMap = null;
        // Clearing the key forces the next EnsureMaps to rebuild.
        mapKey = "";
    }

    /// <summary>
    /// Mesh, material and maps are owned by this builder and released with it.
    /// </summary>
    void OnDestroy()
    {
        if (mesh != null) Destroy(mesh);
        if (material != null) Destroy(material);
        DestroyMaps();
    }
}

/// <summary>Marks a cable's mesh part and points back at its data.</summary>
public class CableMeshTag : MonoBehaviour
{
    public CableData data;
}
