using System;
using System.Collections.Generic;
using UnityEngine;

/// In place post decimate repair: the triangle remnants and T junctions that quadric collapse leaves behind.
public static class DecimateTriangleFixer
{
	/// <summary>
	/// These counters keep adding across calls until ResetStats zeroes them.
	/// </summary>
	public static int lastRejected;
	public static int lastLone, lastFixedPairs, lastFixedBorder, lastFailed, lastNewPoints, lastNewQuads;
	public static int lastFacesRebuilt, lastResplit, lastFanned, lastFoldRefused;

	/// Source bend limit for table flats. A cleanup may change border or triangle shape, but
	/// not rest across a real crease.
	public static float maxCrossBendDegrees = 30f;

	/// Faces an extension may cross. Every hop rebuilds a source face, so this bounds the work.
	public static int maxPathFaces = 16;

	/// Largest re-fan of a found polygon into quads. A decimated wound keeps four open-border
	/// edges, colinear along an edge, so the real gap is six sides: two tri-pairs then four.
	public static int maxRequadQuads = 3;

	/// A re-split is kept only when every quad it makes is quad shaped, at least this well.
	public static float minResplitQuality = 0f;

	/// No re-split corner may be at least this bent; such a quad buys a fake creased split.
	public static float maxResplitCornerDegrees = 178f;

	/// A re-split must not bend more than this between its own faces.
	public static float maxResplitBendDegrees = 30f;

	/// How far a re-split's faces may turn from the extended patch they came from. A gap beside
	/// a dent is continued along the dent: its faces tilt as it falls away and all stay flat.
	/// A gap beside a steep weld spreads into two walls, and a split across that creates one.
	public static float maxFacingDegrees = 70f;

	/// The rebuilt region's summed area must stay within this of what it was.
	public static float maxAreaDrift = 0.05f;

	class Face
	{
		public int[] ring;
		public int triA, triB;
		public bool consumed;
	}

	/// <summary>
	/// These lists are shared by every call and cleared per corridor. Mid records into addedE and
	/// addedC so a refused corridor can undo its keys.
	/// </summary>
	static readonly List<long> addedE = new List<long>();
	static readonly List<long> addedC = new List<long>();
	static readonly List<int> corridorQuads = new List<int>();
	static readonly List<Vector3> corridorRef  = new List<Vector3>();

	public static void ResetStats()
	{
		lastLone = lastFixedPairs = lastFixedBorder = lastFailed = lastNewPoints = lastNewQuads = 0;
		lastFacesRebuilt = lastResplit = lastFanned = lastRejected = lastFoldRefused = 0;
	}

