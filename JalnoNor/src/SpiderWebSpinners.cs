using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Generators for threads and cobwebs. Sizes are given at scale 1 and
/// multiplied by the measured model size.
///   strand - one or more threads from the first dot, either strung to the
///            second dot or hung downwards; a loose end that reaches a
///            surface sticks to it and splays a few short fibres there.
///   cobweb - rays cast from above the first dot find surface points to tie
///            to; a long guy runs from the hub to the farthest of them, and
///            cross strands join points on existing threads to surface points
///            or to other threads. Some threads are torn away, and small
///            sheets of dust film are set between points of the threads.
/// </summary>
public static class SpiderWebStrand
{
	public const int Segments = 18;

	public static void Spin(WebSpinInput inp, WebSpinResult res)
	{
		var d = inp.data;
		if (inp.anchors.Count < 1)
		{
			res.problem = "a strand needs a dot";
			return;
		}
		var a0 = inp.anchors[0];
		var n0 = inp.anchorNormals.Count > 0 ? inp.anchorNormals[0] : Vector3.up;
		var tied = inp.anchors.Count >= 2;
		var span = Mathf.Clamp(d.length, 0.005f, 3f) * inp.modelSize;
		var threads = Mathf.Clamp(Mathf.RoundToInt(d.threads), 1, 12);
		var th = inp.thickness;
		res.webSize = tied ? (inp.anchors[1] - a0).magnitude : span;

		var landed = 0;
		for (var k = 0; k < threads; k++)
		{
			// the far end: aimed at the second dot when there is one, else
			// hung downwards, each of several threads leaning a little off
			// the vertical.
			Vector3 b;
			if (tied) b = inp.anchors[1];
			else
			{
				var dir = inp.down;
				if (threads > 1)
				{
					var r = inp.RandomDirection();
					// Removing the part along the down direction leaves a sideways lean; a random
					// direction almost parallel to down gives no lean.
					r -= dir * Vector3.Dot(r, dir);
					if (r.sqrMagnitude > 1e-8f) dir = (dir + r.normalized * inp.Range(0.05f, 0.25f)).normalized;
				}
				b = a0 + dir * (span * inp.Range(0.7f, 1.15f));
			}
			var axis = b - a0;
			var len0 = axis.magnitude;
			// With two dots at the same place there is no direction for the strand, so this thread
			// is skipped.
			if (len0 < 1e-7f) continue;
			axis /= len0;
			var u = TubeSweep.AnyPerpendicular(axis);
			var w = Vector3.Cross(axis, u);
			var bow = Mathf.Clamp01(d.sway) * 0.12f * len0;
			var ph = inp.rng.Next() * 40f;
			var ph2 = inp.rng.Next() * 40f;
			var t = new WebThread(5, th * inp.Range(0.8f, 1.1f));
			// The root is raised off the surface by one and a half thicknesses so the tube starts
			// clear of it.
			var root = a0 + n0 * (th * 1.5f);
			t.pos.Add(root);
			var prev = root;
			var landedHere = false;
			var hitAt = Vector3.zero;
			var hitNormal = Vector3.up;
			for (var j = 1; j <= Segments; j++)
			{
				var f = j / (float)Segments;
				// a span pinned at both ends sways most in the middle and not
				// at all at the ends. A line tied on one side sways more the
				// further it gets from its tie.
				var tie = tied ? 4f * f * (1f - f) : f;
				var p = a0 + axis * (len0 * f)
					+ u * (inp.rng.Fbm(ph + f * 3f) * bow * tie)
					+ w * (inp.rng.Fbm(ph2 + f * 2.6f) * bow * tie);
				// the end hands itself to whatever it arrives at: this is how
				// a strand sticks, instead of passing through the surface
				if (d.land && !tied && inp.surface != null)
				{
					var step = p - prev;
					var stepLen = step.magnitude;
					// The cast runs from the previous point along this segment only, so the first
					// surface the strand reaches is the one it sticks to.
					if (stepLen > 1e-7f && inp.surface.Cast(prev, step / stepLen, stepLen, out var hit))
					{
						// The landing point is lifted half a thickness off the surface so the tube
						// does not sink into it; the rest of the segments are dropped.
						t.pos.Add(hit.point + hit.normal * (th * 0.5f));
						landedHere = true;
						hitAt = hit.point;
						hitNormal = hit.normal;
						break;
					}
				}
				t.pos.Add(p);
				prev = p;
			}
			// A thread needs two points to form a segment; only such threads are kept.
			if (t.Count >= 2) res.threads.Add(t);
			// and a strand that ends at a wall makes its own attachment - a
			// few loose lines splayed from the landing point, like the drag
			// lines an anchoring thread leaves.
			if (landedHere)
			{
				landed++;
				var fz = TubeSweep.AnyPerpendicular(hitNormal);
				var fw = Vector3.Cross(hitNormal, fz);
				for (var g = 0; g < 3; g++)
				{
					// The three fibres are spread about 120 degrees apart, with a shared random
					// turn.
					var ang = g / 3f * Mathf.PI * 2f + inp.rng.Next();
					var dir = fz * Mathf.Cos(ang) + fw * Mathf.Sin(ang);
					var f = new WebThread(6, th * 0.7f);
					f.pos.Add(hitAt + hitNormal * (th * 0.6f));
					f.pos.Add(hitAt + hitNormal * (th * 0.6f) + dir * (th * inp.Range(5f, 12f)));
					res.threads.Add(f);
				}
			}
		}
		res.note = "strand: " + threads + (threads == 1 ? " thread" : " threads")
			+ (landed > 0 ? ", " + landed + " landed" : "");
	}
}

