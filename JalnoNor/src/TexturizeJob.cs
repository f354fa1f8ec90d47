using UnityEngine;
using UnityEngine.Rendering;
using System.Collections.Generic;

/// <summary>
/// Raises a part's surface along its normals by a height map: welds the part, subdivides it to the requested detail,
/// lays the height on it and shades it again. Settings are copied in before the run, so it can go on a worker thread.
/// </summary>
public class TexturizeJob
{
	// ---------------------------------------------------------------- settings, copied before the thread starts

	public TexturizeHeightMap map;
	public TexturizeProjection projection = TexturizeProjection.Triplanar;

	/// <summary>The size, in world units, of one tile of the height map's own material — the scale at which its relief reads.</summary>
	public float tile = 1f;
	public float rotationDeg;
	public float offsetU;
	public float offsetV;
	public bool symmetric;
	public bool invert;

	/// <summary>UV tiles across the part, as the painting uses — 1 is the part's own UVs as they come.</summary>
	public float uvRepeats = 1f;

	/// <summary>How tall the height map is made, in world units.</summary>
	public float depth = 0.01f;

	/// <summary>World units of up / across slope the subdivision may introduce — what reads as <i>detail</i>.
	/// Finer goes to the relief; coarser is faster. 0 turns the subdivision off. Requests finer than <see cref="maxTris"/> allows
	/// are raised to it: the run finishes instead of subdividing without end, and <see cref="requestedEdge"/> / <see cref="lastDetailRaised"/>
	/// say what was asked and what it was raised to.</summary>
	public float maxEdge = 0.01f;

	/// <summary>Cap on the subdivided mesh, so a tiny pixel on a coarse high channel cannot ask for millions of triangles.</summary>
	public int maxTris = 2_000_000;

	/// <summary>How sharply the three axes blend (triplanar). Higher keeps the projections apart; lower mixes them.</summary>
	public float blendPower = 4f;

	/// <summary>Where the height is left off, as an angle in degrees from the world up on faces that face up. 0 = off.</summary>
	public float topAngleDeg;

	/// <summary>Where the height is left off, as an angle in degrees from the world <see cref="up"/> on
	/// the under-side. 0 = off.</summary>
	public float bottomAngleDeg;

	/// <summary>How far round the cylinder / off the spherical pole nothing is raised: flat and cap-like surface stays put.</summary>
	public float capAngleDeg = 50f;

	/// <summary>Each output point's normal is the average of the faces it serves, but two points joined across a
	/// crease keep their own normals rather than averaging the two sides flat; faces that turn away from a vertex's
	/// own normal by more than this are left out of its average.</summary>
	public float creaseDeg = 60f;

	/// <summary>The part's world-space bounds radius, so <c>Epsilon</c> scales with it.</summary>
	public float radius = 1f;

	/// <summary>World up.</summary>
	public Vector3 up = new Vector3(0f, 1f, 0f);

	public Vector3 origin;
	public Vector3 center;

	/// <summary>cos of the world rotation about the up axis shared by every projection — set by <see cref="Run"/>.</summary>
	public float rotCos = 1f;
	public float rotSin;

	// ---------------------------------------------------------------- the part, and where it may be raised

	/// <summary>The part as it is rigged: welded, subdivided, and then laid against the height map.</summary>
	public Vector3[] inPos;
	public Vector3[] inNrm;
	public Vector2[] inUv;
	public Vector2[] inUv2;
	public Color[] inColors;
	public int[][] inTris;

	/// <summary>Where the run may act, per sub-mesh in UV space (selection and tape). Null = everywhere.</summary>
	public TexturizeCoverage coverage;

	/// <summary>Which sub-meshes are frozen (a disabled Slice drops all of one). Their faces take no height at all.</summary>
	public bool[] frozenSub;
	/// <summary>Frozen pattern faces per sub-mesh: they pin the points they touch but are not written back to the part.</summary>
	public int[][] inFrozenTris;

	/// <summary>A painted Height channel, read in the part's UV space instead of the height map. Null = use the map.</summary>
	public TexturizeCoverage paintedHeight;

	// ---------------------------------------------------------------- the worklist

	/// <summary>Output points. Welded points come first in their original order; midpoints follow.</summary>
	public List<Vector3> points;

	/// <summary>Per face vertex: the point it indexes.</summary>
	public List<int> entryPoint;

