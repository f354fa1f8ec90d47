using UnityEngine;

/// <summary>
/// Locks a stroke to the surface where it was first laid down.
/// The first hit of a stroke latches the camera position and forward axis, its
/// camera depth and a depth band (brush world radius * toleranceRadii). Later
/// hits are admitted while they stay within the band of the last legal depth,
/// within the band of its mirror image when symmetry is active, or continuous
/// with the last legal point along both the previous and the current surface
/// normal. Rejected hits are counted. The writable depth window of the current
/// and previous frame is pushed to shaders as _DepthLock* globals.
/// </summary>
public class StrokeDepthLock : MonoBehaviour
{
    public static StrokeDepthLock Instance;
    public bool featureEnabled;
    public Camera viewCamera;
    public SymmetrySettings symmetry;
    public float toleranceRadii = 1f;  // band = brush world size * toleranceRadii
    public bool mirrorActive;          // also admit the band's mirror image through mirrorMatrix
    public Matrix4x4 mirrorMatrix = Matrix4x4.identity;
    public bool strokeArmed;
    public bool depthLocked;
    public float lockedDepth;
    public float lockedBand;
    public Vector3 lockedPoint;
    public Vector3 lockCamPos;
    public Vector3 lockCamForward = Vector3.forward;
    public int latchFrame = -1;
    public int curFrame = -1;        // frame the current writing window belongs to
    public int rejectedDabs;         // cross-surface dabs dropped while locked
    public Vector3 lastLegalPoint;   // last writable surface point while locked
    public Vector3 lastLegalNormal;
    public float lastLegalDepth;
    public float curMinDepth;        // current window's writable depth span
    public float curMaxDepth;
    public bool prevValid;           // previous window's span
    public float prevMinDepth;
    public float prevMaxDepth;

    private static readonly int DepthLockOnId = Shader.PropertyToID("_DepthLockOn");
    private static readonly int DepthLockPosId = Shader.PropertyToID("_DepthLockPos");
    private static readonly int DepthLockFwdId = Shader.PropertyToID("_DepthLockFwd");
    private static readonly int DepthLockCenterId = Shader.PropertyToID("_DepthLockCenter");
    private static readonly int DepthLockBandId = Shader.PropertyToID("_DepthLockBand");
    private static readonly int DepthLockMirrorOnId = Shader.PropertyToID("_DepthLockMirrorOn");
    private static readonly int DepthLockMirrorId = Shader.PropertyToID("_DepthLockMirror");

    private void Awake()
    {
        Instance = this;
    }

    private void OnEnable()
    {
        PushGlobals();
    }

    public bool IsActive()
    {
        return featureEnabled && depthLocked;
    }

    public void ArmStroke()
    {
        ArmStroke(false);
    }

    // Arm (re-arm) the latch for a new stroke. A repeat arm within the same frame
    // as the last stroke's lock is ignored, so a stray arm cannot clear the lock
    // mid-stroke and spring it to a new surface.
    public void ArmStroke(bool force)
    {
        if (force) {
            strokeArmed = true;
            depthLocked = false;
            rejectedDabs = 0;
            PushGlobals();
            return;
        }
        // The same-frame check relies on the lock latching in the frame the stroke started. A
        // forced arm always resets.
        if (depthLocked && latchFrame == Time.frameCount)
        {
            return;
        }

        strokeArmed = true;
        depthLocked = false;
        rejectedDabs = 0;
        PushGlobals();
    }

    public void EndStroke()
    {
        // Nothing to release when no stroke is armed or locked.
        if (!strokeArmed && !depthLocked) return;
        strokeArmed = false;
        depthLocked = false;
        PushGlobals();
    }

    // True when the dab should be drawn. The first hit after arming latches the
    // lock. `brushWorldRadius` is the paint radius in world units for the depth band.
    public bool NoteHit(Vector3 worldPoint, float brushWorldRadius)
    {
        // A zero normal turns off the normal-based continuity test, so only the depth bands can
        // admit later hits.
        return NoteHit(worldPoint, Vector3.zero, brushWorldRadius);
    }