	/// rings: first ids of the Counts returned by FindPolyRings (≥ 4 = quad) → cycles in edit.verts, CW.
	/// Runs after PointFixer. Appends the new quads to newQuads, and adds every replaced triangle to
	/// consumedTris so the caller's job rebuild drops them.
	public static int Fix(DecimateMeshEdit edit,
			List<int[]> rings,
			List<int> triA, List<int> triB,
			HashSet<int> consumedTris, List<int> newQuads)
	{
		int faces = rings.Count;
		// No faces or no lone triangles means nothing is changed and zero quads are returned.
		if (faces == 0) return 0;
		var F = new List<Face>(faces);
		var lone = new List<int>();
		for (int i = 0; i < faces; i++)
		{
			var f = new Face { ring = rings[i], triA = triA[i], triB = triB[i] };
			F.Add(f);
			if (f.ring.Length == 3) lone.Add(i);
		}
		lastLone += lone.Count;
		if (lone.Count == 0) return 0;

		// Quad faces by directed edge, as (face, side).
		var mesh = new Dictionary<long, List<int>>(MixedLongComparer.Instance);
		for (int fi = 0; fi < faces; fi++)
		{
			int[] r = F[fi].ring;
			for (int k = 0; k < r.Length; k++)
			{
				long key = EdgeKey(edit, r[k], r[(k + 1) % r.Length]);
				if (!mesh.TryGetValue(key, out var lst)) { lst = new List<int>(2); mesh[key] = lst; }
				// Each use packs face and side as face * 8 + side, so /8 and %8 below recover
				// them. A ring of up to eight sides fits this packing. For example, face 5 side 2
				// is stored as 42.
				lst.Add(fi * 8 + k);
			}
		}

		var newSrc = new List<int>();
		var newVerts = new List<int>();
		var midByEntries = new Dictionary<long, int>(MixedLongComparer.Instance);
		var midByCanon = new Dictionary<long, int>(MixedLongComparer.Instance);
		int baseIndex = edit.verts.Length;
		var scratch = new List<int>();
		int made = 0;
		// The angle is clamped to 179 degrees so the cosine stays above -1. Even a fully open
		// limit still refuses exact reversals.
		float cosMax = Mathf.Cos(Mathf.Clamp(maxCrossBendDegrees, 0f, 179f) * Mathf.Deg2Rad);

		// Breadth first from each lone triangle, over the whole decimated mesh: the fewest faces
		// first between the triangle and the patch it can fan 1 to 1. Crossing a face pins the
		// path to that face's boundary, so a bend beside a lone triangle cannot dent the result.
		var parentFace = new Dictionary<int, int>();
		var parentEdge = new Dictionary<int, int>();
		var parentExit = new Dictionary<int, int>();
		var hops = new Queue<int>();
		var depth = new Dictionary<int, int>();

		for (int l = 0; l < lone.Count; l++)
		{
			int i = lone[l];
			if (F[i].consumed) continue;

			parentFace.Clear(); parentEdge.Clear(); parentExit.Clear(); depth.Clear(); hops.Clear();
			hops.Enqueue(i);
			parentFace[i] = -1; parentEdge[i] = -1; depth[i] = 0;

			int endFace = -1, endSide = -1, closingFace = -1;
			int mode = 0; // 0 none, 1 closes through a quad, 2 opens onto a border edge

			while (hops.Count > 0 && mode == 0)
			{
				int fi = hops.Dequeue();
				int[] r = F[fi].ring;
				for (int k = 0; k < r.Length && mode == 0; k++)
				{
					// The side the walk came in by is skipped, so a face never steps straight back
					// to its parent.
					if (k == parentEdge[fi]) continue;
					int a = r[k], b = r[(k + 1) % r.Length];

					int hit = MeshUses(edit, a, b, scratch);
					// An edge held by a single triangle is an open border, so the path can end
					// there and fan out onto it.
					if (hit == 1) { mode = 2; endFace = fi; endSide = k; break; }

					// Only an edge shared by exactly two decimated triangles, and by exactly two
					// listed faces, is crossed. Anything else is skipped, so the walk never
					// branches through a non-manifold edge.
					if (hit != 2 || !mesh.TryGetValue(EdgeKey(edit, a, b), out var uses) || uses.Count != 2) continue;
					int other = uses[0] / 8 == fi ? uses[1] : uses[0];
					int oFace = other / 8, oSide = other % 8;
					// A face already reached in this search is never entered twice, which keeps
					// each path a simple chain of faces.
					if (oFace == fi || F[oFace].consumed || parentFace.ContainsKey(oFace)) continue;
					// Faces bent apart by more than maxCrossBendDegrees are not crossed. A zero
					// normal from a degenerate ring gives a dot of 0 and is refused whenever the
					// limit is below 90 degrees.
					if (Vector3.Dot(FaceNormal(edit, r), FaceNormal(edit, F[oFace].ring)) < cosMax) continue;

					// Landing on the very lone triangle knocked loose is the closing move;
					// it must not pin the path past the triangle it meets.
					if (F[oFace].ring.Length == 3)
					{
						mode = 1; endFace = fi; endSide = k;
						parentFace[oFace] = fi; parentEdge[oFace] = oSide; parentExit[oFace] = k;
						closingFace = oFace;
						break;
					}
					// Depth counts faces from the lone triangle, so no path grows past
					// maxPathFaces hops.
					if (depth[fi] + 1 > maxPathFaces) continue;
					parentFace[oFace] = fi; parentEdge[oFace] = oSide; parentExit[oFace] = k; depth[oFace] = depth[fi] + 1;
					hops.Enqueue(oFace);
				}
			}
			if (mode == 0) { lastFailed++; continue; }

			var path = new List<int>();
			// parentFace of the start is -1, which ends the walk. The list is built from the last
			// face back to the lone triangle.
			for (int fi = mode == 1 ? closingFace : endFace; fi >= 0; fi = parentFace[fi]) path.Add(fi);
			// path is walked from the end back.
			path.Reverse();

			// The gap side count is 2 * (faces - 2) + 4. For example, four faces give 2 * 2 + 4 =
			// 8 sides. The bound of 10 caps a path at five faces, which also fits the ten slots a
			// new point records.
			if (mode == 1 && path.Count - 2 <= maxRequadQuads && 2 * (path.Count - 2) + 4 <= 10)
			{
				// A found gap of six sides, or less, is split flat as a whole: the cost of the
				// triangle pair item 5 settles for, and no stronger a creased split than a
				// quad fanned after its own centre. Anything larger, or refused, falls through
				// to the path's triangles being fan-fixed instead.
				if (TryResplit(edit, F, path, newQuads, ref made, newSrc, newVerts, baseIndex))
				{
					for (int s = 0; s < path.Count; s++)
					{
						var rf = F[path[s]];
						rf.consumed = true;
						consumedTris.Add(rf.triA);
						if (rf.triB >= 0) consumedTris.Add(rf.triB);
						lastFacesRebuilt++;
					}
					lastResplit++;
					continue;
				}
			}

			// Each path face is fanned around its own centre between its entry edge and its exit
			// edge. New points are shared with every face that touches the same edge, because the
			// old triangles are being replaced and only the rebuilt faces keep the edge. Quads
			// appended on the way are kept only if they stay clear of the faces already rebuilt:
			// a bend sharp enough to trip the walk above, but not the indentation check, would
			// otherwise cut a concave quad across its own neighbour.
			int addedAtE = newVerts.Count, addedAtQ = newSrc.Count;
			addedE.Clear(); addedC.Clear();
			corridorQuads.Clear();
			int corridorMade = 0;
			corridorRef.Clear();
			float corridorArea = 0f;

			for (int s = 0; s < path.Count; s++)
			{
				int pf = path[s];
				// The lone triangle starts the path, so it has no entry side. The last face has an
				// exit side only when the path opens onto a border.
				int inSide = s == 0 ? -1 : parentEdge[pf];
				int outSide = s + 1 < path.Count
					? parentExit[path[s + 1]]
					: (mode == 2 ? endSide : -1);

				int qStart = corridorQuads.Count;
				RebuildFace(edit, F[pf], inSide, outSide, newSrc, newVerts, midByEntries, midByCanon, baseIndex,
					corridorQuads, ref corridorMade);
				// Each face keeps the sense of its own source polygon: a CCW face fanned CW renders
				// inside out, lit from the wrong side, and never matches its new neighbour's edges.
				Vector3 n = RingAreaNormal(edit, F[pf].ring);
				corridorArea += n.magnitude;
				// One reference normal is stored per quad (every four indices), so CorridorValid
				// can index it by quad number.
				for (int q = qStart; q < corridorQuads.Count; q += 4) corridorRef.Add(n.normalized);
			}

			if (!CorridorValid(edit, corridorQuads, newSrc, baseIndex)
				|| !AreaKept(edit, corridorQuads, 0, newSrc, baseIndex, corridorArea))
			{
				// Everything this corridor registered is rolled back: its new points, its quads
				// and its midpoint keys. Later corridors then cannot reuse a midpoint that was
				// never kept.
				newVerts.RemoveRange(addedAtE, newVerts.Count - addedAtE);
				newSrc.RemoveRange(addedAtQ, newSrc.Count - addedAtQ);
				foreach (long k in addedE) midByEntries.Remove(k);
				foreach (long k in addedC) midByCanon.Remove(k);
				lastRejected++;
				lastFailed++;
				continue;
			}

			// Quads are committed only after both whole-corridor checks pass.
			newQuads.AddRange(corridorQuads);
			made += corridorMade;
			for (int s = 0; s < path.Count; s++)
			{
				var f = F[path[s]];
				f.consumed = true;
				consumedTris.Add(f.triA);
				if (f.triB >= 0) consumedTris.Add(f.triB);
				lastFacesRebuilt++;
			}
			if (mode == 1) lastFixedPairs++; else lastFixedBorder++;
		}

		// New points are appended once, after all lone triangles are processed. Their indices
		// start at baseIndex, the vertex count before any edit.
		if (newVerts.Count > 0)
		{
			edit.AppendBlended(newSrc, newVerts);
			lastNewPoints += newVerts.Count;
		}
		lastNewQuads += made;
		return made;
	}

