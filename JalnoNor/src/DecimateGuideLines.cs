using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

// Decimate guide lines: held paths traced on the model, shown as a live 3D polyline (rebuilt on every added point)
// with the open path being drawn in its own color. The recorded lines feed a per-part decimate field.
public class DecimateGuideLines : MonoBehaviour
{
    public Color lineColor = new Color(1.0f, 0.62f, 0.15f, 1.0f);
    public Color liveColor = new Color(1.0f, 0.85f, 0.40f, 1.0f);

    // Each sample records the proxy it was taken on (lineParts runs parallel to lines).
    // Points are lifted along the surface normal by liftShare of the brush radius.
    public float liftShare = 0.02f;
    public readonly List<List<Vector3>> lines = new List<List<Vector3>>();
    public readonly List<List<MeshFilter>> lineParts =
        new List<List<MeshFilter>>(); // per-sample proxy, parallel to lines

    // Every line is drawn as a connected polyline: N points -> N-1 segments.
    private GameObject go;
    private Mesh mesh;
    private Material doneMat;
    private Material liveMat;
    /// <summary>
    /// These lists are scratch buffers reused by each Rebuild to avoid allocation.
    /// </summary>
    private readonly List<Vector3> pts = new List<Vector3>();
    private readonly List<int> doneIdx = new List<int>();
    private readonly List<int> liveIdx = new List<int>();

    public int lineCount;
    public int pointCount;
    public bool drawing;

    public void BeginLine(Vector3 p, Vector3 n, MeshFilter part, float radius)
    {
        lines.Add(new List<Vector3>());
        lineParts.Add(new List<MeshFilter>());
        drawing = true;
        AddPoint(p, n, part, radius);
    }

    public void AddPoint(Vector3 p, Vector3 n, MeshFilter part, float radius)
    {
        // Points that arrive with no open line are dropped, which keeps lines and lineParts the
        // same length.
        if (!drawing || lines.Count == 0)
        {
            return;
        }

        // The lift is applied here and stored, so every reader (field, distance, bounds) sees the
        // lifted point. n must be non-zero, since a zero normal gives no lift direction.
        lines[lines.Count - 1].Add(p + n.normalized * radius * liftShare);
        lineParts[lineParts.Count - 1].Add(part);
        Rebuild(); // the mesh grows while held
    }

    // Active line ends (released). Returns true if a line survives.
    public bool EndLine()
    {
        if (!drawing)
        {
            return false;
        }

        drawing = false;
        bool kept = true;
        // Only the open (last) line is checked. A one-point tap is removed from both parallel
        // lists together.
        if (lines.Count > 0 && lines[lines.Count - 1].Count < 2)
        {
            lines.RemoveAt(lines.Count - 1); // a tap is not a path
            lineParts.RemoveAt(lineParts.Count - 1);
            kept = false;
        }

        Rebuild();
        return kept;
    }

    public void Clear()
    {
        lines.Clear();
        lineParts.Clear();
        drawing = false;
        Rebuild();
    }

    // Distinct proxies that own the recorded lines, in first-seen order.
    public List<MeshFilter> Parts()
    {
        List<MeshFilter> parts = new List<MeshFilter>();
        for (int i = 0; i < lineParts.Count; i++)
        {
            for (int k = 0; k < lineParts[i].Count; k++)
            {
                MeshFilter part = lineParts[i][k];
                if (part != null && !parts.Contains(part))
                {
                    parts.Add(part);
                }
            }
        }

        return parts;
    }

    // Field for one proxy built from the recorded lines. reachWorld is world metres: convert by this mesh's scale.
    public DecimateFlowField FieldFor(MeshFilter part, float reachWorld)
    {
        DecimateFlowField field = new DecimateFlowField();
        Transform tr = part.transform;
        // Divides the scale vector's length by sqrt(3) to get one uniform factor: scale (2,2,2)
        // has length about 3.464, giving 2. The 1e-6 floor keeps a zero scale from dividing by
        // zero.
        float uniformScale = Mathf.Max(1e-6f, tr.lossyScale.magnitude / 1.7320508f);
        // Reach is turned into part-local units because segments are added in local space below.
        field.reach = reachWorld / uniformScale;
        field.nearDistance = field.reach / 12.0f; // guide-line source: full-value core tracks the line
        field.squareVotes = true;
        field.source = "lines(" + lines.Count + ")";

        for (int i = 0; i < lines.Count; i++)
        {
            // Segments come from every line, whatever part each sample was taken on. Lines with
            // fewer than two points add nothing.
            for (int k = 0; k + 1 < lines[i].Count; k++)
            {
                field.AddSegment(tr.InverseTransformPoint(lines[i][k]), tr.InverseTransformPoint(lines[i][k + 1]),
                    1.0f);
            }
        }

        return field;
    }