    public bool NoteHit(Vector3 worldPoint, Vector3 worldNormal, float brushWorldRadius)
    {
        // When the feature is off, or no camera can be found, every hit is drawn and nothing
        // latches.
        if (!featureEnabled)
        {
            return true;
        }

        if (!depthLocked)
        {
            Camera cam = ResolveCamera();
            if (cam == null)
            {
                return true;
            }

            lockCamPos = cam.transform.position;
            lockCamForward = cam.transform.forward;
            lockedPoint = worldPoint;
            // Depth is the distance along the latched forward axis, so later camera motion does
            // not move the lock.
            lockedDepth = Vector3.Dot(worldPoint - lockCamPos, lockCamForward);
            // The band is at least 0.0001, and the tolerance at least 0.01. For example, a radius
            // of 0.05 with tolerance 1 gives a band of 0.05.
            lockedBand = Mathf.Max(0.0001f, brushWorldRadius * Mathf.Max(0.01f, toleranceRadii));
            mirrorActive = symmetry != null && symmetry.CanMirror();
            mirrorMatrix = mirrorActive ? symmetry.ReflectionMatrix() : Matrix4x4.identity;
            depthLocked = true;
            strokeArmed = false;
            latchFrame = Time.frameCount;
            prevValid = false;
            // Setting the frame to -1 makes AcceptLegal open a fresh window instead of merging
            // with the previous stroke's span.
            curFrame = -1;
            AcceptLegal(worldPoint, worldNormal, lockedDepth);
            PushGlobals();
            return true;
        }

        if (!ContinuousWithLast(worldPoint, worldNormal))
        {
            rejectedDabs++;
            return false;
        }

        // Accepted hits move the reference depth, so a stroke can drift gradually across a sloped
        // surface while sudden jumps are rejected.
        AcceptLegal(worldPoint, worldNormal, DepthOf(worldPoint));
        PushGlobals();
        return true;
    }

    // Surface continuity for a held stroke: the point is accepted when its depth
    // (or its mirror image's depth) stays within the band of the last legal depth,
    // or when its offset from the last legal point stays within the band along
    // both the previous and the current normal.
    public bool ContinuousWithLast(Vector3 worldPoint, Vector3 worldNormal)
    {
        // Compared with the last accepted depth, not the first, so the check follows the stroke.
        if (Mathf.Abs(Vector3.Dot(worldPoint - lockCamPos, lockCamForward) - lastLegalDepth)
            <= lockedBand)
        {
            return true;
        }
        // Mirror image of the same locked surface.
        if (mirrorActive
            && Mathf.Abs(Vector3.Dot(
                    mirrorMatrix.MultiplyPoint3x4(worldPoint) - lockCamPos,
                    lockCamForward) - lastLegalDepth)
                <= lockedBand)
        {
            return true;
        }
        // Without both normals the surface test cannot be made, so a point that fails both depth
        // bands is rejected.
        if (worldNormal.sqrMagnitude < 1e-6f || lastLegalNormal.sqrMagnitude < 1e-6f)
        {
            return false;
        }
        Vector3 normal = worldNormal.normalized;
        Vector3 previousNormal = lastLegalNormal.normalized;
        Vector3 localDelta = worldPoint - lastLegalPoint;
        // The offset must stay within the band along both normals, which rejects a step onto a
        // parallel surface behind or in front.
        if (Mathf.Abs(Vector3.Dot(localDelta, previousNormal)) > lockedBand)
        {
            return false;
        }
        if (Mathf.Abs(Vector3.Dot(localDelta, normal)) > lockedBand)
        {
            return false;
        }
        return true;
    }

    // Records the accepted point and widens the current frame's writable depth
    // span by a slack that grows as the surface turns away from the view.
    private void AcceptLegal(Vector3 worldPoint, Vector3 worldNormal, float depth)
    {
        lastLegalPoint = worldPoint;
        lastLegalNormal = worldNormal;
        lastLegalDepth = depth;
        float slack = 0f;
        if (worldNormal.sqrMagnitude > 1e-6f)
        {
            Vector3 view = (worldPoint - lockCamPos).normalized;
            float facingCos = Mathf.Abs(Vector3.Dot(worldNormal.normalized, view));
            float sinT = Mathf.Sqrt(Mathf.Max(0f, 1f - facingCos * facingCos));
            // Slack is the band times tan of the angle between normal and view, capped at 4. For
            // example, at 45 degrees it is one band, and at a grazing angle it is four bands.
            slack = lockedBand * Mathf.Min(4f, sinT / Mathf.Max(facingCos, 1e-3f));
        }
        float lo = depth - slack;
        float hi = depth + slack;
        int frame = Time.frameCount;
        if (frame != curFrame)
        {
            // The span from the previous frame is kept, so the shader window covers both frames
            // while the write lags by one frame.
            if (curFrame >= 0)
            {
                prevValid = true;
                prevMinDepth = curMinDepth;
                prevMaxDepth = curMaxDepth;
            }
            curFrame = frame;
            curMinDepth = lo;
            curMaxDepth = hi;
        }
        else
        {
            if (lo < curMinDepth) curMinDepth = lo;
            if (hi > curMaxDepth) curMaxDepth = hi;
        }
    }

    // Union of the current and previous frame's writable depth spans.
    private void WindowRange(out float lo, out float hi)
    {
        lo = curMinDepth;
        hi = curMaxDepth;
        // Until any point is accepted, the window is just the latched depth.
        if (curFrame < 0)
        {
            lo = lockedDepth;
            hi = lockedDepth;
        }
        if (prevValid)
        {
            if (prevMinDepth < lo) lo = prevMinDepth;
            if (prevMaxDepth > hi) hi = prevMaxDepth;
        }
    }

