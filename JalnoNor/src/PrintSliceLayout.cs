/*
 * Lays sliced mesh pieces flat on a print bed and packs them in rows. Arrange buckets each piece's
 * triangles by rounded normal, keeps up to eight large buckets as candidate bases, and picks the
 * largest one that no entry of the piece reaches past. It then turns that face straight down with
 * SetTurn, optionally spins the piece about the vertical with AlignLong, measures the turned
 * bounds, and packs the boxes row by row. Finally it writes the turned and moved positions and the
 * turned normals back into the parts. PrintSliceMesh holds the per-entry, per-point and per-face
 * data that Arrange reads through triPiece and outEntryPiece.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public static class PrintSliceLayout {
	/// <summary>
	/// Face-down modes for Arrange; any faceDown value other than CutFace or KeepUpright behaves
	/// like LargestFlat.
	/// </summary>
	public const int CutFace = 0;
	public const int LargestFlat = 1;
	public const int KeepUpright = 2;

	/// <summary>
	/// Holds area-weighted sums of normals and plane offsets for one normal bucket; cap keeps
	/// cut-face triangles apart from other faces that point the same way.
	/// </summary>
	sealed class Cluster { public double area; public double nx, ny, nz, offset; public bool cap; }

	/// <summary>
	/// noFlatFace counts pieces left unturned, tooBig counts pieces wider or deeper than the bed,
	/// and overflow flags rows deeper than the bed.
	/// </summary>
	public sealed class Result {
		public List<PrintSlicePiece> pieces = new List<PrintSlicePiece>();
		public Vector3 size;
		public int tooBig;
		public bool overflow;
		public int rows;
		public int noFlatFace;
	}

	// Turns, aligns and arranges the pieces. Only entries that belong to a piece move.
	public static Result Arrange(List<PrintSliceMesh> parts, int pieceCount, int faceDown, bool alignLong,
		float gap, float bedWidth, float bedDepth, Vector3 center, float floorY, float sizeHint) {
		var result = new Result();
		// With no pieces the parts are left untouched.
		if (pieceCount <= 0) {
			return result;
		}
		var pc = new PrintSlicePiece[pieceCount];
		var clusters = new Dictionary<long, Cluster>[pieceCount];
		for (int i = 0; i < pieceCount; i++) {
			pc[i] = new PrintSlicePiece(); pc[i].id = i;
			clusters[i] = new Dictionary<long, Cluster>(MixedLongComparer.Instance);
		}
		for (int a = 0; a < parts.Count; a++) {
			var part = parts[a];
			int faces = part.TriangleCount;
			for (int f = 0; f < faces; f++) {
				int piece = part.triPiece[f];
				// Faces tagged with an out-of-range piece are ignored.
				if (piece < 0 || piece >= pieceCount) { continue; }
				pc[piece].triangles++;
				// Upright pieces only need their triangle count; no base face is searched.
				if (faceDown == KeepUpright) { continue; }
				var p0 = part.pos[part.tri[f * 3]];
				var p1 = part.pos[part.tri[f * 3 + 1]];
				var p2 = part.pos[part.tri[f * 3 + 2]];
				var cross = Vector3.Cross(p1 - p0, p2 - p0);
				float crossMag = cross.magnitude;
				// Degenerate triangles are skipped so the division below cannot blow up.
				if (crossMag < 1e-20f) { continue; }
				var n = cross / crossMag;
				// The cross product's length is twice the triangle area.
				double area = crossMag * 0.5;
				bool cap = part.triCap[f];
				// Each normal component is rounded to steps of 1/60 and shifted by 64, giving
				// 4..124, which fits in its own byte; bit 24 marks cap faces. A normal of (0,-1,0)
				// gives bytes 64, 4, 64.
				long key = ((long)Mathf.RoundToInt(n.x * 60f) + 64) | ((long)(Mathf.RoundToInt(n.y * 60f) + 64) << 8) |
					((long)(Mathf.RoundToInt(n.z * 60f) + 64) << 16) | (cap ? 1L << 24 : 0L);
				Cluster c;
				if (!clusters[piece].TryGetValue(key, out c)) {
					c = new Cluster();
					c.cap = cap;
					clusters[piece][key] = c;
				}
				c.area += area;
				c.nx += n.x * area;
				c.ny += n.y * area;
				c.nz += n.z * area;
				var centroid = (p0 + p1 + p2) / 3f;
				// After division by area this becomes the mean distance of the bucket's face plane
				// from the origin.
				c.offset += Vector3.Dot(centroid, n) * area;
			}
		}
		var dirs = new Vector3[pieceCount][]; var areas = new float[pieceCount][]; var offsets = new float[pieceCount][];
		var caps = new bool[pieceCount][]; var maxProj = new float[pieceCount][];
		for (int piece = 0; piece < pieceCount; piece++) {
			var list = new List<Cluster>(clusters[piece].Values);
			list.Sort((x, y) => y.area.CompareTo(x.area));
			var chosen = new List<Cluster>();
			// CutFace reserves up to four slots for the largest cap buckets; the loop below fills
			// up to eight with the largest remaining ones. Contains compares references, since
			// Cluster does not override Equals.
			if (faceDown == CutFace) {
				for (int i = 0; i < list.Count && chosen.Count < 4; i++) {
					if (list[i].cap) { chosen.Add(list[i]); }
				}
			}
			for (int i = 0; i < list.Count && chosen.Count < 8; i++) {
				if (!chosen.Contains(list[i])) { chosen.Add(list[i]); }
			}
			int n2 = chosen.Count;
			dirs[piece] = new Vector3[n2]; areas[piece] = new float[n2]; offsets[piece] = new float[n2]; caps[piece] = new bool[n2]; maxProj[piece] = new float[n2];
			for (int i = 0; i < n2; i++) {
				var c = chosen[i];
				var d = new Vector3((float)c.nx, (float)c.ny, (float)c.nz);
				float len = d.magnitude;
				// A bucket whose normals cancel out falls back to pointing straight down.
				d = len > 1e-20f ? d / len : new Vector3(0f, -1f, 0f);
				dirs[piece][i] = d;
				areas[piece][i] = (float)c.area;
				// Math.Max keeps an empty area from dividing by zero.
				offsets[piece][i] = (float)(c.offset / Math.Max(1e-30, c.area));
				caps[piece][i] = c.cap;
				maxProj[piece][i] = float.NegativeInfinity;
			}
			clusters[piece] = null;
		}
		// furthest point of each piece along each candidate direction - a face only works as a base when nothing sticks out past it
		for (int a = 0; a < parts.Count; a++) {
			var part = parts[a];
			var entryPiece = part.outEntryPiece;
			if (entryPiece == null) { continue; }
			for (int e = 0; e < entryPiece.Length; e++) {
				int piece = entryPiece[e];
				if (piece < 0 || piece >= pieceCount) { continue; }
				// The entry count is kept even for KeepUpright and later decides which pieces are
				// dropped.
				pc[piece].entries++;
				var p = part.pos[e];
				var d2 = dirs[piece];
				var m = maxProj[piece];
				for (int i = 0; i < d2.Length; i++) {
					float proj = Vector3.Dot(p, d2[i]);
					if (proj > m[i]) { m[i] = proj; }
				}
			}
		}
		// Tolerance is 0.2% of sizeHint with a tiny floor; for sizeHint 100, entries may sit up to
		// 0.2 past a face plane.
		float snap = Mathf.Max(1e-7f, sizeHint * 0.002f);
		for (int piece = 0; piece < pieceCount; piece++) {
			var pp = pc[piece];
			if (faceDown == KeepUpright) { continue; }
			int best = -1;
			if (faceDown == CutFace) {
				for (int i = 0; i < dirs[piece].Length; i++) {
					// A face is rejected when some entry lies more than snap beyond its plane
					// along its outward normal.
					if (!caps[piece][i] || maxProj[piece][i] > offsets[piece][i] + snap) { continue; }
					if (best < 0 || areas[piece][i] > areas[piece][best]) { best = i; }
				}
			}
			// When no cut face qualifies, any flat face may serve as the base.
			if (best < 0) {
				for (int i = 0; i < dirs[piece].Length; i++) {
					if (maxProj[piece][i] > offsets[piece][i] + snap) { continue; }
					if (best < 0 || areas[piece][i] > areas[piece][best]) { best = i; }
				}
			}
			// Without a valid face SetTurn is not called, so the piece keeps its existing
			// rotation.
			if (best < 0) {
				result.noFlatFace++;
				continue;
			}
			pp.down = dirs[piece][best];
			pp.downArea = areas[piece][best];
			pp.downIsCut = caps[piece][best];
			// The chosen outward normal is turned to -Y, so the face rests on the bed.
			SetTurn(pp, pp.down);
		}
		// This runs after the base face is chosen; it only spins about Y, so the base stays down.
		if (alignLong) {
			AlignLong(parts, pc);
		}
		for (int piece = 0; piece < pieceCount; piece++) {
			pc[piece].min = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
			pc[piece].max = new Vector3(float.NegativeInfinity, float.NegativeInfinity, float.NegativeInfinity);
		}
		for (int a = 0; a < parts.Count; a++) {
			var part = parts[a];
			var entryPiece = part.outEntryPiece;
			if (entryPiece == null) { continue; }
			for (int e = 0; e < entryPiece.Length; e++) {
				int piece = entryPiece[e];
				if (piece < 0 || piece >= pieceCount) { continue; }
				// Bounds are measured in the turned frame, before any move.
				var p = pc[piece].Turn(part.pos[e]);
				var pp = pc[piece];
				if (p.x < pp.min.x) { pp.min.x = p.x; }
				if (p.y < pp.min.y) { pp.min.y = p.y; }
				if (p.z < pp.min.z) { pp.min.z = p.z; }
				if (p.x > pp.max.x) { pp.max.x = p.x; }
				if (p.y > pp.max.y) { pp.max.y = p.y; }
				if (p.z > pp.max.z) { pp.max.z = p.z; }
			}
		}
		// empty pieces are dropped - the others keep their ids
		var used = new List<PrintSlicePiece>();
		for (int i = 0; i < pieceCount; i++) {
			if (pc[i].entries == 0) { continue; }
			pc[i].size = pc[i].max - pc[i].min;
			used.Add(pc[i]);
		}
		// A negative gap is treated as zero.
		gap = Mathf.Max(0f, gap);
		// rows on the bed, deepest pieces first - without a bed width the rows aim at a roughly square layout
		float longest = 0f;
		double plated = 0;
		for (int i = 0; i < used.Count; i++) {
			longest = Mathf.Max(longest, used[i].size.x);
			plated += (double)(used[i].size.x + gap) * (used[i].size.z + gap);
		}
		// Without a bed width, two pieces with 10 x 10 footprints and gap 2 give plated 288 and a
		// width of about 19.5, so the second piece (12 + 10 > 19.5) starts a new row.
		float targetWidth = bedWidth > 0f ? bedWidth : Mathf.Max(longest, (float)Math.Sqrt(plated) * 1.15f);
		var order = new List<PrintSlicePiece>(used);
		// Sorted by depth, then width, both descending, with id as the tie-break so equal pieces
		// keep a stable order.
		order.Sort((a, b) => b.size.z != a.size.z ? b.size.z.CompareTo(a.size.z) : (b.size.x != a.size.x ? b.size.x.CompareTo(a.size.x) : a.id.CompareTo(b.id)));
		float cursorX = 0f, cursorZ = 0f, rowDepth = 0f, totalWidth = 0f;
		result.rows = order.Count > 0 ? 1 : 0;
		for (int i = 0; i < order.Count; i++) {
			var pp = order[i];
			// A row wraps only when it already holds a piece, so a piece wider than the target
			// still gets placed at a row start.
			if (cursorX > 0f && cursorX + pp.size.x > targetWidth + 1e-6f) {
				cursorX = 0f;
				cursorZ += rowDepth + gap;
				rowDepth = 0f;
				result.rows++;
			}
			// Puts the piece's min corner at the cursor and its lowest point at height zero.
			pp.move = new Vector3(cursorX - pp.min.x, -pp.min.y, cursorZ - pp.min.z);
			cursorX += pp.size.x + gap;
			// The width excludes the trailing gap added after the last piece in a row.
			totalWidth = Mathf.Max(totalWidth, cursorX - gap);
			rowDepth = Mathf.Max(rowDepth, pp.size.z);
			// Size limits are checked only when a bed width is given; depth is checked only when
			// bedDepth is also positive.
			if (bedWidth > 0f && (pp.size.x > bedWidth + 1e-6f || (bedDepth > 0f && pp.size.z > bedDepth + 1e-6f))) {
				pp.tooBig = true;
				result.tooBig++;
			}
		}
		float depth = cursorZ + rowDepth, height = 0f;
		for (int i = 0; i < used.Count; i++) { height = Mathf.Max(height, used[i].size.y); }
		result.size = new Vector3(totalWidth, height, depth);
		result.overflow = bedDepth > 0f && depth > bedDepth + 1e-6f;
		// Centres the layout on center's X and Z and sets its base at floorY.
		var shift = new Vector3(center.x - totalWidth * 0.5f, floorY, center.z - depth * 0.5f);
		for (int i = 0; i < used.Count; i++) { used[i].move += shift; }
		for (int a = 0; a < parts.Count; a++) {
			var part = parts[a];
			var entryPiece = part.outEntryPiece;
			if (entryPiece == null) { continue; }
			for (int e = 0; e < entryPiece.Length; e++) {
				int piece = entryPiece[e];
				if (piece < 0 || piece >= pieceCount) { continue; }
				var pp = pc[piece];
				part.pos[e] = pp.Turn(part.pos[e]) + pp.move;
				// Normals are only turned, never moved.
				part.nrm[e] = pp.Turn(part.nrm[e]);
			}
		}
		// Only non-empty pieces are returned, in id order.
		result.pieces = used;
		return result;
	}

	// rotation that turns the given direction to point straight down
	public static void SetTurn(PrintSlicePiece piece, Vector3 from) {
		var to = new Vector3(0f, -1f, 0f);
		float cos = Vector3.Dot(from, to);
		// Already pointing down: the rows are not written and keep their current values.
		if (cos > 0.999999f) { return; }
		// Pointing straight up: a half turn about X negates Y and Z.
		if (cos < -0.999999f) {
			piece.r0 = new Vector3(1f, 0f, 0f);
			piece.r1 = new Vector3(0f, -1f, 0f);
			piece.r2 = new Vector3(0f, 0f, -1f);
			return;
		}
		// The axis is from x to and has length sin; k = 1/(1+cos) is finite because cos > -1 here.
		// For a unit from this builds the rows of the rotation from from to -Y.
		var axis = Vector3.Cross(from, to);
		float k = 1f / (1f + cos);
		piece.r0 = new Vector3(1f - (axis.y * axis.y + axis.z * axis.z) * k, axis.x * axis.y * k - axis.z, axis.x * axis.z * k + axis.y);
		piece.r1 = new Vector3(axis.x * axis.y * k + axis.z, 1f - (axis.x * axis.x + axis.z * axis.z) * k, axis.y * axis.z * k - axis.x);
		piece.r2 = new Vector3(axis.x * axis.z * k - axis.y, axis.y * axis.z * k + axis.x, 1f - (axis.x * axis.x + axis.y * axis.y) * k);
	}

	// lays each piece's longest way along X - turns around the up axis, which keeps the face on the bed
	static void AlignLong(List<PrintSliceMesh> parts, PrintSlicePiece[] pc) {
		int count = pc.Length;
		var px = new List<float>[count];
		var pz = new List<float>[count];
		for (int i = 0; i < count; i++) { px[i] = new List<float>(); pz[i] = new List<float>(); }
		for (int a = 0; a < parts.Count; a++) {
			var part = parts[a];
			var entryPiece = part.outEntryPiece;
			if (entryPiece == null) { continue; }
			// Samples about 20000 entries per part at most; 50000 entries give stride 2 and 25000
			// samples.
			int stride = Mathf.Max(1, entryPiece.Length / 20000);
			for (int e = 0; e < entryPiece.Length; e += stride) {
				int piece = entryPiece[e];
				if (piece < 0 || piece >= count) { continue; }
				var t = pc[piece].Turn(part.pos[e]);
				px[piece].Add(t.x);
				pz[piece].Add(t.z);
			}
		}
		for (int piece = 0; piece < count; piece++) {
			int n = px[piece].Count;
			// Fewer than three samples cannot fix an orientation.
			if (n < 3) { continue; }
			float best = float.PositiveInfinity, bestAngle = 0f, bestLongSize = 0f, bestShortSize = 0f;
			// Tries 30 angles from 0 to 87 degrees, 3 degrees apart, and keeps the smallest
			// bounding rectangle in the XZ plane.
			for (int step = 0; step < 90; step += 3) {
				float a = step * Mathf.Deg2Rad;
				float cos = Mathf.Cos(a), sin = Mathf.Sin(a);
				float minU = float.PositiveInfinity, maxU = float.NegativeInfinity, minV = float.PositiveInfinity, maxV = float.NegativeInfinity;
				for (int e = 0; e < n; e++) {
					float u = px[piece][e] * cos + pz[piece][e] * sin;
					float v = -px[piece][e] * sin + pz[piece][e] * cos;
					if (u < minU) { minU = u; }
					if (u > maxU) { maxU = u; }
					if (v < minV) { minV = v; }
					if (v > maxV) { maxV = v; }
				}
				float area = (maxU - minU) * (maxV - minV);
				// A new angle must be more than 0.5% smaller, so near-ties keep the smaller angle.
				if (area < best * 0.995f) {
					best = area; bestAngle = a; bestLongSize = maxU - minU; bestShortSize = maxV - minV;
				}
			}
			// If the long side ended up across X, a quarter turn swaps the sides.
			if (bestShortSize > bestLongSize * 1.001f) { bestAngle += Mathf.PI * 0.5f; }
			if (Mathf.Abs(bestAngle) < 1e-6f) { continue; }
			float cos2 = Mathf.Cos(bestAngle), sin2 = Mathf.Sin(bestAngle);
			// Rotates rows r0 and r2 about Y; r1 is unchanged, so the height axis and the base
			// face stay as they were.
			var nr0 = pc[piece].r0 * cos2 + pc[piece].r2 * sin2;
			var nr2 = pc[piece].r2 * cos2 - pc[piece].r0 * sin2;
			pc[piece].r0 = nr0;
			pc[piece].r2 = nr2;
		}
	}
}

/// <summary>
/// Entry lists (pos, nrm, uv and the optional uv2 and colors) stay parallel; per-face lists run
/// alongside tri, one item per three indices.
/// </summary>
public class PrintSliceMesh {
	public List<Vector3> pos = new List<Vector3>();
	public List<Vector3> nrm = new List<Vector3>();
	public List<Vector2> uv = new List<Vector2>();
	public List<Vector2> uv2;
	public List<Color> colors;
	public List<int> point = new List<int>();    // the point an entry is welded at
	public int pointCount;
	public List<Vector3> pointPos = new List<Vector3>();
	public List<int> tri = new List<int>();      // 3 entries per face
	public List<int> triSub = new List<int>();
	public List<int> triCell = new List<int>();
	public List<bool> triCap = new List<bool>();
	public List<int> triPiece = new List<int>(); // the piece the face belongs to
	public int subMeshCount = 1;
	/// <summary>
	/// The in/out entry arrays are indexed by entry, and the add methods do not grow them.
	/// </summary>
	public int[] inEntryPiece;
	public bool[] inEntryCap;
	public int[] outEntryPiece;
	public bool[] outEntryCap;

	public int TriangleCount { get { return tri.Count / 3; } }

	/// <summary>
	/// Normals or UVs that are missing or of the wrong length become up or zero. uv2 and colors are
	/// kept only when their lengths match. Each tris array is one submesh; null arrays are skipped
	/// but still counted, and trailing indices short of a full triangle are dropped.
	/// </summary>
	public static PrintSliceMesh From(Vector3[] p, Vector3[] n, Vector2[] u, Vector2[] u2, Color[] c, int[][] tris) {
		var m = new PrintSliceMesh();
		int count = p != null ? p.Length : 0;
		if (p != null) { m.pos.AddRange(p); }
		for (int i = 0; i < count; i++) { m.nrm.Add(n != null && n.Length == count ? n[i] : Vector3.up); }
		for (int i = 0; i < count; i++) { m.uv.Add(u != null && u.Length == count ? u[i] : new Vector2(0f, 0f)); }
		if (u2 != null && u2.Length == count) { m.uv2 = new List<Vector2>(u2); }
		if (c != null && c.Length == count) { m.colors = new List<Color>(c); }
		m.subMeshCount = tris != null ? tris.Length : 1;
		if (tris != null) {
			for (int s = 0; s < tris.Length; s++) {
				var t = tris[s];
				if (t == null) { continue; }
				for (int i = 0; i + 2 < t.Length; i += 3) {
					m.tri.Add(t[i]); m.tri.Add(t[i + 1]); m.tri.Add(t[i + 2]);
					m.triSub.Add(s); m.triCell.Add(0); m.triCap.Add(false);
				}
			}
		}
		return m;
	}

	/// <summary>
	/// The optional lists grow only when present, which keeps them the same length as pos; returns
	/// the new entry's index.
	/// </summary>
	public int AddEntry(Vector3 p, Vector3 n, Vector2 u, Vector2 u2v, Color c, int pointId) {
		pos.Add(p); nrm.Add(n); uv.Add(u);
		if (uv2 != null) { uv2.Add(u2v); }
		if (colors != null) { colors.Add(c); }
		point.Add(pointId);
		return pos.Count - 1;
	}

	/// <summary>
	/// The copy is welded to the same point as the source entry.
	/// </summary>
	public int CloneEntry(int e) {
		pos.Add(pos[e]); nrm.Add(nrm[e]); uv.Add(uv[e]);
		if (uv2 != null) { uv2.Add(uv2[e]); }
		if (colors != null) { colors.Add(colors[e]); }
		point.Add(point[e]);
		return pos.Count - 1;
	}

	public int AddPoint(Vector3 p) {
		pointPos.Add(p);
		pointCount = pointPos.Count;
		return pointCount - 1;
	}

	/// <summary>
	/// Counts faces per submesh first, then fills exact-size arrays. Out-of-range submesh tags are
	/// clamped, and a submesh count of zero is treated as one.
	/// </summary>
	public int[][] SubmeshTriangles() {
		int subs = Mathf.Max(1, subMeshCount);
		var counts = new int[subs];
		int faces = TriangleCount;
		for (int f = 0; f < faces; f++) { counts[Mathf.Clamp(triSub[f], 0, subs - 1)] += 3; }
		var list = new int[subs][];
		for (int s = 0; s < subs; s++) { list[s] = new int[counts[s]]; }
		var fill = new int[subs];
		for (int f = 0; f < faces; f++) {
			int s = Mathf.Clamp(triSub[f], 0, subs - 1);
			list[s][fill[s]++] = tri[f * 3]; list[s][fill[s]++] = tri[f * 3 + 1]; list[s][fill[s]++] = tri[f * 3 + 2];
		}
		return list;
	}
}