	/// Splits a gap of six sides or less between quads. Two triangles fill six, the cheapest
	/// repair item 5 settles for; more sides get the polygon split flat, or one centre fan when
	/// that falls too far below the quad shaped standard. Only quad cuts are accepted: a tri cut
	/// of a six sided hole is a 1 to 4 swap at 2:1 balance, which makes crease shear pleats.
	/// Every quad gets the wound's sense back where the gap's neighbours set one; appends four
	/// indices per quad to outQuads and counts the quads in made.
	static bool TryResplit(DecimateMeshEdit edit, List<Face> faces, List<int> path,
			List<int> outQuads, ref int made,
			List<int> src, List<int> sameAs, int baseIndex)
	{
		// Closes iff simple and every chain point heals: each canonical edge directed once, so
		// the chain points split into at most one closed cycle. A chain that turns back and
		// crosses itself is an acute fake corner or a fold: refuse it for the fan.
		var next = new Dictionary<long, int>(MixedLongComparer.Instance);
		for (int pi = 0; pi < path.Count; pi++)
		{
			int[] r = faces[path[pi]].ring;
			for (int k = 0; k < r.Length; k++)
			{
				int ca = edit.canon[r[k]], cb = edit.canon[r[(k + 1) % r.Length]];
				// The key is directed on canonical ids. The same directed edge appearing twice
				// means two faces run one way along it, which is a fold, so the search refuses.
				long key = ((long)ca << 32) | (uint)cb;
				if (next.ContainsKey(key)) return false;
				next[key] = r[k];
			}
		}
		int start = -1;
		var prev = new Dictionary<int, int>();
		var pointOf = new Dictionary<int, int>();
		foreach (var kv in next)
		{
			int ca = (int)(kv.Key >> 32), cb = (int)(kv.Key & 0xffffffffL);
			// Both directions present means the edge is shared inside the gap and is not part of
			// its outline.
			if (next.ContainsKey(((long)cb << 32) | (uint)ca)) continue; // interior
			// Two outline edges leaving one point make the outline branch instead of forming a
			// single loop.
			if (prev.ContainsKey(ca)) return false;
			prev[ca] = cb;
			pointOf[ca] = kv.Value;
			if (start < 0) start = ca;
		}
		// The outline must have exactly the side count the path length predicts. For example,
		// three faces give 2 * 1 + 4 = 6.
		int gap = 2 * (path.Count - 2) + 4;
		if (prev.Count != gap) return false;

		// The chain in walking order.
		var poly = new List<int>(gap);
		int c = start;
		for (int i = 0; i < gap; i++)
		{
			int p = pointOf[c];
			if (poly.Contains(p)) return false; // pinched back on itself
			poly.Add(p);
			if (!prev.TryGetValue(c, out c)) return false;
		}
		// After gap steps the walk must be back at its start. Otherwise the outline holds more
		// than one cycle.
		if (c != start) return false;

		// The patch's own facing is what the gap's faces must stay near, and its area what a
		// split must hold: a gap next to a dent is continued along the dent — its faces tilt
		// as it falls away but all stay flat — while a steep weld spreads into two walls, and
		// a split across that creates one.
		PatchFacing(edit, faces, path, out Vector3 patchNormal, out float patchArea);
		// refNormal and refSet are shared static state read by QuadQualityPos. Every exit after
		// this point clears refSet so later callers do not inherit the patch facing.
		refNormal = patchNormal;
		// A normalized sum of unit length sets the reference. A zero sum, from facings that
		// cancel, leaves it unset.
		refSet    = patchNormal.sqrMagnitude > 0.5f;

		// Prefer quads to a fan, when the best split keeps the shared standard: more geometry
		// for a creased join, and one a queue into lightmaps rejects at 1:1.
		float bestQ = BestSplit(edit, poly, out var polyCut);
		// polyCut stays null when no split of all-valid quads exists.
		if (polyCut != null && bestQ >= minResplitQuality)
		{
			if (AreaKept(edit, polyCut, 0, src, baseIndex, patchArea))
			{
				refSet = false;
				for (int i = 0; i + 3 < polyCut.Count; i += 4)
					Quad(outQuads, polyCut[i], polyCut[i + 1], polyCut[i + 2], polyCut[i + 3], ref made);
				return true;
			}
			lastFoldRefused++;
		}

		Vector3 centre = Vector3.zero;
		for (int i = 0; i < poly.Count; i++) centre += edit.verts[poly[i]];
		centre /= poly.Count;

		int best = -1;
		float bestQuality = -1f;
		// The gap has an even number of sides, so the fan spokes go to every other corner. Offset
		// 0 and offset 1 are the two ways to choose them.
		for (int off = 0; off < 2; off++)
		{
			float q = 2f;
			// The loop stops as soon as a quad fails with -1.
			for (int i = off; i < poly.Count && q >= 0f; i += 2)
				q = Mathf.Min(q, QuadQualityPos(edit.verts[poly[i]], edit.verts[poly[(i + 1) % poly.Count]],
					edit.verts[poly[(i + 2) % poly.Count]], centre));
			if (q >= 0f && patchArea > 0f)
			{
				float fanA = 0f;
				for (int i = off; i < poly.Count; i += 2)
					fanA += QuadArea(edit.verts[poly[i]], edit.verts[poly[(i + 1) % poly.Count]],
						edit.verts[poly[(i + 2) % poly.Count]], centre);
				// A fan whose area drifts beyond maxAreaDrift is scored -1 and counted as a
				// refused fold.
				if (Mathf.Abs(fanA - patchArea) > patchArea * Mathf.Max(0f, maxAreaDrift))
				{ q = -1f; lastFoldRefused++; }
			}
			if (q > bestQuality) { bestQuality = q; best = off; }
		}
		refSet = false;
		if (best < 0 || bestQuality < minResplitQuality) return false;

		int ci = CenterOf(poly, src, sameAs, baseIndex);
		for (int i = best; i < poly.Count; i += 2)
			Quad(outQuads, poly[i], poly[(i + 1) % poly.Count], poly[(i + 2) % poly.Count], ci, ref made);
		lastFanned++;
		return true;
	}