	/// <summary>Per face vertex: the face's original vertex attributes.</summary>
	public List<Vector2> uv;
	public List<Vector2> uv2;
	public List<Color> colors;
	public List<Vector3> entryBaseNormal;

	/// <summary>Output faces, as runs of three entries in <see cref="entryPoint"/>.</summary>
	public List<int> tris;

	/// <summary>Per output face: the sub-mesh it belongs to.</summary>
	public List<int> subOf;

	/// <summary>Per output face: 0 = editable, 1 = frozen source, 2 = frozen pattern.</summary>
	public List<byte> triKind;

	/// <summary>Per output face vertex: how strongly the painted layer covers it (null = everywhere).</summary>
	public List<float> entryWeight;

	/// <summary>Per face-vertex entry: the sub-mesh carrying the material the vertex's UV belongs to — what its
	/// <see cref="entryWeight"/> is asked of. -1 = none of it is, so the weight reads full.</summary>
	public List<int> entrySub;

	public float weightMax = 1f;

	// ---------------------------------------------------------------- results

	/// <summary>The vertex arrays the part becomes, and the triangles per its existing sub-meshes.</summary>
	public Vector3[] outPos;
	public Vector3[] outNrm;
	public Vector2[] outUv;
	public Vector2[] outUv2;
	public Color[] outColors;
	public int[][] outTris;

	public bool ok;
	public string why = "";

	// ---------------------------------------------------------------- what comes back out, for a test to measure

	public int pointsIn;
	public int trisIn;
	public int trisOut;
	public int vertsOut;
	public int passes;
	public bool hitTriCap;

	/// <summary>What asked for the detail: the edge length the config resolved to (<see cref="maxEdge"/> when set directly).</summary>
	public float requestedEdge;

	/// <summary>Set when the subdivision had to be relaxed past the triangle cap — the request could not all be met.</summary>
	public bool lastDetailRaised;
	public int maskedFaces;
	public int pinnedPoints;
	public int frozenFaces;
	public int outsidePoints;
	public float heightMin;
	public float heightMax;
	public float worstMove;

	/// <summary>How long each part took, for the test that guards their cost. Filled as the run goes.</summary>
	public double msWeld;
	public double msSubdivide;
	public double msHeight;
	public double msNormals;



	// ---------------------------------------------------------------- the run

	/// <summary>Stages the job passes through, in order, for the progress line.</summary>
	public static readonly string[] StageNames = { "Welding the surface", "Adding detail", "Laying the height map", "Shading", "Done" };
	public volatile bool cancel;
	public volatile int progStage;
	public volatile int progPass;
	public volatile int progTris;

	/// <summary>How far the current stage has got, updated every 65,536 items, when the run also checks <see cref="cancel"/>.</summary>
	public volatile int progDetailCount;