    public float DistanceSq(Vector3 p)
    {
        // With no points anywhere, this returns float.MaxValue.
        float best = float.MaxValue;
        for (int i = 0; i < lines.Count; i++)
        {
            List<Vector3> line = lines[i];
            // A single-point line has no segments, so without this check its point would be
            // skipped. Only the open line can hold one point, because EndLine drops taps.
            if (line.Count == 1)
            {
                best = Mathf.Min(best, (p - line[0]).sqrMagnitude);
            }

            for (int k = 0; k + 1 < line.Count; k++)
            {
                Vector3 a = line[k];
                Vector3 ab = line[k + 1] - a;
                // A zero-length segment (a repeated point) would divide by zero, so t falls back
                // to the segment start.
                float t = ab.sqrMagnitude > 0.0f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude) : 0.0f;
                best = Mathf.Min(best, (a + ab * t - p).sqrMagnitude);
            }
        }

        return best;
    }

    public bool Bounds(out Bounds b)
    {
        // When it returns false, b is an empty Bounds at the origin and should not be used.
        b = new Bounds();
        bool any = false;
        for (int i = 0; i < lines.Count; i++)
        {
            for (int k = 0; k < lines[i].Count; k++)
            {
                if (!any)
                {
                    b = new Bounds(lines[i][k], Vector3.zero);
                    any = true;
                }
                else
                {
                    b.Encapsulate(lines[i][k]);
                }
            }
        }

        return any;
    }

    public void SetVisible(bool on)
    {
        if (go != null)
        {
            // Only shows the object when something is built. Rebuild resets the active state from
            // the point count, overriding an earlier hide.
            go.SetActive(on && pointCount > 0);
        }
    }

    private void EnsureObjects()
    {
        if (go != null)
        {
            return;
        }

        go = new GameObject("DecimateGuideLines");
        mesh = new Mesh();
        mesh.name = "DecimateGuideLinesMesh";
        mesh.MarkDynamic();
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer mr = go.AddComponent<MeshRenderer>();
        mr.shadowCastingMode = ShadowCastingMode.Off;
        mr.receiveShadows = false;
        Shader shader = Shader.Find("Hidden/SMP/CursorOverlay");
        if (shader == null)
        {
            // Falls back when the overlay shader is not found in the build. If both lookups fail,
            // shader is null.
            shader = Shader.Find("Unlit/Color");
        }

        doneMat = new Material(shader);
        doneMat.color = lineColor;
        liveMat = new Material(shader);
        liveMat.color = liveColor;
        mr.sharedMaterials = new[] { doneMat, liveMat };
        // The object starts hidden until Rebuild has vertices to show.
        go.SetActive(false);
    }

    private void Rebuild()
    {
        EnsureObjects();
        pts.Clear();
        doneIdx.Clear();
        liveIdx.Clear();
        for (int i = 0; i < lines.Count; i++)
        {
            // Only the last line, and only while drawing, goes to the live submesh. After EndLine
            // or Clear every line draws in the done colour.
            List<int> dest = drawing && i == lines.Count - 1 ? liveIdx : doneIdx;
            for (int k = 0; k + 1 < lines[i].Count; k++)
            {
                // Each segment gets its own two vertices, so shared points are duplicated: a
                // 4-point line uses 6 vertices and 3 segments. Line topology needs the index count
                // to be even.
                dest.Add(pts.Count);
                pts.Add(lines[i][k]);
                dest.Add(pts.Count);
                pts.Add(lines[i][k + 1]);
            }
        }

        lineCount = lines.Count;
        pointCount = pts.Count;
        mesh.Clear();
        // A 16-bit index buffer cannot address more than 65535 vertices. The format is only raised
        // and never set back, so it stays 32-bit after the lines shrink.
        if (pts.Count > 65535)
        {
            mesh.indexFormat = IndexFormat.UInt32;
        }

        mesh.SetVertices(pts);
        // The submesh count must be set before SetIndices on submesh 1. Its order must match
        // sharedMaterials: done is 0, live is 1.
        mesh.subMeshCount = 2;
        mesh.SetIndices(doneIdx, MeshTopology.Lines, 0);
        mesh.SetIndices(liveIdx, MeshTopology.Lines, 1);
        mesh.RecalculateBounds();
        go.SetActive(pts.Count > 0);
    }

    private void OnDestroy()
    {
        if (mesh != null)
        {
            Destroy(mesh);
        }

        if (doneMat != null)
        {
            Destroy(doneMat);
        }

        if (liveMat != null)
        {
            Destroy(liveMat);
        }

        if (go != null)
        {
            Destroy(go);
        }
    }
}
