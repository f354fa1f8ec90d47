/*
 * Turns a leaf outline into a double-sided leaf mesh. The outline is resampled into edge points
 * and meshed with veins and a midrib, or plainly triangulated if that fails, then laid down twice
 * as front and back faces half the face gap either side of the frame plane. An optional rim joins
 * the two faces, a bend lifts face and rim vertices out of plane, and an optional twig tube is
 * appended afterwards, so it is not bent. Front and back use separate atlas cells from
 * LeafAtlas.Layout, the rim reuses the front cell and the twig uses the strip.
 */
namespace JalnoNor.Leaf
{
    using System.Collections.Generic;
    using UnityEngine;

    public static class LeafMeshBuilder
    {
        /// <summary>
        /// Spacing target for EdgePoints: the minimum gap is outline length / max(16, this).
        /// </summary>
        public static int maxEdgePoints = 360;
        /// <summary>
        /// Side count of the twig tube, passed to TubeSweep.
        /// </summary>
        public static int twigSides = 8;

        /// <summary>
        /// Vertices are appended in a fixed order that the index bookkeeping relies on: front,
        /// back, rim pairs, then twig. bAt, backAt and rimAt mark where each block starts, and
        /// triAt marks where the face triangles end. vuv holds one planar point per face and rim
        /// vertex, so the bend reaches exactly those vertices.
        /// </summary>
        public static Mesh Build(
            StrataShape outline, LeafFrame frame, LeafSettings s,
            List<Vector2> twigPathPu, Vector2 basePu, out LeafStampStats stats)
        {
            stats = new LeafStampStats();
            LeafAtlas.Layout(frame.aspect, out var faceA, out var faceB, out var strip);

            var pts = EdgePoints(outline);
            // Forces a positive signed area so the outline reaches the mesher with a consistent
            // winding.
            if (LeafContour.SignedArea(pts) < 0) pts.Reverse();

            // Outline + veins + a midrib line; if that can't be built, fall back to
            // a plain triangulation of the outline.
            List<Vector2> face;
            List<int> tris;
            int edgeCount;
            Vector2 fan0, fan1;
            var r = new LeafVeinResult();
            // fan0 and fan1 are the base and tip points that define the bend axis; here they come
            // from the mesher's base and tip indices.
            if (LeafVeinMesher.Build(pts, basePu, s.veinsPerSide, r))
            {
                face = r.points;
                tris = r.tris;
                edgeCount = r.edgeCount;
                fan0 = face[r.baseIndex];
                fan1 = face[r.tipIndex];
                stats.veins = r.veins;
                stats.midribPoints = r.midribPoints;
            }
            else
            {
                face = pts;
                int forced;
                tris = LeafTriangulator.Triangulate(face, out forced);
                stats.forcedEars = forced;
                edgeCount = face.Count;
                // Without veins, FindAxis still looks for an axis on the outline; if that fails,
                // the axis runs one unit straight up from basePu.
                if (LeafVeinMesher.FindAxis(face, basePu, out int fa, out int fb))
                {
                    fan0 = face[fa];
                    fan1 = face[fb];
                }
                else
                {
                    fan0 = basePu;
                    fan1 = basePu + new Vector2(0, 1);
                }
                // Read after the failed Build, so it records why the vein mesh was not made.
                stats.veinFail = r.failReason;
            }
            stats.edgePoints = edgeCount;
            stats.facePoints = face.Count;
            stats.faceTriangles = tris.Count / 3;

            var v = new List<Vector3>();
            var nrm = new List<Vector3>();
            var uv = new List<Vector2>();
            var tri = new List<int>();
            var vuv = new List<Vector2>();

            // Each face sits half the gap from the plane, so front and back end up FaceGapMm
            // apart.
            float off = s.FaceGapMm() * 0.5f;
            int faceN = face.Count, bAt = v.Count;

            for (int i = 0; i < faceN; i++)
            {
                v.Add(frame.ToLocal(face[i], off));
                nrm.Add(Vector3.forward);
                uv.Add(LeafAtlas.InCell(faceA, face[i], frame.aspect));
                vuv.Add(face[i]);
            }
            // AddTri sets each winding to face Vector3.forward, whatever order the triangulation
            // produced.
            for (int i = 0; i < tris.Count; i += 3)
                AddTri(tri, v, bAt + tris[i], bAt + tris[i + 1], bAt + tris[i + 2], Vector3.forward);

            int backAt = v.Count;
            for (int i = 0; i < faceN; i++)
            {
                v.Add(frame.ToLocal(face[i], -off));
                nrm.Add(Vector3.back);
                uv.Add(LeafAtlas.InCell(faceB, face[i], frame.aspect));
                vuv.Add(face[i]);
            }
            for (int i = 0; i < tris.Count; i += 3)
                AddTri(tri, v, backAt + tris[i], backAt + tris[i + 1], backAt + tris[i + 2], Vector3.back);

            int triAt = tri.Count;
            // The rim treats the first edgeCount face points as the closed outline in order; fewer
            // than three points cannot form a loop.
            if (s.thick && edgeCount >= 3)
            {
                var rim = new List<Vector3>(edgeCount);
                // Shoelace sum over the outline in local x,y; its sign tells which side of each
                // tangent points outward.
                float orient = 0;
                for (int i = 0; i < edgeCount; i++)
                {
                    Vector3 c = v[bAt + i], d = v[bAt + (i + 1) % edgeCount];
                    orient += c.x * d.y - d.x * c.y;
                }
                for (int i = 0; i < edgeCount; i++)
                {
                    // Central-difference tangent through the previous and next outline points,
                    // wrapping at both ends; a zero-length result falls back to Vector3.right.
                    Vector3 t = v[bAt + (i + 1) % edgeCount] - v[bAt + (i - 1 + edgeCount) % edgeCount];
                    Vector3 n = orient > 0 ? new Vector3(t.y, -t.x, 0) : new Vector3(-t.y, t.x, 0);
                    rim.Add(n.sqrMagnitude > 1e-20f ? n.normalized : Vector3.right);
                }
                int rimAt = v.Count;
                // Each outline point adds a front/back pair, so point i's pair starts at rimAt +
                // 2i.
                for (int i = 0; i < edgeCount; i++)
                {
                    var u = LeafAtlas.InCell(faceA, face[i], frame.aspect);
                    v.Add(frame.ToLocal(face[i], off)); nrm.Add(rim[i]); uv.Add(u); vuv.Add(face[i]);
                    v.Add(frame.ToLocal(face[i], -off)); nrm.Add(rim[i]); uv.Add(u); vuv.Add(face[i]);
                }
                for (int i = 0; i < edgeCount; i++)
                {
                    int j = (i + 1) % edgeCount;
                    int a0 = rimAt + i * 2, a1 = a0 + 1, b0 = rimAt + j * 2, b1 = b0 + 1;
                    // The summed neighbouring normals give AddTri the outward direction for both
                    // triangles of the quad.
                    Vector3 n = rim[i] + rim[j];
                    AddTri(tri, v, a0, a1, b1, n);
                    AddTri(tri, v, a0, b1, b0, n);
                }
            }

            // Bend offsets come in millimetres and are scaled by 0.001, like the other millimetre
            // values here.
            var bend = LeafBend.For(fan0, fan1, frame.mmPerPu, s.foldDeg, s.droop);
            if (!bend.IsFlat())
            {
                for (int i = 0; i < vuv.Count; i++)
                {
                    var p = v[i];
                    p.z += bend.OffsetMm(vuv[i]) * 0.001f;
                    v[i] = p;
                }
                // Recompute the front and back normals from the bent face triangles.
                var acc = new Vector3[backAt + faceN];
                for (int i = 0; i < triAt; i += 3)
                {
                    int a = tri[i], b = tri[i + 1], c = tri[i + 2];
                    Vector3 f = Vector3.Cross(v[b] - v[a], v[c] - v[a]);
                    acc[a] += f; acc[b] += f; acc[c] += f;
                }
                for (int i = 0; i < acc.Length; i++)
                    if (acc[i].sqrMagnitude > 1e-30f) nrm[i] = acc[i].normalized;
            }

            // Fewer than two twig points give no direction, so no twig is added.
            if (twigPathPu != null && twigPathPu.Count >= 2)
                stats.twigTriangles = AddTwig(twigPathPu, frame, s, strip, v, nrm, uv, tri);

            var mesh = new Mesh { name = "Leaf" };
            // 16-bit indices cannot address more than 65535 vertices, so larger meshes switch to
            // 32-bit.
            mesh.indexFormat = v.Count > 65000
                ? UnityEngine.Rendering.IndexFormat.UInt32
                : UnityEngine.Rendering.IndexFormat.UInt16;
            mesh.SetVertices(v);
            mesh.SetNormals(nrm);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(tri, 0, true);
            // Runs after normals and UVs are set, since Unity derives tangents from both.
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            stats.vertices = v.Count;
            return mesh;
        }