	public bool Run()
	{
		ok = false;
		// Texture-backed channels cover UV space by definition, so angular/planar can only be asked to render as UV.
		if (paintedHeight != null) projection = TexturizeProjection.Uv;
		if (paintedHeight == null && (map == null || !map.Valid)) { why = "no height map"; return false; }
		if (inPos == null || inTris == null || inPos.Length == 0) { why = "the part has no points"; return false; }
		if (projection == TexturizeProjection.Uv && (inUv == null || inUv.Length != inPos.Length))
		{ why = paintedHeight != null ? "the part has no UVs (the painted Height channel lives in UV space)" : "the part has no UVs (pick a projection other than UV)"; return false; }

		float r = rotationDeg * Mathf.Deg2Rad;
		rotCos = Mathf.Cos(r); rotSin = Mathf.Sin(r);

		var sw = System.Diagnostics.Stopwatch.StartNew();
		progStage = 0;
		Weld();
		msWeld = sw.Elapsed.TotalMilliseconds;
		if (cancel) { why = "cancelled"; return false; }
		// This check has to come after Weld, because Weld is what computes weightMax from the
		// coverage at the vertices (and inside faces).
		if (coverage != null && coverage.Empty(weightMax)) { why = "no part of it is inside the selection (or it is all under tape)"; return false; }
		// trisIn counts only editable faces, so a part with only frozen or pattern faces stops
		// here instead of running with nothing to raise.
		if (trisIn == 0) { why = "every face of the part is frozen (ghosted, hidden or locked)"; return false; }

		progStage = 1;
		sw.Reset(); sw.Start();
		// FitDetail may raise maxEdge before the subdivider reads it, so the requested detail is
		// settled first.
		FitDetail();
		passes = TexturizeSubdivider.Run(this);
		msSubdivide = sw.Elapsed.TotalMilliseconds;
		if (cancel) { why = "cancelled"; return false; }

		// ---------------------------------------------------------------- the height, and the cap on the surface it climbs

		progStage = 2;
		sw.Reset(); sw.Start();

		int n = points.Count, faceCount = subOf.Count;
		// vertex -> its faces, CSR.
		var adjStart = new int[n + 1];
		// This builds a CSR list from each point to its faces. Counts go into slot p+1 so that the
		// prefix sum below leaves adjStart[p] as the first slot of point p.
		for (int i = 0; i < tris.Count; i++) adjStart[entryPoint[tris[i]] + 1]++;
		for (int p = 0; p < n; p++) adjStart[p + 1] += adjStart[p];
		var fill = new int[n]; var adj = new int[tris.Count];
		// adj stores face indices (entry index / 3). fill[p] is the next free slot inside point
		// p's range.
		for (int i = 0; i < tris.Count; i++) { int p = entryPoint[tris[i]]; adj[adjStart[p] + fill[p]++] = i / 3; }
		if (cancel) { why = "cancelled"; return false; }

		var faceN = new Vector3[faceCount]; var vertN = new Vector3[n];
		for (int f = 0; f < faceCount; f++)
		{
			int c3 = f * 3;
			int pa = entryPoint[tris[c3]], pb = entryPoint[tris[c3 + 1]], pc = entryPoint[tris[c3 + 2]];
			Vector3 pA = points[pa], pB = points[pb], pC = points[pc];
			Vector3 cr = Vector3.Cross(pB - pA, pC - pA);
			faceN[f] = cr;
			// A face normal is weighted by the corner angle at each vertex, so the normal does not
			// depend on how finely a flat area is split into triangles.
			float m = cr.magnitude; if (m < 1e-30f) continue;       // sliver: adds nothing to its vertices' normals
			Vector3 fn = cr / m;
			vertN[pa] += fn * Angle(pB - pA, pC - pA);
			vertN[pb] += fn * Angle(pC - pB, pA - pB);
			vertN[pc] += fn * Angle(pA - pC, pB - pC);
		}
		// A point whose faces all cancel out or are slivers falls back to world up, so it never
		// gets a zero normal.
		for (int p = 0; p < n; p++) { float m = vertN[p].magnitude; vertN[p] = m > 1e-20f ? vertN[p] / m : up; }

		// The caps: the points of a face within the top or bottom angle keep their place.
		// Frozen faces are out of the run: their points are pinned too.
		var pinned = new bool[n];
		maskedFaces = 0; pinnedPoints = 0;
		if (topAngleDeg > 0f || bottomAngleDeg > 0f)
		{
		// With an angle of 30°, the cap threshold is cos 30° ≈ 0.866, so faces within 30° of up
		// (or of down, for the bottom cap) are treated as caps.
		float capTop = Mathf.Cos(topAngleDeg * Mathf.Deg2Rad), capBot = Mathf.Cos(bottomAngleDeg * Mathf.Deg2Rad);
		for (int f = 0; f < faceCount; f++)
		{
			// Slivers have no orientation, so they never trigger a cap.
			float m = faceN[f].magnitude; if (m < 1e-30f) continue;
			float d = Vector3.Dot(faceN[f] / m, up);
			if ((topAngleDeg > 0f && d >= capTop) || (bottomAngleDeg > 0f && -d >= capBot))
			{
				maskedFaces++;
				int c3 = f * 3;
				for (int k = 0; k < 3; k++) { int p = entryPoint[tris[c3 + k]]; if (!pinned[p]) { pinned[p] = true; pinnedPoints++; } }
			}
		}
		}
		frozenFaces = 0;
		for (int f = 0; f < faceCount; f++)
		{
			// Both frozen-source faces (1) and pattern faces (2) pin every point they touch,
			// including points shared with editable faces.
			if (triKind[f] == 0) continue;
			frozenFaces++;
			int c3 = f * 3;
			for (int k = 0; k < 3; k++) { int p = entryPoint[tris[c3 + k]]; if (!pinned[p]) { pinned[p] = true; pinnedPoints++; } }
		}

		// The painted layer's weight per point: the average over the entries that share it.
		float[] weight = null;
		if (entryWeight != null)
		{
			weight = new float[n];
			var cnt = new int[n];
			for (int i = 0; i < entryPoint.Count; i++) { int p = entryPoint[i]; weight[p] += entryWeight[i]; cnt[p]++; }
			// A point with no entries reads a full weight of 1.
			for (int p = 0; p < n; p++) weight[p] = cnt[p] > 0 ? weight[p] / cnt[p] : 1f;
		}

		// Height at every point. Projected onto its own UVs, a point averages what its entries read;
		// projected onto the axes it takes the map.
		var h = new float[n];
		if (projection == TexturizeProjection.Uv)
		{
			var cnt = new int[n];
			for (int i = 0; i < entryPoint.Count; i++)
			{
				// Progress is published and cancel is polled once every 65,536 entries.
				if ((i & 65535) == 0) { progDetailCount = i; if (cancel) { why = "cancelled"; return false; } }
				int p = entryPoint[i];
				// Pinned points keep h at 0, and the apply loop skips them anyway.
				if (pinned[p]) continue;
				Vector2 uv0 = uv[i];
				if (paintedHeight != null) { h[p] += paintedHeight.Weight(entrySub[i], uv0); cnt[p]++; }
				else
				{
					float su, sv; TexturizeProjector.MapUv(this, uv0.x * uvRepeats, uv0.y * uvRepeats, out su, out sv);
					h[p] += map.Sample(su, sv); cnt[p]++;
				}
			}
			// Each point takes the average of what its entries read, because entries on a UV seam
			// can read different heights at the same point.
			for (int p = 0; p < n; p++) if (cnt[p] > 0) h[p] /= cnt[p];
		}
		else
			for (int p = 0; p < n; p++) { if ((p & 65535) == 0) { progDetailCount = p; if (cancel) { why = "cancelled"; return false; } } if (!pinned[p]) h[p] = TexturizeProjector.Height(this, points[p], vertN[p]); }

		// Apply: height along the outward normal.
		heightMin = 1f; heightMax = 0f; worstMove = 0f; outsidePoints = 0;
		var newPos = new Vector3[n];
		for (int p = 0; p < n; p++)
		{
			if (pinned[p]) { newPos[p] = points[p]; continue; }
			float w = 1f;
			if (weight != null)
			{
				w = weight[p];
				// A point whose weight counts as empty for the coverage stays put and is counted
				// as outside.
				if (coverage != null && coverage.Empty(w)) { newPos[p] = points[p]; outsidePoints++; continue; }
			}
			float raw = invert ? 1f - h[p] : h[p];
			if (raw < heightMin) heightMin = raw;
			if (raw > heightMax) heightMax = raw;
			// With depth 0.01, symmetric mode maps raw 1 to +0.005, raw 0.5 to 0, and raw 0 to
			// -0.005. Without symmetric mode, raw 1 gives +0.01. The weight scales the result
			// after that.
			float v = (symmetric ? (raw - 0.5f) * depth : raw * depth) * w;
			if (Mathf.Abs(v) > worstMove) worstMove = Mathf.Abs(v);
			// The point moves along the angle-weighted normal of its welded point, so every entry
			// that shares the point moves it the same way.
			newPos[p] = points[p] + vertN[p] * v;
		}
		if (heightMin > heightMax) { heightMin = 0f; heightMax = 0f; }
		msHeight = sw.Elapsed.TotalMilliseconds;
		if (cancel) { why = "cancelled"; return false; }

		// ---------------------------------------------------------------- the normals, shading, and the sub-mesh lists

		progStage = 3;
		sw.Reset(); sw.Start();

		// The displaced faces, and their vertices' normals: the faces a vertex is averaged over (a fan around its welded point),
		// leaving out those that turn from the vertex's own normal by more than the crease.
		var faceNew = new Vector3[faceCount];
		for (int f = 0; f < faceCount; f++)
		{
			int c3 = f * 3;
			Vector3 pA = newPos[entryPoint[tris[c3]]], pB = newPos[entryPoint[tris[c3 + 1]]], pC = newPos[entryPoint[tris[c3 + 2]]];
			// faceNew is taken from the displaced positions, while faceN still holds the
			// undisplaced cross product, so the base orientation is only normalized after this.
			faceNew[f] = Vector3.Cross(pB - pA, pC - pA);
			float m = faceN[f].magnitude;
			// Degenerate base faces become zero, so their dot product is 0. At the default 60°
			// crease they are left out.
			faceN[f] = m > 1e-30f ? faceN[f] / m : Vector3.zero;        // orientation only: compared against the base normal
		}
		int ne = entryPoint.Count;
		float creaseCos = Mathf.Cos(creaseDeg * Mathf.Deg2Rad);
		outPos = new Vector3[ne]; outNrm = new Vector3[ne];
		for (int e = 0; e < ne; e++)
		{
			if ((e & 65535) == 0) { progDetailCount = e; if (cancel) { why = "cancelled"; return false; } }
			int pt = entryPoint[e];
			outPos[e] = newPos[pt];
			// baseN is the incoming per-vertex normal when one exists. The crease test applies
			// only in that case; otherwise every face around the point is averaged.
			Vector3 baseN = entryBaseNormal != null ? entryBaseNormal[e] : vertN[pt];
			Vector3 s = Vector3.zero;
			for (int k = adjStart[pt]; k < adjStart[pt + 1]; k++)
			{
				int f = adj[k];
				if (entryBaseNormal != null && Vector3.Dot(faceN[f], baseN) < creaseCos) continue;
				// Unnormalized cross products are summed, so larger displaced faces weigh more in
				// the shading normal.
				s += faceNew[f];
			}
			float m = s.magnitude;
			// No face was kept: take all of them.
			if (m < 1e-30f) { for (int k = adjStart[pt]; k < adjStart[pt + 1]; k++) s += faceNew[adj[k]]; m = s.magnitude; }
			// If even the full fan cancels, the point's base normal is used, so no output normal
			// is ever zero.
			outNrm[e] = m > 1e-30f ? s / m : vertN[pt];
		}

		// UVs / UV1 / colours: one per entry, as they came in.
		outUv = uv != null ? uv.ToArray() : null;
		outUv2 = uv2 != null ? uv2.ToArray() : null;
		outColors = colors != null ? colors.ToArray() : null;

		// The output sub-meshes: the original ones, with their faces in their original order. Frozen pattern faces are not
		// written back.
		int origSubs = inTris.Length;
		var counts = new int[origSubs];
		int kept = 0;
		// Faces in each sub-mesh keep their relative order because they are visited in face order.
		// Pattern faces (kind 2) are dropped.
		for (int f = 0; f < faceCount; f++) if (triKind[f] != 2) { counts[subOf[f]]++; kept++; }
		outTris = new int[origSubs][];
		for (int s = 0; s < origSubs; s++) outTris[s] = new int[counts[s] * 3];
		var fill2 = new int[origSubs];
		for (int f = 0; f < faceCount; f++)
		{
			if (triKind[f] == 2) continue;
			int s = subOf[f];
			int o = fill2[s];
			// Output triangles index entries, not welded points: each entry is one output vertex,
			// with its own UV and normal.
			outTris[s][o] = tris[f * 3]; outTris[s][o + 1] = tris[f * 3 + 1]; outTris[s][o + 2] = tris[f * 3 + 2];
			fill2[s] = o + 3;
		}

		msNormals = sw.Elapsed.TotalMilliseconds;
		trisOut = kept; vertsOut = ne;
		progStage = 4;
		ok = true; why = "";
		return true;
	}

