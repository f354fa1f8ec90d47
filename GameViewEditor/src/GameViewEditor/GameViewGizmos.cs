/*
 * Draws transform handles (move arrows, rotation rings, scale lines with a centre cube), yellow
 * bounds boxes and marker spheres for a game-view camera, and drags the target's position,
 * rotation or scale with the mouse. Draw, DrawIcon and DrawBounds only queue mesh, matrix and
 * colour items; FlushNow renders and clears that queue in one pass with its own overlay material.
 * Handle sizes come from camera depth so they keep a near-constant on-screen size.
 * HoverOrBeginDrag ray-tests the handles and sets the hot axis (0–2 for X/Y/Z, 3 for the centre
 * handle), Drag applies changes relative to the pose captured when the drag began, and EndDrag
 * ends it. Axis scaling reads the handle size stored by the last Draw call, so Draw should run
 * before Drag.
 */
using UnityEngine;
using UnityEngine.Rendering;
using GaussianSplattingTorsavan.Runtime;

namespace GameViewEditor
{
    /// <summary>
    /// Lightweight transform handles and scene-camera markers, drawn in Game View using
    /// a dedicated GL material (deferred flush — see FlushNow).
    /// </summary>
    public class GameViewGizmos
    {
        /// <summary>
        /// With None, Draw queues nothing and HoverOrBeginDrag reports no hit.
        /// </summary>
        public GizmoTool tool = GizmoTool.Move;
        /// <summary>
        /// Local aligns the handle axes with target.rotation; any other value uses world axes.
        /// </summary>
        public GizmoSpace space = GizmoSpace.Local;
        /// <summary>
        /// Handle length per unit of camera depth: 0.12 at depth 10 gives handles 1.2 world units
        /// long.
        /// </summary>
        public float handleSize = 0.12f;
        /// <summary>
        /// DrawLine uses max(linePixels, 1.5) + 1.5 pixels of thickness, so the default 2 gives 3.5
        /// px lines.
        /// </summary>
        public float linePixels = 2f;
        /// <summary>
        /// A value of zero or less turns snapping off. snapMove rounds the absolute world position.
        /// snapRotate rounds the rotation delta in degrees. snapScale rounds the resulting scale
        /// factor or component.
        /// </summary>
        public float snapMove, snapRotate, snapScale;

        /// <summary>
        /// Base axis colours. The "h" variants replace them when that axis is hot, and W is used
        /// for the centre handles.
        /// </summary>
        static readonly Color X = new Color(0.91f, 0.30f, 0.30f);
        static readonly Color Y = new Color(0.35f, 0.82f, 0.32f);
        static readonly Color Z = new Color(0.28f, 0.52f, 0.95f);
        static readonly Color Xh = new Color(1f, 0.72f, 0.72f);
        static readonly Color Yh = new Color(0.72f, 1f, 0.72f);
        static readonly Color Zh = new Color(0.70f, 0.82f, 1f);
        static readonly Color W = new Color(0.95f, 0.95f, 0.95f, 0.9f);

        /// <summary>
        /// Built on demand by EnsureAssets. Unity's bool conversion treats a destroyed mesh as
        /// missing, so it is rebuilt.
        /// </summary>
        Mesh _arrow, _torus, _cube, _sphere, _line;
        Material _mat;
        MaterialPropertyBlock _block;

        /// <summary>
        /// Drag state. It is captured in BeginDrag and only read while _dragging is true.
        /// </summary>
        bool _dragging;
        Vector3 _dragStartPos;
        Quaternion _dragStartRot;
        Vector3 _dragStartScale;
        Vector3 _dragAnchor, _dragAxis;
        Plane _dragPlane;
        float _dragAngle0;
        /// <summary>
        /// -1 means no handle. 0, 1 and 2 are the X, Y and Z handles, and 3 is the centre handle.
        /// </summary>
        int _hotAxis = -1;
        /// <summary>
        /// Handle world length from the latest Draw. Axis scale drags divide by it to turn drag
        /// distance into scale.
        /// </summary>
        float _screenSize;

        // Rotation: circular follow on the ring plane (perpendicular to axis).
        Vector3 _rotTangent, _rotBitangent;
        /// <summary>
        /// True when the ring faces the camera enough for the angle to be measured on the ring
        /// plane. Otherwise a screen-space angle is used.
        /// </summary>
        bool _rotCircular;

        /// <summary>
        /// One queued draw. It is rendered by FlushNow with the shared material tinted by color.
        /// </summary>
        struct DrawItem
        {
            public Mesh mesh;
            public Matrix4x4 matrix;
            public Color color;
        }

