/*
 * Builds one log line per Trim Sheet press that records every gate between the click and an
 * action, and returns the first gate that refused as the reason. A second line is written at each
 * stroke end with the hit quad's uvs, the paint counters and the rendered material. OnPress is
 * called with the tool and its returned reason decides whether the press acts. OnStrokeEnd reads
 * lastHitQuad, which only OnPress sets, so it reports the quad hit by the latest press. Both
 * methods keep their last line in a field and log it only while logPresses is true.
 */
using System.Text;
using UnityEngine;
using UnityEngine.UIElements;

// Proves that a Trim Sheet press happened, and says why it was refused.
//
// Every refusal names the gate that refused it, so "nothing happened" is never silence.
// A [TrimSheet] console line is logged for every press and every stroke end:
// changed=True on the stroke line means the stroke changed the paint.

public class TrimSheetDiagnostics : MonoBehaviour
{
    public bool   logPresses = true;
    public int    presses;
    public int    ignoredPresses;
    public string lastReason = "";
    public string lastPressLine = "";
    public string lastStrokeLine = "";
    /// <summary>
    /// -1 means the last press hit no quad or could not raycast at all.
    /// </summary>
    public int    lastHitQuad = -1;

    // Returns the REASON the press does nothing ('' when it will act), and logs either way.
    public string OnPress(TrimSheetTool tool)
    {
        presses++;
        // Stays empty until a gate refuses. Each later gate checks reason == "" before setting it,
        // so the first refusal wins while the line still records the state of every gate.
        string reason = "";
        var line = new StringBuilder();
        line.Append("[TrimSheet] press #").Append(presses);

        var blocker = tool.paintInputBlocker;
        bool dormant = blocker != null && blocker.ToolsDormant;
        bool layer_pick = blocker != null && blocker.LayerPickHeld;
        line.Append(" dormant=").Append(dormant).Append(" layerPick=").Append(layer_pick);
        // Dormant tools are split into two cases: holding Ctrl for the layer picker, or another
        // mode owning the mouse.
        if (dormant && reason == "") reason = layer_pick
            ? "Ctrl is held for the layer picker"
            : "another mode owns the mouse (tools dormant)";

        var app = tool.appManager;
        string state = app != null ? app.currentState.ToString() : "no AppManager";
        line.Append(" state=").Append(state);
        // A missing AppManager is treated the same as a state other than Painting.
        if (app == null || app.currentState != AppManager.AppState.Painting)
        {
            if (reason == "") reason = "the app is not painting yet (state " + state + ")";
        }

        var controller = tool.controller;
        var qm = tool.quadMesh;
        line.Append(" room: loaded=").Append(controller != null && controller.loaded)
            .Append(" ready=").Append(controller != null && controller.roomReady)
            .Append(" attached=").Append(qm != null && qm.IsAttached())
            .Append(" quads=").Append(qm != null ? qm.quads.Count : -1);
        // Only logged, never a refusal: the filter now draws a mesh other than the one the quads
        // were bound to.
        if (qm != null && qm.filter != null && qm.mesh != null && qm.filter.sharedMesh != qm.mesh)
            line.Append(" MESH SWAPPED (filter holds '")
                .Append(qm.filter.sharedMesh != null ? qm.filter.sharedMesh.name : "null").Append("')");
        if (!tool.HasRoom() && reason == "") reason = "no trim room is bound - press New Room";

        var pos = PointerInput.Position();
        var orbit = tool.orbitCamera;
        // The camera counts as busy while it rotates, while it recenters, or while navigation has
        // suppressed painting.
        bool cam_busy = orbit != null && (orbit.isRotating || orbit.isRecentering || orbit.paintSuppressedByNav);
        bool magic    = orbit != null && orbit.IsInMagicArea(pos);
        line.Append(" pos=").Append(pos.x.ToString("0")).Append(",").Append(pos.y.ToString("0"))
            .Append(" camBusy=").Append(cam_busy).Append(" magic=").Append(magic);
        if (cam_busy && reason == "") reason = "the camera is moving";
        if (magic && reason == "") reason = "the press started in the camera's corner area";

        var ui_hit = PickedName(tool, pos);
        line.Append(" overUI=").Append(ui_hit != "" ? ui_hit : "no");
        if (ui_hit != "" && reason == "") reason = "the click landed on UI element '" + ui_hit + "'";

        // Reset before the raycast so that a press which cannot raycast leaves no stale quad for
        // OnStrokeEnd.
        lastHitQuad = -1;
        var cam = tool.viewCamera != null ? tool.viewCamera : Camera.main;
        if (qm != null && qm.IsAttached() && cam != null)
        {
            var hit = qm.Raycast(cam.ScreenPointToRay(pos), out _);
            lastHitQuad = hit != null ? hit.index : -1;
            line.Append(" hitQuad=").Append(lastHitQuad);
            if (hit == null)
            {
                // The quad raycast missed, so a plain physics raycast up to 10000 units names
                // whatever collider is in front, if there is one.
                var anything = Physics.Raycast(cam.ScreenPointToRay(pos), out var rh, 10000f);
                line.Append(" firstCollider=").Append(anything && rh.collider != null ? rh.collider.name : "none");
                if (reason == "") reason = "no room quad under the cursor" +
                    (anything && rh.collider != null ? " ('" + rh.collider.name + "' is in front)" : "");
            }
        }

        line.Append(" piece=").Append(tool.regionId).Append(" mode=").Append(tool.mode == 1 ? "tile" : "stretch");
        line.Append(" -> ").Append(reason == "" ? "ACT" : "IGNORED: " + reason);
        // presses counts every call, and ignoredPresses counts only the refused ones.
        if (reason != "") ignoredPresses++;

        lastReason = reason;
        lastPressLine = line.ToString();
        if (logPresses) Debug.Log(lastPressLine);
        return reason;
    }