	/// <summary>
	/// Returns the angle between a and b in radians. A zero-length edge gives 0, and clamping
	/// protects Acos from rounding just past ±1.
	/// </summary>
	static float Angle(Vector3 a, Vector3 b)
	{
		float ma = a.magnitude, mb = b.magnitude;
		if (ma < 1e-30f || mb < 1e-30f) return 0f;
		return Mathf.Acos(Mathf.Clamp(Vector3.Dot(a, b) / (ma * mb), -1f, 1f));
	}

	// ---------------------------------------------------------------- weld, subdivision bookkeeping, frozen sub-meshes

	struct PosKey : System.IEquatable<PosKey>
	{
		public long x, y, z;
		public bool Equals(PosKey o) { return x == o.x && y == o.y && z == o.z; }
		public override bool Equals(object o) { return o is PosKey && Equals((PosKey)o); }
		/// <summary>
		/// The hash mixes the three grid coordinates with large odd multipliers and folds the
		/// 64-bit result to 32 bits.
		/// </summary>
		public override int GetHashCode() { long h = (x * 73856093L) ^ (y * 19349663L) ^ (z * 83492791L); return (int)(h ^ (h >> 32)); }
	}

	void Weld()
	{
		int n = inPos.Length;
		// The weld cell scales with the part. For radius 1 it is 2e-6 units, with a floor of 1e-9
		// for tiny parts.
		float grid = Mathf.Max(1e-9f, radius * 2e-6f);
		double inv = 1.0 / grid;
		var map = new Dictionary<PosKey, int>(n);
		points = new List<Vector3>(n * 2);
		entryPoint = new List<int>(n * 2);
		for (int i = 0; i < n; i++)
		{
			Vector3 p = inPos[i];
			// Points are welded when they round to the same cell. Two points closer than a cell
			// can still land in different cells if they straddle a half-cell boundary.
			var k = new PosKey { x = (long)System.Math.Round(p.x * inv), y = (long)System.Math.Round(p.y * inv), z = (long)System.Math.Round(p.z * inv) };
			int idx;
			// The first position seen becomes the welded point, so welded points keep their
			// first-appearance order.
			if (!map.TryGetValue(k, out idx)) { idx = points.Count; points.Add(p); map[k] = idx; }
			entryPoint.Add(idx);
		}
		pointsIn = points.Count;
		// Attribute arrays with a length that does not match the vertex count are dropped rather
		// than indexed out of range.
		uv = inUv != null && inUv.Length == n ? new List<Vector2>(inUv) : null;
		uv2 = inUv2 != null && inUv2.Length == n ? new List<Vector2>(inUv2) : null;
		colors = inColors != null && inColors.Length == n ? new List<Color>(inColors) : null;
		if (inNrm != null && inNrm.Length == n)
		{
			entryBaseNormal = new List<Vector3>(n * 2);
			// Incoming normals are normalized here, and zero normals become world up, because the
			// crease test compares them by dot product.
			for (int i = 0; i < n; i++) { Vector3 nm = inNrm[i]; float m = nm.magnitude; entryBaseNormal.Add(m > 1e-20f ? nm / m : up); }
		}
		else entryBaseNormal = null;

		tris = new List<int>();
		subOf = new List<int>();
		triKind = new List<byte>();
		const byte OK = 0, FROZEN = 1, IGNORE = 2;
		trisIn = 0;
		for (int s = 0; s < inTris.Length; s++)
		{
			// The flag is what freezes the sub-mesh: the triangle list is copied whole in both cases.
			byte kind = frozenSub != null && s < frozenSub.Length && frozenSub[s] ? FROZEN : OK;
			AddTris(inTris[s], s, kind, n);
			if (inFrozenTris != null && s < inFrozenTris.Length) AddTris(inFrozenTris[s], s, IGNORE, n);
		}

		// Which sub-mesh each entry belongs to (first one wins) — what its weight is asked of. -1 where none of it does.
		entrySub = new List<int>(n * 2);
		for (int i = 0; i < n; i++) entrySub.Add(-1);
		for (int f = 0; f < subOf.Count; f++)
			for (int k = 0; k < 3; k++)
			{
				int p = tris[f * 3 + k];
				// Faces are scanned in order, so an entry used by several sub-meshes belongs to
				// the first face that uses it.
				if (entrySub[p] < 0) entrySub[p] = subOf[f];
			}

		// The painted layer's weight per entry, read through the part's UVs. Null when there is no layer (everything covered).
		entryWeight = null; weightMax = 1f;
		if (coverage != null && coverage.Any)
		{
			entryWeight = new List<float>(n * 2);
			for (int i = 0; i < n; i++) entryWeight.Add(1f);
			if (uv != null)
			{
				// weightMax is only computed from the layer when UVs exist. Without UVs it stays
				// 1, so the Empty check in Run passes.
				weightMax = 0f;
				for (int i = 0; i < n; i++)
					if (entrySub[i] >= 0)
					{ float v = coverage.Weight(entrySub[i], uv[i]); entryWeight[i] = v; if (v > weightMax) weightMax = v; }
				// No vertex reads as covered: an editable face the layer covers inside, between its corners, still counts.
				if (coverage.Empty(weightMax))
					for (int f = 0; f < subOf.Count; f++)
					{
						if (triKind[f] != OK) continue;
						int c3 = f * 3;
						// One editable face with coverage between its corners is enough to let the
						// run go ahead.
						if (coverage.AnyIn(subOf[f], uv[tris[c3]], uv[tris[c3 + 1]], uv[tris[c3 + 2]])) { weightMax = 1f; break; }
					}
			}
			// No UVs: nothing can be asked of the layer, so everything is covered.
		}
	}