        readonly System.Collections.Generic.List<DrawItem> _items =
            new System.Collections.Generic.List<DrawItem>(64);

        public bool IsDragging => _dragging;
        public int HotAxis => _hotAxis;

        /// <summary>
        /// Creates any mesh, material or property block that is missing. Each public drawing entry
        /// point calls it first, so callers need not.
        /// </summary>
        public void EnsureAssets()
        {
            if (!_arrow)  _arrow  = GameViewPrimitives.Arrow(0.78f, 0.012f, 0.22f, 0.045f);
            if (!_torus)  _torus  = GameViewPrimitives.Torus(1f, 0.012f, 48, 8);
            if (!_cube)   _cube   = GameViewPrimitives.Cube(0.08f, 0.08f, 0.08f);
            if (!_sphere) _sphere = GameViewPrimitives.Sphere(0.045f, 16, 10);
            if (!_line)   _line   = GameViewPrimitives.LineQuad();

            if (!_mat)
            {
                // Tries the dedicated gizmo shader first, then falls back to two built-in shaders.
                var sh = Shader.Find("Hidden/GameViewEditor/Gizmo");
                if (!sh) sh = Shader.Find("Unlit/Color");
                if (!sh) sh = Shader.Find("Sprites/Default");
                // HideAndDontSave keeps the material out of the hierarchy and scene saves, and
                // scene unloads leave it in place.
                _mat = new Material(sh)
                {
                    hideFlags = HideFlags.HideAndDontSave, name = "GVE_GizmoMat"
                };
                // 5000 is the top of Unity's render queue range, so the material sorts after
                // ordinary geometry.
                _mat.renderQueue = 5000;
                _mat.EnableKeyword("_ZTESTALWAYS");
            }
            if (_block == null) _block = new MaterialPropertyBlock();
        }

        /// <summary>
        /// Queue a small marker sphere at a world position; flushed together in FlushNow.
        /// </summary>
        public void DrawIcon(Camera cam, Vector3 worldPos, Color color, float worldSize)
        {
            // The sphere's scale factor is the larger of worldSize and a 10-pixel world length.
            // With a 60° field of view, a 1000 px high view and depth 100, that length is 10 × 100
            // × tan 30° × 2 / 1000 ≈ 1.15.
            EnsureAssets();
            // Min ~10px screen size so it stays pickable at sky distance
            float px = PixelWorldSize(cam, worldPos, 10f);
            float s  = Mathf.Max(worldSize, px);
            DrawMesh(cam, _sphere, Matrix4x4.TRS(worldPos, Quaternion.identity, Vector3.one * s), color);
        }

        public void DrawBounds(Camera cam, Transform target)
        {
            // Missing camera or target draws nothing.
            if (!cam || !target) return;
            EnsureAssets();

            // Nothing is queued when no renderer or splat qualifies.
            if (!TryGetWorldBounds(target, out var b)) return;

            // One box per asset root (combined mesh/splat extents), not one box per Renderer
            var c = b.center;
            var ext = b.extents;
            // Corner index bits select the sign: bit 0 picks +x, bit 1 picks +y and bit 2 picks
            // +z. Each edge below joins two indices that differ in one bit, giving the 12 box
            // edges.
            var pts = new[]
            {
                c + new Vector3(-ext.x, -ext.y, -ext.z),
                c + new Vector3( ext.x, -ext.y, -ext.z),
                c + new Vector3(-ext.x,  ext.y, -ext.z),
                c + new Vector3( ext.x,  ext.y, -ext.z),
                c + new Vector3(-ext.x, -ext.y,  ext.z),
                c + new Vector3( ext.x, -ext.y,  ext.z),
                c + new Vector3(-ext.x,  ext.y,  ext.z),
                c + new Vector3( ext.x,  ext.y,  ext.z),
            };
            var bc = new Color(1f, 0.85f, 0.15f, 0.95f);
            // edges along X
            DrawLine(cam, pts[0], pts[1], bc); DrawLine(cam, pts[2], pts[3], bc);
            DrawLine(cam, pts[4], pts[5], bc); DrawLine(cam, pts[6], pts[7], bc);
            // edges along Y
            DrawLine(cam, pts[0], pts[2], bc); DrawLine(cam, pts[1], pts[3], bc);
            DrawLine(cam, pts[4], pts[6], bc); DrawLine(cam, pts[5], pts[7], bc);
            // edges along Z
            DrawLine(cam, pts[0], pts[4], bc); DrawLine(cam, pts[1], pts[5], bc);
            DrawLine(cam, pts[2], pts[6], bc); DrawLine(cam, pts[3], pts[7], bc);
        }

