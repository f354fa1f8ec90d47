/*
 * Turns a DripEdgeFinder's vertices and edges into a fringe weight per edge (1 flat, 0 steep) and
 * a drip amount per vertex. Ensure rebuilds only when the finder's builds counter or list sizes no
 * longer match. Build collects water at the lower end of each sloped edge, adds a corner bonus,
 * then visits vertices from highest to lowest, passing a passOn share to the steepest lower
 * neighbour and keeping the rest.
 */
using UnityEngine;
using System.Collections.Generic;

public class IcicleWater : MonoBehaviour
{
	/// <summary>
	/// Multiplies rise per unit length; at 15, a slope of 1/15 (about 3.8 degrees) already counts
	/// as fully draining.
	/// </summary>
	public float slopeToDrain = 15.0f;

	public float passOn = 0.7f;

	public float cornerBonus = 0.75f;

	public DripEdgeFinder finder;

	public float[] vertDrip;

	public float[] edgeFringe;

	public float maxDrip;

	public float meanEdge = 1.0f;

	public int builtFor = -1;

	public bool Ensure()
	{
		if (finder == null) { return false; }

		if (builtFor == finder.builds && vertDrip != null
		 && vertDrip.Length == finder.vertPos.Count && edgeFringe != null
		 && edgeFringe.Length == finder.edgeVa.Count) { return true; }

		Build(); return true;
	}

	private void Build()
	{
		builtFor = finder.builds;

		int n  = finder.vertPos.Count;
		int m  = finder.edgeVa.Count;

		vertDrip   = new float[n];
		edgeFringe = new float[m];
		maxDrip    = 0.0f;

		if (n == 0 || m == 0) { return; }

		Vector3 up = finder.up;

		// Height along the up direction.
		float[] rise = new float[n];

		for (int v = 0; v < n; v++) { rise[v] = Vector3.Dot(finder.vertPos[v], up); }

		List<int>[] incident = new List<int>[n];

		for (int v = 0; v < n; v++) { incident[v] = new List<int>(2); }

		float totalLength = 0.0f;
		float[] gathered = new float[n];

		for (int e = 0; e < m; e++)
		{
			int a = finder.edgeVa[e], b = finder.edgeVb[e];

			// An edge with a negative endpoint counts as flat, adds no length and joins no vertex,
			// yet still counts in m when meanEdge is averaged.
			if (a < 0 || b < 0) { edgeFringe[e] = 1.0f; continue; }

			incident[a].Add(e);
			incident[b].Add(e);

			float len = (finder.vertPos[b] - finder.vertPos[a]).magnitude;

			totalLength += len;

			float drop  = rise[a] - rise[b];
			// Example: length 2 and drop 0.1 give 0.05*15 = 0.75, so fringe is 0.25 and the lower
			// end gathers 1.5.
			float fall  = Mathf.Clamp01(Mathf.Abs(drop)/Mathf.Max(1e-6f, len)*slopeToDrain);

			edgeFringe[e] = 1.0f - fall;

			// A positive drop means a is higher, so b collects; a level edge has fall 0 and adds
			// nothing.
			gathered[drop > 0.0f ? b : a] += fall*len;
		}

		meanEdge = Mathf.Max(1e-6f, totalLength/m);

		for (int v = 0; v < n; v++)
		{
			// The bonus is scaled by meanEdge so it shares the length units of the gathered
			// values.
			if (finder.vertCorner[v]) { gathered[v] += cornerBonus*meanEdge; }
		}

		// Highest first.
		int[] order = new int[n];

		for (int v = 0; v < n; v++) { order[v] = v; }

		// Sorting highest first means each vertex has received all water passed from above before
		// its own amount is split.
		System.Array.Sort(order, (x, y) => rise[y].CompareTo(rise[x]));

		for (int i = 0; i < n; i++)
		{
			int v = order[i];
			float amount = gathered[v];
			int down = -1;
			float steepest = 0.01f; // a near-flat lower edge goes nowhere

			for (int k = 0; k < incident[v].Count; k++)
			{
				int e = incident[v][k];
				int o = finder.edgeVa[e] == v ? finder.edgeVb[e] : finder.edgeVa[e];
				float len  = Mathf.Max(1e-6f,
				                       (finder.vertPos[o] - finder.vertPos[v]).magnitude);
				float slope = (rise[v] - rise[o])/len;

				if (slope > steepest) { steepest = slope; down = o; }
			}

			// Example: amount 2 with passOn 0.7 sends 1.4 downhill and leaves 0.6 here; a vertex
			// with no edge steeper than 0.01 keeps everything.
			if (down >= 0) { float passed = amount*passOn; gathered[down] += passed; vertDrip[v] = amount - passed; }
			else { vertDrip[v] = amount; }

			if (vertDrip[v] > maxDrip) { maxDrip = vertDrip[v]; }
		}
	}
}
