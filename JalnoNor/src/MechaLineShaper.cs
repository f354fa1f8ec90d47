using UnityEngine;

/// <summary>
/// The Mecha Line line-shape tools, kept apart from <see cref="MechaLineTool"/>. These are plain line
/// operations on a ribbon path - leveling and straightening - and own nothing of the tool's state:
/// they read what they need through the tool and write back the same things it does.
/// </summary>
public class MechaLineShaper : MonoBehaviour
{
    public MechaLineTool tool;

    //the result counters (straighten on skin / floated, level runs)
    public int straightens;
    public int levels;
    public int lastOnSkin;
    public int lastFloated;
    public Vector3 lastPlaneNormal;

    /// <summary>Level button: level the picked line through the ribbon tool, then re-fit it if it is
    /// a Mecha Line.</summary>
    public void Level()
    {
        RibbonPathData p = Picked("Level");
        if (p == null || tool.ribbonTool == null) return;
        tool.ribbonTool.selected = p;
        tool.ribbonTool.LevelSelected();
        // Clearing the pending flag before Convert stops a queued regeneration from running again
        // over the re-fitted line.
        tool.regenPending = false;
        if (MechaLineTool.IsMechaLine(p)) tool.Convert(p, tool.targetSeed, false);
        levels++;
        tool.Say("Mecha Line: leveled - every dot at one height, lines re-fitted. Ctrl+Z undoes it.");
    }

    /// <summary>Straighten between the first and last dot: every dot in between is placed evenly
    /// between them and cast onto the model's skin along one plane normal. A dot that misses the
    /// model keeps its straight position and is marked floating (reported).</summary>
    public void Straighten()
    {
        RibbonPathData p = Picked("Straighten");
        if (p == null) return;
        // A closed loop is rejected before any point is read.
        if (p.closed) { tool.Say("Mecha Line: a closed loop has no first and last dot to straighten between."); return; }
        int count = p.Count;
        Transform model = tool.ModelRoot();
        if (model == null) return;
        // Endpoints stay put, so at least three dots are needed for anything to move.
        if (count < 3) { tool.Say("Mecha Line: Straighten needs a dot between the first and the last (a two-dot line is already straight)."); return; }
        //the spine the dots are spaced along - the very first point to the very last point of the line
        Vector3 a = NotesProjection.ModelLocalToWorld(model, p.points[0]);
        Vector3 b = NotesProjection.ModelLocalToWorld(model, p.points[count - 1]);
        Vector3 axis = b - a;
        // Endpoints closer than 1e-6 apart give no usable direction; the line is left untouched.
        if (axis.sqrMagnitude < 1e-12f) { tool.Say("Mecha Line: the first and last dots are on top of each other."); return; }
        Vector3 u = axis.normalized;
        //the one direction the whole line is cast along: the line's summed normals, made square to the
        //line; the camera view breaks a tie
        Vector3 v = Vector3.zero;
        for (int i = 0; i < count; i++)
        {
            Vector3 nn = i < p.normals.Count ? p.normals[i] : Vector3.up;
            Vector3 wn = model.TransformDirection(nn);
            if (wn.sqrMagnitude > 1e-12f) v += wn.normalized;
        }
        // Removing the part of the summed normals along the line leaves the direction across it;
        // normals that cancel or lie along the line send this to the camera fallback.
        Vector3 across = v - u * Vector3.Dot(v, u);
        if (across.sqrMagnitude < 1e-8f)
        {
            Camera cam = tool.ResolveCamera();
            Vector3 view = cam != null ? -cam.transform.forward : Vector3.up;
            across = view - u * Vector3.Dot(view, u);
            // When the view also runs along the line, any vector square to it is used so that
            // across is never zero.
            if (across.sqrMagnitude < 1e-8f) across = Vector3.Cross(u, Vector3.right);  //view along the line
        }
        across.Normalize();
        lastPlaneNormal = Vector3.Cross(u, across).normalized;
        int mask = OrientationGizmo.PaintRaycastMask();
        // Rays start 1.5 model sizes out and travel 3, so they span the whole model from one side
        // to the other; the 0.001 floor keeps the ray length above zero for a model of no size.
        float reach = Mathf.Max(0.001f, HairFlowSnapshot.ModelSize(model) * 1.5f);
        int onSkin = 0, floated = 0;
        for (int k = 1; k < count - 1; k++)
        {
            // Dot k sits at k/(count-1) of the way: with five dots, dots 1 to 3 land at 0.25, 0.5
            // and 0.75.
            Vector3 w = Vector3.Lerp(a, b, (float)k / (count - 1));
            RaycastHit[] hits = Physics.RaycastAll(w + across * reach, -across, reach * 2f, mask);
            bool found = false;
            float best = float.MaxValue;
            Vector3 bestP = w, bestN = across;
            for (int h = 0; hits != null && h < hits.Length; h++)
            {
                // Back faces are skipped so that the ray lands on the near skin and not on the
                // inside of the far wall.
                if (Vector3.Dot(hits[h].normal, across) <= 0f) continue;  //only faces turned toward the cast
                if (hits[h].distance < best) { best = hits[h].distance; bestP = hits[h].point; bestN = hits[h].normal; found = true; }
            }
            // Handles are cleared so the curve between the evenly spaced dots runs straight and is
            // not bent by old tangents.
            if (p.HasHandles(k)) p.ClearHandles(k);
            if (found) { p.SetPoint(k, NotesProjection.WorldToModelLocal(model, bestP), model.InverseTransformDirection(bestN).normalized, false); onSkin++; }
            else { p.SetPoint(k, NotesProjection.WorldToModelLocal(model, w), model.InverseTransformDirection(across).normalized, true); floated++; }
        }
        // The end dots keep their positions but lose their handles too, so the first and last
        // spans are also straight.
        if (p.HasHandles(0)) p.ClearHandles(0);
        if (p.HasHandles(count - 1)) p.ClearHandles(count - 1);
        lastOnSkin = onSkin;
        lastFloated = floated;
        // The store is told of the change before Convert rebuilds the Mecha Line from the edited
        // dots.
        if (tool.store != null) tool.store.Changed(p);
        tool.regenPending = false;
        if (MechaLineTool.IsMechaLine(p)) tool.Convert(p, tool.targetSeed, false);
        straightens++;
        tool.Say("Mecha Line: straightened - " + (count - 2) + " dots spaced evenly from the first to the last on one plane" + (floated > 0 ? " (" + floated + " missed the model and float)" : "") + ". Ctrl+Z undoes it.");
    }

    private RibbonPathData Picked(string what)
    {
        RibbonPathData p = tool != null ? tool.target : null;
        if (p == null || tool.store == null || !tool.store.items.Contains(p))
        {
            if (tool != null) tool.Say("Mecha Line: pick a line first, then " + what + ".");
            return null;
        }
        return p;
    }
}
