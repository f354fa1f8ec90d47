using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The evaluated centreline of a text path: the dots placed on the model's surface, joined into a
/// smooth sampled curve (centripetal Catmull-Rom, or cubic Bezier where a dot carries handles),
/// optionally snapped back onto the surface.  Holds sample positions, normals, arc lengths and the
/// control parameter of every sample.
/// </summary>
public class TextPathCurve
{
	/// <summary>Hard cap on the number of samples in the polyline.</summary>
	public const int MaxSamples = 256;

	/// <summary>
	/// Sample positions, parallel to nrm, arc and ctrlParam; all four lists hold one entry per
	/// sample once Build returns.
	/// </summary>
	public readonly List<Vector3> pos = new List<Vector3>();
	public readonly List<Vector3> nrm = new List<Vector3>();
	public readonly List<float> arc = new List<float>();
	/// <summary>
	/// Dot index plus fraction along that segment: 2.25 is a quarter of the way from dot 2 to dot
	/// 3.
	/// </summary>
	public readonly List<float> ctrlParam = new List<float>();

	/// <summary>Total evaluated length of the curve.</summary>
	public float length;
	/// <summary>The model's size - for scaling detection radii to the model size.</summary>
	public float modelSize = 1f;
	/// <summary>The curve was evaluated across the symmetry mirror (points mirrored and the dot order
	/// reversed).</summary>
	public bool mirrored;

	/// <summary>Number of samples on the curve.</summary>
	public int Count => pos.Count;

	/// <summary>The curve spans real geometry: at least two samples with a positive length.</summary>
	public bool Usable => pos.Count >= 2 && length > 1e-6f;

	/// <summary>Evaluate the path: thread it through the surface and smooth it into a curve.</summary>
	public static TextPathCurve Build(TextPathData d, Transform root, int raycastMask, bool snap) =>
		Build(d, root, raycastMask, snap, null);

