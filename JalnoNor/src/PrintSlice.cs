using System;
using System.Collections.Generic;
using UnityEngine;

// Print-slicer mode support: the orange cut-plane sheets shown while the mode
// is on, per-piece placement data, grouping of the kept triangles into pieces
// and separating the pieces' shared entries, plus the session settings.

// ---------------------------------------------------------------------------
//  Cut-plane preview: one flat quad per cut, spanning the model's bounds,
//   placed with the bed-to-world transform.
// ---------------------------------------------------------------------------
public class PrintSlicePlanePreview : MonoBehaviour {
    public GameObject sheets;
    public Mesh mesh;
    public Material material;
    public int planeCount;

    public Color sheetColor = new Color(1f, 0.55f, 0.1f, 0.30f);
    public float overhang = 1.18f;

    // One quad per cut position: four corners at the bounds' extents scaled
    // by `overhang`, on the two axes across the cut.
    public void Show(Bounds b, int axis, List<float> positions, Matrix4x4 bedToWorld) {
        Hide();
        if (positions == null || positions.Count == 0) return;
        int u = (axis + 1) % 3, v = (axis + 2) % 3;
        Vector3 c = b.center;
        Vector3 e = b.extents * overhang;
        var pos = new List<Vector3>();
        var col = new List<Color>();
        var tri = new List<int>();
        for (int i = 0; i < positions.Count; i++) {
            int start = pos.Count;
            // Corner k takes u from -1 for k 0 and 3, and v from -1 for k 0 and 1, going round the
            // quad in order so the two triangles below cover it.
            for (int k = 0; k < 4; k++) {                    // (-,-) (+,-) (+,+) (-,+)
                float su = (k == 0 || k == 3) ? -1f : 1f;
                float sv = (k < 2) ? -1f : 1f;
                Vector3 p = Vector3.zero;
                // Positions are coordinates along the cut axis in the bounds' space; the sheet is
                // then placed with bedToWorld.
                p[axis] = positions[i];
                p[u] = c[u] + e[u] * su;
                p[v] = c[v] + e[v] * sv;
                pos.Add(p);
                col.Add(sheetColor);
            }
            tri.Add(start); tri.Add(start + 1); tri.Add(start + 2);
            tri.Add(start); tri.Add(start + 2); tri.Add(start + 3);
        }
        mesh = new Mesh();
        mesh.name = "Print Slice Planes";
        mesh.SetVertices(pos);
        mesh.SetColors(col);
        // The last argument recalculates the mesh bounds from the vertices just set.
        mesh.SetTriangles(tri, 0, true);

        Shader sh = Shader.Find("Sprites/Default");
        if (sh == null) sh = Shader.Find("Unlit/Transparent");
        // With neither shader found the new mesh is released again and no sheet is shown.
        if (sh == null) { Hide(); return; }
        material = new Material(sh);
        material.name = "Print Slice Planes";
        // White tint, so the vertex colors set from sheetColor decide the color and alpha.
        if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
        sheets = new GameObject("Print Slice Planes");
        sheets.AddComponent<MeshFilter>().sharedMesh = mesh;
        var mr = sheets.AddComponent<MeshRenderer>();
        mr.sharedMaterial = material;
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        mr.receiveShadows = false;
        Transform t = sheets.transform;
        // Position, rotation and scale are taken from the matrix apart, so any shear in bedToWorld
        // is dropped.
        t.position = bedToWorld.GetColumn(3);
        t.rotation = bedToWorld.rotation;
        t.localScale = bedToWorld.lossyScale;
        // planeCount stays 0 when positions is empty or no shader is found.
        planeCount = positions.Count;
    }

    public void Hide() {
        // Destroy is deferred to the end of the frame; the fields are cleared right away so a Show
        // in the same frame starts fresh.
        if (sheets != null) Destroy(sheets);
        if (mesh != null) Destroy(mesh);
        if (material != null) Destroy(material);
        sheets = null;
        mesh = null;
        material = null;
        planeCount = 0;
    }

    void OnDestroy() { Hide(); }
}

// One piece's counts, lay-flat orientation and placement.
public class PrintSlicePiece {
    public int id;
    public int triangles;
    public int entries;
    // Lay-flat orientation.
    public Vector3 down;       // bed-space direction to lie "down"
    public float downArea;
    public bool downIsCut;
    public Vector3 r0 = new Vector3(1f, 0f, 0f); // bed-space rotation (rows r0, r1, r2; see Turn)
    public Vector3 r1 = new Vector3(0f, 1f, 0f);
    public Vector3 r2 = new Vector3(0f, 0f, 1f);
    public Vector3 move;           // bed-space translation
    public Vector3 size;
    public Vector3 min, max;
    public bool tooBig;

