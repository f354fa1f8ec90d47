using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// The bezier handle tips over the selected attachment's dots: picking a tip, dragging it on the
/// dot's surface plane (the opposite tip mirrors unless the dot is broken), Ctrl+drag to break the
/// pair, and H to turn a dot's handles on or off.
/// </summary>
public class TextPathHandles : MonoBehaviour
{
	public TextPathTool tool;
	/// <summary>0 = incoming tip (handleIn), 1 = outgoing tip (handleOut).</summary>
	public int dragSide;
	public float tipPickPixels = 9f;

	public int dragDot = -1;

	/// <summary>A dot shows its handle tips when it carries handles and the tool is not placing dots.</summary>
	public bool ShowsTangents(int i)
	{
		var d = tool != null ? tool.selected : null;
		if (d == null || tool.placing || i < 0 || i >= d.Count) return false;
		return d.HasHandles(i);
	}

	/// <summary>The selected dot carries handles.</summary>
	public bool SelectedDotHasHandles() =>
		tool != null && tool.selected != null && tool.selectedDot >= 0 && tool.selected.HasHandles(tool.selectedDot);

	/// <summary>Nearest visible tip within reach, plus its screen distance.</summary>
	public bool PickTip(Camera cam, Transform root, Vector2 pos, out int dot, out int side, out float dist)
	{
		dot = -1; side = 0; dist = float.MaxValue;
		var d = tool != null ? tool.selected : null;
		if (cam == null || root == null || d == null || tool.placing) return false;
		// Starts at the pick radius, so only tips within tipPickPixels are ever accepted.
		float best = tipPickPixels;
		for (int i = 0; i < d.Count; i++)
		{
			if (!ShowsTangents(i)) continue;
			if (!tool.DotVisible(cam, root, d, i)) continue;
			TextPathCurve.AutoHandles(d, root, i, out Vector3 tIn, out Vector3 tOut, out bool hIn, out bool hOut);
			for (int pass = 0; pass < 2; pass++)
			{
				if (pass == 0 ? !hIn : !hOut) continue;
				Vector3 sp = cam.WorldToScreenPoint(pass == 0 ? tIn : tOut);
				// A tip behind the camera has z <= 0 and its projected x and y are meaningless.
				if (sp.z <= 0f) continue;
				float dd = (new Vector2(sp.x, sp.y) - pos).magnitude;
				if (dd < best) { best = dd; dot = i; side = pass; }
			}
		}
		// dist stays at MaxValue when nothing is picked.
		if (dot >= 0) dist = best;
		return dot >= 0;
	}

	/// <summary>Screen distance to the nearest visible dot on the path, or float.MaxValue when none.</summary>
	public float DotDistance(Camera cam, Transform root, TextPathData d, Vector2 pos)
	{
		float best = float.MaxValue;
		if (d == null || cam == null) return best;
		for (int i = 0; i < d.Count; i++)
		{
			Vector3 sp = cam.WorldToScreenPoint(NotesProjection.ModelLocalToWorld(root, d.points[i]));
			if (sp.z <= 0f) continue;
			float dd = (new Vector2(sp.x, sp.y) - pos).magnitude;
			if (dd < best && tool.DotVisible(cam, root, d, i)) best = dd;
		}
		return best;
	}

	/// <summary>Press at a pointer: start a handle drag when a tip is hit.</summary>
	public bool TryPress(Camera cam, Transform root, Vector2 pos)
	{
		var d = tool != null ? tool.selected : null;
		if (d == null) return false;
		if (!PickTip(cam, root, pos, out int dot, out int side, out float dist)) return false;
		// When a dot is at least as close as the tip, the press belongs to the dot.
		if (dist >= DotDistance(cam, root, d, pos)) return false;
		BeginDrag(root, dot, side);
		return true;
	}

	/// <summary>Store a handleless dot's derived tangents as explicit handles.  An end dot's missing
	/// side mirrors its existing one.</summary>
	public void SeedHandles(Transform root, int i)
	{
		var d = tool != null ? tool.selected : null;
		if (d == null || root == null || i < 0 || i >= d.Count || d.HasHandles(i)) return;
		Vector3 tIn, tOut;
		bool hIn, hOut;
		TextPathCurve.AutoHandles(d, root, i, out tIn, out tOut, out hIn, out hOut);
		Vector3 a = d.points[i];
		Vector3 inL = hIn ? NotesProjection.WorldToModelLocal(root, tIn) - a : Vector3.zero;
		Vector3 outL = hOut ? NotesProjection.WorldToModelLocal(root, tOut) - a : Vector3.zero;
		// End dots derive only one side; the other side is mirrored so the pair stays opposite.
		if (!hIn) inL = -outL;
		if (!hOut) outL = -inL;
		d.SetHandles(i, inL, outL);
	}

