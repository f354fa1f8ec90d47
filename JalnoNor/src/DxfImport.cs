/*
 * Turns an ASCII DXF file into polygon meshes, curves, block definitions and block inserts, and
 * hands them on for scene building. DxfReader splits the text into group-code/value pairs and
 * keeps the current pair in public fields. DxfParser walks those pairs section by section and
 * entity by entity, advancing one shared reader. Every entity handler reads until the next code-0
 * pair and leaves it unread, so the caller's loop can dispatch on it. DxfImporter.Load reads the
 * file, runs the parser, rejects files with neither meshes nor inserts, converts the result, and
 * builds the GameObject while timing both stages.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

/// <summary>
/// DXF polygonal importer. Reads 3DFACE, POLYLINE/VERTEX (polyface mesh and polygon
/// mesh), MESH and block INSERTs as meshes, and LINE, LWPOLYLINE, CIRCLE, ARC, ELLIPSE
/// and SPLINE as curves. Quads are preserved as polygonal data.
/// </summary>

public class DxfMesh
{
    /// <summary>
    /// Vertex positions as read from the file, with no unit scaling or axis change applied here.
    /// </summary>
    public List<Vector3> points = new List<Vector3>();
    public List<int[]> faces = new List<int[]>();   // 0-based point indices per face, index order intact
    /// <summary>
    /// Layer name taken from group code 8; stays "0" when the entity has no layer group.
    /// </summary>
    public string layer = "0";
    public string entity = ""; // 3DFACE / POLYLINE / MESH
}

/// <summary>
/// One placed copy of a named block. ParseInsert expands a column/row array into several of these,
/// each with its own position.
/// </summary>
public class DxfInsert
{
    public string blockName = "";
    public Vector3 position;
    /// <summary>
    /// Per-axis scale from groups 41..43; an axis missing from the file keeps 1.
    /// </summary>
    public Vector3 scale = Vector3.one;
    public float rotationDegrees;
    public string layer = "0";
}

/// <summary>
/// Splits DXF group-code/value line pairs. Reads raw bytes so it only reports a friendly
/// error when the file is a BINARY DXF.
/// </summary>
public class DxfReader
{
    public const string BinarySentinel = "AutoCAD Binary DXF";

    /// <summary>
    /// The decoded text split on '\n'. Pairs are read two lines at a time from the index in next.
    /// </summary>
    private readonly string[] lines;
    private int next;
    /// <summary>
    /// Code and value of the pair most recently returned by Next; every parser method reads these
    /// after each call.
    /// </summary>
    public int code;
    public string value = "";
    /// <summary>
    /// 1-based number of the code line of the current pair. The first pair read gives 1.
    /// </summary>
    public int line;

    public DxfReader(byte[] bytes)
    {
        // A null array is rejected here; an empty array passes through and Next then returns false
        // at once.
        if (bytes == null) throw new System.Exception("Empty DXF.");
        // Compares only the first bytes against the sentinel, so a text DXF with any other start
        // is decoded as text.
        if (bytes.Length >= BinarySentinel.Length &&
            Encoding.ASCII.GetString(bytes, 0, BinarySentinel.Length) == BinarySentinel)
            throw new System.Exception("This is a BINARY DXF. JalnoNor reads ASCII DXF: in AutoCAD / Rhino / Blender save it as 'ASCII DXF' (any release) and try again.");
        string text;
        // The strict UTF-8 decoder throws on invalid byte sequences; Latin-1 maps every byte to a
        // character, so the fallback cannot fail to decode.
        try { text = new UTF8Encoding(false, true).GetString(bytes); }
        catch (System.Exception) { text = Encoding.GetEncoding("iso-8859-1").GetString(bytes); }
        // A UTF-8 byte order mark would stay in front of the first code line and make it unreadable.
        lines = text.TrimStart('\uFEFF').Split('\n');
    }

    /// <summary>
    /// Returns the next pair whose code line parses as an integer, or false once fewer than two
    /// lines remain. A pair with a non-numeric code line is dropped as a whole, two lines at once,
    /// so codes and values stay on alternating lines.
    /// </summary>
    public bool Next()
    {
        while (next + 1 < lines.Length)
        {
            string codeText = lines[next].Trim();
            string valueText = lines[next + 1].TrimEnd('\r');
            line = next + 1;
            next += 2;
            if (int.TryParse(codeText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int c))
            {
                code = c;
                value = valueText.Trim();
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Matches code 0 with the given name case-insensitively, for example "0"/"endsec" matches
    /// "ENDSEC".
    /// </summary>
    public bool IsZero(string name) => code == 0 && string.Equals(value, name, System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// An unparsable value gives 0.0 instead of throwing, so a malformed coordinate becomes 0.
    /// </summary>
    public double Double() => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : 0.0;
    /// <summary>
    /// Accepts decimal text by truncation: "3.0" gives 3 and "2.9" gives 2; anything that is not a
    /// number gives 0.
    /// </summary>
    public int Int()
    {
        if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) return i;
        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) return (int)d;
        return 0;
    }
}

public static class DxfParser
{
    private const string LogPrefix = "[DxfParser]";

    /// <summary>
    /// Top-level loop: any pair outside a SECTION is skipped. For each section it reads the name
    /// from the group-2 pair, then hands the reader to the matching section parser, which stops on
    /// the section's ENDSEC or EOF without consuming it.
    /// </summary>
    public static DxfDocument Parse(byte[] bytes)
    {
        var r = new DxfReader(bytes);
        var doc = new DxfDocument();
        bool more = r.Next();
        while (more && !r.IsZero("EOF"))
        {
            if (!r.IsZero("SECTION")) { more = r.Next(); continue; }
            more = r.Next();
            // A section without a group-2 name gets the empty name and is skipped like an unknown
            // section.
            string sectionName = (more && r.code == 2) ? r.value.ToUpperInvariant() : "";
            if (more) more = r.Next();
            if (!more) break;

            if (sectionName == "HEADER")
                more = ParseHeader(r, doc);
            else if (sectionName == "BLOCKS")
                more = ParseBlocks(r, doc);
            else if (sectionName == "ENTITIES")
                more = ParseEntities(r, doc, doc.meshes, doc.inserts, doc.curves, "ENDSEC");
            else
                more = SkipToZero(r, "ENDSEC");
            // Consumes the ENDSEC left by the section parser; at EOF the marker is kept so the
            // while condition ends the loop.
            if (more && r.IsZero("ENDSEC")) more = r.Next();
        }
        // Counts faces over all top-level meshes only; faces inside blocks are not included in the
        // log.
        int faceCount = 0;
        for (int i = 0; i < doc.meshes.Count; i++) faceCount += doc.meshes[i].faces.Count;
        Debug.Log(LogPrefix + " " + doc.meshes.Count + " mesh entit" + (doc.meshes.Count == 1 ? "y" : "ies") + " (" + faceCount + " faces), " + doc.curves.Count + " curve(s), " + doc.inserts.Count + " insert(s), " + doc.blocks.Count + " block(s), units " + doc.UnitsName() + (string.IsNullOrEmpty(doc.version) ? "" : ", " + doc.version) + SkippedSummary(doc));
        return doc;
    }

    private static string SkippedSummary(DxfDocument doc)
    {
        if (doc.skipped.Count == 0) return "";
        var sb = new StringBuilder("; skipped:");
        // Each entry is written as value, then key, after "; skipped:".
        foreach (var kv in doc.skipped) sb.Append(' ').Append(kv.Value).Append(' ').Append(kv.Key);
        return sb.ToString();
    }

    /// <summary>
    /// Header variables arrive as a group-9 name followed by value groups. currentVar remembers the
    /// last name so that a later group 70 or 1 is credited to it. Returns true on ENDSEC or EOF,
    /// false if the data runs out first.
    /// </summary>
    private static bool ParseHeader(DxfReader r, DxfDocument doc)
    {
        bool more = true;
        string currentVar = "";
        while (more)
        {
            if (r.IsZero("ENDSEC") || r.IsZero("EOF")) return true;
            // Variable names are upper-cased, so "$insunits" and "$INSUNITS" are treated alike.
            if (r.code == 9) currentVar = r.value.ToUpperInvariant();
            else if (currentVar == "$INSUNITS" && r.code == 70) doc.unitsCode = r.Int();
            else if (currentVar == "$ACADVER" && r.code == 1) doc.version = r.value;
            more = r.Next();
        }
        return false;
    }

    /// <summary>
    /// Advances until a code-0 pair named name or EOF and leaves that pair unread; returns false
    /// only when input ends first.
    /// </summary>
    private static bool SkipToZero(DxfReader r, string name)
    {
        bool more = true;
        while (more)
        {
            if (r.IsZero(name) || r.IsZero("EOF")) return true;
            more = r.Next();
        }
        return false;
    }

    /// <summary>
    /// Each BLOCK header is read up to its first code-0 pair, which is the first entity or the
    /// ENDBLK. The body then goes through ParseEntities into the block's own lists, ending at
    /// ENDBLK.
    /// </summary>
    private static bool ParseBlocks(DxfReader r, DxfDocument doc)
    {
        bool more = true;
        while (more)
        {
            if (r.IsZero("ENDSEC") || r.IsZero("EOF")) return true;
            if (!r.IsZero("BLOCK")) { more = r.Next(); continue; }
            var b = new DxfBlock();
            var baseP = Vector3.zero;
            more = r.Next();
            // Group 2 is the block name; groups 10/20/30 give the base point, left at the origin
            // for any axis not present.
            while (more && r.code != 0)
            {
                if (r.code == 2) b.name = r.value;
                else if (r.code == 10) baseP.x = (float)r.Double();
                else if (r.code == 20) baseP.y = (float)r.Double();
                else if (r.code == 30) baseP.z = (float)r.Double();
                more = r.Next();
            }
            b.basePoint = baseP;
            if (!more) return false;
            more = ParseEntities(r, doc, b.meshes, b.inserts, b.curves, "ENDBLK");
            // A block without a name is read but not stored; for a repeated name the first
            // definition is kept and later ones are dropped.
            if (!string.IsNullOrEmpty(b.name) && !doc.blocks.ContainsKey(b.name)) doc.blocks.Add(b.name, b);
            // ENDBLK carries its own groups; they are skipped so the loop resumes on the next
            // code-0 pair.
            if (more && r.IsZero("ENDBLK"))
            {
                more = r.Next();
                while (more && r.code != 0) more = r.Next();
            }
        }
        return false;
    }

    // Reads entities until the terminator or EOF. Returns true when parsing should continue
    // (i.e. terminator seen), false at EOF.
    private static bool ParseEntities(DxfReader r, DxfDocument doc, List<DxfMesh> meshes, List<DxfInsert> inserts, List<DxfCurve> curves, string terminator)
    {
        bool more = true;
        while (more)
        {
            // Non-zero pairs between entities are passed over until a code 0 starts the next
            // entity.
            if (r.code != 0) { more = r.Next(); continue; }
            string type = r.value.ToUpperInvariant();
            // EOF also ends a block or section early so the callers can stop on it.
            if (type == terminator || type == "EOF") return true;
            if (type == "3DFACE")
                more = Parse3dFace(r, meshes);
            else if (type == "POLYLINE")
                more = ParsePolyline(r, doc, meshes, curves);
            else if (type == "MESH")
                more = ParseMesh(r, meshes);
            else if (type == "INSERT")
                more = ParseInsert(r, inserts);
            else if (type == "LINE")
                more = ParseLine(r, curves);
            else if (type == "LWPOLYLINE")
                more = ParseLwPolyline(r, curves);
            else if (type == "CIRCLE" || type == "ARC")
                more = ParseCircleArc(r, curves, type);
            else if (type == "ELLIPSE")
                more = ParseEllipse(r, curves);
            else if (type == "SPLINE")
                more = ParseSpline(r, curves);
            else
            {
                // VERTEX and SEQEND are expected here only when a POLYLINE's vertex run was cut
                // off; they, ATTRIB and ENDBLK are passed over without being recorded through
                // doc.Skip.
                if (type != "SEQEND" && type != "VERTEX" && type != "ATTRIB" && type != "ENDBLK") doc.Skip(type);
                more = r.Next();
                while (more && r.code != 0) more = r.Next();
            }
        }
        return false;
    }

    /// <summary>
    /// Builds a one-face mesh per 3DFACE. Groups 10..13, 20..23 and 30..33 set the x, y and z of
    /// corners 0..3, and any coordinate of a corner marks it defined.
    /// </summary>
    private static bool Parse3dFace(DxfReader r, List<DxfMesh> meshes)
    {
        var mesh = new DxfMesh();
        mesh.entity = "3DFACE";
        var v = new Vector3[4];
        var defined = new bool[4];
        bool more = r.Next();
        while (more && r.code != 0)
        {
            int c = r.code;
            if (c == 8) { mesh.layer = r.value; }
            else if (c >= 10 && c <= 13) { v[c - 10].x = (float)r.Double(); defined[c - 10] = true; }
            else if (c >= 20 && c <= 23) { v[c - 20].y = (float)r.Double(); defined[c - 20] = true; }
            else if (c >= 30 && c <= 33) { v[c - 30].z = (float)r.Double(); defined[c - 30] = true; }
            more = r.Next();
        }
        // A face with fewer than three defined corners adds nothing, but the reader still stays on
        // the next entity.
        if (!defined[0] || !defined[1] || !defined[2]) return more;
        // Keep the authored quad as one polygonal face.
        mesh.points.Add(v[0]);
        mesh.points.Add(v[1]);
        mesh.points.Add(v[2]);
        // A fourth corner equal to the third marks a triangle, so it gets 3 points and a 3-index
        // face; otherwise the quad is kept as {0,1,2,3}.
        if (defined[3] && v[3] != v[2])
        {
            mesh.points.Add(v[3]);
            mesh.faces.Add(new[] { 0, 1, 2, 3 });
        }
        else
        {
            mesh.faces.Add(new[] { 0, 1, 2 });
        }
        meshes.Add(mesh);
        return more;
    }

    /// <summary>
    /// Header flags choose the output: bit 64 gives a polyface mesh, bit 16 a polygon grid mesh,
    /// anything else a curve. The VERTEX run after the header is read the same way in all three
    /// cases and closed by SEQEND.
    /// </summary>
    private static bool ParsePolyline(DxfReader r, DxfDocument doc, List<DxfMesh> meshes, List<DxfCurve> curves)
    {
        var mesh = new DxfMesh();
        mesh.entity = "POLYLINE";
        var vertexBulges = new List<float>();   // per vertex (non-polyface) — bulge of the edge starting at this vertex
        int flags = 0;
        int m = 0, n = 0;
        bool more = r.Next();
        while (more && r.code != 0)
        {
            // Groups 71 and 72 give the grid sizes M and N for a polygon mesh.
            if (r.code == 8) mesh.layer = r.value;
            else if (r.code == 70) flags = r.Int();
            else if (r.code == 71) m = r.Int();
            else if (r.code == 72) n = r.Int();
            more = r.Next();
        }
        bool polyfaceMesh = (flags & 64) != 0;
        bool polygonMesh = (flags & 16) != 0;

        // Vertices (group 71..74 are 1-based indices for polyface meshes; 42 = bulge).
        var rawFaces = new List<int[]>();
        while (more && r.IsZero("VERTEX"))
        {
            var p = Vector3.zero;
            int vflags = 0;
            float bulge = 0f;
            var idx = new int[4];
            more = r.Next();
            while (more && r.code != 0)
            {
                if (r.code == 10) p.x = (float)r.Double();
                else if (r.code == 20) p.y = (float)r.Double();
                else if (r.code == 30) p.z = (float)r.Double();
                else if (r.code == 42) bulge = (float)r.Double();
                else if (r.code == 70) vflags = r.Int();
                else if (r.code >= 71 && r.code <= 74) idx[r.code - 71] = r.Int();
                more = r.Next();
            }
            // In a polyface mesh a vertex with flag 128 set and 64 clear is a face record whose
            // groups 71..74 hold 1-based corner indices; every other vertex is a position.
            if (polyfaceMesh)
            {
                bool isFacedef = (vflags & 128) != 0 && (vflags & 64) == 0;
                if (isFacedef) rawFaces.Add(idx);
                else mesh.points.Add(p);
            }
            else
            {
                // Bulges are kept only for the curve path, one per point, so vertexBulges[i] is
                // the bulge of the edge leaving point i.
                mesh.points.Add(p);
                vertexBulges.Add(bulge);
            }
        }
        if (more && r.IsZero("SEQEND"))
        {
            more = r.Next();
            while (more && r.code != 0) more = r.Next();
        }

        if (polyfaceMesh)
        {
            // Turns each face record into 0-based corners. Index 0 means an unused corner, and the
            // sign is dropped because DXF uses negative indices to mark invisible edges. Example:
            // {1,2,-3,0} gives {0,1,2}; {1,2,3,1} first gives {0,1,2,0}, and the repeated start is
            // then removed.
            for (int fi = 0; fi < rawFaces.Count; fi++)
            {
                var corners = new List<int>(4);
                var idx = rawFaces[fi];
                for (int k = 0; k < 4; k++)
                {
                    int raw = idx[k];
                    if (raw == 0) continue;
                    int zero = System.Math.Abs(raw) - 1;
                    // Out-of-range indices and a corner equal to the previous one are dropped, so
                    // degenerate records shrink and are discarded below three corners.
                    if (zero >= 0 && zero < mesh.points.Count && (corners.Count == 0 || corners[corners.Count - 1] != zero))
                        corners.Add(zero);
                }
                if (corners.Count >= 3 && corners[0] == corners[corners.Count - 1]) corners.RemoveAt(corners.Count - 1);
                if (corners.Count >= 3) mesh.faces.Add(corners.ToArray());
            }
        }
        else if (polygonMesh && n > 1 && m > 1 && mesh.points.Count >= (long)m * n)
        {
            // Point-index grid in storage order (M rows by N points).
            bool mClosed = (flags & 1) != 0, nClosed = (flags & 32) != 0;
            // An open direction has one fewer strip of quads than points; a closed one wraps back
            // to row or column 0. Example: M=3, N=4, open: 2 rows by 3 columns give 6 quads, the
            // first {0,4,5,1}; with N closed a fourth column adds {3,7,4,0}.
            int rows = mClosed ? m : m - 1;
            int cols = nClosed ? n : n - 1;
            for (int i = 0; i < rows; i++)
            {
                // The modulo only wraps when the direction is closed, since otherwise i+1 stays
                // below m.
                int i1 = (i + 1) % m;
                for (int j = 0; j < cols; j++)
                {
                    int j1 = (j + 1) % n;
                    // Quad face, index order as stored by the DXF writer.
                    mesh.faces.Add(new[] { i * n + j, i1 * n + j, i1 * n + j1, i * n + j1 });
                }
            }
        }
        else
        {
            // 2D POLYLINE is a connected curve, not closed filler geometry.
            if (mesh.points.Count >= 2)
            {
                var curve = new DxfCurve();
                curve.layer = mesh.layer;
                curve.entity = "POLYLINE";
                curve.closed = (flags & 1) != 0;
                curve.points.Add(mesh.points[0]);
                for (int i = 1; i < mesh.points.Count; i++)
                    DxfCurve.AddBulgeArc(curve.points, mesh.points[i - 1], mesh.points[i], vertexBulges[i - 1], 36);
                // A closed polyline adds the edge from the last point back to the first, using the
                // last vertex's bulge.
                if (curve.closed)
                    DxfCurve.AddBulgeArc(curve.points, mesh.points[mesh.points.Count - 1], mesh.points[0], vertexBulges[vertexBulges.Count - 1], 36);
                curves.Add(curve);
            }
            // The curve path returns here, so this POLYLINE is never also added as a mesh.
            return more;
        }
        // A polyface or grid mesh that ends up with no valid faces is dropped.
        if (mesh.faces.Count > 0) meshes.Add(mesh);
        return more;
    }

    /// <summary>
    /// Each LINE becomes a two-point curve from groups 10/20/30 to 11/21/31; missing coordinates
    /// stay 0, so a LINE is stored even with no coordinates.
    /// </summary>
    private static bool ParseLine(DxfReader r, List<DxfCurve> curves)
    {
        var c = new DxfCurve();
        c.entity = "LINE";
        var p = Vector3.zero;
        var q = Vector3.zero;
        bool more = r.Next();
        while (more && r.code != 0)
        {
            switch (r.code)
            {
                case 8: c.layer = r.value; break;
                case 10: p.x = (float)r.Double(); break;
                case 20: p.y = (float)r.Double(); break;
                case 30: p.z = (float)r.Double(); break;
                case 11: q.x = (float)r.Double(); break;
                case 21: q.y = (float)r.Double(); break;
                case 31: q.z = (float)r.Double(); break;
            }
            more = r.Next();
        }
        c.points.Add(p);
        c.points.Add(q);
        curves.Add(c);
        return more;
    }

    /// <summary>
    /// Every group 10 starts a new vertex with bulge 0; the following 20 and 42 groups set the y
    /// and bulge of the latest vertex. All points share the single elevation from group 38 as z.
    /// </summary>
    private static bool ParseLwPolyline(DxfReader r, List<DxfCurve> curves)
    {
        var c = new DxfCurve();
        c.entity = "LWPOLYLINE";
        var raw = new List<Vector3>();
        var bulges = new List<float>();
        float elevation = 0f;
        int flags = 0;
        bool more = r.Next();
        while (more && r.code != 0)
        {
            switch (r.code)
            {
                case 8: c.layer = r.value; break;
                case 38: elevation = (float)r.Double(); break;
                case 70: flags = r.Int(); break;
                case 10: raw.Add(new Vector3((float)r.Double(), 0f, 0f)); bulges.Add(0f); break;
                case 20: if (raw.Count > 0) { var v = raw[raw.Count - 1]; v.y = (float)r.Double(); raw[raw.Count - 1] = v; } break;
                case 42: if (bulges.Count > 0) bulges[bulges.Count - 1] = (float)r.Double(); break;
            }
            more = r.Next();
        }
        // Fewer than two vertices give no curve.
        if (raw.Count < 2) return more;
        for (int i = 0; i < raw.Count; i++) { var v = raw[i]; v.z = elevation; raw[i] = v; }
        c.closed = (flags & 1) != 0;
        c.points.Add(raw[0]);
        for (int i = 1; i < raw.Count; i++) DxfCurve.AddBulgeArc(c.points, raw[i - 1], raw[i], bulges[i - 1], 36);
        if (c.closed) DxfCurve.AddBulgeArc(c.points, raw[raw.Count - 1], raw[0], bulges[raw.Count - 1], 36);
        curves.Add(c);
        return more;
    }

    /// <summary>
    /// Samples a CIRCLE or ARC in the plane z = center.z, about one segment per 5 degrees, clamped
    /// to 4..72 segments. Angles 50/51 are in degrees and the arc runs counter-clockwise from start
    /// to end.
    /// </summary>
    private static bool ParseCircleArc(DxfReader r, List<DxfCurve> curves, string type)
    {
        var c = new DxfCurve();
        c.entity = type;
        var center = Vector3.zero;
        float radius = 0f, a0 = 0f, a1 = 360f;
        bool more = r.Next();
        while (more && r.code != 0)
        {
            switch (r.code)
            {
                case 8: c.layer = r.value; break;
                case 10: center.x = (float)r.Double(); break;
                case 20: center.y = (float)r.Double(); break;
                case 30: center.z = (float)r.Double(); break;
                case 40: radius = (float)r.Double(); break;
                case 50: a0 = (float)r.Double(); break;
                case 51: a1 = (float)r.Double(); break;
            }
            more = r.Next();
        }
        // A missing or non-positive radius drops the entity.
        if (radius <= 0f) return more;
        bool isCircle = type == "CIRCLE";
        if (isCircle) { a0 = 0f; a1 = 360f; }
        // Wrapping keeps the span positive: start 350, end 10 gives -340, then 20, so ceil(20/5) =
        // 4 segments and 5 points. A circle spans 360 and gets 72 segments and 73 points, the last
        // lying on the first.
        float span = a1 - a0;
        while (span <= 0f) span += 360f;
        int segs = Mathf.Clamp(Mathf.CeilToInt(span / 5f), 4, 72);
        for (int i = 0; i <= segs; i++)
        {
            float td = (a0 + span * i / segs) * Mathf.Deg2Rad;
            c.points.Add(new Vector3(center.x + radius * Mathf.Cos(td), center.y + radius * Mathf.Sin(td), center.z));
        }
        c.closed = isCircle;
        curves.Add(c);
        return more;
    }

    /// <summary>
    /// Groups 11/21/31 give the major axis relative to the center, group 40 the minor/major ratio,
    /// and 41/42 the start and end parameters in radians. Points are sampled about every 5 degrees
    /// of parameter, clamped to 4..72 segments.
    /// </summary>
    private static bool ParseEllipse(DxfReader r, List<DxfCurve> curves)
    {
        var c = new DxfCurve();
        c.entity = "ELLIPSE";
        var center = Vector3.zero;
        var major = Vector3.right;
        float ratio = 1f, t0 = 0f, t1 = Mathf.PI * 2f;
        bool more = r.Next();
        while (more && r.code != 0)
        {
            switch (r.code)
            {
                case 8: c.layer = r.value; break;
                case 10: center.x = (float)r.Double(); break;
                case 20: center.y = (float)r.Double(); break;
                case 30: center.z = (float)r.Double(); break;
                case 11: major.x = (float)r.Double(); break;
                case 21: major.y = (float)r.Double(); break;
                case 31: major.z = (float)r.Double(); break;
                case 40: ratio = (float)r.Double(); break;
                case 41: t0 = (float)r.Double(); break;
                case 42: t1 = (float)r.Double(); break;
            }
            more = r.Next();
        }
        while (t1 <= t0) t1 += Mathf.PI * 2f;
        // The minor axis is the major axis turned 90 degrees in the XY plane and scaled by ratio,
        // so its length is ratio times the major length and its z is always 0.
        var minor = new Vector3(-major.y, major.x, 0f) * ratio;
        int segs = Mathf.Clamp(Mathf.CeilToInt((t1 - t0) / (5f * Mathf.Deg2Rad)), 4, 72);
        for (int i = 0; i <= segs; i++)
        {
            float td = t0 + (t1 - t0) * i / segs;
            c.points.Add(center + major * Mathf.Cos(td) + minor * Mathf.Sin(td));
        }
        // Closed only when the span is a full turn; the default 0..2π gives 72 segments and a
        // closed curve.
        c.closed = Mathf.Abs(t1 - t0 - Mathf.PI * 2f) < 0.0001f;
        curves.Add(c);
        return more;
    }

    /// <summary>
    /// Uses the fit points when there are at least two, otherwise the control points smoothed by
    /// two rounds of corner cutting. No knots or weights are read. Group 70 bit 1 sets closed.
    /// </summary>
    private static bool ParseSpline(DxfReader r, List<DxfCurve> curves)
    {
        var c = new DxfCurve();
        c.entity = "SPLINE";
        var ctrl = new List<Vector3>();
        var fit = new List<Vector3>();
        int flags = 0;
        bool more = r.Next();
        while (more && r.code != 0)
        {
            switch (r.code)
            {
                case 8: c.layer = r.value; break;
                case 70: flags = r.Int(); break;
                case 10: ctrl.Add(new Vector3((float)r.Double(), 0f, 0f)); break;
                case 20: if (ctrl.Count > 0) { var v = ctrl[ctrl.Count - 1]; v.y = (float)r.Double(); ctrl[ctrl.Count - 1] = v; } break;
                case 30: if (ctrl.Count > 0) { var v = ctrl[ctrl.Count - 1]; v.z = (float)r.Double(); ctrl[ctrl.Count - 1] = v; } break;
                case 11: fit.Add(new Vector3((float)r.Double(), 0f, 0f)); break;
                case 21: if (fit.Count > 0) { var v = fit[fit.Count - 1]; v.y = (float)r.Double(); fit[fit.Count - 1] = v; } break;
                case 31: if (fit.Count > 0) { var v = fit[fit.Count - 1]; v.z = (float)r.Double(); fit[fit.Count - 1] = v; } break;
            }
            more = r.Next();
        }
        var pts = fit.Count >= 2 ? fit : ctrl;
        if (pts.Count < 2) return more;
        if (pts == fit)
            c.points.AddRange(fit);
        else
        {
            // Two passes of Chaikin corner cutting, keeping the endpoints.
            var src = new List<Vector3>(ctrl);
            for (int pass = 0; pass < 2; pass++)
            {
                var next = new List<Vector3>();
                next.Add(src[0]);
                for (int i = 0; i < src.Count - 1; i++)
                {
                    next.Add(Vector3.Lerp(src[i], src[i + 1], 0.25f));
                    next.Add(Vector3.Lerp(src[i], src[i + 1], 0.75f));
                }
                next.Add(src[src.Count - 1]);
                src = next;
            }
            c.points.AddRange(src);
        }
        c.closed = (flags & 1) != 0;
        curves.Add(c);
        return more;
    }

    /// <summary>
    /// Reads a MESH as a vertex list and a flat index list. Group 92 gives the vertex count, each
    /// 10/20/30 triple adds a point, group 93 gives the index-list length, and the following 90
    /// groups fill the list.
    /// </summary>
    private static bool ParseMesh(DxfReader r, List<DxfMesh> meshes)
    {
        var mesh = new DxfMesh();
        mesh.entity = "MESH";
        int vertexCount = 0;
        int indexListLen = -1;
        var indexList = new List<int>();
        // Vertex coordinate reader state.
        var cur = Vector3.zero;
        // Tracks which axis comes next so a point is added only after x, y and z arrive in order,
        // and no more points than the declared count are read.
        int coordAxis = 0;
        bool more = r.Next();
        while (more && r.code != 0)
        {
            int c = r.code;
            if (c == 8) { mesh.layer = r.value; }
            else if (c == 92) { vertexCount = r.Int(); }
            else if (c == 10 && mesh.points.Count < vertexCount) { cur.x = (float)r.Double(); coordAxis = 1; }
            else if (c == 20 && coordAxis == 1) { cur.y = (float)r.Double(); coordAxis = 2; }
            else if (c == 30 && coordAxis == 2) { cur.z = (float)r.Double(); coordAxis = 0; mesh.points.Add(cur); }
            else if (c == 93) { indexListLen = r.Int(); }
            else if (c == 90 && indexListLen > 0) { indexList.Add(r.Int()); indexListLen--; }
            more = r.Next();
        }
        int ptr = 0;
        // The list holds a corner count followed by that many indices per face. Example:
        // 3,0,1,2,4,0,2,3,1 gives {0,1,2} and {0,2,3,1}.
        while (ptr < indexList.Count)
        {
            int count = indexList[ptr];
            // A count below 3, or one that runs past the list, stops reading; faces already built
            // are kept.
            if (count < 3 || ptr + count >= indexList.Count) break;
            var idx = new int[count];
            bool ok = true;
            for (int i = 0; i < count; i++)
            {
                idx[i] = indexList[ptr + 1 + i];
                if (idx[i] < 0 || idx[i] >= mesh.points.Count) ok = false;
            }
            // A face with any index outside the point list is skipped, but the pointer still moves
            // past it.
            if (ok) mesh.faces.Add(idx);
            ptr += count + 1;
        }
        if (mesh.faces.Count > 0) meshes.Add(mesh);
        return more;
    }

    /// <summary>
    /// Reads a block reference. Group 70/71 counts of at least 1 and 44/45 spacings describe a
    /// column/row array, which is expanded into one DxfInsert per cell.
    /// </summary>
    private static bool ParseInsert(DxfReader r, List<DxfInsert> inserts)
    {
        var ins = new DxfInsert();
        int cols = 1, rows = 1;
        float dx = 0f, dy = 0f;
        bool more = r.Next();
        while (more && r.code != 0)
        {
            switch (r.code)
            {
                case 2: ins.blockName = r.value; break;
                case 8: ins.layer = r.value; break;
                case 10: ins.position.x = (float)r.Double(); break;
                case 20: ins.position.y = (float)r.Double(); break;
                case 30: ins.position.z = (float)r.Double(); break;
                case 41: ins.scale.x = (float)r.Double(); break;
                case 42: ins.scale.y = (float)r.Double(); break;
                case 43: ins.scale.z = (float)r.Double(); break;
                case 50: ins.rotationDegrees = (float)r.Double(); break;
                case 70: cols = System.Math.Max(1, r.Int()); break;
                case 71: rows = System.Math.Max(1, r.Int()); break;
                case 44: dx = (float)r.Double(); break;
                case 45: dy = (float)r.Double(); break;
            }
            more = r.Next();
        }
        // An INSERT without a block name is dropped.
        if (string.IsNullOrEmpty(ins.blockName)) return more;
        if (cols == 1 && rows == 1)
        {
            inserts.Add(ins);
            return more;
        }
        // Cell offsets are rotated by the insert rotation about z. Example: rotation 90, spacing
        // dx=10: column 1, row 0 is offset by (0, 10, 0).
        float a = ins.rotationDegrees * Mathf.Deg2Rad;
        float ca = Mathf.Cos(a), sa = Mathf.Sin(a);
        // A 2 by 3 array adds 6 inserts; cell (0,0) keeps the original position.
        for (int c = 0; c < cols; c++)
        {
            for (int rIdx = 0; rIdx < rows; rIdx++)
            {
                var copy = new DxfInsert();
                copy.blockName = ins.blockName;
                copy.layer = ins.layer;
                copy.scale = ins.scale;
                copy.rotationDegrees = ins.rotationDegrees;
                float lx = c * dx, ly = rIdx * dy;
                copy.position = ins.position + new Vector3(lx * ca - ly * sa, lx * sa + ly * ca, 0f);
                inserts.Add(copy);
            }
        }
        return more;
    }
}

public static class DxfImporter
{
    private const string LogPrefix = "[DxfImporter]";

    /// <summary>
    /// Returns the built GameObject, or null with error set. Parse and conversion errors are caught
    /// and reported through error; PolygonDocumentImporter.Build sets error itself.
    /// </summary>
    public static GameObject Load(string filePath, out string error)
    {
        error = null;
        var total = System.Diagnostics.Stopwatch.StartNew();
        DxfDocument doc;
        LwoDocument lwo;
        double importMs;
        try
        {
            long importStart = System.Diagnostics.Stopwatch.GetTimestamp();
            doc = DxfParser.Parse(System.IO.File.ReadAllBytes(filePath));
            doc.name = System.IO.Path.GetFileNameWithoutExtension(filePath);
            // Curves alone do not make an import; at least one mesh or insert is required.
            if (doc.meshes.Count == 0 && doc.inserts.Count == 0)
            {
                error = "This DXF has no surfaces (3DFACE, polyface / polygon mesh POLYLINE, MESH) - only lines, curves or text. Export the model as a mesh (in AutoCAD: FACETRES + 3DFACE, or save a MESH), or use OBJ / FBX.";
                return null;
            }
            lwo = DxfDocumentConverter.Convert(doc, filePath);
            // Stopwatch ticks are converted to milliseconds as ticks * 1000 / Frequency.
            importMs = (System.Diagnostics.Stopwatch.GetTimestamp() - importStart) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
        }
        catch (System.Exception ex)
        {
            error = ex.Message;
            return null;
        }
        long sceneStart = System.Diagnostics.Stopwatch.GetTimestamp();
        bool hasClips = lwo.clips.Count > 0;
        var go = PolygonDocumentImporter.Build(lwo, filePath, hasClips, LogPrefix, null, out error);
        if (go == null) return null;
        double sceneMs = (System.Diagnostics.Stopwatch.GetTimestamp() - sceneStart) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
        // Timings are recorded only when a LoadProfiler instance exists; the milliseconds are
        // truncated to whole numbers.
        if (LoadProfiler.Instance != null)
        {
            LoadProfiler.Instance.format += " [DXF managed]";
            LoadProfiler.Instance.importParseMs = (long)importMs;
            LoadProfiler.Instance.importSceneMs = (long)sceneMs;
        }
        total.Stop();
        Debug.Log(LogPrefix + " Imported in " + total.ElapsedMilliseconds + " ms: " + filePath);
        return go;
    }
}
