using System.Collections.Generic;
using UnityEngine;

public static class DecimateUvSnapshot
{
	public static Vector3[] rA, rB, rC;
	public static Vector2[] uA, uB, uC;
	/// <summary>submapId per picking copy - every copy from a different submesh gets a separate
	/// island, no matter what its UVs say</summary>
	public static int[] rSub;
	/// <summary>UV island of the copy (original + the rings the base pass re-ran)</summary>
	public static int[] rIsland;
	public static int count;
	public static int islands;
	public static float cell;
	static Dictionary<long, List<int>> cells;
	static int[] stamp;
	static int stampNow;

	/// <summary>Position of the picking set at load. The base paint pass always runs against
	/// ORIGINAL geometry, and the hit points are original too - so picking stays on it and the
	/// decimate offset lands right; the picking set only has to follow the UV-island CONNECTIONS.
	/// Only fixes that share a position AND a UV are followed. Same rule applies between islands
	/// of the same object, so the base pass stays gapless between its own islands</summary>
	public static Vector3 BeforeP(DecimateMeshEdit edit, int e)
	{
		return edit.beforePos.TryGetValue(e, out Vector3 v) ? v : edit.verts[e];
	}
	/// <summary>UV of the same ORIGINAL vertex - the hit and its uv stay consistent</summary>
	public static Vector2 BeforeUv(DecimateMeshEdit edit, int e)
	{
		return edit.beforeUv.TryGetValue(e, out Vector2 v) ? v : edit.uv[e];
	}
	public static bool Build(DecimateMeshEdit edit, bool[] touched, int n0, int rings)
	{
		// Clears the previous snapshot first, so a failed build leaves count at 0 and Closest
		// returns -1.
		Release();
		var verts = new HashSet<Vector3>(); // ORIGINAL seed positions
		for (int j = 0; j < n0 && j < touched.Length; j++)
			if (touched[j]) verts.Add(BeforeP(edit, j));
		if (verts.Count == 0) return false;
		var ti = new List<int>(); var si = new List<int>();
		// Each pass rescans every original face against the grown position set; Mathf.Max makes a
		// negative rings count behave as 0.
		for (int ring = 0; ring <= Mathf.Max(0, rings); ring++)
		{
			ti.Clear(); si.Clear();
			for (int s = 0; s < edit.beforeTris.Length; s++)
			{
				var f = edit.beforeTris[s];
				for (int k = 0; k + 2 < f.Length; k += 3)
					if (verts.Contains(BeforeP(edit, f[k])) || verts.Contains(BeforeP(edit, f[k + 1])) || verts.Contains(BeforeP(edit, f[k + 2])))
					{ ti.Add(k); si.Add(s); }
			}
			// Stop before growing again: the set holds the faces touching the seeds plus `rings`
			// rings of neighbours, e.g. rings = 1 gives the faces touching the seeds and the faces
			// touching those.
			if (ring == rings) break;
			for (int k = 0; k < ti.Count; k++) // the faces around, kept as-is
			{
				var f = edit.beforeTris[si[k]];
				verts.Add(BeforeP(edit, f[ti[k]])); verts.Add(BeforeP(edit, f[ti[k] + 1])); verts.Add(BeforeP(edit, f[ti[k] + 2]));
			}
		}
		// When the loop runs to completion, ti and si hold the faces of the last pass, so they and
		// count describe the whole grown set.
		count = ti.Count;
		if (count == 0) return false;
		rA = new Vector3[count]; rB = new Vector3[count]; rC = new Vector3[count];
		uA = new Vector2[count]; uB = new Vector2[count]; uC = new Vector2[count];
		rSub = new int[count]; rIsland = new int[count];
		var pid = new Dictionary<Vector3, int>();
		// Three position ids per copy, shared by equal positions, so island building can find
		// shared edges without comparing floats.
		var id = new int[count * 3];
		for (int k = 0; k < count; k++)
		{
			var f = edit.beforeTris[si[k]]; int o = ti[k];
			rSub[k] = si[k];
			rA[k] = BeforeP(edit, f[o]); rB[k] = BeforeP(edit, f[o + 1]); rC[k] = BeforeP(edit, f[o + 2]);
			uA[k] = BeforeUv(edit, f[o]); uB[k] = BeforeUv(edit, f[o + 1]); uC[k] = BeforeUv(edit, f[o + 2]);
			id[k * 3] = PosId(pid, rA[k]); id[k * 3 + 1] = PosId(pid, rB[k]); id[k * 3 + 2] = PosId(pid, rC[k]);
		}
		BuildIslands(id);
		BuildGrid();
		return true;
	}
	static void BuildIslands(int[] ids)
	{
		var p = new int[count]; for (int i = 0; i < count; i++) p[i] = i; // union-find
		var byEdge = new Dictionary<long, List<int>>();
		for (int k = 0; k < count; k++)
			for (int e = 0; e < 3; e++)
			{
				int a = ids[k * 3 + e], b = ids[k * 3 + (e + 1) % 3];
				if (a == b) continue;
				// The smaller position id goes in the high 32 bits, so both triangles on an edge
				// get the same key whatever their winding; ids are non-negative, so the uint cast
				// only keeps the low half.
				long key = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
				if (!byEdge.TryGetValue(key, out var list)) byEdge[key] = list = new List<int>(2);
				foreach (int o in list)
				{
					if (rSub[o] != rSub[k]) continue; // never across submeshes
					// Triangles are joined only when both shared positions also carry the same UV
					// on each side, so a UV seam along a shared edge keeps its two islands apart.
					if (Near(UvAtId(k, a, ids), UvAtId(o, a, ids)) && Near(UvAtId(k, b, ids), UvAtId(o, b, ids)))
						Union(p, k, o);
				}
				list.Add(k);
			}
		var lab = new Dictionary<int, int>();
		for (int k = 0; k < count; k++)
		{
			int r = Find(p, k);
			// Island numbers are given in order of first appearance, so they run from 0 to islands
			// - 1 with no gaps.
			if (!lab.TryGetValue(r, out int isl)) { isl = lab.Count; lab[r] = isl; }
			rIsland[k] = isl;
		}
		islands = lab.Count;
	}
	static int PosId(Dictionary<Vector3, int> pid, Vector3 p)
	{
		if (!pid.TryGetValue(p, out int v)) { v = pid.Count; pid[p] = v; }
		return v;
	}
	static Vector2 UvAtId(int tri, int id, int[] ids)
	{
		if (ids[tri * 3] == id) return uA[tri];
		if (ids[tri * 3 + 1] == id) return uB[tri];
		return uC[tri];
	}
	static int Find(int[] p, int i) { while (p[i] != i) { p[i] = p[p[i]]; i = p[i]; } return i; }
	static void Union(int[] p, int a, int b) { a = Find(p, a); b = Find(p, b); if (a != b) p[a] = b; }
	public static float uvEps = 1e-5f;
	public static bool Near(Vector2 a, Vector2 b)
	{
		return Mathf.Abs(a.x - b.x) <= uvEps && Mathf.Abs(a.y - b.y) <= uvEps;
	}
	/// <summary>UV area in pixels / 3D area  (sqrt = texel size). 0 = none of
	/// this islandset's faces left.</summary>
	public static float Density(int sub, int w, int h)
	{
		var v = new List<float>(count);
		for (int i = 0; i < count; i++)
		{
			if (rSub[i] != sub) continue;
			Vector2 e1 = uB[i] - uA[i], e2 = uC[i] - uA[i];
			// Twice the UV triangle area in pixel units, in double precision so tiny UV edges keep
			// their size.
			double pa = System.Math.Abs(e1.x * (double)w * e2.y * h - e1.y * (double)h * e2.x * w) * 0.5;
			double ta = Vector3.Cross(rB[i] - rA[i], rC[i] - rA[i]).magnitude * 0.5;
			if (!(ta <= 1e-20) && !(pa <= 1e-12)) v.Add((float)System.Math.Sqrt(pa / ta));
		}
		if (v.Count == 0) return 0;
		v.Sort();
		// Median, not mean, so a few stretched or squashed faces do not skew the texel size.
		return v[v.Count / 2];
	}
	// ---- lookup, only over the set ----
	static void BuildGrid()
	{
		double avg = 0;
		for (int i = 0; i < count; i++) avg += (rB[i] - rA[i]).magnitude + (rC[i] - rB[i]).magnitude + (rA[i] - rC[i]).magnitude;
		// The cell is twice the mean edge length, so a typical face spans only a few cells; the
		// 1e-6 floor keeps CellOf from dividing by zero.
		cell = Mathf.Max(1e-6f, (float)(avg / Mathf.Max(1, count * 3)) * 2f);
		cells = new Dictionary<long, List<int>>();
		for (int i = 0; i < count; i++)
		{
			Vector3 lo = Vector3.Min(rA[i], Vector3.Min(rB[i], rC[i])), hi = Vector3.Max(rA[i], Vector3.Max(rB[i], rC[i]));
			int x0 = CellOf(lo.x), y0 = CellOf(lo.y), z0 = CellOf(lo.z);
			// The cells a face covers are capped at 17 along each axis, so one huge face cannot
			// fill the dictionary; a query beyond the cap still reaches it through the full scan.
			int x1 = Mathf.Min(CellOf(hi.x), x0 + 16), y1 = Mathf.Min(CellOf(hi.y), y0 + 16), z1 = Mathf.Min(CellOf(hi.z), z0 + 16);
			for (int x = x0; x <= x1; x++)
				for (int y = y0; y <= y1; y++)
					for (int z = z0; z <= z1; z++)
					{
						long key = Key(x, y, z);
						if (!cells.TryGetValue(key, out var l)) cells[key] = l = new List<int>(8);
						l.Add(i);
					}
		}
		stamp = new int[count]; stampNow = 0;
	}
	static int CellOf(float v) { return Mathf.FloorToInt(v / cell); }
	static long Key(int x, int y, int z)
	{
		// Each axis keeps its low 21 bits, so cell coordinates that differ by a multiple of 2^21
		// share a key; that only adds candidates, because distances are always measured exactly.
		return ((long)(x & 0x1fffff) << 42) | ((long)(y & 0x1fffff) << 21) | (uint)(z & 0x1fffff);
	}
	/// <summary>Nearest copy of ONE UV island (-1 = any island) from ONE submesh.
	/// `best` = the squared distance</summary>
	public static int Closest(Vector3 p, int sub, int island, out float best)
	{
		best = float.MaxValue;
		int bestI = -1;
		if (count == 0) return -1;
		stampNow++;
		// Wraps the stamp before it overflows; clearing resets every mark, so no copy stays
		// skipped by mistake.
		if (stampNow == int.MaxValue) { System.Array.Clear(stamp, 0, stamp.Length); stampNow = 1; }
		int cx = CellOf(p.x), cy = CellOf(p.y), cz = CellOf(p.z);
		for (int ring = 0; ring <= 24; ring++)
		{
			for (int x = cx - ring; x <= cx + ring; x++)
				for (int y = cy - ring; y <= cy + ring; y++)
				{
					// Inside the shell only the two z faces are new cells: a step of 2·ring jumps
					// from cz - ring to cz + ring.
					int stepZ = (Mathf.Abs(x - cx) == ring || Mathf.Abs(y - cy) == ring || ring == 0) ? 1 : Mathf.Max(1, 2 * ring);
					for (int z = cz - ring; z <= cz + ring; z += stepZ)
					{
						if (!cells.TryGetValue(Key(x, y, z), out var l)) continue;
						for (int k = 0; k < l.Count; k++)
						{
							int j = l[k];
							if (stamp[j] == stampNow) continue;
							stamp[j] = stampNow;
							if (rSub[j] != sub) continue;
							if (island >= 0 && rIsland[j] != island) continue;
							float wa, wb, wc;
							float d = (ClosestOnTri(p, rA[j], rB[j], rC[j], out wa, out wb, out wc) - p).sqrMagnitude;
							if (d < best) { best = d; bestI = j; }
						}
					}
				}
			// Early exit only when the best hit is within the radius the rings have fully covered,
			// so no closer face can lie in an unvisited cell.
			if (bestI >= 0 && best <= (ring * cell) * (ring * cell)) return bestI;
		}
		// A hit found in the rings but never confirmed by the radius test is checked against every
		// copy by the full scan.
		for (int j = 0; j < count; j++)
		{
			if (rSub[j] != sub) continue;
			if (island >= 0 && rIsland[j] != island) continue;
			float wa, wb, wc;
			float d = (ClosestOnTri(p, rA[j], rB[j], rC[j], out wa, out wb, out wc) - p).sqrMagnitude;
			if (d < best) { best = d; bestI = j; }
		}
		return bestI;
	}
	/// <summary>Barycentric UV of the CLOSEST point on the triangle</summary>
	public static Vector2 ClosestUv(Vector3 p, int t)
	{
		ClosestOnTri(p, rA[t], rB[t], rC[t], out float a, out float b, out float c);
		return uA[t] * a + uB[t] * b + uC[t] * c;
	}
	/// <summary>UV of the point on the triangle's own plane, extended past the edges -
	/// unclamped, so the neighbour islands of the same seam read the EXACT same uv and
	/// blend identically on the overlap</summary>
	public static Vector2 ExtendedUv(Vector3 p, int t, float limit)
	{
		Vector3 v0 = rB[t] - rA[t], v1 = rC[t] - rA[t];
		Vector3 v2 = p - rA[t];
		float d00 = Vector3.Dot(v0, v0), d01 = Vector3.Dot(v0, v1), d11 = Vector3.Dot(v1, v1);
		float d20 = Vector3.Dot(v2, v0), d21 = Vector3.Dot(v2, v1);
		float det = d00 * d11 - d01 * d01;
		// A flat triangle has no plane to extend, so it falls back to the clamped closest point.
		if (Mathf.Abs(det) < 1e-20f) return ClosestUv(p, t);
		// Weights may go `limit` past the edges, e.g. limit 0.5 lets v run from -0.5 to 1.5.
		float v = Mathf.Clamp((d11 * d20 - d01 * d21) / det, -limit, 1 + limit);
		float w = Mathf.Clamp((d00 * d21 - d01 * d20) / det, -limit, 1 + limit);
		float u = 1 - v - w;
		return uA[t] * u + uB[t] * v + uC[t] * w;
	}