	void AddTris(int[] t, int s, byte kind, int n)
	{
		if (t == null) return;
		for (int i = 0; i + 2 < t.Length; i += 3)
		{
			// Triangles with any index outside 0..n-1 are skipped, and a trailing partial triple
			// is ignored by the loop bound.
			if (t[i] >= n || t[i + 1] >= n || t[i + 2] >= n || t[i] < 0 || t[i + 1] < 0 || t[i + 2] < 0) continue;
			tris.Add(t[i]); tris.Add(t[i + 1]); tris.Add(t[i + 2]);
			subOf.Add(s); triKind.Add(kind);
			if (kind == 0) trisIn++;
		}
	}

	// ---------------------------------------------------------------- detail: a budget on triangles, in world units

	void FitDetail()
	{
		requestedEdge = maxEdge;
		lastDetailRaised = false;
		// A maxEdge of 0 or below turns subdivision off by making the edge limit effectively
		// infinite. requestedEdge still records the value that was asked for.
		if (maxEdge <= 0f) { maxEdge = 1e30f; return; }

		double area = 0;
		int faceCount = subOf.Count;
		var fa = new double[faceCount];
		for (int f = 0; f < faceCount; f++)
		{
			// Frozen faces add no area, but the Max below still counts each of them as one
			// triangle in the budget.
			if (triKind[f] != 0) { fa[f] = 0; continue; }
			Vector3 a = points[entryPoint[tris[f * 3]]], b = points[entryPoint[tris[f * 3 + 1]]], c = points[entryPoint[tris[f * 3 + 2]]];
			fa[f] = 0.5 * Vector3.Cross(b - a, c - a).magnitude;
			area += fa[f];
		}
		for (int guard = 0; guard < 12; guard++)
		{
			// Each face is estimated at area / (e²/4) triangles, with at least 1. For example, an
			// area of 1 at e = 0.1 gives 400.
			double cellArea = 0.25 * maxEdge * maxEdge; double q = 0;
			for (int f = 0; f < faceCount; f++) q += System.Math.Max(1.0, fa[f] / cellArea);
			if (q <= maxTris) break;
			// The edge scales by the square root of the overshoot plus 2%, because the triangle
			// count falls with the square of the edge. After 12 passes the loop stops even if the
			// estimate is still over the cap.
			maxEdge *= (float)System.Math.Sqrt(q / maxTris) * 1.02f;
			lastDetailRaised = true;
		}
	}
}