	/// Quality of the best way to cut a polygon of four or more sides into quads that keep its
	/// own winding; cut holds the original points of those quads on success. A quad moves no
	/// more than point to point, so no cut costs crease shear.
	static float BestSplit(DecimateMeshEdit edit, List<int> poly, out List<int> cut)
	{
		cut = null;
		int n = poly.Count;
		if (n == 4)
		{
			float q = QuadQuality(edit, poly[0], poly[1], poly[2], poly[3]);
			if (q < 0) return -1f;
			cut = new List<int>(poly);
			return q;
		}
		float best = -1f;
		// The cut runs from point i to point i + o with o odd, so both parts keep an even side
		// count and can be split again into quads. For i ≥ n/2 the same cuts repeat, so only half
		// the start points are tried.
		for (int i = 0; i < n / 2; i++)
			for (int o = 3; o < n - 1; o += 2)
			{
				var a = new List<int>();
				var b = new List<int>();
				for (int k = 0; k <= o; k++) a.Add(poly[(k + i) % n]);
				// k reaches n so the second part closes back at poly[i].
				for (int k = o; k <= n; k++) b.Add(poly[(k + i) % n]);
				float qa = BestSplit(edit, a, out var cutA);
				// A part that cannot beat the best so far is not worth splitting further, so its
				// sibling is never evaluated.
				if (qa <= best) continue;
				float qb = BestSplit(edit, b, out var cutB);
				float q = Mathf.Min(qa, qb);
				if (cutA == null || cutB == null || q <= best) continue;
				var cut2 = new List<int>();
				cut2.AddRange(cutA);
				cut2.AddRange(cutB);
				best = q;
				cut = cut2;
			}
		return best;
	}