        /// <summary>
        /// Union of world bounds for all likely "model" renderers under target.
        /// </summary>
        public static bool TryGetWorldBounds(Transform target, out Bounds bounds)
        {
            bounds = default;
            // Components on inactive GameObjects are not returned here, so hidden children add no
            // extent.
            var all = target.GetComponentsInChildren<Renderer>();
            bool found = false;
            for (int i = 0; i < all.Length; i++)
            {
                var r = all[i];
                // Destroyed or disabled renderers are skipped.
                if (!r || !r.enabled) continue;
                // Skips renderers that sit below a Light in the hierarchy, unless the renderer's
                // own object carries the Light. GetComponentInParent also checks the renderer's
                // own object.
                if (r.GetComponentInParent<Light>() && !r.GetComponent<Light>()) continue;
                // The first accepted box seeds the result. Encapsulating into the default bounds
                // would pull the world origin into the box.
                if (!found)
                {
                    bounds = r.bounds;
                    found = true;
                }
                else
                {
                    bounds.Encapsulate(r.bounds);
                }
            }

            var splats = target.GetComponentsInChildren<GaussianSplatRenderer>();
            for (int i = 0; i < splats.Length; i++)
            {
                var r = splats[i];
                // Splats need an active, enabled renderer with an asset holding valid data.
                if (!r || !r.isActiveAndEnabled || !r.asset || !r.asset.hasValidData)
                    continue;

                Bounds sb = default;
                // The asset stores local-space extents, which are converted to a world box through
                // the renderer's localToWorld matrix.
                sb.SetMinMax(r.asset.boundsMin, r.asset.boundsMax);
                sb = MeshRaycast.TransformBounds(sb, r.transform.localToWorldMatrix);
                if (!found)
                {
                    bounds = sb;
                    found = true;
                }
                else
                {
                    bounds.Encapsulate(sb);
                }
            }
            // When false, bounds stays default.
            return found;
        }

        public void Draw(Camera cam, Transform target)
        {
            if (!cam || !target) return;
            EnsureAssets();

            // Stored before the None check, so Drag still gets a current size while the tool is
            // None.
            float sz = HandleWorldSize(cam, target.position);
            _screenSize = sz;

            var origin = target.position;
            // The same axis basis is used by HitAxis and BeginDrag, so what is drawn matches what
            // is picked.
            var rot = (space == GizmoSpace.Local) ? target.rotation : Quaternion.identity;
            Vector3 ax = rot * Vector3.right, ay = rot * Vector3.up, az = rot * Vector3.forward;

            if (tool == GizmoTool.None) return;

            // An 8-pixel world length sizes the centre sphere and cube at the pivot.
            float ps = PixelWorldSize(cam, origin, 8f);
            switch (tool)
            {
                case GizmoTool.Move:
                    DrawArrowLine(cam, origin, ax, sz, AxisColor(0));
                    DrawArrowLine(cam, origin, ay, sz, AxisColor(1));
                    DrawArrowLine(cam, origin, az, sz, AxisColor(2));
                    DrawMesh(cam, _sphere, Matrix4x4.TRS(origin, Quaternion.identity, Vector3.one * ps), W);
                    break;
                case GizmoTool.Rotate:
                    DrawCircle(cam, origin, ax, sz, AxisColor(0));
                    DrawCircle(cam, origin, ay, sz, AxisColor(1));
                    DrawCircle(cam, origin, az, sz, AxisColor(2));
                    DrawMesh(cam, _sphere, Matrix4x4.TRS(origin, Quaternion.identity, Vector3.one * ps), W);
                    break;
                case GizmoTool.Scale:
                    DrawScaleLine(cam, origin, ax, sz, AxisColor(0));
                    DrawScaleLine(cam, origin, ay, sz, AxisColor(1));
                    DrawScaleLine(cam, origin, az, sz, AxisColor(2));
                    // uniform center handle
                    DrawMesh(cam, _cube, Matrix4x4.TRS(origin, rot, Vector3.one * ps * 1.6f),
                        _hotAxis == 3 ? Color.white : W);
                    break;
            }
        }

        /// <summary>
        /// The hot axis gets its lighter tint. Index 3 or -1 falls through to the Z colours, but
        /// callers only pass 0–2.
        /// </summary>
        Color AxisColor(int axis)
        {
            if (axis == _hotAxis)
                return axis == 0 ? Xh : axis == 1 ? Yh : Zh;
            return axis == 0 ? X : axis == 1 ? Y : Z;
        }

        // ---------- hit testing ----------