	/// <summary>The mirrored variant: when <paramref name="mirror"/> is given, every dot, normal and
	/// handle tip is mirrored through it and the dot order is reversed.</summary>
	public static TextPathCurve Build(TextPathData d, Transform root, int raycastMask, bool snap, SymmetrySettings mirror)
	{
		TextPathCurve c = new TextPathCurve();
		if (d == null || root == null || d.Count == 0) return c;
		// Floored so the minimum step and snap radius below never reach zero on a degenerate
		// model.
		c.modelSize = Mathf.Max(1e-4f, HairFlowSnapshot.ModelSize(root));
		int count = d.Count;
		// Pad must run before handleIn/handleOut are indexed, or a short handle list would throw.
		d.Pad();
		Vector3[] wp = new Vector3[count];
		Vector3[] wn = new Vector3[count];
		bool[] wh = new bool[count];
		Vector3[] hin = new Vector3[count];     // tangent tips, world space
		Vector3[] hout = new Vector3[count];
		for (int i = 0; i < count; i++)
		{
			wp[i] = NotesProjection.ModelLocalToWorld(root, d.points[i]);
			wh[i] = d.HasHandles(i);
			if (wh[i])
			{
				hin[i] = NotesProjection.ModelLocalToWorld(root, d.points[i] + d.handleIn[i]);
				hout[i] = NotesProjection.ModelLocalToWorld(root, d.points[i] + d.handleOut[i]);
				if (mirror != null) { hin[i] = mirror.MirrorPoint(hin[i]); hout[i] = mirror.MirrorPoint(hout[i]); }
			}
			// A dot without a stored normal falls back to up, as does one whose normal transforms
			// to near zero.
			Vector3 w = i < d.normals.Count ? d.normals[i] : Vector3.up;
			Vector3 w2 = root.TransformDirection(w);
			wn[i] = w2.sqrMagnitude > 1e-12f ? w2.normalized : Vector3.up;
			if (mirror != null)
			{
				wp[i] = mirror.MirrorPoint(wp[i]);
				Vector3 wm = mirror.MirrorDirection(wn[i]);
				// A mirrored direction that collapses keeps the unmirrored normal rather than
				// losing it.
				wn[i] = wm.sqrMagnitude > 1e-12f ? wm.normalized : wn[i];
			}
		}
		if (mirror != null)
		{
			// Reverse the dot order; the in and out tips swap roles with the reversal.
			System.Array.Reverse(wp); System.Array.Reverse(wn);
			System.Array.Reverse(wh);
			System.Array.Reverse(hin); System.Array.Reverse(hout);
			(hin, hout) = (hout, hin);
			c.mirrored = true;
		}

		// A single dot gives one sample and zero length, which leaves the curve not Usable.
		if (count == 1)
		{
			c.pos.Add(wp[0]); c.nrm.Add(wn[0]); c.arc.Add(0f); c.ctrlParam.Add(0f);
			return c;
		}

		// Samples per segment follow the segment's length, then scale down to fit the cap.
		int segs = count - 1;
		int[] per = new int[segs];
		float minStep = c.modelSize * 0.008f;
		// Starts at 1 for the shared first sample; each segment adds its own samples after its
		// start.
		long total = 1;
		for (int i = 0; i < segs; i++)
		{
			float len = (wp[i + 1] - wp[i]).magnitude;
			// Step is 0.8% of the model size, with 3 to 48 samples per segment; a 0.1 chord on a
			// size-1 model gives ceil(12.5) = 13.
			per[i] = Mathf.Clamp(Mathf.CeilToInt(len / Mathf.Max(1e-6f, minStep)), 3, 48);
			total += per[i];
		}
		if (total > MaxSamples)
		{
			// Scales the per-segment counts so the total fits the cap, e.g. a total of 511 gives k
			// = 0.5; flooring can only undershoot, and each segment keeps at least one sample.
			float k = (MaxSamples - 1f) / (total - 1f);
			for (int i = 0; i < segs; i++) per[i] = Mathf.Max(1, Mathf.FloorToInt(per[i] * k));
		}

		for (int i = 0; i < segs; i++)
		{
			// End segments lack a neighbour, so a phantom dot is reflected through the end dot:
			// 2*wp[0] - wp[1].
			Vector3 p0 = i > 0 ? wp[i - 1] : wp[0] * 2f - wp[1];
			Vector3 p1 = wp[i], p2 = wp[i + 1];
			Vector3 p3 = i + 2 < count ? wp[i + 2] : wp[count - 1] * 2f - wp[count - 2];
			int n = per[i];
			// Every segment after the first skips its start sample because it equals the previous
			// segment's end.
			bool skipFirst = i != 0;
			// Control points: a handled endpoint contributes its own handle tip; a handleless one
			// falls back to the Catmull-Rom tangent (one sixth of the neighbour chord).  Segments
			// without any handle use the centripetal Catmull-Rom spline.
			bool anyHandle = wh[i] || wh[i + 1];
			Vector3 c1 = wh[i]     ? hout[i]           : p1 + (p2 - p0) / 6f;
			Vector3 c2 = wh[i + 1] ? hin[i + 1]        : p2 - (p3 - p1) / 6f;
			for (int s = skipFirst ? 1 : 0; s <= n; s++)
			{
				float f = s / (float)n;
				c.pos.Add(anyHandle ? Bezier(p1, c1, c2, p2, f) : CentripetalCR(p0, p1, p2, p3, f));
				Vector3 n0 = Vector3.Slerp(wn[i], wn[i + 1], f);
				c.nrm.Add(n0.sqrMagnitude > 1e-12f ? n0.normalized : wn[i]);
				c.ctrlParam.Add(i + f);
			}
		}
		// Safety net for when the rescaled counts still overshoot the cap.
		if (c.pos.Count > MaxSamples) c.Decimate(MaxSamples);
		if (snap) c.SnapToSurface(raycastMask);
		// Runs after snapping so the hit normals taken there are smoothed too.
		c.SmoothNormals(2);
		// Arc lengths must be rebuilt last, since decimation and snapping both move samples.
		c.RebuildArc();
		return c;
	}

	/// <summary>Cubic Bezier with explicit control points.</summary>
	public static Vector3 Bezier(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float f)
	{
		float t = 1f - f;
		return a * (t * t * t) + b * (3f * t * t * f) + c * (3f * t * f * f) + d * (f * f * f);
	}