	static float QuadQuality(DecimateMeshEdit edit, int a, int b, int c, int d)
	{
		return QuadQualityPos(edit.verts[a], edit.verts[b], edit.verts[c], edit.verts[d]);
	}

	static Vector3 refNormal;
	static bool refSet;

	/// Fold and facing test shared by the split search and the fan: a quad whose split bends at
	/// the Rest Shape Angle is refused outright, and one between the two is refused below
	/// minResplitQuality. Against refNormal when a patch is set, or the source's own bend
	/// limit otherwise: the corridor is then voted whole, after its faces set the correct
	/// winding, and has to keep the sense of the mesh it fills.
	static float QuadQualityPos(Vector3 A, Vector3 B, Vector3 C, Vector3 D)
	{
		Vector3 wA = Vector3.Cross(B - A, C - A);
		Vector3 wB = Vector3.Cross(C - A, D - A);
		float lenA = wA.magnitude, lenB = wB.magnitude;
		// Degenerate halves score -1 before any division by their length.
		if (lenA < 1e-20f || lenB < 1e-20f) return -1f;
		// The two triangles on either side of diagonal AC must not bend past
		// maxResplitBendDegrees.
		if (Vector3.Dot(wA / lenA, wB / lenB) < Mathf.Cos(maxResplitBendDegrees * Mathf.Deg2Rad)) return -1f;
		if (refSet)
		{
			// The facing limit is clamped to 1–89 degrees, so the cosine stays positive and a
			// flipped quad always fails.
			float cos = Mathf.Cos(Mathf.Clamp(maxFacingDegrees, 1f, 89f) * Mathf.Deg2Rad);
			if (Vector3.Dot(wA / lenA, refNormal) < cos || Vector3.Dot(wB / lenB, refNormal) < cos) return -1f;
		}
		Vector3 normal = (wA + wB).normalized;
		var v = new[] { A, B, C, D };
		for (int i = 0; i < 4; i++)
		{
			// &3 wraps the corner index around the four points, so the corner before A is D.
			Vector3 prev = v[(i + 3) & 3], cur = v[i], next = v[(i + 1) & 3];
			// Every corner must turn the same way as the quad's normal. A reflex or folded corner
			// fails here.
			if (Vector3.Dot(Vector3.Cross(cur - prev, next - cur), normal) <= 0f) return -1f;
			// The split cut and the two outer sides bound what used to be a single triangle. An
			// acute outer corner makes thin slivers even when each new triangle is already good.
			float corner = Vector3.Angle(prev - cur, next - cur);
			if (corner < 10f || corner > maxResplitCornerDegrees) return -1f;
		}
		return DecimateQuadPairer.Squareness(A, B, C, D);
	}