        public bool HoverOrBeginDrag(Camera cam, Transform target, Vector2 mouse, bool press)
        {
            // Leaves _hotAxis as it was when there is no target or the tool is None.
            if (!target || tool == GizmoTool.None) return false;
            int axis = HitAxis(cam, target, mouse);
            // Updated on every call, so the hover highlight follows the mouse even without a
            // press.
            _hotAxis = axis;
            // A press on a handle starts a drag and returns true. Without a press, the result
            // tells whether the mouse is over a handle.
            if (press && axis >= 0) { BeginDrag(cam, target, mouse, axis); return true; }
            return axis >= 0;
        }

        public void Drag(Camera cam, Transform target, Vector2 mouse)
        {
            if (!_dragging || !target) return;
            var ray = cam.ScreenPointToRay(mouse);
            switch (tool)
            {
                case GizmoTool.Move:
                {
                    // Move: the mouse ray hits the camera-facing plane set in BeginDrag. The
                    // offset from the anchor is projected onto the axis for X/Y/Z. The centre
                    // handle (3) moves freely within the plane.
                    if (_dragPlane.Raycast(ray, out float t))
                    {
                        var hit = ray.GetPoint(t);
                        var delta = hit - _dragAnchor;
                        if (_hotAxis < 3) delta = Vector3.Project(delta, _dragAxis);
                        var p = _dragStartPos + delta;
                        // Snapping rounds the final world position, not the offset, so the object
                        // lands on grid points.
                        if (snapMove > 0) p = Snap(p, snapMove);
                        target.position = p;
                    }
                    break;
                }
                case GizmoTool.Rotate:
                {
                    float ang = EvaluateRotationAngle(cam, target.position, mouse);
                    // DeltaAngle wraps to [-180, 180]. A start of 170° and a current angle of
                    // -170° give +20°, not -340°.
                    float delta = Mathf.DeltaAngle(_dragAngle0, ang);
                    // With snapRotate 15, a delta of 22° rounds to 1 × 15 = 15°.
                    if (snapRotate > 0) delta = Mathf.Round(delta / snapRotate) * snapRotate;
                    // Pre-multiplying rotates about the world-space drag axis while keeping the
                    // start orientation.
                    target.rotation = Quaternion.AngleAxis(delta, _dragAxis) * _dragStartRot;
                    break;
                }
                case GizmoTool.Scale:
                {
                    if (_dragPlane.Raycast(ray, out float t))
                    {
                        var hit = ray.GetPoint(t);
                        if (_hotAxis == 3)
                        {
                            // Distance-ratio uniform scale from the pivot; never goes negative.
                            float d0 = Vector3.Distance(_dragAnchor, _dragStartPos);
                            float d1 = Vector3.Distance(hit, target.position);
                            float uni = d0 > 1e-4f ? d1 / d0 : 1f;
                            if (snapScale > 0) uni = Mathf.Round(uni / snapScale) * snapScale;
                            target.localScale = _dragStartScale * Mathf.Max(0.001f, uni);
                        }
                        else
                        {
                            // Axis scale: the signed drag length along the axis is divided by the
                            // handle length. Dragging one full handle length adds 1 to that scale
                            // component. Start 1, handle 1.2 and drag 0.6 give 1.5.
                            var delta = Vector3.Project(hit - _dragAnchor, _dragAxis);
                            float sign = Vector3.Dot(delta, _dragAxis) >= 0 ? 1f : -1f;
                            float mag = delta.magnitude * sign;
                            var aLoc = AxisLocal(target, _hotAxis);
                            var srcLocal = _dragStartScale;
                            var comp = AxisComponent(_dragStartScale, _hotAxis);
                            float adj = mag / Mathf.Max(_screenSize, 1e-4f);
                            var nv = comp + adj;
                            if (snapScale > 0) nv = Mathf.Round(nv / snapScale) * snapScale;
                            // Only the hot component changes, and the others keep their start
                            // values. Each result is clamped to at least 0.001, so an axis never
                            // flips or collapses to zero.
                            SetAxisComponent(ref srcLocal, _hotAxis, Mathf.Max(0.001f, nv));
                            target.localScale = srcLocal;
                        }
                    }
                    break;
                }
            }
        }

        public void EndDrag() => _dragging = false;

