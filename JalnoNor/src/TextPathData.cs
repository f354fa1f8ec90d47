using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A text-on-path attachment's editable state: the dots the path is threaded through (with optional
/// bezier handles per dot), the text, its style, and how the text is laid along the path.
/// </summary>
public class TextPathData
{
	/// <summary>Local-space dots the path runs through (each <see cref="normals"/> entry is that dot's
	/// surface normal).  Parallel to <see cref="handled"/> and the handles below.</summary>
	public List<Vector3> points = new List<Vector3>();
	/// <summary>
	/// Can be shorter than points; readers fall back to up for missing entries.
	/// </summary>
	public List<Vector3> normals = new List<Vector3>();

	/// <summary>Bezier handles per dot.  Dots without handles get their tangents from the Catmull-Rom
	/// spline through the neighbours.  <see cref="handleIn"/>/<see cref="handleOut"/> are offsets from
	/// <see cref="points"/>.</summary>
	public List<bool> handled = new List<bool>();
	/// <summary>
	/// Offsets in model-local space, not absolute positions; unused while handled is false.
	/// </summary>
	public List<Vector3> handleIn = new List<Vector3>();
	public List<Vector3> handleOut = new List<Vector3>();

	/// <summary>Per-dot corner flags: a broken dot's two handles move independently.  Kept parallel to
	/// the point list by <see cref="Pad"/>.</summary>
	public List<bool> broken = new List<bool>();

	public string text = "TEXT";
	public string fontName = "";
	public Color color = Color.white;
	public float height = 0.05f;

	/// <summary>Runtime handle of the layer this path lives on; not copied by Clone/CopyFrom.</summary>
	public object layerHandle;

	/// <summary>The window of the flowed text as 0..1 fractions of the path's length.</summary>
	public float spanStart = 0f;
	/// <summary>
	/// Reverse keeps the window inside 0..1 only if spanStart &lt;= spanEnd.
	/// </summary>
	public float spanEnd = 1f;
	/// <summary>Fit the text to the window exactly instead of laying it out by character width.</summary>
	public bool stretch = false;
	/// <summary>Extra gap between characters in model units.</summary>
	public float spacing = 0f;
	/// <summary>Shift along the path.</summary>
	public float offset = 0f;

	/// <summary>Alignment of the text along the path: 0 left, 1 centre, 2 right.</summary>
	public int align = 1;

	/// <summary>Line spacing multiplier.</summary>
	public float lineSpacing;
	/// <summary>Also place the path mirrored across the symmetry plane.</summary>
	public bool symmetry = true;
	/// <summary>Name of the layer the text is added to; empty = none.</summary>
	public string layerName = "";
	// Runtime state, not copied by Clone/CopyFrom.
	public int bakedRevision = -1;
	public int revision;
	public int uid;

	public bool needsUndoRepaint;
	public List<int> undoParts;

	public int Count => points.Count;

	public void AddPoint(Vector3 localPos, Vector3 localNormal)
	{
		// Pad first so a new entry lands at the same index in every parallel list.
		Pad();
		points.Add(localPos);
		normals.Add(localNormal);
		handled.Add(false);
		handleIn.Add(Vector3.zero);
		handleOut.Add(Vector3.zero);
		broken.Add(false);
	}

	/// <summary>Insert a dot at <paramref name="index"/> (clamped to the list): the handle lists shift
	/// with the points.</summary>
	public void InsertPoint(int index, Vector3 localPos, Vector3 localNormal)
	{
		Pad();
		// An index of Count appends.
		index = Mathf.Clamp(index, 0, points.Count);
		points.Insert(index, localPos);
		normals.Insert(index, localNormal);
		handled.Insert(index, false);
		handleIn.Insert(index, Vector3.zero);
		handleOut.Insert(index, Vector3.zero);
		broken.Insert(index, false);
	}

	/// <summary>Delete the dot at <paramref name="index"/>.</summary>
	public void RemovePoint(int index)
	{
		if (index < 0 || index >= points.Count) return;
		Pad();
		points.RemoveAt(index);
		// normals may be short, so it is guarded separately from the padded lists.
		if (index < normals.Count) normals.RemoveAt(index);
		handled.RemoveAt(index);
		handleIn.RemoveAt(index);
		handleOut.RemoveAt(index);
		broken.RemoveAt(index);
	}

	/// <summary>Keep the parallel handle and corner lists the same length as the point list.</summary>
	public void Pad()
	{
		int n = points.Count;
		while (handled.Count < n) handled.Add(false);
		while (handleIn.Count < n) handleIn.Add(Vector3.zero);
		while (handleOut.Count < n) handleOut.Add(Vector3.zero);
		while (broken.Count < n) broken.Add(false);
		while (handled.Count > n) handled.RemoveAt(handled.Count - 1);
		while (handleIn.Count > n) handleIn.RemoveAt(handleIn.Count - 1);
		while (handleOut.Count > n) handleOut.RemoveAt(handleOut.Count - 1);
		while (broken.Count > n) broken.RemoveAt(broken.Count - 1);
	}