    // The stroke's end: the quad's uvs, the paint counters, and what the rendered mesh and its
    // material look like right now.
    public void OnStrokeEnd(TrimSheetTool tool, bool changed)
    {
        var qm = tool.quadMesh;
        var line = new StringBuilder();
        // The stroke number shown is one past tool.strokes.
        line.Append("[TrimSheet] stroke #").Append(tool.strokes + 1)
            .Append(" changed=").Append(changed)
            .Append(" quadsPaintedTotal=").Append(tool.quadsPainted);
        if (qm != null)
        {
            line.Append(" assigned=").Append(CountAssigned(qm))
                .Append(" uvPushes=").Append(qm.uvPushes)
                .Append(" xdpaintRefreshes=").Append(qm.paintRefreshes);
            var rf = qm.filter;
            var rm = rf != null ? rf.sharedMesh : null;
            line.Append(" renderedMeshIsBound=").Append(rm != null && rm == qm.mesh);
            if (rm != null && lastHitQuad >= 0)
            {
                var uvs = rm.uv;
                // Each quad owns four consecutive uvs, so quad 5 reads uvs 20 to 23. This needs u0
                // + 3 to be inside the array.
                int u0 = lastHitQuad * 4;
                line.Append(" quad").Append(lastHitQuad).Append(" uv=");
                if (uvs != null && u0 + 3 < uvs.Length)
                {
                    for (int i = 0; i < 4; i++)
                        line.Append("(").Append(uvs[u0 + i].x.ToString("0.000")).Append(",")
                            .Append(uvs[u0 + i].y.ToString("0.000")).Append(")");
                }
                else line.Append("out of range (").Append(uvs != null ? uvs.Length : 0).Append(" uvs)");
            }
            var mr = rf != null ? rf.GetComponent<MeshRenderer>() : null;
            var mat = mr != null ? mr.sharedMaterial : null;
            // _BaseMap is used when the material has it; otherwise the material's mainTexture is
            // used.
            var tex = mat != null && mat.HasProperty("_BaseMap") ? mat.GetTexture("_BaseMap")
                : mat != null ? mat.mainTexture : null;
            line.Append(" material=").Append(mat != null ? mat.name + "/" + mat.shader.name : "none")
                .Append(" tex=").Append(tex != null ? tex.name + " " + tex.width + "x" + tex.height : "none");
        }
        lastStrokeLine = line.ToString();
        if (logPresses) Debug.Log(lastStrokeLine);
    }

    static int CountAssigned(TrimQuadMesh qm)
    {
        int count = 0;
        // A regionId of 0 counts as no piece assigned.
        for (int i = 0; i < qm.quads.Count; i++) if (qm.quads[i].regionId != 0) count++;
        return count;
    }

    static string PickedName(TrimSheetTool tool, Vector2 screenPos)
    {
        var document = tool.uiDocument;
        if (document == null || document.rootVisualElement == null) return "";
        var panel = document.rootVisualElement.panel;
        if (panel == null) return "";
        // The pointer's y runs from the bottom of the screen and the panel's from the top, so y is
        // flipped. On a 1080-pixel-high screen, y = 100 becomes 980.
        var p = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        var hit = panel.Pick(p);
        if (hit == null) return "";
        // An unnamed element falls back to its type name, so any picked element gives a non-empty
        // result and counts as a UI hit.
        var nm = !string.IsNullOrEmpty(hit.name) ? hit.name : hit.GetType().Name;
        return nm;
    }
}