        void BeginDrag(Camera cam, Transform target, Vector2 mouse, int axis)
        {
            // Captures the start pose. All later Drag steps are applied relative to it, not
            // accumulated.
            _dragging = true;
            _hotAxis = axis;
            _dragStartPos = target.position;
            _dragStartRot = target.rotation;
            _dragStartScale = target.localScale;

            var rot = (space == GizmoSpace.Local) ? target.rotation : Quaternion.identity;
            // The centre handle uses the camera's forward direction as its axis.
            _dragAxis = axis == 0 ? rot * Vector3.right
                    : axis == 1 ? rot * Vector3.up
                    : axis == 2 ? rot * Vector3.forward : cam.transform.forward;
            _dragAxis.Normalize();

            Vector3 camF = cam.transform.forward;

            if (tool == GizmoTool.Rotate)
            {
                // Full ring plane with a tangent frame on the disk for measuring the angle.
                _dragPlane = new Plane(_dragAxis, target.position);
                // |dot| > 0.15 means the axis lies within about 81° of the view direction, so the
                // ring is not seen nearly edge-on.
                _rotCircular = Mathf.Abs(Vector3.Dot(_dragAxis, camF)) > 0.15f;
                // Same frame construction as DrawCircle, so measured angles share the drawn ring's
                // zero direction. It falls back to world right when the axis is parallel to world
                // up.
                _rotTangent = Vector3.Cross(_dragAxis, Vector3.up);
                if (_rotTangent.sqrMagnitude < 1e-6f)
                    _rotTangent = Vector3.Cross(_dragAxis, Vector3.right);
                _rotTangent.Normalize();
                _rotBitangent = Vector3.Cross(_dragAxis, _rotTangent).normalized;
                // Must run after the plane, mode and tangent frame are set, because
                // EvaluateRotationAngle reads them.
                _dragAngle0 = EvaluateRotationAngle(cam, target.position, mouse);
                // Start point on the ring plane, with a fallback when the ray misses it.
                var r0 = cam.ScreenPointToRay(mouse);
                // Only hits in front of the camera are accepted. Otherwise the point comes from
                // intersecting the ray's line with the ring plane.
                if (_dragPlane.Raycast(r0, out float tNear) && tNear > 0f)
                    _dragAnchor = r0.GetPoint(tNear);
                else
                    _dragAnchor = ClosestPointOnAxisPlane(r0, target.position, _dragAxis);
                return;
            }

            // Drag plane containing the axis and facing the camera as much as possible;
            // falls back to the camera's up/right when the view is parallel to the axis.
            Vector3 planeN = axis == 3
                ? -camF
                : Vector3.Cross(_dragAxis, Vector3.Cross(_dragAxis, camF));
            // When the view runs along the axis, the cross product vanishes, and the camera's up
            // and then right vectors give a normal instead.
            if (planeN.sqrMagnitude < 1e-6f)
                planeN = Vector3.Cross(_dragAxis, cam.transform.up);
            if (planeN.sqrMagnitude < 1e-6f)
                planeN = Vector3.Cross(_dragAxis, cam.transform.right);
            _dragPlane = new Plane(planeN.normalized, target.position);
            var ray = cam.ScreenPointToRay(mouse);
            // The anchor is where the press ray meets the plane. If the ray misses, the pivot is
            // used, so the first Drag offset is measured from the object itself.
            if (_dragPlane.Raycast(ray, out float t))
                _dragAnchor = ray.GetPoint(t);
            else
                _dragAnchor = target.position;
        }

        // Signed manipulation angle — atan2(v, u) in the disk tangent frame, full 360°.
        // Falls back to a signed screen-space angle around the pivot.
        float EvaluateRotationAngle(Camera cam, Vector3 pivot, Vector2 mouse)
        {
            var r = cam.ScreenPointToRay(mouse);
            // The result is in degrees in (-180, 180]. A point too close to the pivot leaves atan2
            // undefined, so it falls through to the screen-space angle.
            if (_rotCircular)
            {
                Vector3 onDisk;
                if (_dragPlane.Raycast(r, out float tHit) && tHit > 0)
                    onDisk = r.GetPoint(tHit);
                else
                    onDisk = ClosestPointOnAxisPlane(r, pivot, _dragAxis);
                var local = onDisk - pivot;
                float u = Vector3.Dot(local, _rotTangent);
                float v = Vector3.Dot(local, _rotBitangent);
                if (u * u + v * v > 1e-10f)
                    return Mathf.Atan2(v, u) * Mathf.Rad2Deg;
            }

            // Screen-space atan2 relative to the handle center.
            var sp = cam.WorldToScreenPoint(pivot);
            float raw = Mathf.Atan2(mouse.y - sp.y, mouse.x - sp.x) * Mathf.Rad2Deg;
            // The angle is negated when the drag axis points away from the viewer, so its sign
            // follows which side of the ring is visible.
            if (Vector3.Dot(_dragAxis, cam.transform.forward) > 0f) raw = -raw;
            return raw;
        }

