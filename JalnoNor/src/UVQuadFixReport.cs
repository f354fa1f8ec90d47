using UnityEngine;

/// <summary>
/// Statistics of the quad fix pass: how many polygons were cut apart by the unwrap and how many were rejoined.
/// </summary>
public class UVQuadFixReport {
	public int pairedQuads;
	public int polygonsChecked;
	public int polygonsCut;
	public int polygonsLeftCut;
	public int trianglesMoved;
	public int verticesAdded;
	public int chartsBefore;
	public int chartsAfter;
	public float utilizationBefore;
	public float utilizationAfter;
	public bool repacked;
	public string polygonSource = "";
	public string note = "";

	/// <summary>
	/// One summary line; the repack figures are added only when a repack happened.
	/// </summary>
	public string Describe () {
		// The rejoined count is derived as cut minus left cut; the pair count appears only when
		// polygonSource is "paired".
		string s = "quads only (" + polygonSource + (polygonSource == "paired" ? ", " + pairedQuads + " pairs" : "") + "): " + polygonsChecked + " faces, " + polygonsCut + " cut by xatlas, " + (polygonsCut - polygonsLeftCut) + " rejoined, " + polygonsLeftCut + " still cut; " + trianglesMoved + " tris moved, " + verticesAdded + " verts added";
		if (repacked) {
			// Utilization is stored as a 0..1 fraction and shown as a rounded percentage, so 0.734
			// prints as 73%.
			s += "; repacked " + chartsBefore + " -> " + chartsAfter + " charts, util " + Mathf.RoundToInt(utilizationBefore * 100f) + "% -> " + Mathf.RoundToInt(utilizationAfter * 100f) + "%";
		}
		if (!string.IsNullOrEmpty(note)) s += " [" + note + "]";
		return s;
	}
}
