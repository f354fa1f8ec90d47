using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// LEVEL MODEL tool: click 3 points on the model that should all lie on the floor - the model's own mesh
/// gets raycast-picked. The 3 points make a plane. A second stage then lets you pick the side of it:
/// a yellow arrow (with a "Down" label) stands from the plane along its normal and the pointer picks
/// whichever end it is closer to - the arrow points DOWN at the floor. Enter keeps the arrow as it is.
/// Apply: rotate the model about the plane centroid so the up side points up - "Plane On Floor" ON puts
/// the picked plane on y = 0 (bumps, scan noise below stay below); OFF puts the model's lowest point on
/// the floor instead. Options (bar, remembered): Plane On Floor (default ON); Center (default ON - move back
/// over the grid centre after levelling instead of staying turned about the points); Edge 1-2 On X (default
/// OFF - also turn the model about up so the 1-2 line runs along world X).
/// Flip turns the model 180 degrees upside down and sets it back on the floor.
/// Edits ride MeshOrientationController (Ctrl+Z). The tool is inert while the tools are dormant.
/// </summary>
public class LevelModelTool : MonoBehaviour
{
    public AppManager appManager;
    public Camera viewCamera;
    public OrbitCamera orbitCamera;
    public PaintInputBlocker paintInputBlocker;
    public UnityEngine.UIElements.UIDocument uiDocument;
    public StatusBarController statusBar;
    public MeshOrientationController meshOrientation;
    public LevelModelOptionBar optionBar;

    public ThreePointPick pick;              // the 3-point pick on the model mesh
    public bool planeOnFloor = true;         // remembered (PrefPlane)
    public bool centerModel = true;          // remembered (PrefCenter)
    public bool edgeOnX;                     // remembered (PrefEdge)
    public Color pickColor = new Color(0.3f, 0.85f, 1f, 1f);
    public float arrowShare = 0.25f;         // arrow length = this share of the model's diagonal
    public float minArrowPx = 12f;           // don't make up the side from a near head-on view

    public const string PrefPlane = "smp.levelmodel.plane";
    public const string PrefCenter = "smp.levelmodel.center";
    public const string PrefEdge = "smp.levelmodel.edgex";

    public bool active;
    public bool choosingUp;
    public Vector3 planeCenter;
    public Vector3 planeNormal = Vector3.up; // valid while choosingUp
    public float upSide = 1f;                // which end of that normal is up
    public float modelSide = 1f;             // which end the model sits on - the auto-picked start
    public string lastReport = "";
    public int runs;

    void Awake()
    {
        // A missing key falls back to the default: ON for plane and centre, OFF for edge.
        planeOnFloor = PlayerPrefs.GetInt(PrefPlane, 1) == 1;
        centerModel = PlayerPrefs.GetInt(PrefCenter, 1) == 1;
        edgeOnX = PlayerPrefs.GetInt(PrefEdge, 0) == 1;
    }

    public void SetActive(bool on)
    {
        // Repeat calls are ignored so the picked points survive a redundant switch-on.
        if (active == on) return;
        active = on;
        if (paintInputBlocker != null) paintInputBlocker.levelModelActive = on;
        if (optionBar != null) optionBar.SetVisible(on);
        // Switching either way drops half-done points and leaves the side stage.
        ResetPick();
        if (on) Say("Level: click 3 points that should lie on the floor, then click the side that is up. Esc starts over, Backspace takes back a point.");
    }

    public void SetPlaneOnFloor(bool on) { planeOnFloor = on; PlayerPrefs.SetInt(PrefPlane, on ? 1 : 0); }
    public void SetCenterModel(bool on) { centerModel = on; PlayerPrefs.SetInt(PrefCenter, on ? 1 : 0); }
    public void SetEdgeOnX(bool on) { edgeOnX = on; PlayerPrefs.SetInt(PrefEdge, on ? 1 : 0); }

    public void ResetPick()
    {
        choosingUp = false;
        if (pick != null) pick.Clear();
    }

