/// <summary>
/// Maps triangles back to the polygons they were fan-triangulated from, using the per-polygon vertex counts.
/// </summary>
public static class UVPolygonMap {

	/// <summary>
	/// Expands per-polygon sizes into a per-triangle polygon index (fan triangulation).
	/// Returns null when the counts do not line up.
	/// </summary>
	public static int[] FromSizes (int[] sizes, int triangleCount) {
		if (sizes == null) return null;
		int[] map = new int[triangleCount];
		int t = 0;
		for (int p = 0; p < sizes.Length; p++) {
			int vc = sizes[p];
			// A polygon with fewer than 3 vertices cannot be fanned and invalidates the whole map.
			if (vc < 3) return null;
			// A fan over n vertices gives n-2 triangles, so a quad maps two consecutive triangles
			// to the same polygon.
			int faces = vc - 2;
			for (int f = 0; f < faces; f++) {
				if (t >= triangleCount) return null;
				map[t++] = p;
			}
		}
		// Too few triangles from the sizes also returns null, so the map covers every triangle
		// exactly.
		return t == triangleCount ? map : null;
	}

	/// <summary>
	/// Counts polygons that produced more than one triangle.
	/// </summary>
	public static int CountMultiTrianglePolygons (int[] poly) {
		if (poly == null || poly.Length == 0) return 0;
		int max = 0;
		for (int i = 0; i < poly.Length; i++) if (poly[i] > max) max = poly[i];
		int[] counts = new int[max + 1];
		// Negative polygon ids are skipped. The array is sized by the largest id, so an input with
		// only negative ids yields a one-entry array with count zero.
		for (int i = 0; i < poly.Length; i++) if (poly[i] >= 0) counts[poly[i]]++;
		int multi = 0;
		for (int i = 0; i < counts.Length; i++) if (counts[i] > 1) multi++;
		return multi;
	}
}