        /// <summary>
        /// Intersects the ray's full line with the plane through pivot normal to axis, so the point
        /// may lie behind the ray origin. A ray parallel to the plane instead projects the point
        /// one unit along the ray onto the plane.
        /// </summary>
        static Vector3 ClosestPointOnAxisPlane(Ray ray, Vector3 pivot, Vector3 axis)
        {
            float denom = Vector3.Dot(ray.direction, axis);
            if (Mathf.Abs(denom) < 1e-6f)
                return pivot + Vector3.ProjectOnPlane(ray.origin + ray.direction - pivot, axis);
            float t = Vector3.Dot(pivot - ray.origin, axis) / denom;
            return ray.origin + ray.direction * t;
        }

        int HitAxis(Camera cam, Transform target, Vector2 mouse)
        {
            var ray = cam.ScreenPointToRay(mouse);
            float size = HandleWorldSize(cam, target.position);
            var rot = (space == GizmoSpace.Local) ? target.rotation : Quaternion.identity;
            var ax = rot * Vector3.right;
            var ay = rot * Vector3.up;
            var az = rot * Vector3.forward;
            var origin = target.position;

            // Starts as 8% of the handle length and then tracks the best hit distance.
            float thresh = 0.08f * size;
            int best = -1;

            // Axis pick radius: the larger of 12 px and 4% of the handle length.
            float pickPx = Mathf.Max(PixelWorldSize(cam, origin, 12f), size * 0.04f);
            if (tool == GizmoTool.Rotate)
            {
                for (int i = 0; i < 3; i++)
                {
                    var n = i == 0 ? ax : i == 1 ? ay : az;
                    // Each ring is tested as a torus with radius equal to the handle length and a
                    // tube of max(6% of length, 14 px).
                    if (HitTorus(ray, origin, n, size, Mathf.Max(size * 0.06f, PixelWorldSize(cam, origin, 14f)), out float d))
                    {
                        // The first hit is always taken, and later rings win only when nearer
                        // along the ray. The closest ring in depth is chosen, or -1 when none is
                        // hit.
                        if (best < 0 || d < thresh) { thresh = d; best = i; }
                    }
                }
                return best;
            }

            // uniform center (scale) — near origin on its own ray
            if (DistanceRayPoint(ray, origin) < size * 0.16f) best = 3;

            Vector3[] dirs = { ax, ay, az };
            for (int i = 0; i < 3; i++)
            {
                var dir = dirs[i];
                var start = origin;
                var end = origin + dir * size;
                float d = DistanceRaySegment(ray, start, end);
                float axisPick = pickPx;
                // An axis hit must be under both pickPx and thresh, so the effective radius is the
                // smaller of the two. Any axis hit overrides the centre. Among axes, the nearest
                // segment wins.
                if (d < axisPick && d < thresh) { thresh = d; best = i; }
            }
            return best;
        }

        static bool HitTorus(Ray ray, Vector3 center, Vector3 axis, float major, float minor, out float dist)
        {
            dist = float.MaxValue;
            axis = axis.normalized;
            var plane = new Plane(axis, center);
            // A hit on the ring plane in front of the camera counts when its radius is within 2.2
            // tube widths of the ring radius. dist is then the ray parameter.
            if (plane.Raycast(ray, out float t) && t > 0)
            {
                var p = ray.GetPoint(t);
                float rField = Vector3.Distance(p, center);
                // Hit the ring centerline band (any angle).
                if (Mathf.Abs(rField - major) <= minor * 2.2f)
                {
                    dist = t;
                    return true;
                }
            }

            // Fallback: sample ring points vs ray
            var up = Vector3.Cross(axis, Vector3.up);
            if (up.sqrMagnitude < 1e-6f) up = Vector3.Cross(axis, Vector3.right);
            up.Normalize();
            var tan = Vector3.Cross(axis, up);
            const int seg = 48;
            float pickW = minor * 3f;
            bool hit = false;
            for (int i = 0; i < seg; i++)
            {
                float u = i / (float)seg * Mathf.PI * 2f;
                var p = center + (up * Mathf.Cos(u) + tan * Mathf.Sin(u)) * major;
                var d = DistanceRayPoint(ray, p);
                float along = Vector3.Dot(p - ray.origin, ray.direction);
                // Points must be in front of the ray origin and within 3 tube widths. pickW
                // shrinks to each accepted distance, so the ring point nearest the ray sets dist.
                if (d < pickW && along > 0)
                {
                    pickW = d;
                    dist = along;
                    hit = true;
                }
            }
            return hit;
        }