        /// <summary>
        /// Drops samples closer than minGap to the last kept point unless they end a sample span;
        /// for example, length 36 with maxEdgePoints 360 gives a minGap of 0.1. Returns an empty
        /// list when the curve has fewer than three samples.
        /// </summary>
        public static List<Vector2> EdgePoints(StrataShape outline)
        {
            var o = new List<Vector2>();
            var curve = StrataCurve.Sample(outline);
            if (curve == null || curve.Count < 3) return o;
            int n = curve.Count;
            // A closing sample that repeats the first is left out of both the length and the
            // resampling.
            if ((curve[n - 1] - curve[0]).sqrMagnitude < 1e-12f) n--;

            float len = 0;
            for (int i = 1; i < n; i++) len += (curve[i] - curve[i - 1]).magnitude;
            float minGap = len / Mathf.Max(16, maxEdgePoints);

            Vector2 kept = curve[0];
            o.Add(kept);
            for (int i = 1; i < n; i++)
            {
                // Points at a sample span boundary are always kept.
                bool boundary = i + 1 >= outline.sampleSpan.Count || outline.sampleSpan[i + 1] != outline.sampleSpan[i];
                float gap = (curve[i] - kept).magnitude;
                if (gap < 1e-6f) continue;
                if (!boundary && gap < minGap) continue;
                o.Add(curve[i]);
                kept = curve[i];
            }
            // Removes a last point that lands back on the first, as long as more than three
            // remain.
            if (o.Count > 3 && (o[o.Count - 1] - o[0]).sqrMagnitude < 1e-12f) o.RemoveAt(o.Count - 1);
            return o;
        }

