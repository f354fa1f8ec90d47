using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Merges small orphan charts back into a larger host chart that shares their 3D vertices.
/// Corners shared with the host take the host's UVs, and the remaining corners are relaxed between them.
/// A merge is accepted only if the winding matches the host, no overlap is introduced, and texel density agrees.
/// </summary>
public static class UVOrphanChartMerger {
	public static bool Enabled = true;
	/// <summary>Only small charts are snap candidates; large charts are left to pack normally.</summary>
	public static int MaxOrphanTriangles = 16;
	/// <summary>Accept only if orphan texel density is within this factor of host density.</summary>
	public static float MaxDensityRatio = 4f;

	/// <summary>Relaxation sweeps for orphan corners that have no host corner.</summary>
	public const int FillIterations = 200;

	/// <summary>Moves eligible orphan charts in place. Returns how many charts were merged.</summary>
	public static int Apply (Vector3[] positions, ref CWUVAtlasBridge.UnwrapResult r, out string report) {
		report = "";
		if (!Enabled || positions == null || r.uvs == null || r.indices == null || r.xrefs == null) {
			return 0;
		}
		// Every UV vertex needs a 3D vertex and the index list must hold whole triangles; anything
		// else leaves the result untouched.
		if (r.xrefs.Length != r.uvs.Length || r.indices.Length % 3 != 0) {
			return 0;
		}

		int initial = CountIslands(r.uvs.Length, r.indices);
		int merged = 0, lastRejected = 0;
		// Each round rebuilds islands from the current indices, so a host that grew in one round
		// is seen at its new size in the next. Stops early once a round merges nothing.
		for (int round = 0; round < Rounds; round++) {
			int rejected;
			int m = OneRound(positions, ref r, out rejected);
			merged += m;
			lastRejected = rejected;
			if (m == 0) {
				break;
			}
		}
		if (merged == 0) {
			// Only the last round's rejections are reported, since earlier rejections may have
			// been merged in a later round.
			if (lastRejected > 0) {
				report = "orphan charts: " + lastRejected + " found, none could be merged safely (left as packed)";
			}
			return 0;
		}

		// Merged shared corners leave orphan UV vertices unreferenced; compaction drops them
		// before the final island count.
		Compact(ref r);
		int final = CountIslands(r.uvs.Length, r.indices);
		r.chartCount = final;
		report = "orphan charts merged back into their hosts: " + merged + " (charts " + initial + " -> " + final + ", " + lastRejected + " left as packed)";
		return merged;
	}

	/// <summary>Iterated: merging an orphan into a host can make the host a match for a smaller orphan sharing the same corner.</summary>
	public const int Rounds = 4;