        // closest distance between ray and segment
        static float DistanceRaySegment(Ray ray, Vector3 a, Vector3 b)
        {
            // Closest points between ray o + t·p and segment a + s·q, with t ≥ 0 and s in [0, 1].
            // Solving the two-line system gives t and s.
            var p = ray.direction;
            var q = b - a;
            var w0 = ray.origin - a;
            float pp = Vector3.Dot(p, p), qq = Vector3.Dot(q, q), qa = Vector3.Dot(p, q);
            float qb = Vector3.Dot(q, w0), pb = Vector3.Dot(p, w0);
            float denom = pp * qq - qa * qa;
            float t, s;
            // Parallel or degenerate case: keep the ray origin and project it onto the segment.
            if (denom < 1e-8f)
            {
                t = 0;
                s = Mathf.Clamp01(qq > 1e-8f ? qb / qq : 0);
            }
            else
            {
                t = (qa * qb - qq * pb) / denom;
                s = (pp * qb - qa * pb) / denom;
                s = Mathf.Clamp01(s);
                // When the closest point lies behind the ray origin, the ray is pinned at its
                // origin and s is recomputed by projecting that origin onto the segment.
                if (t < 0)
                {
                    t = 0;
                    s = Mathf.Clamp01(qb / qq);
                }
            }
            var pt = ray.origin + p * t;
            var np = a + q * s;
            return Vector3.Distance(pt, np);
        }

        /// <summary>
        /// Perpendicular distance from p to the ray's infinite line, |d̂ × (p − o)|. Points behind
        /// the origin are measured as well.
        /// </summary>
        static float DistanceRayPoint(Ray ray, Vector3 p)
        {
            var d = ray.direction;
            d = Vector3.Cross(d.normalized, p - ray.origin);
            return d.magnitude;
        }

        // ---------- drawing ----------

        float HandleWorldSize(Camera cam, Vector3 pos)
        {
            // Handle size scales with depth so it keeps a constant on-screen size
            float depth = Vector3.Dot(pos - cam.transform.position, cam.transform.forward);
            depth = Mathf.Max(depth, 0.01f);
            return handleSize * depth;
        }

        /// <summary>
        /// World length covered by the given number of pixels at worldPos's depth. The perspective
        /// view height at depth z is 2·z·tan(fov/2), which is then divided by the pixel height.
        /// With no camera, each pixel counts as 0.001 units.
        /// </summary>
        public static float PixelWorldSize(Camera cam, Vector3 worldPos, float pixels)
        {
            if (!cam) return 0.001f * pixels;
            float wh = Mathf.Max(cam.pixelHeight, 1);
            // Orthographic views have the same world size per pixel at every depth.
            if (cam.orthographic) return pixels * (2f * cam.orthographicSize) / wh;
            float depth = Mathf.Abs(Vector3.Dot(worldPos - cam.transform.position, cam.transform.forward));
            depth = Mathf.Max(depth, 0.01f);
            return pixels * depth * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) * 2f / wh;
        }

        void DrawArrowLine(Camera cam, Vector3 origin, Vector3 dir, float size, Color col)
        {
            dir = dir.normalized;
            var head = origin + dir * size;
            // The shaft stops at 82% of the length. The head is an outlined triangle from that
            // neck to the tip, half as wide as 12% of the length.
            var neck = origin + dir * size * 0.82f;
            DrawLine(cam, origin, neck, col);
            // The head spreads perpendicular to both the axis and the view direction, so it faces
            // the camera.
            var side = Vector3.Cross(dir, cam.transform.forward);
            if (side.sqrMagnitude < 1e-6f)
                side = Vector3.Cross(dir, cam.transform.up);
            side.Normalize();
            float hw = size * 0.12f;
            DrawLine(cam, head, neck + side * hw, col);
            DrawLine(cam, head, neck - side * hw, col);
            DrawLine(cam, neck + side * hw, neck - side * hw, col);
        }

        void DrawScaleLine(Camera cam, Vector3 origin, Vector3 dir, float size, Color col)
        {
            dir = dir.normalized;
            var end = origin + dir * size;
            DrawLine(cam, origin, end, col);
            // The tip cube's scale factor is 7 px in world units, so it shrinks and grows with
            // distance.
            float ps = PixelWorldSize(cam, end, 7f);
            DrawMesh(cam, _cube, Matrix4x4.TRS(end, Quaternion.identity, Vector3.one * ps), col);
        }