    public GameObject CurrentModel()
    {
        return appManager != null && appManager.modelImporter != null ? appManager.modelImporter.currentModel : null;
    }

    bool Ready()
    {
        return appManager != null && appManager.currentState == AppManager.AppState.Painting && CurrentModel() != null;
    }

    void Update()
    {
        if (!active || pick == null) return;
        // While dormant the pick is kept but hidden, so work resumes once the tools wake.
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant)
        {
            if (pick.overlay != null) pick.overlay.Hide();
            return;
        }
        if (!Ready())
        {
            // Leaving painting or losing the model drops the points, which belonged to that model.
            ResetPick();
            return;
        }
        // Keys typed into a text field must not drop or apply the pick.
        bool textFocus = orbitCamera != null && orbitCamera.keyboardNav != null && orbitCamera.keyboardNav.IsTextInputFocused();
        var kb = Keyboard.current;
        if (kb != null && !textFocus)
        {
            if (kb.escapeKey.wasPressedThisFrame && pick.Count > 0)
            {
                ResetPick();
                Say("Level: points dropped - click 3 points on the floor plane.");
                return;
            }
            if (kb.backspaceKey.wasPressedThisFrame && pick.Count > 0)
            {
                pick.RemoveLast();
                // Taking back a point always returns to the point stage, since the plane no longer
                // has 3 points.
                choosingUp = false;
                Say("Level: point " + (pick.Count + 1) + " taken back.");
            }
            if (choosingUp && (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame))
            {
                Apply();
                return;
            }
        }

        if (!PointerInput.HasDevice()) return;
        Vector2 screenPos = PointerInput.Position();
        pick.UpdateHover(screenPos);

        if (choosingUp) UpdateUpSide(screenPos);
        DrawPick();

        if (!PointerInput.WasPressedThisFrame()) return;
        // Clicks on the UI do not count as picks or as the side choice.
        if (pick.PointerBlocked(screenPos)) return;
        if (choosingUp)
        {
            Apply();
            return;
        }

