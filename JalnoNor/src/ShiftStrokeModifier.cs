using UnityEngine;

/// <summary>
/// Shift-key stroke helpers shared by the paint tools.
///
///   Axis lock (StrokeAxisConstraint). A stroke started with Shift held follows whichever
///   way it was pushed first, horizontally or vertically, and ignores the other axis
///   until the stroke ends.
///
///   Connect-to-last. When a stroke ends its last painted point is recorded. A press with
///   Shift held then connects the new stroke from that point. Switching tools clears it.
///
/// The depth lock, if assigned, is armed at every stroke start (told whether the stroke
/// connected) and ended with every stroke.
/// </summary>
public class ShiftStrokeModifier : MonoBehaviour
{
    /// <summary>
    /// The last instance to wake wins; earlier ones stay in the scene but are no longer reachable
    /// through Instance.
    /// </summary>
    public static ShiftStrokeModifier Instance;

    public bool featureEnabled = true;

    public StrokeAxisConstraint constraint = new StrokeAxisConstraint();

    public StrokeDepthLock depthLock;

    [HideInInspector]
    public string anchorTool = "";   // the tool the recorded end point belongs to

    public bool hasAnchor;           // the end of the last stroke is recorded
    public Vector2 anchor;

    string currentTool = "";
    int connectFrame = -1;           // the frame a press last connected from the anchor

    void Awake()
    {
        Instance = this;
    }

    public bool ShiftHeld()
    {
        return PointerInput.ShiftHeld();
    }

    /// <summary>Switching tools drops the recorded end point and any stroke in progress.</summary>
    public void SetTool(string toolId)
    {
        // Re-selecting the same tool keeps the anchor, so only a real change drops it.
        if (toolId == currentTool) return;

        // A null tool id is stored as empty so it compares equal to the initial tool.
        currentTool = toolId == null ? "" : toolId;
        ClearAnchor();
        constraint.Release();
        if (depthLock != null) depthLock.EndStroke();
    }

    public void ClearAnchor()
    {
        hasAnchor = false;
        anchorTool = "";
    }

    /// <summary>
    /// Call at the press. Returns true when the new stroke should start from the last
    /// stroke's end point, which is handed out in from.
    /// </summary>
    public bool TakeConnectAnchor(out Vector2 from)
    {
        from = anchor;
        bool connect = featureEnabled && hasAnchor && ShiftHeld();
        // Recording the frame lets BeginStroke, called in the same frame, tell the depth lock this
        // stroke connected.
        if (connect) connectFrame = Time.frameCount;
        return connect;
    }

    public void BeginStroke(Vector2 pressScreen)
    {
        // Without Shift the lock is released, so one stroke's axis never carries into the next.
        if (featureEnabled && ShiftHeld()) constraint.Begin(pressScreen);
        else constraint.Release();

        // TakeConnectAnchor must be called before this in the same frame, or the stroke is armed
        // as unconnected.
        if (depthLock != null) depthLock.ArmStroke(connectFrame == Time.frameCount);
    }

    public Vector2 Constrain(Vector2 screenPos)
    {
        return constraint.Apply(screenPos);
    }

    public void NoteStrokeEnd(Vector2 lastPaintedScreen)
    {
        // Recorded whether or not Shift was held, so any stroke can be the start point of the next
        // connected one.
        anchor = lastPaintedScreen;
        anchorTool = currentTool;
        hasAnchor = true;
        constraint.Release();
        if (depthLock != null) depthLock.EndStroke();
    }

    public void CancelStroke()
    {
        constraint.Release();
        if (depthLock != null) depthLock.EndStroke();
    }
}