        /// <summary>
        /// Sweeps a tube along the twig path and appends it to the caller's lists, returning
        /// TubeSweep's count or 0 when the sweep makes nothing.
        /// </summary>
        private static int AddTwig(
            List<Vector2> pathPu, LeafFrame frame, LeafSettings s, Rect strip,
            List<Vector3> v, List<Vector3> nrm, List<Vector2> uv, List<int> tri)
        {
            // Half the twig width, at least 0.05 mm, converted from millimetres.
            float rad = Mathf.Max(0.05f, s.twigWidthMm * 0.5f) * 0.001f;

            var spine = new List<Vector3>();
            var radii = new List<float>();
            var nrms = new List<Vector3>();

            Vector3 root = frame.ToLocal(pathPu[0], 0), next = frame.ToLocal(pathPu[1], 0);
            // The spine starts beyond the root, away from the second point, by at least three
            // radii or 6% of the leaf length, at three quarters of the radius; if the first two
            // points coincide, it extends along Vector3.up.
            var rootDir = (root - next).sqrMagnitude > 1e-14f ? (root - next).normalized : Vector3.up;
            float blunt = Mathf.Max(rad * 3, s.lengthMm * 0.06f * 0.001f);
            spine.Add(root + rootDir * blunt);
            radii.Add(rad * 0.75f);
            nrms.Add(Vector3.forward);

            float pathLen = 0;
            for (int i = 1; i < pathPu.Count; i++) pathLen += (frame.ToLocal(pathPu[i], 0) - frame.ToLocal(pathPu[i - 1], 0)).magnitude;
            float acc = 0;
            for (int i = 0; i < pathPu.Count; i++)
            {
                var p = frame.ToLocal(pathPu[i], 0);
                if (i > 0) acc += (p - spine[spine.Count - 1]).magnitude;
                // u runs from 0 to 1 along the path and tapers the radius from 1.15 to 0.65 times
                // rad; the blunt extension adds nothing to acc.
                float u = pathLen > 1e-9f ? Mathf.Clamp01(acc / pathLen) : 0;
                spine.Add(p);
                radii.Add(rad * Mathf.Lerp(1.15f, 0.65f, u));
                nrms.Add(Vector3.forward);
            }

            float vLen = 0;
            for (int i = 1; i < spine.Count; i++) vLen += (spine[i] - spine[i - 1]).magnitude;
            var buf = new TubeMeshBuffer(1);
            int made = TubeSweep.Sweep(buf, 0, spine, radii, nrms, twigSides,
                Mathf.Max(1e-6f, vLen), true);
            if (made <= 0) return 0;

            int at = v.Count;
            for (int i = 0; i < buf.verts.Count; i++)
            {
                v.Add(buf.verts[i]);
                nrm.Add(buf.normals[i]);
                var t = buf.uvs[i];
                // The tube's UV axes are swapped into the strip: t.y spans its width and t.x its
                // height, both clamped to the cell.
                uv.Add(new Vector2(strip.xMin + Mathf.Clamp01(t.y) * strip.width, strip.yMin + Mathf.Clamp01(t.x) * strip.height));
            }
            var idx = buf.submeshes[0];
            // Tube indices are local to buf, so they are offset by the prior vertex count.
            for (int i = 0; i < idx.Count; i++) tri.Add(at + idx[i]);
            return made;
        }

        /// <summary>
        /// Swaps two corners when the geometric normal points against want; a degenerate triangle
        /// has a zero dot product and keeps its order.
        /// </summary>
        private static void AddTri(List<int> tri, List<Vector3> v, int ia, int ib, int ic, Vector3 want)
        {
            if (Vector3.Dot(Vector3.Cross(v[ib] - v[ia], v[ic] - v[ia]), want) < 0) { int t = ib; ib = ic; ic = t; }
            tri.Add(ia); tri.Add(ib); tri.Add(ic);
        }
    }
}
