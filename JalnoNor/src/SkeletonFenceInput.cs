// Pointer and key handling for drawing and reshaping the Biomech tool's fence.

using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Clicking the model adds a dot; clicking the first dot (or Enter) closes the loop once it has three.
/// On a closed fence a dot can be dragged, a click on an edge inserts a dot there, and a click elsewhere on
/// the model starts a new fence. Delete removes the dot under the pointer, Esc drops an unfinished fence.
/// </summary>
public class SkeletonFenceInput : MonoBehaviour
{
    public SkeletonFence fence;
    public SkeletonTool tool;
    public float dotPickPixels = 10f;
    public float edgePickPixels = 6f;

    public int hotDot = -1;

    private int draggingDot = -1;
    private bool dragMoved;

    public void Cancel()
    {
        draggingDot = -1;
        dragMoved = false;
        hotDot = -1;
    }

    /// <summary>Whether a press here is the fence's to use (on a dot, an edge or the model).</summary>
    public bool ClaimsPress(Camera cam, Vector2 screen)
    {
        if (fence == null || tool == null || cam == null) return false;
        if (DotAt(cam, screen) >= 0) return true;
        return Raycast(cam, screen, out _, out _);
    }

    public void Handle(Camera cam, Vector2 screen, bool blocked)
    {
        if (fence == null || tool == null || cam == null) return;
        if (draggingDot >= 0)
        {
            if (PointerInput.IsPressed())
            {
                if (Raycast(cam, screen, out Vector3 p, out Vector3 n))
                {
                    fence.Move(draggingDot, p, n);
                    dragMoved = true;
                    Changed();
                }
                return;
            }
            bool edited = dragMoved;
            draggingDot = -1;
            dragMoved = false;
            if (edited) tool.FenceEdited();
        }

        hotDot = blocked ? -1 : DotAt(cam, screen);
        if (blocked || !PointerInput.WasPressedThisFrame()) return;

        if (fence.placing && hotDot == 0 && fence.Count >= 3)
        {
            Finish();
            return;
        }
        if (fence.closed && hotDot >= 0)
        {
            draggingDot = hotDot;
            return;
        }
        if (!Raycast(cam, screen, out Vector3 point, out Vector3 normal)) return;
        if (fence.closed)
        {
            int edge = EdgeAt(cam, screen);
            if (edge >= 0)
            {
                fence.Insert(edge + 1, point, normal);
                draggingDot = edge + 1;
                dragMoved = true;
                Changed();
                return;
            }
            fence.Clear();
            tool.StartNewFence();
        }
        fence.Add(point, normal);
        Changed();
        tool.Say("Biomech: " + fence.Count + (fence.Count == 1 ? " dot" : " dots") + " - click the first dot to close the fence.");
    }

    /// <summary>Enter closes, Esc drops an unfinished fence, Delete removes the dot under the pointer. True when used.</summary>
    public bool HandleKeys(Keyboard keyboard)
    {
        if (keyboard == null || fence == null) return false;
        if ((keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame) && fence.placing)
        {
            if (fence.Count >= 3) Finish();
            else if (tool != null) tool.Say("Biomech: a fence needs at least three dots.");
            return true;
        }
        if (keyboard.escapeKey.wasPressedThisFrame && fence.placing)
        {
            fence.Clear();
            Cancel();
            Changed();
            return true;
        }
        if ((keyboard.deleteKey.wasPressedThisFrame || keyboard.backspaceKey.wasPressedThisFrame) && hotDot >= 0)
        {
            bool wasClosed = fence.closed;
            fence.RemoveAt(hotDot);
            hotDot = -1;
            Changed();
            if (wasClosed && fence.closed && tool != null) tool.FenceEdited();
            return true;
        }
        return false;
    }

    private void Finish()
    {
        fence.Close();
        Changed();
        if (tool != null) tool.FenceFinished();
    }

    private void Changed()
    {
        if (tool != null && tool.fenceOverlay != null) tool.fenceOverlay.MarkDirty();
    }

    private bool Raycast(Camera cam, Vector2 screen, out Vector3 localPoint, out Vector3 localNormal)
    {
        localPoint = Vector3.zero;
        localNormal = Vector3.up;
        Vector3 world, normal;
        bool hit;
        if (tool.decalTool != null) hit = tool.decalTool.Raycast(cam, screen, out world, out normal);
        else
        {
            hit = Physics.Raycast(cam.ScreenPointToRay(screen), out RaycastHit h, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask());
            world = hit ? h.point : Vector3.zero;
            normal = hit ? h.normal : Vector3.up;
        }
        if (!hit) return false;
        Transform root = tool.ModelRoot();
        localPoint = root != null ? root.InverseTransformPoint(world) : world;
        localNormal = root != null ? root.InverseTransformDirection(normal) : normal;
        return true;
    }

    private bool ToScreen(Camera cam, int index, out Vector2 screen)
    {
        Transform root = tool.ModelRoot();
        Vector3 world = root != null ? root.TransformPoint(fence.points[index]) : fence.points[index];
        Vector3 s = cam.WorldToScreenPoint(world);
        screen = new Vector2(s.x, s.y);
        return s.z > 0f;
    }

    private int DotAt(Camera cam, Vector2 screen)
    {
        int best = -1;
        float bestDistance = dotPickPixels;
        for (int i = 0; i < fence.Count; i++)
        {
            if (!ToScreen(cam, i, out Vector2 s)) continue;
            float d = (s - screen).magnitude;
            if (d <= bestDistance) { bestDistance = d; best = i; }
        }
        return best;
    }

    // The edge (from dot i to dot i + 1, wrapping) within edgePickPixels of the pointer, or -1.
    private int EdgeAt(Camera cam, Vector2 screen)
    {
        int best = -1;
        float bestDistance = edgePickPixels;
        int n = fence.Count;
        for (int i = 0; i < n; i++)
        {
            if (!ToScreen(cam, i, out Vector2 a) || !ToScreen(cam, (i + 1) % n, out Vector2 b)) continue;
            Vector2 ab = b - a;
            float t = ab.sqrMagnitude > 1e-6f ? Mathf.Clamp01(Vector2.Dot(screen - a, ab) / ab.sqrMagnitude) : 0f;
            float d = (a + ab * t - screen).magnitude;
            if (d <= bestDistance) { bestDistance = d; best = i; }
        }
        return best;
    }
}
