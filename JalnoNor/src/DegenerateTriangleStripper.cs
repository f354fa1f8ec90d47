using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Removes ZERO-AREA triangles from a model's meshes. They render as nothing, so they're
/// invisible in the viewport, but anything that counts from the mesh's index buffers still
/// sees and walks them.
/// </summary>
public class DegenerateTriangleStripper : MonoBehaviour
{
	public bool stripEnabled = true;
	public bool logChanges = true;
	/// <summary>threshold on 2·area / longestEdge² below which a triangle is "zero"; the test
	/// is relative to the triangle's own size and done in double precision</summary>
	public double areaEpsilon = 1e-6;
	/// <summary>also drop a triangle that repeats a previous triangle with the same three
	/// vertex indices</summary>
	public bool removeDuplicates = true;

	public int lastMeshesChanged;
	public int lastTrianglesRemoved;

	/// <summary>Every MeshFilter/SkinnedMeshRenderer under the model.</summary>
	public void ProcessModel(GameObject model)
	{
		lastMeshesChanged = 0;
		lastTrianglesRemoved = 0;
		if (!stripEnabled || model == null) return;
		var done = new HashSet<Mesh>(); // a mesh asset under more than one object gets visited once
		var mfs = model.GetComponentsInChildren<MeshFilter>(true);
		for (int i = 0; i < mfs.Length; i++) if (mfs[i] != null) StripMesh(mfs[i].sharedMesh, done);
		var skins = model.GetComponentsInChildren<SkinnedMeshRenderer>(true);
		for (int i = 0; i < skins.Length; i++) if (skins[i] != null) StripMesh(skins[i].sharedMesh, done);
		if (logChanges && lastMeshesChanged > 0)
			Debug.Log("[DegenerateTriangleStripper] removed " + lastTrianglesRemoved + " zero-area triangle(s) from " + lastMeshesChanged + " mesh(es).");
	}

	/// <summary>Rewrites one mesh's sub-mesh index buffers. Returns triangles removed.</summary>
	public int StripMesh(Mesh mesh, HashSet<Mesh> done)
	{
		if (mesh == null || !mesh.isReadable) return 0; // non-readable assets: GetIndices spews errors
		if (done != null)
		{
			if (done.Contains(mesh)) return 0;
			done.Add(mesh);
		}
		var verts = mesh.vertices;
		int subs = mesh.subMeshCount;
		var newIdx = new List<int[]>(subs); // null = sub-mesh unchanged
		int removedTotal = 0;
		for (int s = 0; s < subs; s++)
		{
			if (mesh.GetTopology(s) != MeshTopology.Triangles) { newIdx.Add(null); continue; }
			var src = mesh.GetIndices(s);
			int tris = src.Length / 3;
			var drop = new bool[tris];
			// The key packs 21 bits per index, so the duplicate test only runs while every index
			// fits in 21 bits.
			var seen = removeDuplicates && verts.Length < (1 << 21) ? new HashSet<long>() : null;
			int removed = 0;
			for (int t = 0; t < tris; t++)
			{
				int a = src[t * 3], b = src[t * 3 + 1], c = src[t * 3 + 2];
				bool kill = IsDegenerate(a, b, c, verts, areaEpsilon);
				// Duplicates are detected by sorted index set, so the same three indices in any
				// order or winding count as a repeat; only the first copy stays.
				if (!kill && seen != null && !seen.Add(TriangleKey(a, b, c))) kill = true;
				if (kill) { drop[t] = true; removed++; }
			}
			if (removed == 0) { newIdx.Add(null); continue; }
			// Kept triangles stay in their original order.
			var dst = new int[tris * 3 - removed * 3];
			int o = 0;
			for (int t = 0; t < tris; t++)
				if (!drop[t]) { dst[o++] = src[t * 3]; dst[o++] = src[t * 3 + 1]; dst[o++] = src[t * 3 + 2]; }
			newIdx.Add(dst);
			removedTotal += removed;
		}
		// An untouched mesh is never written back, so its index buffers stay as they are.
		if (removedTotal == 0) return 0;
		for (int s = 0; s < subs; s++)
			if (newIdx[s] != null) mesh.SetIndices(newIdx[s], MeshTopology.Triangles, s, false); // keep bounds/submesh layout
		lastMeshesChanged++;
		lastTrianglesRemoved += removedTotal;
		if (logChanges) Debug.Log("[DegenerateTriangleStripper] '" + mesh.name + "': removed " + removedTotal + " degenerate triangle(s).");
		return removedTotal;
	}

	/// <summary>True if the triangle's area² is below `eps` relative to its own edge² - i.e. it
	/// has no area: a repeated index, zero-length edge, or collinear/overlapping vertices.
	/// Triangles are thrown out; what is left are the real ones.</summary>
	public static bool IsDegenerate(int a, int b, int c, Vector3[] v, double eps)
	{
		if (a == b || b == c || a == c) return true;
		// Out-of-range indices are treated as degenerate and dropped instead of throwing.
		if (a < 0 || b < 0 || c < 0 || a >= v.Length || b >= v.Length || c >= v.Length) return true;
		var p0 = v[a]; var p1 = v[b]; var p2 = v[c];
		// NaN or infinite positions are dropped too, since their area cannot be measured.
		if (!Finite(p0) || !Finite(p1) || !Finite(p2)) return true;
		// edges in doubles: float deltas between near-equal coords (cm-scale converted meshes)
		// would lose the whole cross product to rounding
		double e0x = (double)p1.x - p0.x, e0y = (double)p1.y - p0.y, e0z = (double)p1.z - p0.z;
		double e1x = (double)p2.x - p0.x, e1y = (double)p2.y - p0.y, e1z = (double)p2.z - p0.z;
		double e2x = (double)p2.x - p1.x, e2y = (double)p2.y - p1.y, e2z = (double)p2.z - p1.z;
		double cx = e0y * e1z - e0z * e1y, cy = e0z * e1x - e0x * e1z, cz = e0x * e1y - e0y * e1x;
		double area2 = cx * cx + cy * cy + cz * cz;
		double maxEdge2 = Math.Max(e0x * e0x + e0y * e0y + e0z * e0z,
			Math.Max(e1x * e1x + e1y * e1y + e1z * e1z, e2x * e2x + e2y * e2y + e2z * e2z));
		if (maxEdge2 <= 0) return true; // all three vertices identical
		// Squared on both sides to avoid a square root: area2 is (2·area)², so the test is 2·area
		// <= eps·maxEdge²; e.g. eps 1e-6 drops a 1 m sliver thinner than about 1 µm.
		return area2 <= eps * eps * maxEdge2 * maxEdge2; // 2·area/maxEdge² <= eps, in double
	}

	static bool Finite(Vector3 p)
	{
		return !float.IsNaN(p.x) && !float.IsNaN(p.y) && !float.IsNaN(p.z)
			&& !float.IsInfinity(p.x) && !float.IsInfinity(p.y) && !float.IsInfinity(p.z);
	}

	static long TriangleKey(int a, int b, int c)
	{
		int lo = Math.Min(a, Math.Min(b, c)), hi = Math.Max(a, Math.Max(b, c));
		int mid = a + b + c - lo - hi;
		// Sorting makes the key independent of the order of the three indices.
		return ((long)lo << 42) | ((long)mid << 21) | (uint)hi;
	}
}