        void DrawCircle(Camera cam, Vector3 center, Vector3 axis, float radius, Color col)
        {
            axis.Normalize();
            var up = Vector3.Cross(axis, Vector3.up);
            if (up.sqrMagnitude < 1e-6f) up = Vector3.Cross(axis, Vector3.right);
            up.Normalize();
            var tan = Vector3.Cross(axis, up).normalized;
            // 96 segments. The last step returns to angle 2π, closing the loop at the start point.
            const int seg = 96;
            Vector3 prev = center + up * radius;
            for (int i = 1; i <= seg; i++)
            {
                float ang = i / (float)seg * Mathf.PI * 2f;
                var p = center + (up * Mathf.Cos(ang) + tan * Mathf.Sin(ang)) * radius;
                DrawLine(cam, prev, p, col);
                prev = p;
            }
        }

        void DrawLine(Camera cam, Vector3 a, Vector3 b, Color col)
        {
            var diff = b - a;
            float len = diff.magnitude;
            // Zero-length segments are skipped, because LookRotation needs a valid direction.
            if (len < 1e-6f || !_line) return;
            var mid = (a + b) * 0.5f;
            float px = PixelWorldSize(cam, mid, Mathf.Max(linePixels, 1.5f) + 1.5f);
            var view = cam.transform.forward;
            // The quad's width axis is perpendicular to both the segment and the view, so the
            // strip faces the camera. Camera up is the fallback when looking straight down the
            // segment.
            var side = Vector3.Cross(diff, view);
            if (side.sqrMagnitude < 1e-10f)
                side = Vector3.Cross(diff, cam.transform.up);
            var q = Quaternion.LookRotation(diff / len,
                side.sqrMagnitude > 1e-10f ? side : Vector3.up);
            // Placed at the start point. The width and height come from the pixel thickness at the
            // midpoint, and the local z axis is stretched by the segment length.
            var m = Matrix4x4.TRS(a, q, new Vector3(px, px, len));
            DrawMesh(cam, _line, m, col);
        }

        public void ClearQueue()
        {
            // Drops queued items without rendering them.
            _items.Clear();
        }

        void DrawMesh(Camera cam, Mesh mesh, Matrix4x4 matrix, Color color)
        {
            if (mesh == null) return;
            // Only records the item. Nothing reaches the screen until FlushNow.
            _items.Add(new DrawItem { mesh = mesh, matrix = matrix, color = color });
        }

        /// <summary>Queue several gizmos then call FlushNow once for stable ordering.</summary>
        public void FlushNow(Camera cam)
        {
            // With no camera, the queue is kept for a later call.
            if (!cam || _items.Count == 0) return;
            EnsureAssets();

            var rt = RenderTexture.active;
            bool invert = GL.invertCulling;
            GL.PushMatrix();

            // Use the camera's own projection for the overlay pass.
            var proj = cam.projectionMatrix;
            var view = cam.worldToCameraMatrix;
            if (Camera.current != null && Camera.current != cam)
            {
                // Compensate for a different camera currently rendering.
                proj = cam.projectionMatrix * cam.worldToCameraMatrix * Camera.current.worldToCameraMatrix.inverse;
                view = Camera.current.worldToCameraMatrix;
            }
            GL.LoadProjectionMatrix(proj);
            GL.modelview = view;

            for (int i = 0; i < _items.Count; i++)
            {
                var it = _items[i];
                if (it.mesh == null) continue;
                // The colour must be set before SetPass, which applies the material state used by
                // DrawMeshNow. Items whose pass fails to set are skipped.
                _mat.SetColor("_Color", it.color);
                if (_mat.SetPass(0))
                    Graphics.DrawMeshNow(it.mesh, it.matrix);
            }
            // Restores the GL matrix stack and culling flag so later rendering is unaffected, then
            // empties the queue.
            GL.PopMatrix();
            GL.invertCulling = invert;
            _items.Clear();
        }

        /// <summary>
        /// Rounds each component to the nearest multiple of s. With s = 0.25, 1.26 becomes 1.25.
        /// </summary>
        static Vector3 Snap(Vector3 v, float s) => new Vector3(
            Mathf.Round(v.x / s) * s, Mathf.Round(v.y / s) * s, Mathf.Round(v.z / s) * s);

        static Vector3 AxisLocal(Transform t, int axis) =>
            axis == 0 ? Vector3.right : axis == 1 ? Vector3.up : Vector3.forward;

        /// <summary>
        /// Index 0 is x and 1 is y. Any other value, including 3, maps to z.
        /// </summary>
        static float AxisComponent(Vector3 v, int axis) =>
            axis == 0 ? v.x : axis == 1 ? v.y : v.z;

        static void SetAxisComponent(ref Vector3 v, int axis, float val)
        {
            if (axis == 0) v.x = val;
            else if (axis == 1) v.y = val;
            else v.z = val;
        }
    }
}