	/// <summary>The world-space handle tips of dot <paramref name="i"/>: its stored handles when it
	/// has them, otherwise the Catmull-Rom tangents derived from its neighbours.</summary>
	public static void AutoHandles(TextPathData d, Transform root, int i,
		out Vector3 tipIn, out Vector3 tipOut, out bool hasIn, out bool hasOut)
	{
		tipIn = tipOut = Vector3.zero; hasIn = hasOut = false;
		if (d == null || root == null || i < 0 || i >= d.Count) return;
		d.Pad();
		int count = d.Count;
		Vector3 w = NotesProjection.ModelLocalToWorld(root, d.points[i]);
		bool hasPrev = i > 0, hasNext = i < count - 1;
		if (d.HasHandles(i))
		{
			tipIn = NotesProjection.ModelLocalToWorld(root, d.points[i] + d.handleIn[i]);
			tipOut = NotesProjection.ModelLocalToWorld(root, d.points[i] + d.handleOut[i]);
			hasIn = hasPrev; hasOut = hasNext;
			return;
		}
		if (count < 2) return;                       // one dot: no tangent anywhere
		Vector3 prev = hasPrev ? NotesProjection.ModelLocalToWorld(root, d.points[i - 1]) : w;
		Vector3 next = hasNext ? NotesProjection.ModelLocalToWorld(root, d.points[i + 1]) : w;
		if (hasNext)
		{
			Vector3 p0 = hasPrev ? prev : w * 2f - next;
			tipOut = w + (next - p0) / 6f;
			hasOut = true;
		}
		if (hasPrev)
		{
			Vector3 p3 = hasNext ? next : w * 2f - prev;
			Vector3 fwd = (p3 - prev) / 6f;
			tipIn = w - fwd;                         // the tip points back the way the path came
			hasIn = true;
		}
	}

	/// <summary>Centripetal Catmull-Rom (alpha 0.5) between p1 and p2, evaluated by repeated
	/// weighted averages; where two knots coincide the first point of the pair is used.</summary>
	static Vector3 CentripetalCR(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float f)
	{
		float t0 = 0f;
		// Knot spacing is the square root of the chord; the 1e-4 floor keeps coincident dots from
		// giving a zero interval.
		float t1 = t0 + Knot(p0, p1), t2 = t1 + Knot(p1, p2), t3 = t2 + Knot(p2, p3);
		float t = Mathf.Lerp(t1, t2, f);
		Vector3 A1 = Mix(p0, p1, t0, t1, t), A2 = Mix(p1, p2, t1, t2, t), A3 = Mix(p2, p3, t2, t3, t);
		Vector3 B1 = Mix(A1, A2, t0, t2, t), B2 = Mix(A2, A3, t1, t3, t);
		return Mix(B1, B2, t1, t2, t);
	}

	static float Knot(Vector3 a, Vector3 b) => Mathf.Max(1e-4f, Mathf.Sqrt((b - a).magnitude));

	static Vector3 Mix(Vector3 a, Vector3 b, float ta, float tb, float t)
	{
		float d = tb - ta;
		// Guard for a zero knot interval, which would otherwise divide by zero.
		if (Mathf.Abs(d) < 1e-9f) return a;
		return a * ((tb - t) / d) + b * ((t - ta) / d);
	}

	/// <summary>Resample the polyline down to <paramref name="max"/> points, uniformly by index.</summary>
	void Decimate(int max)
	{
		List<Vector3> ps = new List<Vector3>(pos);
		List<Vector3> ns = new List<Vector3>(nrm);
		List<float> cs = new List<float>(ctrlParam);
		pos.Clear(); nrm.Clear(); ctrlParam.Clear();
		for (int i = 0; i < max; i++)
		{
			// Spreads max indices evenly over the source and always keeps the first and last
			// samples.
			int src = Mathf.RoundToInt(i * (ps.Count - 1f) / (max - 1f));
			pos.Add(ps[src]); nrm.Add(ns[src]); ctrlParam.Add(cs[src]);
		}
	}

