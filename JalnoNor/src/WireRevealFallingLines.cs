using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The "falling line" burst: a small line mesh spawns over a spot, drops under gravity while
/// tumbling and fading out over ~1s, and is destroyed.
///
/// One mesh per burst rather than a lifecycle per line: the burst is a single
/// MeshTopology.Lines draw whose verts are recomputed each frame and whose color fades out
/// with the time. Cost is one MeshFilter/MeshRenderer per burst, independent of how many
/// lines it carries.
///
/// Each burst object has an identity transform, so local space IS world space and the
/// captured points can be handed to the mesh unchanged.
/// </summary>
public class WireRevealFallingLines : MonoBehaviour
{
    public bool enableFalling = true;
    public bool animateSimplify = true;
    public float fallSeconds = 1.1f;
    public float gravityPerSize = 1.6f;
    public float pushPerSize = 0.12f;
    public float scatterPerSize = 0.06f;
    public float maxSpinDegrees = 240f;
    public int maxSegmentsPerBurst = 20000;

    private readonly List<Burst> bursts = new List<Burst>();

    public int liveBursts;
    public int liveSegments;
    public int lastBurstSegments;

    private class Burst
    {
        public GameObject go;
        public Mesh mesh;
        public Material material;
        public Color color;
        public float age;
        public float life;
        public float gravity;
        public Vector3[] mid;
        public Vector3[] half;
        public Vector3[] vel;
        public Vector3[] axis;
        public float[] spin;
        public Vector3[] outVerts;
    }

    /// <summary>
    /// Spawn one burst from captured line endpoints. from[i] and to[i] are the two ends of one
    /// line; each becomes one flying segment. Larger sets are subsampled down to
    /// maxSegmentsPerBurst.
    /// </summary>
    public void Spawn(List<Vector3> from, List<Vector3> to, Color color, Vector3 center, float sizeHint)
    {
        if (!enableFalling || from == null || to == null) return;
        int n = Mathf.Min(from.Count, to.Count);
        if (n == 0) return;

        // Keeps every stride-th line so at most maxSegmentsPerBurst remain; with 50000 lines and a
        // limit of 20000 the stride is 3 and 16667 lines remain.
        int stride = Mathf.Max(1, Mathf.CeilToInt(n / (float)Mathf.Max(1, maxSegmentsPerBurst)));
        int m = (n + stride - 1) / stride;
        // sizeHint scales push, scatter and gravity; the floor keeps a zero hint from giving
        // all-zero motion.
        float size = Mathf.Max(1e-5f, sizeHint);

        Burst bu = new Burst();
        // Floor of 0.05s stops the fade from dividing by zero.
        bu.life = Mathf.Max(0.05f, fallSeconds);
        bu.gravity = gravityPerSize * size;
        bu.color = color;
        bu.mid = new Vector3[m];
        bu.half = new Vector3[m];
        bu.vel = new Vector3[m];
        bu.axis = new Vector3[m];
        bu.spin = new float[m];
        bu.outVerts = new Vector3[m * 2];

        // Segments are two independent verts each, so the indices are simply consecutive pairs.
        int[] idx = new int[m * 2];
        int j = 0;
        for (int i = 0; i < m; i++)
        {
            Vector3 mid = (from[j] + to[j]) * 0.5f;
            bu.mid[i] = mid;
            bu.half[i] = (to[j] - from[j]) * 0.5f;

            Vector3 outward = mid - center;
            // A line centred on the burst centre has no outward direction, so it is pushed up
            // instead.
            outward = outward.sqrMagnitude > 1e-20f ? outward.normalized : Vector3.up;
            bu.vel[i] = outward * (pushPerSize * size * Random.Range(0.6f, 1.4f))
                      + Random.insideUnitSphere * (scatterPerSize * size);

            bu.axis[i] = Random.onUnitSphere;
            bu.spin[i] = Random.Range(-maxSpinDegrees, maxSpinDegrees);

            bu.outVerts[i * 2]     = from[j];
            bu.outVerts[i * 2 + 1] = to[j];
            idx[i * 2]     = i * 2;
            idx[i * 2 + 1] = i * 2 + 1;
            j += stride;
        }

        bu.go = new GameObject("WireRevealFalling");
        // Identity transform: local space is world space, so the captured points go onto the
        // mesh without conversion.
        bu.go.transform.position = Vector3.zero;
        bu.go.transform.rotation = Quaternion.identity;
        bu.go.transform.localScale = Vector3.one;
        bu.mesh = new Mesh();
        bu.mesh.name = "WireRevealFalling";
        // 32-bit indices, since two verts per segment exceed 65535 past about 32768 segments.
        bu.mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        // Vertices are rewritten every frame.
        bu.mesh.MarkDynamic();
        bu.mesh.vertices = bu.outVerts;
        bu.mesh.SetIndices(idx, MeshTopology.Lines, 0);

        MeshFilter mf = bu.go.AddComponent<MeshFilter>();
        mf.sharedMesh = bu.mesh;
        MeshRenderer rend = bu.go.AddComponent<MeshRenderer>();
        rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        rend.receiveShadows = false;
        bu.material = MakeMaterial(color);
        rend.sharedMaterial = bu.material;

        bursts.Add(bu);
        lastBurstSegments = m;
        Count();
    }