	// Christer Ericson's closest point on a triangle
	public static Vector3 ClosestOnTri(Vector3 p, Vector3 a, Vector3 b, Vector3 c, out float wa, out float wb, out float wc)
	{
		Vector3 ab = b - a, ac = c - a, ap = p - a;
		float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
		if (d1 <= 0 && d2 <= 0) { wa = 1; wb = wc = 0; return a; }
		Vector3 bp = p - b;
		float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
		if (d3 >= 0 && d4 <= d3) { wb = 1; wa = wc = 0; return b; }
		float vc = d1 * d4 - d3 * d2;
		if (vc <= 0 && d1 >= 0 && d3 <= 0) { float v = d1 / (d1 - d3); wa = 1 - v; wb = v; wc = 0; return a + ab * v; }
		Vector3 cp = p - c;
		float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
		if (d6 >= 0 && d5 <= d6) { wc = 1; wa = wb = 0; return c; }
		float vb = d5 * d2 - d1 * d6;
		if (vb <= 0 && d2 >= 0 && d6 <= 0) { float w = d2 / (d2 - d6); wa = 1 - w; wb = 0; wc = w; return a + ac * w; }
		float va = d3 * d6 - d5 * d4;
		if (va <= 0 && (d4 - d3) >= 0 && (d5 - d6) >= 0) { float w = (d4 - d3) / ((d4 - d3) + (d5 - d6)); wa = 0; wb = 1 - w; wc = w; return b + (c - b) * w; }
		float denom = 1f / (va + vb + vc);
		float v2 = vb * denom, w2 = vc * denom;
		wa = 1 - v2 - w2; wb = v2; wc = w2;
		return a + ab * v2 + ac * w2;
	}

	public static void Release()
	{
		count = 0;
		rA = rB = rC = null; uA = uB = uC = null; rIsland = rSub = null; cells = null; stamp = null;
		islands = 0;
	}
}