    /// <summary>
    /// Rotates a bed-space point by the rows r0, r1, r2; the defaults are the identity, so an
    /// unturned piece stays as it is.
    /// </summary>
    public Vector3 Turn(Vector3 p) {
        return new Vector3(Vector3.Dot(r0, p), Vector3.Dot(r1, p), Vector3.Dot(r2, p));
    }
}

// ---------------------------------------------------------------------------
//  Piece finding / separating over the kept triangles (connectivity: triangles
//   sharing an entry are one piece).
// ---------------------------------------------------------------------------
public static class PrintSlicePieces {
    // Pieces over the kept triangles, with ids starting at `firstPiece`.
    public static int Find(PrintSliceMesh m, int firstPiece) {
        int tn = m.TriangleCount;
        m.triPiece.Clear();
        // With no triangles, triPiece stays empty and no piece ids are used.
        if (tn == 0) return 0;
        var entryElem = new Dictionary<long, int>(MixedLongComparer.Instance);     // cell<<32|point -> element
        // One disjoint-set element per distinct entry (cell and point); the
        // three entries of each triangle are united, so triangles that share
        // an entry end up in one piece.
        var parent = new List<int>();
        var root = new int[tn];
        for (int t = 0; t < tn; t++) {
            int cell = m.triCell[t];
            int a = -1;
            for (int k = 0; k < 3; k++) {
                // The key combines the triangle's cell with its point index, so matching points in
                // different cells stay apart and do not join pieces.
                long key = ((long)cell << 32) | (uint)m.point[m.tri[t * 3 + k]];
                int elem;
                if (!entryElem.TryGetValue(key, out elem)) {
                    elem = parent.Count;
                    parent.Add(elem);
                    entryElem[key] = elem;
                }
                // The first entry becomes the triangle's element and the other two are united with
                // it.
                if (a < 0) a = elem; else Union(parent, a, elem);
            }
            root[t] = a;
        }
        var idOf = new Dictionary<int, int>();          // disjoint-set root -> piece id
        int next = 0;
        // Ids are handed out in the order triangles are first met, so they run from firstPiece
        // with no gaps.
        for (int t = 0; t < tn; t++) {
            int r = Root(parent, root[t]);
            int id;
            if (!idOf.TryGetValue(r, out id)) { id = firstPiece + next; next++; idOf[r] = id; }
            m.triPiece.Add(id);
        }
        // The number of pieces found; the next caller can pass firstPiece plus this as its own
        // firstPiece.
        return next;
    }

    private static int Root(List<int> parent, int i) {
        while (parent[i] != i) { parent[i] = parent[parent[i]]; i = parent[i]; }   // path halving
        return i;
    }

    private static void Union(List<int> parent, int a, int b) {
        int ra = Root(parent, a), rb = Root(parent, b);
        // Keeps a as the root when joining; it never reads set sizes.
        if (ra != rb) parent[rb] = ra;
    }

    // Gives each piece its own copy of every entry that a triangle of another
    // piece already uses, and marks the entries used by cap triangles.
    // `outEntryPiece`/`outEntryCap` are indexed by the mesh's entries.
    // Returns the number of copies made.
    public static int Separate(PrintSliceMesh m) {
        int copies = 0;
        int tn = m.TriangleCount;
        // Sized to the entries present now; CloneEntry copies are appended at the end, so the two
        // lists stay in step with the entry index.
        var entPiece = new List<int>(m.pos.Count);      // piece an entry belongs to
        for (int e = 0; e < m.pos.Count; e++) entPiece.Add(-1);
        var made = new Dictionary<long, int>(MixedLongComparer.Instance);   // piece<<32|entry -> copy
        var entCap = new List<bool>(m.pos.Count);
        for (int e = 0; e < m.pos.Count; e++) entCap.Add(false);
        for (int t = 0; t < tn; t++) {
            int p = m.triPiece[t];
            for (int k = 0; k < 3; k++) {
                int ent = m.tri[t * 3 + k];
                // The first piece to use an entry keeps it; any other piece that uses it is moved
                // to a copy.
                if (entPiece[ent] == -1) entPiece[ent] = p;
                else if (entPiece[ent] != p) {
                    long key = (((long)p) << 32) | (uint)ent;
                    int copy;
                    // At most one copy is made per piece and entry, so every triangle of that
                    // piece that needs the entry shares the one copy.
                    if (!made.TryGetValue(key, out copy)) {
                        copy = m.CloneEntry(ent);
                        entPiece.Add(p);
                        entCap.Add(false);
                        made[key] = copy;
                        copies++;
                    }
                    ent = copy;
                    m.tri[t * 3 + k] = ent;
                }
                // A cap triangle marks whichever entry it ends up using, the copy included.
                if (m.triCap[t]) entCap[ent] = true;
            }
        }
        m.outEntryPiece = entPiece.ToArray();
        m.outEntryCap = entCap.ToArray();
        return copies;
    }
}