	static int OneRound (Vector3[] positions, ref CWUVAtlasBridge.UnwrapResult r, out int rejected) {
		rejected = 0;
		int[] idx = r.indices;
		Vector2[] uvOut = r.uvs;
		int[] xref = r.xrefs;
		int vCount = uvOut.Length;
		int nTri = idx.Length / 3;

		int[] parent = new int[vCount];
		for (int i = 0; i < vCount; i++) parent[i] = i;
		for (int t = 0; t < nTri; t++) {
			// Two unions per triangle connect all three corners, so an island is a set of UV
			// vertices joined through triangles.
			Union(parent, idx[t * 3], idx[t * 3 + 1]);
			Union(parent, idx[t * 3], idx[t * 3 + 2]);
		}
		// Group triangles by UV island and keep triangle ids, not vertex ids.
		Dictionary<int, int> kindOf = new Dictionary<int, int>();
		int[] kind = new int[nTri];
		List<List<int>> tris = new List<List<int>>();
		for (int t = 0; t < nTri; t++) {
			int root = Find(parent, idx[t * 3]);
			int k;
			if (!kindOf.TryGetValue(root, out k)) {
				k = tris.Count;
				kindOf[root] = k;
				tris.Add(new List<int>());
			}
			kind[t] = k;
			tris[k].Add(t);
		}

		int kinds = tris.Count;
		if (kinds < 2) {
			return 0;
		}

		// Island of each UV vertex; -1 for vertices no triangle uses.
		int[] kindOfVertex = new int[vCount];
		for (int v = 0; v < vCount; v++) kindOfVertex[v] = -1;
		for (int t = 0; t < nTri; t++) {
			for (int c = 0; c < 3; c++) kindOfVertex[idx[t * 3 + c]] = kind[t];
		}

		// Signed and unsigned UV area plus world area per island define a chart's texel density.
		double[] signedUv = new double[kinds];
		double[] unsignedUv = new double[kinds];
		double[] worldArea = new double[kinds];
		for (int t = 0; t < nTri; t++) {
			int k = kind[t];
			double a = Signed(uvOut[idx[t * 3]], uvOut[idx[t * 3 + 1]], uvOut[idx[t * 3 + 2]]);
			signedUv[k] += a;
			unsignedUv[k] += System.Math.Abs(a);
			worldArea[k] += WorldArea(positions, xref, idx, t);
		}

		// Per 3D vertex, a linked list of the UV vertices that map to it.
		int maxX = 0;
		// The linked list is sized by the largest 3D index seen; negative xrefs are skipped here
		// and in every walk.
		for (int v = 0; v < vCount; v++)
			if (xref[v] + 1 > maxX) maxX = xref[v] + 1;
		int[] cornerHead = new int[maxX];
		for (int v = 0; v < maxX; v++) cornerHead[v] = -1;
		int[] cornerNext = new int[vCount];
		for (int v = 0; v < vCount; v++) {
			// Unused UV vertices are kept out of the lists so they never count as a host corner.
			if (kindOfVertex[v] < 0) continue;
			int cv = xref[v];
			if (cv < 0 || cv >= maxX) continue;
			cornerNext[v] = cornerHead[cv];
			cornerHead[cv] = v;
		}

		int[] kindSize = new int[kinds];
		for (int k = 0; k < kinds; k++) kindSize[k] = tris[k].Count;

		int merged = 0;
		for (int k = 0; k < kinds; k++) {
			// A merged orphan gets size 0, so it is never picked again in the same round and never
			// acts as a host, because only islands larger than MaxOrphanTriangles can host.
			if (kindSize[k] == 0 || kindSize[k] > MaxOrphanTriangles) continue;
			List<int> keys = new List<int>();
			Dictionary<int, int> index = new Dictionary<int, int>();
			List<int> orphanTris = tris[k];
			for (int i = 0; i < orphanTris.Count; i++) {
				int ot = orphanTris[i];
				for (int c = 0; c < 3; c++) {
					int v = idx[ot * 3 + c];
					if (!index.ContainsKey(v)) {
						index[v] = keys.Count;
						keys.Add(v);
					}
				}
			}

			// Each key votes once for every large island that shares its 3D vertex.
			Dictionary<int, int> votes = new Dictionary<int, int>();
			for (int i = 0; i < keys.Count; i++) {
				int cv = xref[keys[i]];
				if (cv < 0 || cv >= maxX) continue;
				HashSet<int> seen = new HashSet<int>();
				for (int v = cornerHead[cv]; v >= 0; v = cornerNext[v]) {
					int hk = kindOfVertex[v];
					// The seen set gives one vote per host island per key, even if that island has
					// several UV copies of the same 3D vertex.
					if (hk < 0 || hk == k || kindSize[hk] <= MaxOrphanTriangles || !seen.Add(hk)) continue;
					int cur;
					votes.TryGetValue(hk, out cur);
					votes[hk] = cur + 1;
				}
			}
			if (votes.Count == 0) {
				rejected++;
				continue;
			}
			int hostKind = -1, bestVotes = -1;
			foreach (KeyValuePair<int, int> kv in votes) {
				// Ties in votes go to the host with more triangles. The first entry always wins
				// because bestVotes starts at -1, so kindSize[-1] is never read.
				if (kv.Value > bestVotes || (kv.Value == bestVotes && kindSize[kv.Key] > kindSize[hostKind])) {
					hostKind = kv.Key;
					bestVotes = kv.Value;
				}
			}

			// The host vertex for each key; a key with more than one host vertex makes the merge ambiguous.
			int[] hostOf = new int[keys.Count];
			bool bad = false;
			int shared = 0;
			for (int i = 0; i < keys.Count; i++) {
				hostOf[i] = -1;
				int cv = xref[keys[i]];
				if (cv < 0 || cv >= maxX) continue;
				for (int v = cornerHead[cv]; v >= 0; v = cornerNext[v]) {
					if (kindOfVertex[v] != hostKind) continue;
					// Two host copies of one 3D vertex, as on a host seam, leave no single UV to
					// snap to.
					if (hostOf[i] >= 0) { bad = true; break; }
					hostOf[i] = v;
				}
				if (hostOf[i] >= 0) shared++;
			}
			// Need at least 2 shared corners to anchor the orphan on the host.
			if (bad || shared < 2) {
				rejected++;
				continue;
			}

			// Shared corners take the UVs of their host vertices.
			Vector2[] copyPos = new Vector2[keys.Count];
			Vector2 centroid = Vector2.zero;
			for (int i = 0; i < keys.Count; i++) {
				if (hostOf[i] >= 0) {
					copyPos[i] = uvOut[hostOf[i]];
					centroid += copyPos[i];
				}
			}
			// shared is at least 2 here, so the division is safe.
			centroid /= shared;

			// The other corners start at the anchors' centroid and are relaxed toward their neighbours in the orphan.
			List<int>[] adj = null;
			if (shared < keys.Count) {
				adj = new List<int>[keys.Count];
				for (int i = 0; i < keys.Count; i++) adj[i] = new List<int>();
				for (int i = 0; i < orphanTris.Count; i++) {
					int ot = orphanTris[i];
					int a = index[idx[ot * 3]], b = index[idx[ot * 3 + 1]], c = index[idx[ot * 3 + 2]];
					AddEdge(adj, a, b);
					AddEdge(adj, b, c);
					AddEdge(adj, c, a);
				}
				for (int i = 0; i < keys.Count; i++) {
					if (hostOf[i] < 0) copyPos[i] = centroid;
				}
				// Fixed Jacobi-like sweeps in Gauss-Seidel order: each free corner becomes the
				// average of its orphan neighbours, with anchors held fixed. A free corner with no
				// edges stays at the centroid.
				for (int iter = 0; iter < FillIterations; iter++) {
					for (int i = 0; i < keys.Count; i++) {
						if (hostOf[i] >= 0 || adj[i].Count == 0) continue;
						Vector2 s = Vector2.zero;
						for (int j = 0; j < adj[i].Count; j++) s += copyPos[adj[i][j]];
						copyPos[i] = s / adj[i].Count;
					}
				}
			}

			// A host with zero net signed area counts as positive winding.
			double hostSign = signedUv[hostKind] >= 0 ? 1 : -1;
			bool ok = true;
			double sumA = 0, sumWA = 0;
			for (int i = 0; i < orphanTris.Count && ok; i++) {
				int t = orphanTris[i];
				double a = Signed(copyPos[index[idx[t * 3]]], copyPos[index[idx[t * 3 + 1]]], copyPos[index[idx[t * 3 + 2]]]);
				// Non-strict so a section collapsed to a zero-length point can't slip through.
				if (a * hostSign <= 1e-12) ok = false;
				sumA += System.Math.Abs(a);
				sumWA += WorldArea(positions, xref, idx, t);
			}
			// Density is UV area per world area. Example: orphan 0.02/1.0 against host 0.01/1.0
			// gives ratio 2, accepted with the default factor 4; ratio 5 or 0.2 is rejected. The
			// test is skipped when any area is zero.
			if (ok && worldArea[hostKind] > 0 && sumWA > 0 && unsignedUv[hostKind] > 0) {
				double orphanDensity = sumA / sumWA;
				double hostDensity = unsignedUv[hostKind] / worldArea[hostKind];
				double ratio = orphanDensity / hostDensity;
				if (ratio > MaxDensityRatio || ratio < 1.0 / MaxDensityRatio) {
					ok = false;
				}
			}

			// Reject if any moved corner or orphan triangle centroid lands inside a host triangle.
			if (ok) {
				List<Vector2> probes = new List<Vector2>();
				for (int i = 0; i < keys.Count; i++) {
					if (hostOf[i] < 0) probes.Add(copyPos[i]);
				}
				for (int i = 0; i < orphanTris.Count; i++) {
					int t = orphanTris[i];
					probes.Add((copyPos[index[idx[t * 3]]] + copyPos[index[idx[t * 3 + 1]]] + copyPos[index[idx[t * 3 + 2]]]) / 3f);
				}
				ok = !AnyInside(probes, tris[hostKind], idx, uvOut);
			}

			if (!ok) {
				rejected++;
				continue;
			}

			int hostChart = -1;
			bool hasCharts = r.chartOfVertex != null && r.chartOfVertex.Length == vCount;
			if (hasCharts) {
				// The chart of the first shared corner is used; the rest are assumed to match
				// since they all lie in the host island.
				for (int i = 0; i < keys.Count && hostChart < 0; i++) {
					if (hostOf[i] >= 0) hostChart = r.chartOfVertex[hostOf[i]];
				}
			}

			// Shared keys are replaced by their host vertices; the others take their new UVs and join the host's island and chart.
			for (int i = 0; i < keys.Count; i++) {
				int v = keys[i];
				if (hostOf[i] >= 0) {
					// A shared key is marked unused because it is replaced below and is removed by
					// Compact.
					kindOfVertex[v] = -1;
				} else {
					uvOut[v] = copyPos[i];
					kindOfVertex[v] = hostKind;
					if (hasCharts) r.chartOfVertex[v] = hostChart;
				}
			}

			for (int i = 0; i < orphanTris.Count; i++) {
				int t = orphanTris[i];
				for (int c = 0; c < 3; c++) {
					int ki = index[idx[t * 3 + c]];
					if (hostOf[ki] >= 0) idx[t * 3 + c] = hostOf[ki];
				}
				kind[t] = hostKind;
				tris[hostKind].Add(t);
			}
			kindSize[hostKind] += orphanTris.Count;
			kindSize[k] = 0;

			// Host totals grow so a later orphan in this round is compared against the enlarged
			// host. signedUv is not updated, so the winding sign stays as measured at the start of
			// the round.
			unsignedUv[hostKind] += sumA;
			worldArea[hostKind] += sumWA;
			merged++;
		}
		return merged;
	}