	/// Area normal of a fan wound ring: summed triangle areas along the winding, so a CW ring
	/// points one way and a CCW ring the other, by the right hand rule. The ring must be planar.
	static Vector3 RingAreaNormal(DecimateMeshEdit edit, int[] r)
	{
		var sum = Vector3.zero;
		Vector3 a = edit.verts[r[0]];
		for (int i = 1; i + 1 < r.Length; i++)
			sum += Vector3.Cross(edit.verts[r[i]] - a, edit.verts[r[i + 1]] - a);
		return sum * 0.5f;
	}

	/// Area of quad ABCD, as the two triangles either side of its diagonal AC.
	static float QuadArea(Vector3 A, Vector3 B, Vector3 C, Vector3 D)
	{
		return 0.5f * (Vector3.Cross(B - A, C - A).magnitude + Vector3.Cross(C - A, D - A).magnitude);
	}

	/// A gap's facing and area, from its triangles: the patch a re-split must stay flat with.
	static void PatchFacing(DecimateMeshEdit edit, List<Face> faces, List<int> path, out Vector3 n, out float area)
	{
		var sum = Vector3.zero;
		area = 0f;
		for (int p = 0; p < path.Count; p++)
		{
			Vector3 a = RingAreaNormal(edit, faces[path[p]].ring);
			sum += a;
			area += a.magnitude;
		}
		n = sum.normalized;
	}

	/// Summed area of the quads produced since index `from` must stay within maxAreaDrift of
	/// the source region's area.
	static bool AreaKept(DecimateMeshEdit edit, List<int> quads, int from,
			List<int> src, int baseIndex, float area)
	{
		// A source with no area cannot be measured against, so any result passes.
		if (area <= 0f) return true;
		float a = 0f;
		for (int i = from; i + 3 < quads.Count; i += 4)
			a += QuadArea(PointPos(edit, quads[i], src, baseIndex), PointPos(edit, quads[i + 1], src, baseIndex),
				PointPos(edit, quads[i + 2], src, baseIndex), PointPos(edit, quads[i + 3], src, baseIndex));
		return Mathf.Abs(a - area) <= area * Mathf.Max(0f, maxAreaDrift);
	}

	/// Fan-normal of a face's ring, by the same right-hand-rule summation PatchFacing uses:
	/// a signed, winding-dependent normal, or zero for a near-degenerate ring. Deliberately not
	/// axis's unsigned Newell — that can never disagree by a sign and so never catches a move
	/// that flips a face the wrong way around the whole corridor.
	static Vector3 FaceNormal(DecimateMeshEdit edit, int[] r)
	{
		Vector3 sum = Vector3.zero;
		Vector3 a = edit.verts[r[0]];
		for (int i = 1; i + 1 < r.Length; i++)
			sum += Vector3.Cross(edit.verts[r[i]] - a, edit.verts[r[i + 1]] - a);
		return sum.sqrMagnitude > 1e-30f ? sum.normalized : Vector3.zero;
	}