/// <summary>
/// A copy of a mesh's vertex arrays and its triangles per sub-mesh, so a texturize run can be put back or undone.
/// </summary>
public class TexturizeMeshSnapshot
{
	public Vector3[] vertices;
	public Vector3[] normals;
	public Vector4[] tangents;
	public Vector2[] uv;
	public Vector2[] uv2;
	public Color[] colors;
	public int[][] triangles;
	public IndexFormat indexFormat;
	public bool recalcTangents;
	public double checksum;
	public int[][] ghostTris;

	public int VertexCount { get { return vertices != null ? vertices.Length : 0; } }
	public int TriangleCount
	{
		get
		{
			if (triangles == null) return 0;
			long t = 0; for (int s = 0; s < triangles.Length; s++) if (triangles[s] != null) t += triangles[s].Length;
			// The total is summed as a long so that index counts above int range do not wrap
			// before the division by 3.
			return (int)(t / 3);
		}
	}

	public static TexturizeMeshSnapshot Capture(Mesh m) { return Capture(m, null); }

	/// <summary>Capture with ghost triangles per sub-mesh (added back through <see cref="MeshGhoster.WithGhosted"/> on apply).
	/// The checksum is a function of the geometry alone.</summary>
	public static TexturizeMeshSnapshot Capture(Mesh m, int[][] ghost)
	{
		if (m == null) return null;
		var s = new TexturizeMeshSnapshot();
		s.ghostTris = CloneTris(ghost);
		// The vertex count read here is the length every other array must match, or that array is
		// not captured.
		s.vertices = m.vertices; int n = s.vertices.Length;
		var nm = m.normals; s.normals = nm != null && nm.Length == n ? nm : null;
		var tg = m.tangents; s.tangents = tg != null && tg.Length == n ? tg : null;
		var uv = m.uv; s.uv = uv != null && uv.Length == n ? uv : null;
		var uv2 = m.uv2; s.uv2 = uv2 != null && uv2.Length == n ? uv2 : null;
		var c = m.colors; s.colors = c != null && c.Length == n ? c : null;
		s.triangles = new int[m.subMeshCount][];
		for (int i = 0; i < m.subMeshCount; i++) s.triangles[i] = m.GetTriangles(i);
		s.indexFormat = m.indexFormat;
		s.checksum = Checksum(s.vertices, s.TriangleCount);
		return s;
	}