	static void AddEdge (List<int>[] adj, int a, int b) {
		if (a == b) return;
		if (!adj[a].Contains(b)) adj[a].Add(b);
		if (!adj[b].Contains(a)) adj[b].Add(a);
	}

	/// <summary>True if any probe lies strictly inside some existing host triangle's UV footprint.</summary>
	static bool AnyInside (List<Vector2> probes, List<int> hostTris, int[] idx, Vector2[] uv) {
		for (int i = 0; i < hostTris.Count; i++) {
			int t = hostTris[i];
			Vector2 a = uv[idx[t * 3]], b = uv[idx[t * 3 + 1]], c = uv[idx[t * 3 + 2]];
			float minX = Mathf.Min(a.x, Mathf.Min(b.x, c.x)), maxX = Mathf.Max(a.x, Mathf.Max(b.x, c.x));
			float minY = Mathf.Min(a.y, Mathf.Min(b.y, c.y)), maxY = Mathf.Max(a.y, Mathf.Max(b.y, c.y));
			for (int p = 0; p < probes.Count; p++) {
				Vector2 pt = probes[p];
				// The strict bounding-box test rejects early; points on a box edge are never
				// counted inside.
				if (pt.x <= minX || pt.x >= maxX || pt.y <= minY || pt.y >= maxY) continue;
				double d0 = Signed(b, c, pt), d1 = Signed(c, a, pt), d2 = Signed(a, b, pt);
				// Either winding counts, so host triangles of both orientations are tested. The
				// 1e-12 margin excludes points on edges.
				if ((d0 > 1e-12 && d1 > 1e-12 && d2 > 1e-12) || (d0 < -1e-12 && d1 < -1e-12 && d2 < -1e-12)) {
					return true;
				}
			}
		}
		return false;
	}