	/// Position of point `index` whether it is an original vertex or one in `src`.
	static Vector3 PointPos(DecimateMeshEdit edit, int index, List<int> src, int baseIndex)
	{
		if (index < baseIndex) return edit.verts[index];
		int n = index - baseIndex;
		var p = Vector3.zero;
		int c = 0;
		for (int k = 0; k < 10; k++)
		{
			// Each new point owns ten slots in src, and unused slots hold -1. Its position is the
			// plain average of the listed vertices, and zero if none are listed.
			int s = src[n * 10 + k];
			if (s < 0) continue;
			p += edit.verts[s];
			c++;
		}
		return c > 0 ? p / c : Vector3.zero;
	}

	/// Whole corridor test: no rebuilt quad folds, self intersects, or cuts evenly into a
	/// triangle pair. Called per face, a crease-riding corridor passes every face in turn —
	/// the fold is only visible across its neighbours. Works on `quads[i..i+4)` groups. Each
	/// quad is checked against the winding its source face fixed going in, so a corridor that
	/// has to be turned around as a whole — fanned on the old winding, every face inside out —
	/// fails here and comes back whole, as no fan at all.
	static bool CorridorValid(DecimateMeshEdit edit, List<int> quads,
			List<int> src, int baseIndex)
	{
		for (int i = 0; i + 3 < quads.Count; i += 4)
		{
			int f = i / 4;
			refSet = f < corridorRef.Count && corridorRef[f].sqrMagnitude > 0.5f;
			if (refSet) refNormal = corridorRef[f];
			// Each quad is tested against its own source face's facing, not against one shared
			// patch.
			if (QuadQualityPos(PointPos(edit, quads[i], src, baseIndex), PointPos(edit, quads[i + 1], src, baseIndex),
					PointPos(edit, quads[i + 2], src, baseIndex), PointPos(edit, quads[i + 3], src, baseIndex)) < 0f)
			{ refSet = false; return false; }
		}
		refSet = false;
		return true;
	}

	static long EdgeKey(DecimateMeshEdit edit, int ea, int eb)
	{
		int a = edit.canon[ea], b = edit.canon[eb];
		// Ordering the ends makes the key the same for both directions of the edge.
		int lo = a < b ? a : b, hi = a < b ? b : a;
		return ((long)lo << 32) | (uint)hi;
	}

	/// Triangles in the decimated mesh that contain both ends of the edge, counted across welded groups.
	static int MeshUses(DecimateMeshEdit edit, int ea, int eb, List<int> scratch)
	{
		int a = edit.canon[ea], b = edit.canon[eb];
		edit.TrisOf(a, scratch);
		int uses = 0;
		for (int i = 0; i < scratch.Count; i++) if (edit.TriHas(scratch[i], b)) uses++;
		return uses;
	}