        RaycastHit hit;
        if (!pick.Raycast(screenPos, out hit)) return;
        pick.Add(hit.point, hit.normal, hit.collider != null ? hit.collider.transform : null);
        if (!pick.Full)
        {
            Say("Level: point " + pick.Count + " of 3.");
            return;
        }
        Vector3 normal;
        // Three points in a line give no plane; only the third is dropped so the user can click
        // again.
        if (!PlaneFromPoints.TryNormal(pick.points[0], pick.points[1], pick.points[2], out normal))
        {
            pick.RemoveLast();
            Say("Level: those 3 points are in a line - pick the third one off the line.");
            return;
        }
        planeCenter = PlaneFromPoints.Centroid(pick.points[0], pick.points[1], pick.points[2]);
        planeNormal = normal;
        // Start with up on the side of the plane the model's bounds centre lies on, so the down arrow points away from the model.
        Bounds mb;
        // Without bounds, or with the centre exactly on the plane, it falls back to the +normal
        // side.
        modelSide = ModelBounds(out mb) && Vector3.Dot(mb.center - planeCenter, normal) < 0f ? -1f : 1f;
        upSide = modelSide;
        choosingUp = true;
        Say("Level: move the pointer to the side that should be DOWN (the yellow Down arrow points to the floor) and click. Enter takes the arrow as it is.");
    }

    // The yellow arrow length, world units.
    float ArrowLength()
    {
        Bounds mb;
        // The floor keeps the arrow from collapsing when the bounds are empty, so the screen
        // projection stays usable.
        return Mathf.Max((ModelBounds(out mb) ? mb.size.magnitude : 1f) * arrowShare, 0.0001f);
    }

    // Pointer towards the +normal end makes that end the down side, otherwise the other end.
    void UpdateUpSide(Vector2 screenPos)
    {
        Camera cam = pick.Cam();
        if (cam == null) return;
        Vector3 foot = cam.WorldToScreenPoint(planeCenter);
        Vector3 head = cam.WorldToScreenPoint(planeCenter + planeNormal * ArrowLength());
        Vector2 seg = new Vector2(head.x - foot.x, head.y - foot.y);
        // A z at or below zero means an end is behind the camera; an arrow shorter than minArrowPx
        // on screen cannot be aimed at.
        if (foot.z <= 0f || head.z <= 0f || seg.magnitude < minArrowPx)
        {
            upSide = modelSide; // edge-on view - the arrow would be invisible / unpickable
            return;
        }
        Vector2 toPointer = screenPos - new Vector2(foot.x, foot.y);
        // Inside a 6 px dead zone the sign of the dot product would jitter, so the last answer
        // stays.
        if (toPointer.magnitude < 6f) return; // pointer on the centre keeps the last answer
        // Pointer on the +normal side makes +normal the down side, so up is -normal (upSide -1).
        upSide = Vector2.Dot(toPointer, seg) >= 0f ? -1f : 1f;
    }

    // How the pick looks: the picked points while picking; plus the yellow "Down" arrow while choosing the side.
    void DrawPick()
    {
        if (choosingUp)
        {
            // Up is planeNormal * upSide, so the arrow is drawn the opposite way, toward the
            // floor.
            Vector3 down = planeCenter - planeNormal * upSide * ArrowLength();
            if (pick.overlay != null) pick.overlay.arrowLabel = "Down"; // the yellow arrow points at the floor
            pick.Draw(pickColor, true, planeCenter, down);
            return;
        }
        pick.Draw(pickColor, false, Vector3.zero, Vector3.zero);
    }

    // Stage 2 fire: level with the chosen up side. False (points kept) if there is nothing to level.
    public bool Apply()
    {
        if (CurrentModel() == null || pick == null || pick.Count < 3) return false;
        // Apply uses the current side without redoing the bounds check; Enter and click both end
        // here.
        Vector3 up = planeNormal * upSide;
        bool ok = LevelOnPlane(pick.points[0], pick.points[1], pick.points[2], up);
        // Points are dropped whether levelling worked or not.
        ResetPick();
        return ok;
    }

    // Turn the model about the plane centroid so `up` points up, then settle it per the options:
    //  - centerModel: move the whole model back over the grid centre (X / Z), sitting it on the floor.
    //  - else !planeOnFloor: put the model's lowest point on the floor (y = 0).
    //  - planeOnFloor: then shift it so the picked plane itself is the floor (y = 0), so bumps / scan noise
    //    under the plane stay underneath.
    // edgeOnX: a further turn about up so the picked edge runs along world X.
    // One undo step. Log line "[LevelModel] ...".
    public bool LevelOnPlane(Vector3 a, Vector3 b, Vector3 c, Vector3 up)
    {
        GameObject model = CurrentModel();
        // A zero-length up has no direction to level to, so nothing is recorded or moved.
        if (model == null || up.sqrMagnitude < 1e-12f) return false;
        if (meshOrientation == null && appManager != null) meshOrientation = appManager.meshOrientation;
        // The undo snapshot must be taken before any transform change so one Ctrl+Z restores the
        // whole edit.
        if (meshOrientation != null) meshOrientation.RecordBeforeChange();

        Vector3 centroid = PlaneFromPoints.Centroid(a, b, c);
        // Kept in model space so the plane height can be read again after later moves by the
        // grounding calls.
        Vector3 centroidLocal = model.transform.InverseTransformPoint(centroid); // a model-space point on the plane
        Quaternion rot = PlaneFromPoints.LevelRotation(up, b - a, edgeOnX);
        float tilt = Vector3.Angle(up.normalized, Vector3.up);
        Transform tr = model.transform;
        // Rotating position about the centroid and applying the same turn to rotation spins the
        // model in place around the picked plane.
        tr.position = centroid + rot * (tr.position - centroid);
        tr.rotation = rot * tr.rotation;

        // With centre on, grounding happens here as well; the plane step below then overrides the
        // height when planeOnFloor is set.
        if (centerModel && appManager != null) appManager.GroundAndCenterCurrentModel(); // floor + grid centre
        else if (!planeOnFloor && appManager != null) appManager.RestCurrentModelOnGround(); // floor only
        if (planeOnFloor)
        {
            Vector3 p = tr.position;
            // Lowers the model by the plane's world height, e.g. plane at y 0.3 drops the model by
            // 0.3, so scan noise below goes under y = 0.
            p.y -= tr.TransformPoint(centroidLocal).y; // the picked plane onto y = 0
            tr.position = p;
        }
        // Reframing comes last so the camera sees the final pose.
        if (appManager != null) appManager.ReframeCurrentModel();
        runs++;
        lastReport = "tilt=" + tilt.ToString("F2") + " planeOnFloor=" + planeOnFloor + " center=" + centerModel
                   + " edgeOnX=" + edgeOnX + " planeY=" + tr.TransformPoint(centroidLocal).y.ToString("G4")
                   + " pos=" + tr.position.ToString("F3") + " rot=" + tr.rotation.eulerAngles.ToString("F2");
        Debug.Log("[LevelModel] " + lastReport);
        Say("Level: model turned " + tilt.ToString("F1") + " deg and set " + (planeOnFloor ? "with the picked plane on the floor" : "on its lowest point") + (edgeOnX ? ", edge 1-2 along X" : "") + ". Ctrl+Z undoes it.");
        return true;
    }

    // Flip tool: turn the model upside down (180 about world X through its bounds centre) and set
    // it back on the floor - centred when "Center" is ON, otherwise just grounded. One undo step.
    public void Flip()
    {
        GameObject model = CurrentModel();
        if (model == null) return;
        if (meshOrientation == null && appManager != null) meshOrientation = appManager.meshOrientation;
        if (meshOrientation != null) meshOrientation.RecordBeforeChange();
        Bounds mb;
        // Without renderer bounds the flip turns about the model's pivot.
        Vector3 center = ModelBounds(out mb) ? mb.center : model.transform.position;
        Quaternion flipRot = Quaternion.AngleAxis(180f, Vector3.right);
        Transform tr = model.transform;
        tr.position = center + flipRot * (tr.position - center);
        tr.rotation = flipRot * tr.rotation;
        if (appManager != null)
        {
            if (centerModel) appManager.GroundAndCenterCurrentModel();
            else appManager.RestCurrentModelOnGround();
            appManager.ReframeCurrentModel();
        }
        // Points picked before the flip no longer sit on the model.
        ResetPick(); // any picked points were on the old orientation
        Debug.Log("[LevelModel] flip rot=" + tr.rotation.eulerAngles.ToString("F2"));
        Say("Level: flipped upside down. Ctrl+Z undoes it.");
    }

    // World bounds across the model's renderers; renderers whose mesh has no triangles
    // (MeshBakeRasterizer.MeshHasTriangles) are skipped.
    public bool ModelBounds(out Bounds bounds)
    {
        bounds = new Bounds();
        GameObject model = CurrentModel();
        if (model == null) return false;
        // Tracks whether any renderer counted yet; the first one seeds the bounds so the origin is
        // not pulled in.
        bool first = false;
        Renderer[] renderers = model.GetComponentsInChildren<Renderer>();
        for (int i = 0; i < renderers.Length; i++)
        {
            Mesh mesh = null;
            MeshFilter mf = renderers[i].GetComponent<MeshFilter>();
            if (mf != null) mesh = mf.sharedMesh;
            if (mesh == null)
            {
                // Skinned renderers have no MeshFilter, so their mesh is read from the renderer.
                SkinnedMeshRenderer smr = renderers[i] as SkinnedMeshRenderer;
                if (smr != null) mesh = smr.sharedMesh;
            }
            if (!MeshBakeRasterizer.MeshHasTriangles(mesh)) continue;
            if (!first) { bounds = renderers[i].bounds; first = true; }
            else bounds.Encapsulate(renderers[i].bounds);
        }
        // False when no renderer has triangles; bounds are then left empty.
        return first;
    }

    void Say(string msg)
    {
        if (statusBar != null) statusBar.SetStatus(msg);
    }
}