	/// <summary>Put the snapshot back on a mesh. Tangents the snapshot had are restored as they were; without them they
	/// are recalculated when asked for and possible.</summary>
	public void Apply(Mesh m)
	{
		if (m == null || vertices == null) return;
		m.Clear(false);
		// More than 65,535 vertices cannot be indexed with 16 bits, so the format is widened
		// whatever was captured.
		m.indexFormat = vertices.Length > 65535 ? IndexFormat.UInt32 : indexFormat;
		m.vertices = vertices;
		if (normals != null) m.normals = normals;
		if (uv != null) m.uv = uv;
		if (uv2 != null) m.uv2 = uv2;
		if (colors != null) m.colors = colors;
		m.subMeshCount = triangles != null ? triangles.Length : 1;
		if (triangles != null)
			for (int i = 0; i < triangles.Length; i++)
				m.SetTriangles(MeshGhoster.WithGhosted(triangles[i] ?? new int[0], ghostTris, i, vertices.Length), i, false);
		m.RecalculateBounds();
		// Tangents are set after the geometry, because Clear and the vertex assignment come first.
		if (tangents != null) m.tangents = tangents;
		else if (recalcTangents && uv != null && normals != null) m.RecalculateTangents();
	}

	public static int[][] CloneTris(int[][] t)
	{
		if (t == null) return null;
		var r = new int[t.Length][]; for (int i = 0; i < t.Length; i++) r[i] = t[i] != null ? (int[])t[i].Clone() : null;
		return r;
	}