public static class SpiderWebTangle
{
	// caps, because this tool is driven by a paint stroke that can arrive many
	// times a frame and by a slider that can be flung to its end
	public const int MaxThreads = 240;
	public const int MaxSheets = 160;

	public static void Spin(WebSpinInput inp, WebSpinResult res)
	{
		var d = inp.data;
		if (inp.anchors.Count < 1)
		{
			res.problem = "a cobweb needs a dot";
			return;
		}
		var a0 = inp.anchors[0];
		var n0 = inp.anchorNormals.Count > 0 ? inp.anchorNormals[0] : Vector3.up;
		// A zero-length normal cannot be normalized, so up is used in its place.
		if (n0.sqrMagnitude < 1e-10f) n0 = Vector3.up;
		n0.Normalize();
		var radiusN = Mathf.Clamp(d.radius, 0.005f, 1f);
		var radius = radiusN * inp.modelSize;
		if (inp.anchors.Count >= 2)
		{
			// the second dot says how wide the thing is, and everything that
			// reads off the radius follows.
			var floor = inp.modelSize * 0.005f;
			radius = Mathf.Max(floor, (inp.anchors[1] - a0).magnitude);
		}
		res.webSize = radius * 2f;
		var thick = inp.thickness;
		var sag = inp.Sag * 0.25f;

		// rays cast from just above the dot find surface points to tie to
		var w = new List<Vector3>();
		// The ray count is tied to MaxSheets so that the number of surface points stays bounded
		// whatever the slider says.
		var nRay = Mathf.Clamp(Mathf.RoundToInt(d.threads * 36f), 12, MaxSheets);
		var mid = a0 + n0 * (radius * 0.2f);
		for (var k = 0; k < nRay; k++)
		{
			var dir = inp.RandomDirection();
			// Rays pointing more than about 110 degrees away from the dot's normal are dropped
			// before casting.
			if (Vector3.Dot(dir, n0) < -0.35f) continue;          // no thread into the ground
			if (inp.surface != null && inp.surface.Cast(mid, dir, radius * 1.4f, out var hit))
			{
				var len = (hit.point - a0).magnitude;
				// Hits too close to the dot or farther than 1.2 radii are dropped, which keeps the
				// web inside the width the radius sets.
				if (len > radius * 1.2f || len < radius * 0.08f) continue;
				// a wall ahead is a thread that found a support; a surface
				// facing the same way as the dot's is kept about a third of
				// the time
				if (Vector3.Dot(hit.normal, n0) < 0.77f || inp.rng.Next() <= 0.35f)
					w.Add(hit.point + hit.normal * (thick * 2f));
			}
		}
		// a region that gave back nothing (a wall nearly in plane, a pass the
		// rays missed) still gets a small regular web, or the tool is inert
		for (var i = 2; i < inp.anchors.Count; i++) w.Add(inp.anchors[i]);
		// The extra dots from the third one on count as surface points, so three or more dots skip
		// the regular fallback web.
		if (w.Count < 3)
		{
			var u = TubeSweep.AnyPerpendicular(n0);
			var v = Vector3.Cross(n0, u);
			var n = 7;
			for (var k = 0; k < n; k++)
			{
				var a = k / (float)n * Mathf.PI * 2f + inp.rng.Next() * 0.4f;
				var r = radius * inp.Range(0.6f, 1f);
				w.Add(a0 + (u * Mathf.Cos(a) + v * Mathf.Sin(a)) * r + n0 * (radius * inp.Range(0.05f, 0.45f)));
			}
		}
		var threads = new List<WebThread>();
		// the farthest surface point takes the long guy
		var far = 0;
		var best = -1f;
		for (var k = 0; k < w.Count; k++)
		{
			var l = (w[k] - a0).sqrMagnitude;
			if (l > best) { best = l; far = k; }
		}
		// the long guy, from the hub just above the dot
		var hub = a0 + n0 * (thick * 2f);
		threads.Add(inp.Sagged(hub, w[far], 6, sag, 0.03f, 4, thick));
		// the cross strands, from a point on a thread to a surface point or
		// to a point on another thread
		var nTangle = Mathf.Clamp(Mathf.RoundToInt(d.threads * 12f), 3, MaxThreads);
		var guard = 0;
		// The guard caps attempts at four times the target, because rejected lengths and picks
		// that land on the same thread add nothing, and the loop would otherwise spin forever.
		while (threads.Count < nTangle && guard++ < nTangle * 4)
		{
			// The modulo keeps the index in range even when Next() returns exactly 1.
			var a = threads[Mathf.FloorToInt(inp.rng.Next() * threads.Count) % threads.Count];
			var pa = PointOn(a, inp.Range(0.15f, 0.85f));
			Vector3 pb;
			// With fewer than three threads there is little to tie between, so the end always goes
			// to a surface point.
			if (inp.rng.Next() < 0.7f || threads.Count < 3)
				pb = w[Mathf.FloorToInt(inp.rng.Next() * w.Count) % w.Count];
			else
			{
				var c = threads[Mathf.FloorToInt(inp.rng.Next() * threads.Count) % threads.Count];
				// A strand from a thread to itself would be rejected anyway, so the attempt is
				// simply dropped.
				if (c == a) continue;
				pb = PointOn(c, inp.Range(0.15f, 0.85f));
			}
			var len = (pb - pa).magnitude;
			if (len < radius * 0.06f || len > radius * 2.4f) continue;
			// There are about eight segments per radius of length, clamped to 3 to 12: a strand as
			// long as the radius gets 8.
			var sg = Mathf.Clamp(Mathf.RoundToInt(len / radius * 8f), 3, 12);
			var th = thick * inp.Range(0.6f, 1.1f);
			threads.Add(inp.Sagged(pa, pb, sg, sag * inp.Range(0.5f, 1.5f), 0.05f,
				4, th));
		}
		// tears: threads drop out at random, but the long guy stays, so the
		// web is still held up
		var tear = Mathf.Clamp01(d.tear);
		if (tear > 0f)
		{
			// The loop counts down to 1, so index 0, the long guy, is never removed, and removing
			// from the end keeps the lower indices valid.
			for (var k = threads.Count - 1; k >= 1; k--)
			{
				if (inp.rng.Next() < tear * 0.6f) threads.RemoveAt(k);
			}
		}
		res.threads.AddRange(threads);

		// dust that sets, between the threads: small triangles between points
		// of threads that are already strung, so nothing is set in mid-air.
		var dust = Mathf.Clamp01(d.sheets) * (0.6f + 0.6f * Mathf.Clamp01(d.dust));
		if (dust > 0f)
		{
			var pts = new List<Vector3>();
			for (var t = 0; t < threads.Count; t++)
			{
				var th = threads[t];
				for (var k = 0; k < th.Count; k += 2) pts.Add(th.pos[k]);
			}
			// The reach is a squared distance, a quarter of the radius squared: with a radius of
			// 0.4 it is 0.01, so neighbours must lie within 0.1 of the first corner.
			var reach = radius * 0.25f * (radius * 0.25f);
			var n2 = pts.Count * 2;
			var kept = 0;
			for (var it = 0; it < n2 && kept < MaxSheets; it++)
			{
				if (inp.rng.Next() > dust) continue;
				var ai = Mathf.FloorToInt(inp.rng.Next() * pts.Count) % pts.Count;
				var a = pts[ai];
				// two other points within reach, by scan: the sheet spans them
				var i1 = -1;
				var i2 = -1;
				for (var i = 0; i < pts.Count; i++)
				{
					if (i == ai) continue;
					var dd = (pts[i] - a).sqrMagnitude;
					if (dd > reach || dd < reach * 0.02f) continue;
					if (i1 < 0) { i1 = i; continue; }
					// Points nearly on top of the first pick are skipped so the second corner is
					// not a near-duplicate, which would only make a zero-area sheet.
					if ((pts[i] - pts[i1]).sqrMagnitude < reach * 0.02f) continue;
					// Each further candidate is taken with a coin toss, so the second corner is
					// not always the nearest index after the first; when no toss succeeds i2 stays
					// -1 and this attempt makes no sheet.
					if (inp.rng.Next() < 0.5f) { i2 = i; break; }
				}
				if (i1 < 0 || i2 < 0) continue;
				var b = pts[i1];
				var c = pts[i2];
				// a sliver is not a web, and not a triangle the light reads
				if (Vector3.Cross(b - a, c - a).magnitude < reach * 0.05f) continue;
				res.sheets.Add(new WebSheet(a, b, c));
				kept++;
			}
		}
		res.note = "cobweb: " + w.Count + " surface points, " + threads.Count +
			" threads, " + res.sheets.Count + " sheets";
	}
	/// <summary>A point along a thread by how far along it is, for the cross
	/// strands, which tie to the middle of another thread rather than to a hub</summary>
	static Vector3 PointOn(WebThread t, float f)
	{
		if (t.Count == 0) return Vector3.zero;
		if (t.Count == 1) return t.pos[0];
		var at = Mathf.Clamp01(f) * (t.Count - 1);
		// at most Count - 2, so a fraction of exactly 1 still has a second
		// point to blend towards
		var i = Mathf.Clamp(Mathf.FloorToInt(at), 0, t.Count - 2);
		return Vector3.Lerp(t.pos[i], t.pos[i + 1], at - i);
	}
}