    private void Update()
    {
        if (bursts.Count == 0) return;
        // Unscaled and capped at 0.1s, so the fall runs while time is paused and a hitch does not
        // jump a burst most of its life.
        float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);

        // Walks backwards so RemoveAt does not skip the next burst.
        for (int b = bursts.Count - 1; b >= 0; b--)
        {
            Burst bu = bursts[b];
            bu.age += dt;
            // A burst whose object was destroyed elsewhere is also dropped, freeing its mesh and
            // material.
            if (bu.age >= bu.life || bu.go == null)
            {
                Kill(bu);
                bursts.RemoveAt(b);
                continue;
            }

            float t = bu.age;
            // Motion is closed-form in age, not integrated, so a capped dt only slows the burst,
            // never drifts it.
            Vector3 drop = Vector3.down * (0.5f * bu.gravity * t * t);
            for (int i = 0; i < bu.mid.Length; i++)
            {
                Vector3 c = bu.mid[i] + bu.vel[i] * t + drop;
                Vector3 h = Quaternion.AngleAxis(bu.spin[i] * t, bu.axis[i]) * bu.half[i];
                bu.outVerts[i * 2]     = c - h;
                bu.outVerts[i * 2 + 1] = c + h;
            }
            bu.mesh.vertices = bu.outVerts;
            // Without new bounds the falling lines would be culled once they leave the spawn box.
            bu.mesh.RecalculateBounds();

            // Quadratic fade-out over the burst's life.
            float fade = 1f - t / bu.life;
            // Squared fade: at half life alpha is 0.25 of the base.
            SetAlpha(bu.material, bu.color, fade * fade);
        }
        Count();
    }

    /// <summary>
    /// Kill every live burst.
    /// </summary>
    public void ClearAll()
    {
        for (int i = 0; i < bursts.Count; i++) Kill(bursts[i]);
        bursts.Clear();
        Count();
    }

    private void OnDestroy()
    {
        ClearAll();
    }

    private void Count()
    {
        liveBursts = bursts.Count;
        int n = 0;
        for (int i = 0; i < bursts.Count; i++) n += bursts[i].mid.Length;
        liveSegments = n;
    }

    private static void Kill(Burst bu)
    {
        if (bu == null) return;
        if (bu.mesh != null) Destroy(bu.mesh);
        if (bu.material != null) Destroy(bu.material);
        if (bu.go != null) Destroy(bu.go);
    }

    /// <summary>
    /// Unlit transparent material: the URP unlit shader first, with built-in fallbacks.
    /// Starts at full alpha and is faded down per frame.
    /// </summary>
    private static Material MakeMaterial(Color c)
    {
        Shader sh = Shader.Find("Universal Render Pipeline/Unlit");
        if (sh == null) sh = Shader.Find("Unlit/Color");
        if (sh == null) sh = Shader.Find("Sprites/Default");

        Material m = new Material(sh);
        m.name = "WireRevealFalling";
        // The property and keyword steps only touch shaders that have them, so the fallback
        // shaders get just the colour and queue.
        if (m.HasProperty("_Surface")) m.SetFloat("_Surface", 1f);   // URP transparent
        if (m.HasProperty("_Blend")) m.SetFloat("_Blend", 0f);
        if (m.HasProperty("_SrcBlend")) m.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
        if (m.HasProperty("_DstBlend")) m.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        if (m.HasProperty("_ZWrite")) m.SetFloat("_ZWrite", 0f);
        m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        // Transparent queue, drawn after opaque geometry.
        m.renderQueue = 3000;
        SetAlpha(m, c, 1f);
        return m;
    }

    private static void SetAlpha(Material m, Color c, float alpha)
    {
        if (m == null) return;
        Color v = new Color(c.r, c.g, c.b, c.a * Mathf.Clamp01(alpha));
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", v);
        if (m.HasProperty("_Color")) m.SetColor("_Color", v);
    }
}
