/*
 * Writes a plain-text report of the surface-connectivity and island-mask state for whatever the
 * mouse ray hits, and also runs three chained regression tests. Dump collects the whole report in
 * one StringBuilder through DumpAll. DumpAll finds the components by type, raycasts from the
 * cursor, rebuilds weld ids and an edge census from the collider mesh's adjacency, runs a fresh
 * connectivity solve and reads the mask render textures back into PNG files. TestCubeConnectivity
 * calls TestProjectionDepth, which calls TestCameraFootprint, and each appends to one report line
 * that is logged at the end. Small static helpers handle number formatting, reflection reads and
 * edge-key packing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;

/// <summary>
/// Diagnostic dump for the surface-connectivity / surface-island code path.
///
/// HOW TO USE
/// 1. Nothing to add to a scene: when DebugHooks.enabled is true, the component creates
///    itself after the first scene load and survives scene changes (DontDestroyOnLoad).
/// 2. Set quoteKeyDumpEnabled, aim the mouse at the model, then press ' (apostrophe).
/// 3. The report goes to SurfaceDump.txt in the folder above the data folder.
///    It is overwritten on every press.
///
/// EXTRA METHODS, NO EXTRA KEYS:
///   Dump()                  writes the same file as the ' key
///   TestCubeConnectivity()  builds a unit cube, solves from every triangle, then runs the
///                           projection tests; logs PASS/FAIL to the console
///
/// It reports, all in the mesh's OBJECT space (the space the adjacency lives in):
///   - every connectivity-related field of the components it finds
///   - the raycast result: triangleIndex, hit.point (world AND local), hit.normal
///   - the vertices and triangles of the adjacency, their weld ids and neighbor lists
///   - the welded edges used by other than two triangles, and the hit triangle's edges
///   - the last solve and a fresh solve from this hit, with every seed neighbor's
///     radius, crease and cone test spelled out
///   - the island mask state and a readback of the island mask render textures
///     (and a PNG per submesh)
///   - brush, angle cutoff and depth clamp settings, and the shader globals
/// </summary>
public class SurfaceIslandDump : MonoBehaviour
{
    /// <summary>
    /// Combined with the folder chosen by OutputPath; the mask PNGs are written to the same folder.
    /// </summary>
    public string fileName = "SurfaceDump.txt";
    /// <summary>
    /// Only the printed rows are capped; the edge census and the seed-neighbour tests still walk
    /// every triangle.
    /// </summary>
    public int maxListedTriangles = 200;   // triangle rows listed in adjacency
    public int maxListedVertices = 400;    // vertex rows listed

    public bool writeMaskPngs = true;      // also writes SurfaceDump_mask_<submesh>.png

    /// <summary>
    /// Set only after the file was written successfully.
    /// </summary>
    public string lastWrittenPath;
    /// <summary>
    /// Counts successful writes only; the report header shows this value plus one as the number of
    /// the dump being built.
    /// </summary>
    public int dumpCount;
    /// <summary>
    /// Off by default, so the ' key does nothing until this is set, even when DebugHooks.enabled is
    /// true.
    /// </summary>
    public bool quoteKeyDumpEnabled;

    //------------------------------------------------------------------
    // Bootstrap: installs itself when DebugHooks.enabled, no scene work needed.
    //------------------------------------------------------------------

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    public static void Bootstrap()
    {
        // Runs once, after the first scene has loaded; when the hooks are off, this path creates
        // no component.
        if (!DebugHooks.enabled)
            return;

        // An instance that is already in the scene takes precedence, so this path adds at most
        // one.
        if (FindObjectOfType<SurfaceIslandDump>() != null)
            return;

        var go = new GameObject("SurfaceIslandDump");
        go.AddComponent<SurfaceIslandDump>();
        // Keeps the dump object alive across later scene loads; Bootstrap itself does not run
        // again on those loads.
        UnityEngine.Object.DontDestroyOnLoad(go);
    }

    void Update()
    {
        // Both switches are checked every frame, so turning either one off at runtime stops the
        // key at once.
        if (!DebugHooks.enabled || !quoteKeyDumpEnabled)
            return;

        // Keyboard.current is null when the Input System has no keyboard device, and the method
        // then returns without dumping.
        var kb = Keyboard.current;
        if (kb == null)
            return;

        // NEW INPUT SYSTEM.
        if (kb.quoteKey.wasPressedThisFrame)
            Dump();
    }

    /// <summary>
    /// Equivalent of pressing the ' key: one-shot dump of everything to
    /// SurfaceDump.txt. Aim the mouse at the model first.
    /// </summary>
    public void Dump()
    {
        // The report is built fully in memory and written once; 64K characters is only the
        // starting capacity, and the builder grows as needed.
        var sb = new StringBuilder(64 * 1024);
        var inv = CultureInfo.InvariantCulture;

        sb.AppendLine("SurfaceIslandDump " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", inv));
        sb.AppendLine("frame " + Time.frameCount + "  dump #" + (dumpCount + 1));
        sb.AppendLine();

        // An exception anywhere in DumpAll ends the report early, but everything gathered up to
        // that point is still written, followed by the exception text.
        try
        {
            DumpAll(sb);
        }
        catch (Exception e)
        {
            sb.AppendLine();
            sb.AppendLine("EXCEPTION during dump: " + e);
        }

        // The file is overwritten on each dump; if the write fails, lastWrittenPath and dumpCount
        // keep their previous values and only an error is logged.
        var path = OutputPath();
        try
        {
            File.WriteAllText(path, sb.ToString());
            lastWrittenPath = path;
            dumpCount++;
            Debug.Log("SurfaceIslandDump: wrote " + path);
        }
        catch (Exception e)
        {
            Debug.LogError("SurfaceIslandDump: could not write " + path + ": " + e.Message);
        }
    }

    /// <summary>
    /// Synthetic regression test for surface connectivity.
    ///
    /// Builds a unit cube out of six quads (each face two triangles, four vertex slots per
    /// face) and checks that the adjacency welds it to 8 corners with no open or
    /// non-manifold edges and that every triangle has 3 neighbors. Then it aims a ray at
    /// every triangle and solves with a small radius: the result must be exactly the two
    /// triangles of that face. The projection tests run afterwards and the whole line is
    /// logged to the console as PASS/FAIL.
    /// </summary>
    public void TestCubeConnectivity()
    {
        // All three chained tests append to this one builder, which is logged as a single console
        // line at the end.
        var report = new StringBuilder("[Surface cube regression] ");
        var go = new GameObject("SurfaceConnectivityRegression");
        var mesh = new Mesh();

        try
        {
            // Corners 0 to 3 lie on z = -0.5 and corners 4 to 7 on z = +0.5, so the cube is one
            // unit wide and centred on the origin.
            var corners = new[] {
                new Vector3(-0.5f, -0.5f, -0.5f), new Vector3( 0.5f, -0.5f, -0.5f),
                new Vector3( 0.5f,  0.5f, -0.5f), new Vector3(-0.5f,  0.5f, -0.5f),
                new Vector3(-0.5f, -0.5f,  0.5f), new Vector3( 0.5f, -0.5f,  0.5f),
                new Vector3( 0.5f,  0.5f,  0.5f), new Vector3(-0.5f,  0.5f,  0.5f)
            };
            // Four corner indices per face. Each face gets its own four vertex slots, so the 24
            // raw vertices sit on only 8 distinct positions, and the adjacency has to weld them
            // back to 8.
            int[] faceQuads = {
                0,3,2,1, 4,5,6,7, 0,4,7,3, 1,2,6,5, 0,1,5,4, 3,7,6,2
            };
            var vertices = new Vector3[24];
            var uv = new Vector2[24];
            var tris = new int[36];
            for (int f = 0; f < 6; f++)
            {
                int v = f * 4;
                int t = f * 6;
                for (int i = 0; i < 4; i++)
                    vertices[v + i] = corners[faceQuads[v + i]];

                uv[v + 0] = Vector2.zero;
                uv[v + 1] = Vector2.right;
                uv[v + 2] = Vector2.one;
                uv[v + 3] = Vector2.up;
                // Each quad is split along the diagonal from slot v to slot v + 2, so triangles 2f
                // and 2f + 1 always make up face f; for example, face 2 yields triangles 4 and 5.
                tris[t + 0] = v; tris[t + 1] = v + 1; tris[t + 2] = v + 2;
                tris[t + 3] = v; tris[t + 4] = v + 2; tris[t + 5] = v + 3;
            }
            mesh.vertices = vertices;
            mesh.uv = uv;
            mesh.triangles = tris;
            mesh.RecalculateBounds();

            var collider = go.AddComponent<MeshCollider>();
            collider.sharedMesh = mesh;
            // The cache and the connectivity are added to the same throwaway object, and the
            // connectivity is wired to this cache explicitly.
            var cache = go.AddComponent<MeshAdjacencyCache>();
            var connectivity = go.AddComponent<SurfaceConnectivity>();
            connectivity.adjacencyCache = cache;

            MeshAdjacency adj = cache.GetNow(mesh);
            // A closed cube of 12 triangles has 12 × 3 / 2 = 18 edges, each shared by exactly two
            // triangles, so the only correct result is zero open and zero non-manifold edges.
            bool adjacencyOk = adj.weldedVertexCount == 8
                && adj.openEdgeCount == 0
                && adj.nonManifoldEdgeCount == 0;

            int twoFaceCoverage = 0;
            // Pushes the new object's transform into the physics scene, so the Raycast calls below
            // see the collider in this same frame.
            Physics.SyncTransforms();
            for (int t = 0; t < 12; t++)
            {
                // On a closed triangulated surface, each triangle borders exactly three others,
                // one across each of its edges.
                adjacencyOk &= adj.neighborCount[t] == 3;
                // The other triangle of the same face.
                int opposite = t ^ 1;

                // A point near the face centre, pulled slightly towards this triangle's
                // centroid, then a ray from outside along the face normal back onto it.
                Vector3 faceCenter = adj.faceCentroids[t] * 0.03f
                    + (vertices[tris[t * 3]] + vertices[tris[(t / 2) * 6 + 2]]) * 0.485f;
                // In faceCenter, vertices[tris[t*3]] is slot v and vertices[tris[(t/2)*6+2]] is
                // slot v + 2, which are opposite quad corners. Their sum times 0.485 is therefore
                // 0.97 of the face centre, and adding 0.03 of this triangle's centroid makes the
                // weights sum to 1. The result is a point just off the diagonal, inside triangle
                // t.
                Vector3 n = adj.faceNormals[t];
                // The ray starts 2 units out along the face normal and points back at the face, so
                // the first surface it meets is this face, at distance 2, inside the 3-unit limit.
                var ray = new Ray(faceCenter + n * 2f, -n);
                if (!collider.Raycast(ray, out RaycastHit hit, 3f))
                    continue;
                // A seed counts only if the ray landed on the intended triangle and the solve
                // succeeded; a radius of 0.1 is small next to the 1-unit face, so the test expects
                // just the two triangles of that face.
                if (hit.triangleIndex != t || !connectivity.Solve(hit, 0.1f))
                    continue;
                if (connectivity.lastResult.Count == 2 && connectivity.lastResult.Contains(opposite))
                    twoFaceCoverage++;
            }

            // PASS needs every adjacency check plus all 12 seeds; a single missed raycast or wrong
            // island turns the line into FAIL.
            bool ok = adjacencyOk && twoFaceCoverage == 12;
            report.Append(ok ? "PASS" : "FAIL");
            report.Append(" | welded corners=" + adj.weldedVertexCount + "/8");
            report.Append(" | open edges=" + adj.openEdgeCount + " | non-manifold=" + adj.nonManifoldEdgeCount);
            report.Append(" | two-triangle coverage=" + twoFaceCoverage + "/12 seeds (hard corners excluded)");
            // Runs inside the same try block, so an exception in the projection or GPU tests also
            // lands in the FAIL text, and the cube is still destroyed.
            TestProjectionDepth(report);
        }
        catch (Exception e)
        {
            report.Append("FAIL | " + e);
        }
        finally
        {
            // Destroy only takes effect at the end of the frame, so the object is deactivated
            // first to take its collider out of play right away.
            go.SetActive(false);
            Destroy(go);
            Destroy(mesh);
        }

        Debug.Log(report.ToString());
    }

    /// <summary>
    /// Projection regression for wide decals. With screen orientation the dab must face
    /// forward, no depth clamp may be active and the depth strength must stay above 0.99
    /// for 0/45/60/80 degree surfaces. With stick-to-surface and normal orientation the dab
    /// must project along the normal and the depth clamp must set the decal depth.
    /// </summary>
    public void TestProjectionDepth(StringBuilder report)
    {
        var go = new GameObject("ProjectionDepthRegression");
        // Deactivated before any component is added, so Unity does not awaken or enable the added
        // components; the test drives them only through direct method calls.
        go.SetActive(false);
        try
        {
            var brush = go.AddComponent<DecalBrushController>();
            var settings = go.AddComponent<DecalSettings>();
            var bridge = go.AddComponent<DecalBridge>();
            var clamp = go.AddComponent<SurfaceDepthClamp>();
            brush.settings = settings;
            bridge.decalBrush = brush;
            bridge.surfaceDepthClamp = clamp;

            bool depthOk = true;
            float minDepthStrength = 1f;
            foreach (bool follow in new[] { false })
            {
                brush.stickToSurface = follow;
                settings.orientation = follow ? OrientationMode.Normal : OrientationMode.Screen;
                foreach (bool hardEdges in new[] { false, true })
                foreach (float degrees in new[] { 0f, 45f, 60f, 80f })
                {
                    // Rotates the back vector about the Y axis: 0 degrees gives (0, 0, -1) and 90
                    // degrees would give (-1, 0, 0), so the four angles stand for increasingly
                    // oblique surfaces.
                    Vector3 direction = Quaternion.AngleAxis(degrees, Vector3.up) * Vector3.back;
                    Quaternion rotation = brush.DabRotation(direction, Vector3.back,
                        Vector3.forward, Vector3.up, hardEdges);
                    Vector3 localScale = bridge.DecalScale(new Vector3(2f, 1f, 1f), 0.5f);
                    // The depth span the slope adds across a width of 2 at this angle: 0 at 0
                    // degrees, 2 at 45, about 3.46 at 60 and about 11.34 at 80.
                    float localEdge = 2f * Mathf.Tan(degrees * Mathf.Deg2Rad);
                    // Strength is 1 minus the clamped ratio of that span to the decal depth,
                    // raised to the hardness. With a positive hardness, 0 degrees gives exactly 1,
                    // and staying above 0.99 needs the powered ratio to stay below 0.01.
                    float depthStrength = 1f - Mathf.Pow(Mathf.Clamp01(localEdge / localScale.z),
                        bridge.DecalHardness(1f));
                    // The weakest case across all angles and cutoff settings is kept for the
                    // report line.
                    minDepthStrength = Mathf.Min(minDepthStrength, depthStrength);
                    // The rotated forward axis must stay within about 2.6 degrees of world forward
                    // (a dot product above 0.999), so the dab faces forward whatever the surface
                    // angle.
                    depthOk &= depthStrength > 0.99f && !bridge.DepthClampActive()
                        && !brush.DabProjectsAlongNormal()
                        && Vector3.Dot(rotation * Vector3.forward, Vector3.forward) > 0.999f;
                }
            }
            // Sticking to the surface with normal orientation must switch the depth clamp on.
            brush.stickToSurface = true;
            // Screen orientation was the only case the loop ran, so normal orientation is set here
            // for the stick-to-surface checks.
            settings.orientation = OrientationMode.Normal;
            Vector3 clampedScale = bridge.DecalScale(Vector3.one, 0.5f);
            // With the clamp active, the depth from DecalScale must equal the depth from
            // SurfaceDepthClamp.Apply for the same inputs, and DecalWrapping must return 0.75
            // unchanged.
            depthOk &= brush.DabProjectsAlongNormal() && bridge.DepthClampActive()
                && Mathf.Approximately(clampedScale.z, clamp.Apply(Vector3.one, 0.5f).z)
                && Mathf.Approximately(bridge.DecalWrapping(0.75f), 0.75f);
            report.Append(" | camera projection=" + (depthOk ? "PASS" : "FAIL")
                + " (0/45/60/80 deg, cutoff on/off, both controls, wide brush, normal clamp)"
                + " min depth strength=" + minDepthStrength
                .ToString("F4", CultureInfo.InvariantCulture));
            // Restored before the GPU footprint test, which reuses the same brush and bridge.
            brush.stickToSurface = false;

            TestCameraFootprint(brush, bridge, report);
        }
        finally
        {
            // Destroying the object also destroys the four components added to it.
            Destroy(go);
        }
    }

    /// <summary>
    /// Draws the decal shader onto an oblique quad and reads the result back from the GPU,
    /// once with wrapping 1 and once with the bridge's wrapping. The bridge's wrapping must
    /// cover the inner circle of the shape, wrapping 1 must not.
    /// </summary>
    public void TestCameraFootprint(DecalBrushController brush, DecalBridge bridge, StringBuilder report)
    {
        // The resources are created before the try block so that the finally block can release
        // them whichever step throws.
        Mesh quad = new Mesh();
        Material material = null;
        Texture2D shape = new Texture2D(128, 128, TextureFormat.RGBA32, false, true);
        Texture2D readback = new Texture2D(128, 128, TextureFormat.RGBA32, false, true);
        // GetTemporary is paired with ReleaseTemporary in the finally block; with linear
        // read/write, the values are stored without sRGB conversion.
        RenderTexture target = RenderTexture.GetTemporary(128, 128, 0, RenderTextureFormat.ARGB32,
            RenderTextureReadWrite.Linear);
        // Saved because the readback below changes the active render texture; it is restored in
        // the finally block.
        RenderTexture previous = RenderTexture.active;
        CommandBuffer buffer = new CommandBuffer();
        try
        {
            // If the shader cannot be found, the test throws, and the catch in
            // TestCubeConnectivity turns the exception into FAIL text.
            Shader shader = Shader.Find("Hidden/PaintCore/CwDecal");
            if (shader == null)
                throw new Exception("Decal shader missing");
            material = new Material(shader);
            // tan 60 is about 1.732: the quad's z runs from -1.732 at y = -1 to +1.732 at y = +1,
            // so its plane is tilted 60 degrees from the XY plane, and (0, 1.732, -1) normalised
            // is perpendicular to it.
            float edge = Mathf.Tan(60f * Mathf.Deg2Rad);
            Vector3 obliqueDirection = new Vector3(0f, edge, -1f).normalized;
            brush.DabRotation(obliqueDirection, obliqueDirection, Vector3.forward, Vector3.up, false);
            // A unit scale at size 1; its inverse becomes the shader's _Matrix below.
            Vector3 scale = bridge.DecalScale(Vector3.one, 1f);
            quad.vertices = new[] {
                new Vector3(-1f, -1f, -edge), new Vector3(1f, -1f, -edge),
                new Vector3(1f, 1f, edge), new Vector3(-1f, 1f, edge)
            };
            quad.uv = new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up };
            quad.normals = new[] { obliqueDirection, obliqueDirection, obliqueDirection, obliqueDirection };
            quad.tangents = new[] {
                new Vector4(1f, 0f, 0f, 1f), new Vector4(1f, 0f, 0f, 1f),
                new Vector4(1f, 0f, 0f, 1f), new Vector4(1f, 0f, 0f, 1f)
            };
            quad.triangles = new[] { 0, 2, 1, 0, 3, 2 };

            // A circular shape mask. Pixel centres map to [-1, 1] through (x + 0.5) / 64 - 1, so x
            // = 0 gives -0.992 and x = 127 gives 0.992; texels inside the unit circle are white
            // and the rest are clear.
            Color[] shapePixels = new Color[128 * 128];
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                {
                    float shapeX = ((x + 0.5f) / 64f) - 1f;
                    float shapeY = ((y + 0.5f) / 64f) - 1f;
                    shapePixels[(y * 128) + x] = shapeX * shapeX + shapeY * shapeY < 1f
                        ? Color.white : Color.clear;
                }
            shape.SetPixels(shapePixels);
            shape.Apply();
            // Clamp makes samples outside [0, 1] repeat the edge texels instead of wrapping around
            // to the opposite side of the shape.
            shape.wrapMode = TextureWrapMode.Clamp;

            // The material's properties are all set by hand here; the green colour is what the
            // readback below tests for.
            material.SetTexture("_Texture", Texture2D.whiteTexture);
            material.SetTexture("_Shape", shape);
            material.SetVector("_ShapeChannel", new Vector4(0f, 0f, 0f, 1f));
            material.SetTexture("_Buffer", Texture2D.blackTexture);
            material.SetVector("_Channels", Vector4.one);
            material.SetVector("_Coord", new Vector4(1f, 0f, 0f, 0f));
            material.SetFloat("_In3D", 1f);
            material.SetMatrix("_Matrix", Matrix4x4.Scale(scale).inverse);
            material.SetVector("_Position", Vector4.zero);
            material.SetVector("_Direction", Vector3.forward);
            material.SetColor("_Color", Color.green);
            material.SetFloat("_Opacity", 1f);
            material.SetFloat("_Hardness", bridge.DecalHardness(1f));
            material.SetVector("_NormalFront", new Vector4(1f, 100f, 0f, 0f));
            material.SetVector("_NormalBack", new Vector4(0f, 100f, 0f, 0f));
            material.SetFloat("_TileTransition", 1f);
            material.SetVector("_MaskInvert", new Vector4(1f, 0f, 0f, 0f));
            material.SetTexture("_LocalMaskTexture", Texture2D.whiteTexture);
            material.SetVector("_LocalMaskChannel", new Vector4(1f, 0f, 0f, 0f));
            material.SetMatrix("_DepthMatrix", Matrix4x4.identity);
            material.SetVector("_DepthData", new Vector4(0f, 0f, 0f, -1f));
            material.SetFloat("_SurfaceIslandMode", 0f);
            material.SetFloat("_BrushAngleGeoNormal", 0f);
            material.SetVector("_BrushAngleRefDir", Vector4.zero);

            // counts[0] holds the green texels for wrapping 1 and counts[1] those for the bridge's
            // wrapping; covered is the number of inner-circle texels, counted only in the first
            // pass.
            int[] counts = new int[2];
            int covered = 0;

            for (int mode = 0; mode < 2; mode++)
            {
                // Mode 0 draws with wrapping 1, and mode 1 with whatever DecalWrapping(1) returns.
                material.SetFloat("_Wrapping", mode == 0 ? 1f : bridge.DecalWrapping(1f));
                buffer.Clear();
                buffer.SetRenderTarget(target);
                // The target is cleared to transparent before each draw, so the second pass's
                // count is not affected by the first.
                buffer.ClearRenderTarget(false, true, Color.clear);
                buffer.DrawMesh(quad, Matrix4x4.identity, material, 0, 0);
                // The buffer runs immediately, so the ReadPixels call below copies this pass's
                // result from the active target.
                Graphics.ExecuteCommandBuffer(buffer);
                RenderTexture.active = target;
                readback.ReadPixels(new Rect(0f, 0f, 128f, 128f), 0, 0);
                readback.Apply();
                Color[] pixels = readback.GetPixels();
                for (int y = 0; y < 128; y++)
                    for (int x = 0; x < 128; x++)
                    {
                        float shapeX = ((x + 0.5f) / 64f) - 1f;
                        float shapeY = ((y + 0.5f) / 64f) - 1f;
                        // Only texels within radius 0.9 (0.81 is 0.9 squared) are tested, which
                        // leaves a margin inside the circle's rim at radius 1.
                        if (shapeX * shapeX + shapeY * shapeY > 0.81f)
                            continue;
                        if (mode == 0)
                            covered++;
                        if (pixels[(y * 128) + x].g > 0.95f)
                            counts[mode]++;
                    }
            }

            // The bridge's wrapping must paint at least 99% of the inner circle green, and
            // wrapping 1 must paint less than 90%. For example, with 10,000 inner texels, that
            // means at least 9,900 for the first and fewer than 9,000 for the second.
            bool silhouetteOk = counts[1] >= covered * 0.99f && counts[0] < covered * 0.9f
                && !brush.PreviewUsesWrap();
            report.Append(" | camera GPU footprint=" + (silhouetteOk ? "PASS" : "FAIL")
                + " oldWrap=" + counts[0] + "/" + covered + " fixed=" + counts[1] + "/" + covered);
        }
        finally
        {
            // Restores whichever render texture was active before the test, even if a step above
            // threw.
            RenderTexture.active = previous;
            buffer.Release();
            RenderTexture.ReleaseTemporary(target);
            Destroy(quad);
            Destroy(material);
            Destroy(shape);
            Destroy(readback);
        }
    }

    public string OutputPath()
    {
        string dir;
        try
        {
            // GetFullPath resolves the ".." into the parent of the data folder; if that throws,
            // persistentDataPath is used instead.
            dir = Path.GetFullPath(Path.Combine(Application.dataPath, ".."));
        }
        catch
        {
            dir = Application.persistentDataPath;
        }
        return Path.Combine(dir, fileName);
    }

    private void DumpAll(StringBuilder sb)
    {
        // FindObjectOfType returns one active instance of each type, so with several brushes or
        // masks in the scene, only one of each is reported.
        var brush = FindObjectOfType<DecalBrushController>();
        var conn = FindObjectOfType<SurfaceConnectivity>();
        var mask = FindObjectOfType<SurfaceIslandMask>();
        var cache = FindObjectOfType<MeshAdjacencyCache>();
        // The brush's own angle cutoff and settings take precedence; the scene is searched for
        // them only when there is no brush.
        var brushAngle = brush != null ? brush.brushAngle : FindObjectOfType<BrushAngleCutoff>();
        var settings = brush != null ? brush.settings : FindObjectOfType<DecalSettings>();
        var clamp = FindObjectOfType<SurfaceDepthClamp>();

        sb.AppendLine("== COMPONENTS ==");
        sb.AppendLine("DecalBrushController: " + Present(brush));
        sb.AppendLine("SurfaceConnectivity : " + Present(conn));
        sb.AppendLine("SurfaceIslandMask   : " + Present(mask));
        sb.AppendLine("MeshAdjacencyCache  : " + Present(cache));
        sb.AppendLine("BrushAngleCutoff    : " + Present(brushAngle));
        sb.AppendLine("DecalSettings       : " + Present(settings));
        sb.AppendLine("SurfaceDepthClamp   : " + Present(clamp));
        if (brush != null)
        {
            sb.AppendLine("brush.surfaceIsland wired: " + (brush.surfaceIsland != null));
            sb.AppendLine("brush.stickToSurface     : " + brush.stickToSurface);
            sb.AppendLine("brush.ScreenOriented()   : " + brush.ScreenOriented());
        }
        if (conn != null)
        {
            sb.AppendLine("conn.adjacencyCache wired: " + (conn.adjacencyCache != null));
            // Falls back to the cache wired into the connectivity when none was found in the
            // scene.
            if (cache == null)
                cache = conn.adjacencyCache;
        }
        if (mask != null)
            sb.AppendLine("mask.connectivity wired  : " + (mask.connectivity != null));

        // ----------------------------------------------------------------
        // 2. What the mouse is pointing at right now.
        // ----------------------------------------------------------------
        sb.AppendLine();
        sb.AppendLine("== RAYCAST UNDER CURSOR ==");
        // The brush's view camera is preferred over Camera.main; with no camera at all, the report
        // ends after the component section.
        Camera cam = (brush != null && brush.viewCamera != null) ? brush.viewCamera : Camera.main;
        if (cam == null)
        {
            sb.AppendLine("no camera");
            return;
        }
        // NEW INPUT SYSTEM: Mouse.position is an
        // InputControl<Vector2> on a Pointer, not a Vector2 field.
        Vector2 mouse = Mouse.current != null ? Mouse.current.position.ReadValue() : Vector2.zero;
        // Without a mouse device, the position is (0, 0), the bottom-left screen corner, so a ray
        // is still cast.
        Ray ray = cam.ScreenPointToRay(new Vector3(mouse.x, mouse.y, 0f));
        sb.AppendLine("mouse px " + V(mouse) + "  ray origin " + V(ray.origin) + "  dir " + V(ray.direction));
        sb.AppendLine("Physics.queriesHitBackfaces: " + Physics.queriesHitBackfaces);

        // Unlimited distance, filtered by the layer mask from OrientationGizmo.PaintRaycastMask().
        bool hit = Physics.Raycast(ray, out RaycastHit rh, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask());
        sb.AppendLine("hit: " + hit);
        // A miss ends the report here, because every later section needs the hit.
        if (!hit)
        {
            sb.AppendLine("(point the mouse at the model and press ' again)");
            return;
        }

        Transform collTr = rh.collider.transform;
        sb.AppendLine("collider object : " + collTr.name + " (id " + rh.collider.GetEntityId() + ")");
        sb.AppendLine("triangleIndex   : " + rh.triangleIndex);
        sb.AppendLine("point (world)   : " + V(rh.point));
        // The hit point in the collider transform's space, which is the space the adjacency
        // positions and the seed tests below use.
        sb.AppendLine("point (local)   : " + V(collTr.InverseTransformPoint(rh.point)));
        sb.AppendLine("normal (world)  : " + V(rh.normal));
        sb.AppendLine("distance        : " + F(rh.distance));
        sb.AppendLine("barycentric     : " + V(rh.barycentricCoordinate));
        sb.AppendLine("lossyScale      : " + V(collTr.lossyScale) + "  localScale " + V(collTr.localScale));
        sb.AppendLine("rotation (euler): " + V(collTr.rotation.eulerAngles));

        var meshCollider = rh.collider as MeshCollider;
        Mesh colliderMesh = meshCollider != null ? meshCollider.sharedMesh : null;
        sb.AppendLine("collider is MeshCollider: " + (meshCollider != null)
            + (meshCollider != null ? "  convex " + meshCollider.convex : ""));
        // A collider that is not a MeshCollider, or one without a mesh, ends the report here,
        // because the adjacency is built from the collider's mesh.
        if (colliderMesh == null)
        {
            sb.AppendLine("collider sharedMesh: NULL");
            return;
        }

        DescribeMesh(sb, "collider mesh", colliderMesh);

        // The renderer the player actually paints / deforms, if different from the collider.
        MeshFilter mf = collTr.GetComponent<MeshFilter>();
        if (mf == null)
            mf = collTr.GetComponentInParent<MeshFilter>();
        SkinnedMeshRenderer smr = collTr.GetComponent<SkinnedMeshRenderer>();
        if (smr == null)
            smr = collTr.GetComponentInParent<SkinnedMeshRenderer>();
        // When both are found, the MeshFilter's mesh takes precedence over the skinned mesh
        // renderer's.
        Mesh renderMesh = mf != null ? mf.sharedMesh : (smr != null ? smr.sharedMesh : null);
        if (renderMesh != null)
        {
            DescribeMesh(sb, "render mesh", renderMesh);
            // A reference comparison: true only when the renderer and the collider share the same
            // Mesh object.
            sb.AppendLine("render mesh IS collider mesh: " + (renderMesh == colliderMesh));
        }
        else
        {
            sb.AppendLine("render mesh: none found on " + collTr.name);
        }

        var renderer = collTr.GetComponent<Renderer>();
        if (renderer == null)
            renderer = collTr.GetComponentInParent<Renderer>();
        if (renderer != null)
        {
            Material[] mats = renderer.sharedMaterials;
            sb.AppendLine("renderer materials: " + mats.Length);
            for (int i = 0; i < mats.Length; i++)
                sb.AppendLine("  [" + i + "] " + (mats[i] != null ? mats[i].name + " / " + (mats[i].shader != null ? mats[i].shader.name : "no shader") : "null"));
        }

        // ----------------------------------------------------------------
        // 3. The adjacency of the collider mesh.
        // ----------------------------------------------------------------
        sb.AppendLine();
        sb.AppendLine("== MESH ADJACENCY (collider mesh) ==");
        MeshAdjacency adj = null;
        if (cache != null)
        {
            // The adjacency comes from the cache for the collider mesh; its build and reject
            // counters are printed alongside.
            adj = cache.GetNow(colliderMesh);
            sb.AppendLine("cache buildCount " + cache.buildCount + "  rejectCount " + cache.rejectCount);
        }
        else
        {
            sb.AppendLine("no MeshAdjacencyCache - building a throwaway adjacency");
            // Without a cache, a local adjacency is built only for this report; if Build fails,
            // adj stays null and the adjacency listings are skipped.
            adj = new MeshAdjacency();
            if (!adj.Build(colliderMesh))
                adj = null;
        }

        if (adj == null)
        {
            sb.AppendLine("adjacency: NULL (mesh unreadable or empty) -> brush falls back to unmasked painting");
        }
        else
        {
            sb.AppendLine("sourceMesh matches collider mesh: " + (adj.sourceMesh == colliderMesh));
            // The count read live from the mesh lets a cached adjacency that no longer matches the
            // mesh show up as a mismatch.
            sb.AppendLine("triangleCount " + adj.triangleCount + " (live mesh has " + (colliderMesh.triangles.Length / 3) + ")");
            sb.AppendLine("weldedVertexCount " + adj.weldedVertexCount + " of " + adj.vertices.Length + " raw vertices");
            sb.AppendLine("openEdgeCount " + adj.openEdgeCount + "  nonManifoldEdgeCount " + adj.nonManifoldEdgeCount);
            sb.AppendLine("uv present: " + (adj.uv != null));
            sb.AppendLine("faceRadii present: " + (adj.faceRadii != null && adj.faceRadii.Length == adj.triangleCount));

            // These weld ids come from RebuildWeldIds's own quantisation and are used for the
            // listings and the edge census below.
            int[] weldIds = RebuildWeldIds(adj);

            int vRows = Mathf.Min(adj.vertices.Length, maxListedVertices);
            sb.AppendLine();
            sb.AppendLine("-- vertices (" + vRows + " of " + adj.vertices.Length + ") : index  weldId  position  uv  normal");
            var colliderNrm = colliderMesh.normals;
            for (int v = 0; v < vRows; v++)
            {
                sb.Append("  v" + v + "  w" + weldIds[v] + "  " + V(adj.vertices[v]));
                sb.Append("  uv " + (adj.uv != null ? V(adj.uv[v]) : "-"));
                // Normals are shown only when the collider mesh's normal array matches the
                // adjacency vertices one to one.
                sb.Append("  n " + (colliderNrm != null && colliderNrm.Length == adj.vertices.Length ? V(colliderNrm[v]) : "-"));
                sb.AppendLine();
            }

            int tRows = Mathf.Min(adj.triangleCount, maxListedTriangles);
            sb.AppendLine();
            sb.AppendLine("-- triangles (" + tRows + " of " + adj.triangleCount + ") : t  submesh  indices  weldIds  faceNormal(obj)  centroid(obj)  radius  neighbors");
            for (int t = 0; t < tRows; t++)
            {
                int b = t * 3;
                int v0 = adj.triangles[b], v1 = adj.triangles[b + 1], v2 = adj.triangles[b + 2];
                // Marks the triangle the cursor ray hit, so it can be found in a long listing.
                sb.Append("  t" + t + (t == rh.triangleIndex ? " <HIT>" : ""));
                sb.Append("  sm" + adj.triangleSubmesh[t]);
                sb.Append("  [" + v0 + "," + v1 + "," + v2 + "]");
                sb.Append("  w[" + weldIds[v0] + "," + weldIds[v1] + "," + weldIds[v2] + "]");
                sb.Append("  n " + V(adj.faceNormals[t]));
                sb.Append("  c " + V(adj.faceCentroids[t]));
                sb.Append("  r " + F(adj.faceRadii != null ? adj.faceRadii[t] : -1f));
                sb.Append("  nb[");
                int cnt = adj.neighborCount[t];
                for (int n = 0; n < cnt; n++)
                {
                    if (n > 0) sb.Append(",");
                    sb.Append(adj.GetNeighbor(t, n));
                }
                sb.AppendLine("]");
            }

            // Edge census in WELD space: on a closed surface every edge is used exactly twice.
            sb.AppendLine();
            sb.AppendLine("-- edge census (welded): edges with a user count other than 2");
            var users = new Dictionary<long, List<int>>();
            // Each triangle adds its three welded edges, so on a closed manifold surface every key
            // collects exactly two triangles; one user means an open border, and three or more
            // mean a non-manifold edge.
            for (int t = 0; t < adj.triangleCount; t++)
            {
                int b = t * 3;
                int wa = weldIds[adj.triangles[b]], wb = weldIds[adj.triangles[b + 1]], wc = weldIds[adj.triangles[b + 2]];
                AddUser(users, wa, wb, t);
                AddUser(users, wb, wc, t);
                AddUser(users, wc, wa, t);
            }
            int listedBad = 0;
            foreach (var kv in users)
            {
                if (kv.Value.Count == 2)
                    continue;
                listedBad++;
                // The listing stops after 200 entries, and the break also ends the counting, so
                // the total printed below reads at most 201.
                if (listedBad > 200)
                {
                    sb.AppendLine("  ... (more)");
                    break;
                }
                long key = kv.Key;
                // EdgeKey puts the smaller id in the high 32 bits, so key >> 32 yields the smaller
                // id and the low 32 bits the larger one.
                long wLow = key >> 32;
                long wHigh = key & 0xffffffffL;
                sb.Append("  edge w" + wLow + "-w" + wHigh + "  users " + kv.Value.Count + " : ");
                for (int i = 0; i < kv.Value.Count; i++)
                    sb.Append((i > 0 ? "," : "") + "t" + kv.Value[i]);
                sb.AppendLine();
            }
            sb.AppendLine("  edges total " + users.Count + ", with count != 2: " + listedBad);

            // If the hit triangle exists, print ITS three edges and their users.
            if (rh.triangleIndex >= 0 && rh.triangleIndex < adj.triangleCount)
            {
                // The hit index is range-checked first, because the collider's triangleIndex may
                // not fit the adjacency's triangle count.
                int b = rh.triangleIndex * 3;
                int[] wv = { weldIds[adj.triangles[b]], weldIds[adj.triangles[b + 1]], weldIds[adj.triangles[b + 2]] };
                sb.AppendLine();
                sb.AppendLine("-- hit triangle t" + rh.triangleIndex + " edges:");
                for (int e = 0; e < 3; e++)
                {
                    int wa = wv[e], wb = wv[(e + 1) % 3];
                    // TryGetValue leaves u null when the key is absent, and the edge is then
                    // printed with an empty user list.
                    users.TryGetValue(EdgeKey(wa, wb), out List<int> u);
                    sb.Append("  edge w" + wa + "-w" + wb + " users: ");
                    if (u != null)
                        for (int i = 0; i < u.Count; i++)
                            sb.Append((i > 0 ? "," : "") + "t" + u[i]);
                    sb.AppendLine();
                }
            }
        }

        // ----------------------------------------------------------------
        // 4. The connectivity solve itself.
        // ----------------------------------------------------------------
        sb.AppendLine();
        sb.AppendLine("== SURFACE CONNECTIVITY ==");
        if (conn == null)
        {
            sb.AppendLine("none");
        }
        else
        {
            sb.AppendLine("connectivityEnabled " + conn.connectivityEnabled);
            sb.AppendLine("creaseAngleDegrees " + F(conn.creaseAngleDegrees)
                + "  maxAngleDegrees " + F(conn.maxAngleDegrees));
            sb.AppendLine("radiusSlack " + F(conn.radiusSlack)
                + "  triangleReach " + F(conn.triangleReach)
                + "  extraRadius " + F(conn.extraRadius)
                + "  maxTriangles " + conn.maxTriangles);
            sb.AppendLine();
            // Printed before the fresh solve below, because that solve replaces these fields.
            sb.AppendLine("-- LAST solve (what the last dab / hover used):");
            DumpSolveState(sb, conn);

            // Re-solve HERE from this hit with the settings radius, and report which neighbours
            // pass and which get rejected and WHY.
            float dumpRadius = settings != null ? settings.radius : 0.5f;
            sb.AppendLine();
            sb.AppendLine("-- FRESH solve from this hit, radius " + F(dumpRadius) + " (settings.radius)");
            // For example, if WorldToLocalRadius turns a 0.5 world radius into 0.25 and the slack
            // is 1.2, the local radius is 0.3; a slack below 1 counts as 1.
            sb.AppendLine("   localRadius = " + F(conn.WorldToLocalRadius(collTr, dumpRadius))
                + " x slack " + F(Mathf.Max(1f, conn.radiusSlack)) + " = "
                + F(conn.WorldToLocalRadius(collTr, dumpRadius) * Mathf.Max(1f, conn.radiusSlack)));
            // Solve overwrites the component's last-solve fields, so the state printed after this
            // call reflects this hit rather than the last dab or hover.
            bool okSolve = conn.Solve(rh, dumpRadius);
            sb.AppendLine("   Solve returned " + okSolve);
            DumpSolveState(sb, conn);

            if (adj != null && rh.triangleIndex >= 0 && rh.triangleIndex < adj.triangleCount)
            {
                sb.AppendLine();
                sb.AppendLine("-- seed neighbors, each test spelled out:");
                int st = rh.triangleIndex;
                Vector3 seedNorm = adj.faceNormals[st];
                Vector3 hitNormLocal = collTr.InverseTransformDirection(rh.normal);
                // Flips the seed normal to the same side as the hit normal in local space, so the
                // tests below do not depend on the triangle's winding.
                if (Vector3.Dot(seedNorm, hitNormLocal) < 0f)
                    seedNorm = -seedNorm;
                Vector3 hitObjLocal = collTr.InverseTransformPoint(rh.point);
                // extraRadius is added after conversion to local units, with negative values
                // treated as 0.
                float localRadius = conn.WorldToLocalRadius(collTr, dumpRadius) * Mathf.Max(1f, conn.radiusSlack)
                    + conn.WorldToLocalRadius(collTr, Mathf.Max(0f, conn.extraRadius));
                // Degrees -> cosine, inputs clamped first.
                float creaseCos = Mathf.Cos(Mathf.Clamp(conn.creaseAngleDegrees, 0f, 180f) * Mathf.Deg2Rad);
                // For example, 30 degrees gives a cosine of 0.866. A neighbour passes when its dot
                // product is at least this value, so 0 degrees demands parallel normals and 180
                // lets every normal through.
                float coneCos = Mathf.Cos(Mathf.Clamp(conn.maxAngleDegrees, 0f, 180f) * Mathf.Deg2Rad);
                int cnt = adj.neighborCount[st];
                sb.AppendLine("   seed t" + st + " neighborCount " + cnt + "  seedNormal(obj,oriented) " + V(seedNorm));
                for (int n = 0; n < cnt; n++)
                {
                    int cand = adj.GetNeighbor(st, n);
                    // Measured from the hit point, not from the seed's centroid, to the
                    // candidate's centroid, in object space.
                    float dist = (adj.faceCentroids[cand] - hitObjLocal).magnitude;
                    // The limit also allows for the candidate's own size, scaled by triangleReach;
                    // without face radii, only the local radius applies.
                    float limit = localRadius + (adj.faceRadii != null ? adj.faceRadii[cand] * Mathf.Max(0f, conn.triangleReach) : 0f);
                    Vector3 candNorm = conn.OrientedNormal(adj, cand, seedNorm);
                    // The crease test compares the seed triangle's own oriented normal with the
                    // candidate's, while the cone test below uses the hit-oriented seed normal.
                    float crease = Vector3.Dot(conn.OrientedNormal(adj, st, seedNorm), candNorm);
                    float cone = Vector3.Dot(seedNorm, candNorm);
                    sb.AppendLine("   nb t" + cand + ": centroidDist " + F(dist) + " vs limit " + F(limit)
                        + " -> " + (dist <= limit ? "pass" : "REJECT radius")
                        + " | crease dot " + F(crease) + " vs " + F(creaseCos) + " -> " + (crease >= creaseCos ? "pass" : "REJECT crease")
                        + " | cone dot " + F(cone) + " vs " + F(coneCos) + " -> " + (cone >= coneCos ? "pass" : "REJECT cone"));
                }
                if (cnt == 0)
                    sb.AppendLine("   (no neighbors at all: the adjacency table never linked this triangle to anything)");
            }
        }

        // ----------------------------------------------------------------
        // 5. The island mask state.
        // ----------------------------------------------------------------
        sb.AppendLine();
        sb.AppendLine("== SURFACE ISLAND MASK ==");
        if (mask == null)
        {
            sb.AppendLine("none");
        }
        else
        {
            sb.AppendLine("maskEnabled " + mask.maskEnabled + "  maskResolution " + mask.maskResolution
                + " (" + mask.MaskSize() + ")  dilatePasses " + mask.dilatePasses + "  flipY " + mask.flipY);
            sb.AppendLine("lastMode " + mask.lastMode + "  lastIslandTriangleCount " + mask.lastIslandTriangleCount
                + "  lastMaskedSubmesh " + mask.lastMaskedSubmesh + "  lastSolveSucceeded " + mask.lastSolveSucceeded);
            sb.AppendLine("maskBuildCount " + mask.maskBuildCount + "  solveCacheHits " + mask.solveCacheHits
                + "  resolveMoveFraction " + F(mask.resolveMoveFraction));
            sb.AppendLine("lastSolveMs " + F(mask.lastSolveMs) + "  lastMaskBuildMs " + F(mask.lastMaskBuildMs));

            // Read by reflection, by field name; a field that does not exist prints null instead
            // of failing.
            DumpPrivate(sb, mask, "islandValid");
            DumpPrivate(sb, mask, "keyTriangle");
            DumpPrivate(sb, mask, "keyRadius");
            DumpPrivate(sb, mask, "keyPoint");
            DumpPrivate(sb, mask, "keyValid");
            object islandObject = GetPrivate(mask, "islandObject");
            // Prints the object's name only when the private field actually holds a GameObject.
            sb.AppendLine("islandObject: " + (islandObject is GameObject ? ((GameObject)islandObject).name : "null")
                + "  SameObject(hit) " + mask.SameObject(rh.collider.gameObject));

            // The PNG readback runs only when writeMaskPngs is set; with it off, the mask section
            // ends after the state lines.
            if (writeMaskPngs)
                DumpMaskPngs(sb, mask);
        }

        // ----------------------------------------------------------------
        // 6. Angle cutoff, depth clamp, normal used for the cone test.
        // ----------------------------------------------------------------
        sb.AppendLine();
        sb.AppendLine("== BRUSH / ANGLE / DEPTH SETTINGS ==");
        if (settings != null)
        {
            sb.AppendLine("settings.orientation " + settings.orientation + "  radius " + F(settings.radius)
                + "  wrapping " + F(settings.wrapping));
            sb.AppendLine("settings.normalFront " + F(settings.normalFront) + "  normalFade " + F(settings.normalFade));
        }
        if (brushAngle != null)
        {
            sb.AppendLine("brushAngle.cutoffEnabled " + brushAngle.cutoffEnabled
                + "  maxAngleDegrees " + F(brushAngle.maxAngleDegrees)
                + "  lastNormalFront " + F(brushAngle.lastNormalFront));
            // The normal the angle cutoff computes for this hit, plus whether its cached normal
            // mesh is the same object as the collider mesh.
            sb.AppendLine("brushAngle.GeometricHitNormal(hit) " + V(brushAngle.GeometricHitNormal(rh))
                + "  (cachedNormalMesh is collider mesh: " + (brushAngle.cachedNormalMesh == colliderMesh) + ")");
        }
        if (clamp != null)
            sb.AppendLine("depthClamp.clampEnabled " + clamp.clampEnabled + "  radiusFraction " + F(clamp.radiusFraction)
                + "  maxDistance " + F(clamp.maxDistance) + "  minScaleZ " + F(clamp.minScaleZ));

        sb.AppendLine();
        sb.AppendLine("== SHADER GLOBALS (as of this frame) ==");
        // Global shader values as they stand when the dump runs, whatever code last set them.
        sb.AppendLine("_SurfaceIslandMode  " + F(Shader.GetGlobalFloat("_SurfaceIslandMode")));
        sb.AppendLine("_BrushAngleGeoNormal " + F(Shader.GetGlobalFloat("_BrushAngleGeoNormal")));
        sb.AppendLine("_BrushAngleRefDir   " + V(Shader.GetGlobalVector("_BrushAngleRefDir")));
    }

    private void DumpSolveState(StringBuilder sb, SurfaceConnectivity conn)
    {
        // A null lastMesh prints as null instead of a name and id.
        sb.AppendLine("   lastSolveValid " + conn.lastSolveValid + "  lastMesh " + (conn.lastMesh != null ? conn.lastMesh.name + " (id " + conn.lastMesh.GetEntityId() + ")" : "null")
            + "  lastSeedTriangle " + conn.lastSeedTriangle);
        sb.AppendLine("   lastVisitedCount " + conn.lastVisitedCount + "  rejectedByRadius " + conn.lastRejectedByRadius
            + "  rejectedByCrease " + conn.lastRejectedByCrease + "  rejectedByCone " + conn.lastRejectedByCone);
        sb.Append("   lastResult (" + conn.lastResult.Count + "): ");
        // At most 300 triangle ids are printed, with a trailing ",..." when the result is longer.
        int show = Mathf.Min(conn.lastResult.Count, 300);
        for (int i = 0; i < show; i++)
            sb.Append((i > 0 ? "," : "") + "t" + conn.lastResult[i]);
        if (conn.lastResult.Count > show) sb.Append(",...");
        sb.AppendLine();
    }

    private void DumpMaskPngs(StringBuilder sb, SurfaceIslandMask mask)
    {
        // Read the per-submesh RTs back through a temporary Texture2D so they can be inspected.
        var map = GetPrivate(mask, "ownedBySubmesh") as Dictionary<int, RenderTexture>;
        // GetPrivate returns null when the field is missing, and the 'as' cast gives null when the
        // field holds some other type; either way, no PNGs are written.
        if (map == null)
        {
            sb.AppendLine("mask RTs: (could not read ownedBySubmesh)");
            return;
        }
        // When this map is missing, no texture is reported as valid for the current island.
        var built = GetPrivate(mask, "masksBySubmesh") as Dictionary<int, RenderTexture>;
        string dir = Path.GetDirectoryName(OutputPath());

        foreach (KeyValuePair<int, RenderTexture> kv in map)
        {
            RenderTexture rt = kv.Value;
            if (rt == null) continue;
            // Valid only when the very same RenderTexture object is stored under this submesh key
            // in both maps.
            bool usedForCurrentIsland = built != null && built.ContainsKey(kv.Key) && built[kv.Key] == rt;

            // One file per submesh key, written next to the report and overwritten on each dump.
            string png = Path.Combine(dir, "SurfaceDump_mask_" + kv.Key + ".png");
            try
            {
                RenderTexture prev = RenderTexture.active;
                // ReadPixels copies from RenderTexture.active, so the mask becomes active just for
                // the copy and the previous target is put back right after.
                RenderTexture.active = rt;
                var tmp = new Texture2D(rt.width, rt.height, TextureFormat.RGBA32, false);
                tmp.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
                tmp.Apply();
                RenderTexture.active = prev;

                Color32[] px = tmp.GetPixels32();
                int covered = 0;
                // Texels whose red channel is above 127, roughly half of 255, count as covered.
                for (int i = 0; i < px.Length; i++)
                    if (px[i].r > 127) covered++;

                File.WriteAllBytes(png, tmp.EncodeToPNG());
                UnityEngine.Object.Destroy(tmp);

                // Max(1, ...) guards against an empty texture; for example, 65,536 covered texels
                // out of 512 × 512 prints 25%.
                sb.AppendLine("mask RT submesh " + kv.Key + ": " + rt.width + "x" + rt.height + " "
                    + rt.format + "  coveredTexels " + covered + " (" + F(100f * covered / Mathf.Max(1, px.Length)) + "%)"
                    + "  validForCurrentIsland " + usedForCurrentIsland + "  -> " + png);
            }
            catch (Exception e)
            {
                sb.AppendLine("mask RT submesh " + kv.Key + ": readback failed: " + e.Message);
            }
        }
        // Checked after the loop; an empty map produces only this line.
        if (map.Count == 0)
            sb.AppendLine("mask RTs: none built yet");
    }

    //------------------------------------------------------------------
    // Helpers
    //------------------------------------------------------------------

    private static void DescribeMesh(StringBuilder sb, string label, Mesh m)
    {
        sb.AppendLine(label + ": " + m.name + " (id " + m.GetEntityId() + ")"
            + "  readable " + m.isReadable + "  verts " + m.vertexCount
            + "  tris " + (m.triangles.Length / 3) + "  submeshes " + m.subMeshCount
            + "  indexFormat " + m.indexFormat + "  bounds " + V(m.bounds.size));
        // Lists each submesh with the triangle range its indices cover.
        for (int s = 0; s < m.subMeshCount; s++)
        {
            SubMeshDescriptor sm = m.GetSubMesh(s);
            // The range assumes three indices per triangle: indexStart 36 with indexCount 18
            // prints tris 12..17.
            sb.AppendLine("   submesh " + s + ": topology " + sm.topology
                + "  indexStart " + sm.indexStart + "  indexCount " + sm.indexCount
                + "  (tris " + (sm.indexStart / 3) + ".." + ((sm.indexStart + sm.indexCount) / 3 - 1) + ")");
        }
    }

    // Rebuilds weld ids for the dump: vertex positions quantised to 1e-5 of the largest
    // bounds extent; vertices in the same cell share an id.
    private static int[] RebuildWeldIds(MeshAdjacency adj)
    {
        int n = adj.vertices.Length;
        int[] weldIds = new int[n];
        Bounds b = adj.sourceMesh.bounds;
        // Cells are sized relative to the largest bounds side; a flat or empty mesh whose largest
        // side is at most 1e-6 uses 1 so the division stays finite.
        float extent = Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z));
        if (extent <= 1e-6f)
            extent = 1f;
        // For example, with a largest side of 2, a cell is 2e-5 wide and invWs is 50,000, so x =
        // 0.1 quantises to 5,000.
        float invWs = 1f / (extent * 1e-5f);

        var weld = new Dictionary<(long, long, long), int>(n);
        int weldCount = 0;
        for (int v = 0; v < n; v++)
        {
            Vector3 p = adj.vertices[v];
            long wx = (long)Mathf.Round(p.x * invWs);
            long wy = (long)Mathf.Round(p.y * invWs);
            long wz = (long)Mathf.Round(p.z * invWs);
            var key = (wx, wy, wz);
            // Ids are handed out from 0 in first-seen vertex order, so the largest id is one less
            // than the number of distinct cells.
            if (!weld.TryGetValue(key, out int id))
            {
                id = weldCount++;
                weld.Add(key, id);
            }
            weldIds[v] = id;
        }
        return weldIds;
    }

    // The two ids sorted, packed into one long.
    private static long EdgeKey(int wa, int wb)
    {
        // Sorting makes the key independent of direction: (3, 7) and (7, 3) both pack to (3 << 32)
        // | 7.
        long lo = wa < wb ? wa : wb;
        long hi = wa < wb ? wb : wa;
        // Casting hi to uint keeps its bits from being sign-extended over lo in the OR.
        return (lo << 32) | (uint)hi;
    }

    private static void AddUser(Dictionary<long, List<int>> users, int wa, int wb, int tri)
    {
        long key = EdgeKey(wa, wb);
        if (!users.TryGetValue(key, out List<int> list))
        {
            // A capacity of 2 matches the expected count on a closed surface; the list grows when
            // an edge has more users.
            list = new List<int>(2);
            users.Add(key, list);
        }
        list.Add(tri);
    }

    // SurfaceIslandMask keeps most of its state in privates; read them by name.
    private static object GetPrivate(object o, string field)
    {
        if (o == null)
            return null;
        // With these flags, GetField finds instance fields declared on the runtime type, public or
        // not; private fields of base classes are not found and give null.
        FieldInfo fi = o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        if (fi == null)
            return null;
        return fi.GetValue(o);
    }

    private static void DumpPrivate(StringBuilder sb, object o, string field)
    {
        object v = GetPrivate(o, field);
        string text;
        // Vector3 and float values go through the fixed-format helpers so that they read like the
        // rest of the report; any other type uses its own ToString.
        if (v == null)
            text = "null";
        else if (v is Vector3)
            text = V((Vector3)v);
        else if (v is float)
            text = F((float)v);
        else
            text = v.ToString();
        sb.AppendLine(field + ": " + text);
    }

    private static string Present(UnityEngine.Object o)
    {
        // Unity's null check is also true for destroyed objects, so those print as MISSING as
        // well.
        return o != null ? "present (" + o.name + ")" : "MISSING";
    }

    private static string F(float f)
    {
        // Up to five decimals, with trailing zeros dropped and a '.' decimal point in any locale:
        // 0.5 prints as "0.5", 1 as "1" and 0.123456 as "0.12346".
        return f.ToString("0.#####", CultureInfo.InvariantCulture);
    }

    private static string V(Vector2 v)
    {
        return "(" + F(v.x) + ", " + F(v.y) + ")";
    }

    private static string V(Vector3 v)
    {
        return "(" + F(v.x) + ", " + F(v.y) + ", " + F(v.z) + ")";
    }

    private static string V(Vector4 v)
    {
        return "(" + F(v.x) + ", " + F(v.y) + ", " + F(v.z) + ", " + F(v.w) + ")";
    }
}