	/// <summary>Cast along each sample's normal (half the model's size either side) and move the sample
	/// to the nearest hit whose normal faces the same way, taking the hit's normal.  Samples without
	/// such a hit stay put.</summary>
	public void SnapToSurface(int mask)
	{
		float rad = modelSize * 0.5f;
		for (int i = 0; i < pos.Count; i++)
		{
			Vector3 p = pos[i], n = nrm[i];
			// The ray starts half the model size above the sample along its normal and runs a full
			// model size, so it crosses the surface from either side.
			var hits = PathRayMarch.AllHits(p + n * rad, -n, rad * 2f, mask);
			if (hits == null || hits.Length == 0) continue;
			float best = float.MaxValue; int bi = -1;
			for (int h = 0; h < hits.Length; h++)
			{
				// Skips back faces and hits at steep angles, so a sample does not jump to the far
				// side of a thin part.
				if (Vector3.Dot(hits[h].normal, n) < 0.1f) continue;
				float dsq = (hits[h].point - p).sqrMagnitude;
				if (dsq < best) { best = dsq; bi = h; }
			}
			if (bi >= 0) { pos[i] = hits[bi].point; nrm[i] = hits[bi].normal; }
		}
	}

	/// <summary>Average each inner normal with its neighbours, <paramref name="passes"/> times.</summary>
	public void SmoothNormals(int passes)
	{
		for (int pass = 0; pass < passes; pass++)
		{
			List<Vector3> src = new List<Vector3>(nrm);
			// The two end normals are never changed; a curve with fewer than three samples is left
			// as it is.
			for (int i = 1; i + 1 < src.Count; i++)
			{
				// Weights are 1/2 for the sample and 1/4 for each neighbour, reading the previous
				// pass's copy so the order of updates does not matter.
				Vector3 v = src[i] * 0.5f + (src[i - 1] + src[i + 1]) * 0.25f;
				nrm[i] = v.sqrMagnitude > 1e-12f ? v.normalized : src[i];
			}
		}
	}

	public void RebuildArc()
	{
		arc.Clear();
		float t = 0f;
		for (int i = 0; i < pos.Count; i++)
		{
			if (i > 0) t += (pos[i] - pos[i - 1]).magnitude;
			arc.Add(t);
		}
		length = t;
	}

	/// <summary>Position, up normal and tangent at arc length s.</summary>
	public void Evaluate(float s, out Vector3 p, out Vector3 n, out Vector3 t)
	{
		p = Vector3.zero; n = Vector3.up; t = Vector3.right;
		if (pos.Count == 0) return;
		if (pos.Count == 1) { p = pos[0]; n = nrm[0]; return; }
		int seg = 0;
		// Outside 0..length the end segment is extrapolated linearly, because f then falls below 0
		// or above 1.
		if (s <= 0f) seg = 0;
		else if (s >= length) seg = pos.Count - 2;
		else
		{
			int lo = 0, hi = pos.Count - 1;
			while (hi - lo > 1)
			{
				int mid = (lo + hi) / 2;
				// Finds the last sample with arc <= s; this relies on arc never decreasing.
				if (arc[mid] <= s) lo = mid; else hi = mid;
			}
			seg = lo;
		}
		float span = arc[seg + 1] - arc[seg];
		Vector3 a = pos[seg + 1] - pos[seg];
		t = a.sqrMagnitude > 1e-12f ? a.normalized : Vector3.right;
		float f = span > 1e-9f ? (s - arc[seg]) / span : 0f;
		p = pos[seg] + a * f;
		// f is clamped here only, so normals do not extrapolate past the ends while positions do.
		Vector3 nn = Vector3.Lerp(nrm[seg], nrm[seg + 1], Mathf.Clamp01(f));
		n = nn.sqrMagnitude > 1e-12f ? nn.normalized : Vector3.up;
	}

	/// <summary>The cross product of tangent and normal, normalised; world up when it degenerates.</summary>
	public static Vector3 Up(Vector3 t, Vector3 n)
	{
		Vector3 v = Vector3.Cross(t, n);
		return v.sqrMagnitude > 1e-12f ? v.normalized : Vector3.up;
	}
}