	/// <summary>Whether a dot carries explicit bezier handles instead of the automatic spline.</summary>
	public bool HasHandles(int index) => index >= 0 && index < handled.Count && index < points.Count && handled[index];

	/// <summary>Give a dot explicit bezier handles.</summary>
	public void SetHandles(int index, Vector3 localIn, Vector3 localOut)
	{
		if (index < 0 || index >= points.Count) return;
		Pad();
		handled[index] = true;
		handleIn[index] = localIn;
		handleOut[index] = localOut;
	}

	/// <summary>Drop a dot's handles: the path flows through it on the automatic spline again.</summary>
	public void ClearHandles(int index)
	{
		if (index < 0 || index >= points.Count) return;
		Pad();
		handled[index] = false;
		handleIn[index] = Vector3.zero;
		handleOut[index] = Vector3.zero;
		broken[index] = false;
	}

	/// <summary>Whether a dot's two handles move independently (the tangent breaks there).</summary>
	public bool IsBroken(int index) => index >= 0 && index < broken.Count && index < points.Count && broken[index];

	public void SetBroken(int index, bool on)
	{
		if (index < 0 || index >= points.Count) return;
		Pad();
		broken[index] = on;
	}

	/// <summary>Whether any dot carries handles.</summary>
	public bool AnyHandles()
	{
		for (int i = 0; i < handled.Count && i < points.Count; i++) if (handled[i]) return true;
		return false;
	}

	/// <summary>Move an existing dot: position + the surface normal where it lands.</summary>
	public void SetPoint(int index, Vector3 localPos, Vector3 localNormal)
	{
		if (index < 0 || index >= points.Count) return;
		points[index] = localPos;
		while (normals.Count < points.Count) normals.Add(Vector3.up);
		normals[index] = localNormal;
	}

	/// <summary>Reverse the dot order in place: the path keeps its shape and runs the other way.
	/// Every per-dot list flips, in and out handles swap, and the text window [s, e] becomes
	/// [1 - e, 1 - s].</summary>
	public void Reverse()
	{
		Pad();
		points.Reverse();
		normals.Reverse();
		handled.Reverse();
		handleIn.Reverse();
		handleOut.Reverse();
		broken.Reverse();
		// In/out handles swap roles once the order is reversed.
		(handleIn, handleOut) = (handleOut, handleIn);
		float s = spanStart, e = spanEnd;
		// Example: window [0.2, 0.7] becomes [0.3, 0.8].
		spanStart = Mathf.Max(0f, 1f - e);
		spanEnd = 1f - s;
	}

	public TextPathData Clone()
	{
		// Deep copy of the editable state; runtime fields (layerHandle, revisions, uid) are not copied.
		return new TextPathData
		{
			points = new List<Vector3>(points),
			normals = new List<Vector3>(normals),
			handled = new List<bool>(handled),
			handleIn = new List<Vector3>(handleIn),
			handleOut = new List<Vector3>(handleOut),
			broken = new List<bool>(broken),
			text = text,
			fontName = fontName,
			color = color,
			height = height,
			spanStart = spanStart,
			spanEnd = spanEnd,
			stretch = stretch,
			spacing = spacing,
			offset = offset,
			align = align,
			lineSpacing = lineSpacing,
			symmetry = symmetry,
			layerName = layerName,
		};
	}

	/// <summary>Overwrite this attachment's editable state with copies of <paramref name="s"/>'s;
	/// runtime fields are kept.</summary>
	public void CopyFrom(TextPathData s)
	{
		// Copying from itself is skipped; the lists would come out unchanged in any case.
		if (s == null || ReferenceEquals(s, this)) return;
		points = new List<Vector3>(s.points);
		normals = new List<Vector3>(s.normals);
		handled = new List<bool>(s.handled);
		handleIn = new List<Vector3>(s.handleIn);
		handleOut = new List<Vector3>(s.handleOut);
		broken = new List<bool>(s.broken);
		text = s.text;
		fontName = s.fontName;
		color = s.color;
		height = s.height;
		spanStart = s.spanStart;
		spanEnd = s.spanEnd;
		stretch = s.stretch;
		spacing = s.spacing;
		offset = s.offset;
		align = s.align;
		lineSpacing = s.lineSpacing;
		symmetry = s.symmetry;
		layerName = s.layerName;
	}

	public string Label()
	{
		// Newlines become spaces and long text is cut to 18 characters.
		string t = string.IsNullOrEmpty(text) ? "(empty)" : text.Replace('\n', ' ').Trim();
		if (t.Length == 0) t = "(empty)";
		if (t.Length > 18) t = t.Substring(0, 18) + "...";
		return t;
	}
}