    // True when the point (or its mirror image) lies in the window widened by the band.
    private bool InLatchedBand(Vector3 worldPoint)
    {
        float lo, hi;
        WindowRange(out lo, out hi);
        float center = 0.5f * (lo + hi);
        // The half-width adds the band to the window. For example, a window of 2..3 with a band of
        // 0.1 gives a center of 2.5 and a half-width of 0.6.
        float halfWin = 0.5f * (hi - lo) + lockedBand;
        if (Mathf.Abs(Vector3.Dot(worldPoint - lockCamPos, lockCamForward) - center) <= halfWin)
        {
            return true;
        }
        if (mirrorActive
            && Mathf.Abs(Vector3.Dot(
                    mirrorMatrix.MultiplyPoint3x4(worldPoint) - lockCamPos,
                    lockCamForward) - center) <= halfWin)
        {
            return true;
        }
        return false;
    }

    // Convenience: forwards the gate decision. Use the wired StrokeDepthLock
    // reference if available, else fall back to the Instance singleton.
    public static bool Gate(StrokeDepthLock wired, Vector3 worldPoint, float brushWorldRadius)
    {
        StrokeDepthLock target = wired != null ? wired : Instance;
        if (target == null)
        {
            // With no lock available, gating lets every dab through.
            return true;
        }
        return target.NoteHit(worldPoint, brushWorldRadius);
    }

    public static bool Gate(StrokeDepthLock wired, Vector3 worldPoint,
        Vector3 worldNormal, float brushWorldRadius)
    {
        StrokeDepthLock target = wired != null ? wired : Instance;
        if (target == null)
        {
            return true;
        }
        return target.NoteHit(worldPoint, worldNormal, brushWorldRadius);
    }

    // Does worldPoint lie in the stroke's band (or its mirror image when
    // mirroring is active)? Uses the wired reference, else the Instance singleton.
    public static bool InBand(StrokeDepthLock wired, Vector3 worldPoint)
    {
        StrokeDepthLock target = wired != null ? wired : Instance;
        if (target == null)
        {
            return true;
        }
        return target.PointInBand(worldPoint);
    }

    // Camera-space depth along the LOCKED view axis, not the live camera.
    public float DepthOf(Vector3 worldPoint)
    {
        // Returns 0 when unlocked, which is a placeholder value rather than a real depth.
        if (!depthLocked)
            return 0f;
        return Vector3.Dot(worldPoint - lockCamPos, lockCamForward);
    }

    // True when the lock is inactive, else the latched band test.
    public bool PointInBand(Vector3 worldPoint)
    {
        if (!IsActive())
        {
            return true;
        }
        return InLatchedBand(worldPoint);
    }

    // Pushes the _DepthLock* shader globals.
    public void PushGlobals()
    {
        bool on = IsActive();
        float lo, hi;
        WindowRange(out lo, out hi);
        Shader.SetGlobalFloat(DepthLockOnId, on ? 1f : 0f);
        Shader.SetGlobalVector(DepthLockPosId, new Vector4(lockCamPos.x, lockCamPos.y, lockCamPos.z, 0f));
        Shader.SetGlobalVector(DepthLockFwdId, new Vector4(lockCamForward.x, lockCamForward.y, lockCamForward.z, 0f));
        Shader.SetGlobalFloat(DepthLockCenterId, 0.5f * (lo + hi));
        // The band sent to shaders matches the half-width in InLatchedBand, so CPU and GPU use the
        // same window.
        Shader.SetGlobalFloat(DepthLockBandId, Mathf.Max(0.0001f, 0.5f * (hi - lo) + lockedBand));
        Shader.SetGlobalFloat(DepthLockMirrorOnId, on && mirrorActive ? 1f : 0f);
        Shader.SetGlobalMatrix(DepthLockMirrorId, mirrorMatrix);
    }

    public void SetEnabled(bool on)
    {
        featureEnabled = on;
        // Toggling the feature drops any current lock and arm, so the next hit starts fresh.
        depthLocked = false;
        strokeArmed = false;
        PushGlobals();
    }

    public void SetToleranceRadii(float radii)
    {
        // Clamped to 0.05..20. Only later latches use the new value, while a lock in progress
        // keeps its band.
        toleranceRadii = Mathf.Clamp(radii, 0.05f, 20f);
    }

    private Camera ResolveCamera()
    {
        if (viewCamera != null)
        {
            return viewCamera;
        }
        // The result is cached, so after the first call the camera does not follow later changes
        // to Camera.main.
        viewCamera = Camera.main;
        return viewCamera;
    }
}