	static double Signed (Vector2 a, Vector2 b, Vector2 c) {
		// Twice the signed triangle area, positive for counter-clockwise; computed in double to
		// keep tiny UV triangles from rounding to zero.
		return ((double)b.x - a.x) * ((double)c.y - a.y) - ((double)c.x - a.x) * ((double)b.y - a.y);
	}

	static double WorldArea (Vector3[] positions, int[] xref, int[] idx, int t) {
		int x0 = xref[idx[t * 3]], x1 = xref[idx[t * 3 + 1]], x2 = xref[idx[t * 3 + 2]];
		if (x0 < 0 || x1 < 0 || x2 < 0 || x0 >= positions.Length || x1 >= positions.Length || x2 >= positions.Length) return 0;
		Vector3 a = positions[x0], b = positions[x1], c = positions[x2];
		// The cross product magnitude is twice the area, the same scale as Signed, so density
		// ratios are consistent. Out-of-range xrefs count as zero area.
		return Vector3.Cross(b - a, c - a).magnitude;
	}

	/// <summary>Removes UVs that are no longer referenced and relabels indices and chart ids.</summary>
	static void Compact (ref CWUVAtlasBridge.UnwrapResult r) {
		int n = r.uvs.Length;
		int[] remap = new int[n];
		for (int i = 0; i < n; i++) remap[i] = -1;
		int kept = 0;
		for (int i = 0; i < r.indices.Length; i++) {
			int v = r.indices[i];
			if (remap[v] < 0) remap[v] = kept++;
		}
		// The first pass only finds which vertices are used; if all are used nothing changes.
		if (kept == n) return;
		int k = 0;
		for (int i = 0; i < n; i++) {
			// Second pass renumbers in original vertex order, so kept vertices keep their relative
			// order.
			remap[i] = remap[i] >= 0 ? k++ : -1;
		}
		Vector2[] uvs = new Vector2[kept];
		int[] xrefs = new int[kept];
		bool hasCharts = r.chartOfVertex != null && r.chartOfVertex.Length == n;
		int[] charts = hasCharts ? new int[kept] : null;
		for (int i = 0; i < n; i++) {
			int to = remap[i];
			if (to < 0) continue;
			uvs[to] = r.uvs[i];
			xrefs[to] = r.xrefs[i];
			if (hasCharts) charts[to] = r.chartOfVertex[i];
		}
		for (int i = 0; i < r.indices.Length; i++) r.indices[i] = remap[r.indices[i]];
		r.uvs = uvs;
		r.xrefs = xrefs;
		if (hasCharts) r.chartOfVertex = charts;
	}

	static int CountIslands (int vCount, int[] idx) {
		int[] parent = new int[vCount];
		for (int i = 0; i < vCount; i++) parent[i] = i;
		for (int t = 0; t < idx.Length / 3; t++) {
			Union(parent, idx[t * 3], idx[t * 3 + 1]);
			Union(parent, idx[t * 3], idx[t * 3 + 2]);
		}
		HashSet<int> roots = new HashSet<int>();
		for (int i = 0; i < idx.Length; i++) roots.Add(Find(parent, idx[i]));
		return roots.Count;
	}

	static int Find (int[] p, int x) {
		while (p[x] != x) {
			// Path halving: each visited node is pointed at its grandparent, so later finds are
			// shorter.
			p[x] = p[p[x]];
			x = p[x];
		}
		return x;
	}

	static void Union (int[] p, int a, int b) {
		a = Find(p, a);
		b = Find(p, b);
		if (a != b) p[a] = b;
	}
}