	/// <summary>Begin a handle drag; Ctrl on a middle dot breaks its pair.</summary>
	public void BeginDrag(Transform root, int dot, int side)
	{
		var d = tool.selected;
		// Seeding must come before the drag so Drag finds explicit handles and does not overwrite
		// zeros.
		SeedHandles(root, dot);
		tool.dragKind = TextPathTool.DragTangent;
		dragDot = dot;
		dragSide = side;
		tool.selectedDot = dot;
		var kb = Keyboard.current;
		bool endDot = dot == 0 || dot == d.Count - 1;
		// An end dot draws only one tip (AutoHandles sets one side false), so breaking it changes
		// nothing.
		if (kb != null && kb.ctrlKey.isPressed && endDot)
		{
			tool.Say("Text Path: an end dot has only one handle, so Ctrl changes nothing here. " +
				"Ctrl+drag a handle on a dot in the middle of the path to bend each side on its own.");
		}
		else if (kb != null && kb.ctrlKey.isPressed && !d.IsBroken(dot))
		{
			d.SetBroken(dot, true);
			tool.Say("Text Path: handles broken - each one moves on its own now. H twice ties them back (off, then on).");
		}
		tool.MarkEdited(d);
		if (tool.optionBar != null) tool.optionBar.SyncFromTool();
	}

	/// <summary>Drag a handle to the pointer, projected onto the plane through the dot along its surface
	/// normal (or facing the camera when the view is nearly edge-on to that plane).</summary>
	public void Drag(Camera cam, Transform root, Vector2 pos)
	{
		var d = tool != null ? tool.selected : null;
		if (d == null || dragDot < 0 || dragDot >= d.Count || cam == null || root == null) return;
		int i = dragDot;
		d.Pad();
		Vector3 dotWorld = NotesProjection.ModelLocalToWorld(root, d.points[i]);
		Vector3 nL = root.TransformDirection(i < d.normals.Count ? d.normals[i] : Vector3.up);
		Vector3 n = nL.sqrMagnitude > 1e-12f ? nL.normalized : -cam.transform.forward;
		Ray ray = cam.ScreenPointToRay(pos);
		Plane plane = new Plane(n, dotWorld);
		// Within about 81 degrees of edge-on, plane hits fly off to large distances, so the
		// camera-facing plane is used.
		if (Mathf.Abs(Vector3.Dot(ray.direction.normalized, n)) < 0.15f)
			plane = new Plane(-cam.transform.forward, dotWorld);
		if (!plane.Raycast(ray, out float hit)) return;
		Vector3 local = NotesProjection.WorldToModelLocal(root, ray.GetPoint(hit)) - d.points[i];
		// Reject tips exactly on the dot.
		if (local.sqrMagnitude < 1e-12f) return;
		Vector3 tIn = d.handleIn[i], tOut = d.handleOut[i];
		if (dragSide == 0) tIn = local; else tOut = local;
		// An unbroken dot keeps its handles opposite: the other tip keeps its length and points
		// the opposite way from the dragged one.
		if (!d.IsBroken(i))
		{
			Vector3 kept = dragSide == 0 ? d.handleOut[i] : d.handleIn[i];
			// If the kept handle is zero length, it takes the dragged handle's length so both tips
			// stay usable.
			float mag = kept.magnitude > 1e-6f ? kept.magnitude : local.magnitude;
			Vector3 flipped = -local.normalized * mag;
			if (dragSide == 0) tOut = flipped; else tIn = flipped;
		}
		d.SetHandles(i, tIn, tOut);
		tool.MarkEdited(d);
	}

	public void EndDrag() => dragDot = -1;

	/// <summary>H / the Handles checkbox: the selected dot's handles on/off, seeded from the derived
	/// tangents when turned on.</summary>
	public void Toggle()
	{
		var d = tool != null ? tool.selected : null;
		// Also covers a missing tool: tool.Say is guarded while the null tool.selected
		// short-circuits first.
		if (d == null || tool.selectedDot < 0)
		{
			if (tool != null) tool.Say("Text Path: click a dot on the selected path first, then H (or Handles) shows its bezier handles.");
			return;
		}
		int i = tool.selectedDot;
		if (d.HasHandles(i))
		{
			d.ClearHandles(i);
			tool.Say("Text Path: handles hidden - the path flows through this dot automatically again. H shows them.");
		}
		else
		{
			// Seeding turns handles on with the current derived tangents, so the curve shape does
			// not jump.
			SeedHandles(tool.ModelRoot(), i);
			tool.Say("Text Path: bezier handles on. Drag a handle tip to bend the curve; Ctrl+drag breaks the pair.");
		}
		tool.MarkEdited(d);
		if (tool.optionBar != null) tool.optionBar.SyncFromTool();
	}
}