// A mesh with its vertex count, checksum and per-entry piece and cap data.
public class PrintSliceRecord {
    public Mesh mesh;
    public int vertexCount;
    public double checksum;
    public int[] entryPiece;
    public bool[] entryCap;
}

// ---------------------------------------------------------------------------
//  Session settings: the knobs, saved across runs in PlayerPrefs.
// ---------------------------------------------------------------------------
public class PrintSliceSettings : MonoBehaviour {
    /// <summary>
    /// Load and Axis() both clamp this to 0..2.
    /// </summary>
    public int axis = 2;                 // 0 = X, 1 = Y, 2 = Z
    public int pieces = 2;
    public int piecesMax = 12;
    public float offsetPct = 0f;         // % of the model's extent along the axis
    public float spreadPct = 5f;         // % the pieces move apart

    public bool showPlanes = true;

    public int faceDown = 0;             // 0 = cut, 1 = largest flat, 2 = keep upright
    public bool alignLong = true;        // turn each piece to its tightest box
    public float gapMm = 5f;
    public bool useBed = true;           // wrap pieces into rows at the bed width
    public float bedWidthMm = 220f;
    public float bedDepthMm = 220f;

    public int Axis() { return Mathf.Clamp(axis, 0, 2); }
    /// <summary>
    /// Never below 2, even when piecesMax is below 2.
    /// </summary>
    public int Pieces() { return Mathf.Clamp(pieces, 2, Mathf.Max(2, piecesMax)); }

    public static readonly string[] AxisNames = { "Left | Right", "Top | Bottom", "Front | Back" };
    public static readonly string[] AxisTips = {
        "Cuts stand upright and face sideways: the model is cut into left and right pieces (along X).",
        "Cuts lie level: the model is cut into bottom and top pieces (along Y, up).",
        "Cuts stand upright and face you: the model is cut into front and back pieces (along Z)."
    };
    public static readonly string[] FaceNames = { "Cut Face", "Largest Flat Face", "Keep Upright" };
    public static readonly string[] FaceTips = {
        "Each piece lies on its biggest cut face. A piece with no cut on it uses its largest flat face.",
        "Each piece lies on the biggest flat area it has (a cut face counts).",
        "Pieces are not turned, only set down on the bed side by side."
    };

    private const string P = "smp.printslice.";

    void Awake() { Load(); }

    public void Load() {
        // Stored values are read with the current field values as defaults, so a missing key keeps
        // the value set in the inspector.
        axis = Mathf.Clamp(PlayerPrefs.GetInt(P + "axis", axis), 0, 2);
        // Not clamped on load; Pieces() and the slider setter keep it within range.
        pieces = PlayerPrefs.GetInt(P + "pieces", pieces);
        offsetPct = PlayerPrefs.GetFloat(P + "offsetPct", offsetPct);
        spreadPct = PlayerPrefs.GetFloat(P + "spreadPct", spreadPct);
        // Booleans are stored as the ints 1 and 0; any value other than 0 reads back as true.
        showPlanes = PlayerPrefs.GetInt(P + "showPlanes", showPlanes ? 1 : 0) != 0;
        faceDown = Mathf.Clamp(PlayerPrefs.GetInt(P + "faceDown", faceDown), 0, 2);
        alignLong = PlayerPrefs.GetInt(P + "alignLong", alignLong ? 1 : 0) != 0;
        gapMm = PlayerPrefs.GetFloat(P + "gapMm", gapMm);
        useBed = PlayerPrefs.GetInt(P + "useBed", useBed ? 1 : 0) != 0;
        bedWidthMm = PlayerPrefs.GetFloat(P + "bedWidthMm", bedWidthMm);
        bedDepthMm = PlayerPrefs.GetFloat(P + "bedDepthMm", bedDepthMm);
    }

    public void Save() {
        PlayerPrefs.SetInt(P + "axis", axis);
        PlayerPrefs.SetInt(P + "pieces", pieces);
        PlayerPrefs.SetFloat(P + "offsetPct", offsetPct);
        PlayerPrefs.SetFloat(P + "spreadPct", spreadPct);
        PlayerPrefs.SetInt(P + "showPlanes", showPlanes ? 1 : 0);
        PlayerPrefs.SetInt(P + "faceDown", faceDown);
        PlayerPrefs.SetInt(P + "alignLong", alignLong ? 1 : 0);
        PlayerPrefs.SetFloat(P + "gapMm", gapMm);
        PlayerPrefs.SetInt(P + "useBed", useBed ? 1 : 0);
        PlayerPrefs.SetFloat(P + "bedWidthMm", bedWidthMm);
        PlayerPrefs.SetFloat(P + "bedDepthMm", bedDepthMm);
        // Written to disk on every save, so each change made in the panel is kept even if the app
        // quits abruptly.
        PlayerPrefs.Save();
    }
}