	public static bool SameTris(int[][] a, int[][] b)
	{
		// A null list equals a list whose sub-meshes are all null or empty.
		if (a == null || b == null) return (a == null || AllNull(a)) && (b == null || AllNull(b));
		if (a.Length != b.Length) return false;
		for (int i = 0; i < a.Length; i++)
		{
			var x = a[i]; var y = b[i];
			// A null sub-mesh and an empty one compare as equal.
			if (x == null || y == null) { if ((x == null ? 0 : x.Length) != (y == null ? 0 : y.Length)) return false; continue; }
			if (x.Length != y.Length) return false;
			for (int k = 0; k < x.Length; k++) if (x[k] != y[k]) return false;
		}
		return true;
	}
	static bool AllNull(int[][] t) { for (int i = 0; i < t.Length; i++) if (t[i] != null && t[i].Length > 0) return false; return true; }

	/// <summary>A stand-in for a whole-mesh hash, cheap enough to take every frame: vertex count, triangle count, then
	/// a sample of about a thousand vertex positions. Any change to the geometry should move it, and that is all it has
	/// to do — it decides whether a run has been undone.</summary>
	public static double Checksum(Vector3[] v, int triCount)
	{
		if (v == null) return 0;
		double s = v.Length * 0.001 + triCount * 0.007;
		// About 997 vertices are sampled. For 10,000 vertices the step is 10, which gives 1,000
		// samples.
		int step = Mathf.Max(1, v.Length / 997);
		for (int i = 0; i < v.Length; i += step)
		{
			Vector3 p = v[i];
			// The position of the sample within a cycle of 13 scales each term, so swapping two
			// sampled vertices usually still moves the sum.
			s += (p.x * 1.618 + p.y * 2.718 + p.z * 3.142) * (1 + (i % 13));
		}
		return s;
	}

	public static double ChecksumOf(Mesh m)
	{
		if (m == null) return 0;
		long t = 0; for (int s = 0; s < m.subMeshCount; s++) t += m.GetIndexCount(s);
		return Checksum(m.vertices, (int)(t / 3));
	}
}