	/// inSide: side where the triangle was knocked loose, -1 if it enters via the mid point alone.
	static void RebuildFace(DecimateMeshEdit edit, Face f, int inSide, int outSide,
			List<int> src4, List<int> sameAs, Dictionary<long, int> midByEntries, Dictionary<long, int> midByCanon, int baseIndex,
			List<int> outQuads, ref int made)
	{
		int[] r = f.ring;
		if (r.Length == 3)
		{
			// Lone triangle at the extension's far end: split by its one new point.
			int topSide = inSide >= 0 ? inSide : outSide;
			int A1 = r[topSide], A2 = r[(topSide + 1) % 3], A0 = r[(topSide + 2) % 3];
			int M = Mid(edit, A1, A2, src4, sameAs, midByEntries, midByCanon, baseIndex);
			int c = Center(src4, sameAs, baseIndex, A1, A2, A0, -1);
			Quad(outQuads, A1, M, c, A0, ref made);
			Quad(outQuads, M, A2, A0, c, ref made);
			return;
		}

		int a = inSide, b = outSide;
		// Entry and exit on opposite sides, for example sides 1 and 3, split the face into two
		// quads through both edge midpoints.
		if ((a + 2) % 4 == b)
		{
			// Path both in and out at sides a and b opposite: split in two across the middle.
			int v0 = r[a], v1 = r[(a + 1) & 3], v2 = r[(a + 2) & 3], v3 = r[(a + 3) & 3];
			int M01 = Mid(edit, v0, v1, src4, sameAs, midByEntries, midByCanon, baseIndex);
			int M23 = Mid(edit, v2, v3, src4, sameAs, midByEntries, midByCanon, baseIndex);
			Quad(outQuads, v0, M01, M23, v3, ref made);
			Quad(outQuads, M01, v1, v2, M23, ref made);
			return;
		}

		// Adjacent sides (or one of them unset): fan around the face's own centre point.
		int side0 = ((a + 1) & 3) == b ? a : b;
		int S1 = r[side0], S2 = r[(side0 + 1) & 3], S3 = r[(side0 + 2) & 3], a4 = r[(side0 + 3) & 3];
		int M0 = Mid(edit, S1, S2, src4, sameAs, midByEntries, midByCanon, baseIndex); // side0, vanished knot
		int M1 = Mid(edit, S2, S3, src4, sameAs, midByEntries, midByCanon, baseIndex); // side0 + 1, tri A breaks here
		int c2 = Center(src4, sameAs, baseIndex, S1, S2, S3, a4);
		Quad(outQuads, S1, M0, c2, a4, ref made);
		Quad(outQuads, M0, S2, M1, c2, ref made);
		Quad(outQuads, c2, M1, S3, a4, ref made);
	}

	static void Quad(List<int> outQuads, int a, int b, int c, int d, ref int made)
	{
		outQuads.Add(a); outQuads.Add(b); outQuads.Add(c); outQuads.Add(d);
		made++;
	}

	/// Creates or reuses an edge midpoint. A chain of consecutive polygon edge midpoints also
	/// heals the edge's vertex known by canon — that is what kills the T junction — and stays at
	/// their midpoint rather than at the striation center, so the boundary keeps the old
	/// straightforward: neither back cuts a concave wedge across the seam nor leaves thin shards.
	static int Mid(DecimateMeshEdit edit, int ea, int eb,
			List<int> src4, List<int> sameAs, Dictionary<long, int> midByEntries, Dictionary<long, int> midByCanon, int baseIndex)
	{
		// midByEntries is keyed on raw vertex ids, so two faces sharing the exact same ends share
		// one midpoint. midByCanon is keyed across welded groups.
		int lo = ea < eb ? ea : eb, hi = ea < eb ? eb : ea;
		long key = ((long)lo << 32) | (uint)hi;
		// Stored values are offsets into the new points, so baseIndex turns them into vertex
		// indices.
		if (midByEntries.TryGetValue(key, out int hit)) return baseIndex + hit;
		long ck = EdgeKey(edit, ea, eb);
		int same = midByCanon.TryGetValue(ck, out int sh) ? sh : -1;
		int index = sameAs.Count;
		src4.Add(lo); src4.Add(hi);
		// Every new point is padded to ten slots, so PointPos can index it at n * 10.
		for (int k = 2; k < 10; k++) src4.Add(-1);
		sameAs.Add(same);
		midByEntries[key] = index;
		addedE.Add(key);
		// `same` is an old point that will not be used — an original vertex or one welded away by
		// an earlier fan — yet both triangles on either side still carry it. Recording this edge's
		// canon would redirect both sides onto the new point and tear the seam straight back open.
		if (same < 0) { midByCanon[ck] = index; addedC.Add(ck); }
		return baseIndex + index;
	}

	static int Center(List<int> src4, List<int> sameAs, int baseIndex, int a, int b, int c, int d)
	{
		int index = sameAs.Count;
		src4.Add(a); src4.Add(b); src4.Add(c); src4.Add(d);
		for (int k = 4; k < 10; k++) src4.Add(-1);
		sameAs.Add(-1);
		return baseIndex + index;
	}

	/// Average of a polygon's own points: the fan centre, a new point averaged from its blocks.
	static int CenterOf(List<int> poly, List<int> src, List<int> sameAs, int baseIndex)
	{
		int index = sameAs.Count;
		// Only the first ten outline points are recorded. The bound of 10 on the gap size keeps
		// every outline within that.
		for (int k = 0; k < 10; k++) src.Add(k < poly.Count ? poly[k] : -1);
		sameAs.Add(-1);
		return baseIndex + index;
	}
}
