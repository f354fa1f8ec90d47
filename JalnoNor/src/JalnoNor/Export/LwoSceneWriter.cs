using System.Collections.Generic;
using System.IO;
using JalnoNor.Gltf;
using JalnoNor.SpaceMetal;
using UnityEngine;

namespace JalnoNor.Export
{
    /// <summary>
    /// Assembles the scene <see cref="GlbExporter.BuildScenePartList"/> produced into a Lightwave
    /// Object file and writes it through <see cref="LwoFileEncoder"/>, with the painted maps beside
    /// it as PNG clips for Modeler's viewport and Layout.
    ///
    /// Lightwave is Y-up, and points are moved into it through <see cref="LwoAxes"/> after the
    /// part's root-local matrix.
    ///
    /// Each part becomes its own surface, and LWO's polygon tag already carries exactly that
    /// grouping.
    /// </summary>
    public static class LwoSceneWriter
    {
        /// <summary>Last error text, for the caller's status line.</summary>
        public static string LastError = "";

        /// <summary><c>true</c> when the last write's surfaces were LWO3 Principled BSDF surfaces,
        /// <c>false</c> for the legacy <c>LWO2</c> <c>SURF</c> path.</summary>
        public static bool LastWasPrincipled;

        /// <summary>Quads and n-gons the last write kept whole rather than as triangles.</summary>
        public static int LastPolygonCount;

        /// <summary>Faces the last write's polygon rebuild split into more than one polygon.</summary>
        public static int LastSplitFaceCount;

        /// <summary>Mesh vertices the last write mapped onto an already written point.</summary>
        public static int LastWeldedCount;

        /// <summary>Source-weighted vertices (<see cref="LwoWeightMaps"/>) the last write could give
        /// no weight value at all.</summary>
        public static int LastWeightMissed;

        /// <summary>Vertex-weight <i>values</i> written by the last write, one per point per map.</summary>
        public static int LastWeightWritten;

        /// <summary>Source-morphed vertices (<see cref="LwoMorphMaps"/>): <c>VMAP MORF</c> offsets
        /// written by the last write, one per point per morph map.</summary>
        public static int LastMorphWritten;

        /// <summary><b>Where the file's bytes came from</b>: whether the source file was written back,
        /// and what a rebuild from the mesh did not carry over.</summary>
        public static string LastWriteBackReport = "";

        /// <summary>Whether the last write was the <see cref="LwoWriteBack"/> round-trip rather than
        /// a synthesised file.</summary>
        public static bool LastWasWriteBack;

        /// <summary>
        /// Write LWO3 Principled BSDF surfaces (<see cref="LwoFileEncoder3"/>). Off, or when any part
        /// carries a captured look, legacy LWO2 surfaces are written by <see cref="LwoFileEncoder"/>
        /// and a source file is never written back.
        /// </summary>
        public static bool writePrincipled = true;

        /// <summary>
        /// Number points by <see cref="WeldTwins"/>, so twins of one position share a point number.
        /// Off, every mesh vertex keeps its own number.
        /// </summary>
        public static bool WeldPoints = true;

        /// <summary>
        /// True as soon as any part has a captured look; Write then falls back to legacy LWO2
        /// surfaces and skips the write-back path.
        /// </summary>
        static bool AnyLook(List<SpaceMetalLightwaveLook> looks)
        {
            if (looks == null) return false;
            for (int s = 0; s < looks.Count; s++) if (looks[s] != null) return true;
            return false;
        }

        /// <summary>
        /// Each shorter overload passes null for every parameter it lacks and forwards to the full
        /// Write, so null always means "not supplied".
        /// </summary>
        public static bool Write(string lwoPath, List<GlbExportPart> parts, List<string> textureFileNames,
            List<SourcePolygons> faceRecords)
            => Write(lwoPath, parts, textureFileNames, faceRecords, null, null);

        public static bool Write(string lwoPath, List<GlbExportPart> parts, List<string> textureFileNames,
            List<SourcePolygons> faceRecords, List<SpaceMetalLightwaveLook> spaceMetalLooks, string envImageFile)
            => Write(lwoPath, parts, textureFileNames, faceRecords, spaceMetalLooks, envImageFile, null);

        public static bool Write(string lwoPath, List<GlbExportPart> parts, List<string> textureFileNames,
            List<SourcePolygons> faceRecords, List<SpaceMetalLightwaveLook> spaceMetalLooks, string envImageFile,
            List<LwoPrincipledSurface> principled)
            => Write(lwoPath, parts, textureFileNames, faceRecords, spaceMetalLooks, envImageFile, principled,
                null, null);

        public static bool Write(string lwoPath, List<GlbExportPart> parts, List<string> textureFileNames,
            List<SourcePolygons> faceRecords, List<SpaceMetalLightwaveLook> spaceMetalLooks, string envImageFile,
            List<LwoPrincipledSurface> principled, List<LwoLayerMarker> sourceLayers, string modelLayerName)
            => Write(lwoPath, parts, textureFileNames, faceRecords, spaceMetalLooks, envImageFile, principled,
                sourceLayers, modelLayerName, null);

        public static bool Write(string lwoPath, List<GlbExportPart> parts, List<string> textureFileNames,
            List<SourcePolygons> faceRecords, List<SpaceMetalLightwaveLook> spaceMetalLooks, string envImageFile,
            List<LwoPrincipledSurface> principled, List<LwoLayerMarker> sourceLayers, string modelLayerName,
            List<LwoWeightMaps> weightMaps)
            => Write(lwoPath, parts, textureFileNames, faceRecords, spaceMetalLooks, envImageFile, principled,
                sourceLayers, modelLayerName, weightMaps, null);

        public static bool Write(string lwoPath, List<GlbExportPart> parts, List<string> textureFileNames,
            List<SourcePolygons> faceRecords, List<SpaceMetalLightwaveLook> spaceMetalLooks, string envImageFile,
            List<LwoPrincipledSurface> principled, List<LwoLayerMarker> sourceLayers, string modelLayerName,
            List<LwoWeightMaps> weightMaps, List<LwoMorphMaps> morphMaps)
            => Write(lwoPath, parts, textureFileNames, faceRecords, spaceMetalLooks, envImageFile, principled,
                sourceLayers, modelLayerName, weightMaps, morphMaps, null);

        /// <summary><paramref name="source"/>, when given and <see cref="writePrincipled"/>: the file the
        /// model was imported from - write it back, replacing only what changed.</summary>
        public static bool Write(string lwoPath, List<GlbExportPart> parts, List<string> textureFileNames,
            List<SourcePolygons> faceRecords, List<SpaceMetalLightwaveLook> spaceMetalLooks, string envImageFile,
            List<LwoPrincipledSurface> principled, List<LwoLayerMarker> sourceLayers, string modelLayerName,
            List<LwoWeightMaps> weightMaps, List<LwoMorphMaps> morphMaps, LwoSourceFile source)
        {
            // Every Last* status field is reset first, so a run that returns early never reports
            // counts left over from an earlier write.
            LastWriteBackReport = "";
            LastWasWriteBack = false;
            LastWeightMissed = 0;
            LastWeightWritten = 0;
            LastMorphWritten = 0;
            LastError = "";
            LastWasPrincipled = false;
            LastPolygonCount = 0;
            LastSplitFaceCount = 0;
            LastWeldedCount = 0;

            if (parts == null || parts.Count == 0) { LastError = "no parts"; return false; }

            // Point UVs need a UV table sized to every mesh's own vertex array, so anything else
            // omits the VMAP outright rather than emitting a half-sized table.
            bool hasUv = true;
            // A single part whose UV array is missing or shorter than its vertex array turns off
            // UVs and image clips for the whole file, not just for that part.
            foreach (GlbExportPart p in parts)
            {
                if (p == null || p.mesh == null) continue;
                Vector2[] uv = p.mesh.uv;
                if (uv == null || uv.Length != p.mesh.vertexCount) { hasUv = false; break; }
            }

            string dir = Path.GetDirectoryName(lwoPath);
            var layers = new List<LwoLayerData>();
            // An LWO layer per source layer number: parts whose sources sat on the same layer share
            // one, and parts without a marker all go on the model's own layer.
            var layerForNumber = new Dictionary<int, LwoLayerData>();
            var layerNumbers = new List<int>();
            var boneOfMesh = new Dictionary<Mesh, int>();   // first part referencing each mesh -> its BONE index
            var surfaces = new List<LwoSurfaceData>();
            // LWO3: one Principled surface per surface, kept 1:1 with surfaces.
            var graphs = new List<LwoPrincipledSurface>();
            bool usePrincipled = writePrincipled && !AnyLook(spaceMetalLooks);
            var usedSurfaceNames = new HashSet<string>();
            var usedLayerNames = new HashSet<string>();
            var clipPaths = new List<string>();
            var clipOfFile = new Dictionary<string, int>();   // PNG filename -> CLIP.index

            int vertexPoints = 0;   // mesh vertices mapped onto points, over every part

            for (int i = 0; i < parts.Count; i++)
            {
                GlbExportPart part = parts[i];
                if (part == null || part.mesh == null) continue;

                Mesh mesh = part.mesh;
                int subMesh = part.submeshIndex;
                if (subMesh < 0 || subMesh >= mesh.subMeshCount) continue;
                int[] indices = mesh.GetTriangles(subMesh);
                if (indices.Length == 0) continue;

                LwoLayerMarker marker = sourceLayers != null && i < sourceLayers.Count ? sourceLayers[i] : null;
                // int.MinValue is the key for parts with no marker, so all of them gather on one
                // layer named after the model.
                int layerNumber = marker != null ? marker.layerNumber : int.MinValue;
                if (!layerForNumber.TryGetValue(layerNumber, out LwoLayerData layer))
                {
                    layer = new LwoLayerData();
                    // A marker with an empty name is shown 1-based: layer number 0 becomes
                    // "Layer1".
                    string shown = marker != null
                        ? (string.IsNullOrEmpty(marker.layerName) ? "Layer" + (marker.layerNumber + 1) : marker.layerName)
                        : (string.IsNullOrEmpty(modelLayerName) ? "Model" : modelLayerName);
                    layer.name = ExportFileNamer.Uniquify(shown, usedLayerNames);
                    layerForNumber[layerNumber] = layer;
                    layers.Add(layer);
                    layerNumbers.Add(layerNumber);
                }
                if (!boneOfMesh.TryGetValue(mesh, out int bone))
                {
                    // Bone indices count distinct meshes in first-seen order, so two parts that
                    // share a mesh also share a bone.
                    bone = boneOfMesh.Count;
                    boneOfMesh[mesh] = bone;
                }

                // --- Surface ---
                var surface = new LwoSurfaceData();
                // The fallback name is 1-based on the part's list position, and skipped parts
                // still use up their number: part 2 gives "Surface3".
                string baseName = string.IsNullOrEmpty(part.name) ? "Surface" + (i + 1) : part.name;
                surface.name = ExportFileNamer.Uniquify(baseName, usedSurfaceNames);

                string colorFile = textureFileNames != null && i < textureFileNames.Count ? textureFileNames[i] : null;
                // LWO3: one Principled surface per surface, its colour, roughness, metallic and
                // normal files interned into the shared clip table.
                if (usePrincipled)
                {
                    // When no Principled surface is supplied, a blank one is made, so graphs stays
                    // one-to-one with surfaces.
                    LwoPrincipledSurface g = principled != null && i < principled.Count && principled[i] != null
                        ? principled[i] : new LwoPrincipledSurface();
                    g.name = surface.name;
                    // A colour file already on the Principled surface takes precedence over the
                    // part's own texture name.
                    if (string.IsNullOrEmpty(g.colorFile)) g.colorFile = colorFile;
                    if (hasUv)
                    {
                        g.colorClip = ClipFor(g.colorFile, dir, lwoPath, clipPaths, clipOfFile);
                        g.roughnessClip = ClipFor(g.roughnessFile, dir, lwoPath, clipPaths, clipOfFile);
                        g.metallicClip = ClipFor(g.metallicFile, dir, lwoPath, clipPaths, clipOfFile);
                        g.normalClip = ClipFor(g.normalFile, dir, lwoPath, clipPaths, clipOfFile);
                    }
                    graphs.Add(g);
                }
                else if (hasUv && !string.IsNullOrEmpty(colorFile))
                {
                    if (!clipOfFile.TryGetValue(colorFile, out int clip))
                    {
                        clipPaths.Add(LwoNeutralPath.For(Path.Combine(dir ?? "", colorFile), lwoPath));
                        // The index is the new list length, so the first clip is 1 and
                        // clipPaths[clip - 1] is its path.
                        clip = clipPaths.Count;   // LWO CLIP indices are 1-based
                        clipOfFile[colorFile] = clip;
                    }
                    surface.clipIndex = clip;
                }

                // A captured look goes on the surface, with one more clip for the env image.
                SpaceMetalLightwaveLook look = spaceMetalLooks != null && i < spaceMetalLooks.Count
                    ? spaceMetalLooks[i] : null;
                // A captured look only ever reaches the LWO2 path, because its presence has
                // already turned usePrincipled off.
                if (look != null)
                {
                    if (!string.IsNullOrEmpty(envImageFile))
                    {
                        if (!clipOfFile.TryGetValue(envImageFile, out int clip))
                        {
                            clipPaths.Add(LwoNeutralPath.For(Path.Combine(dir ?? "", envImageFile), lwoPath));
                            clip = clipPaths.Count;
                            clipOfFile[envImageFile] = clip;
                        }
                        look.envClipIndex = clip;
                    }
                    surface.spaceMetal = look;
                }
                // Read before the Add, so it equals the position of this surface and is the tag
                // its polygons carry.
                int surfaceIndex = surfaces.Count;
                surfaces.Add(surface);

                // --- Geometry ---
                Vector3[] verts = mesh.vertices;
                Vector2[] uvs = hasUv ? mesh.uv : null;
                // Optional per-part weight columns.
                LwoWeightMaps weights = weightMaps != null && i < weightMaps.Count ? weightMaps[i] : null;
                // MORF: part-local model deltas.
                LwoMorphMaps morphs = morphMaps != null && i < morphMaps.Count ? morphMaps[i] : null;
                Matrix4x4 rootLocal = part.toRootLocal;

                // The part's polygon rings. Absent -> triangles.
                SourcePolygons rings = SourcePolygons.For(faceRecords, mesh, subMesh);
                int[] sizes = rings != null ? rings.SizesFor(subMesh) : null;
                int[] ringSrc = null;
                int splitBy = 0;
                int[] work = sizes != null
                    ? PolygonRebuilder.Rebuild(indices, sizes, out ringSrc, out splitBy) : null;
                // When there are no ring sizes, or the rebuild returns null, the triangle list is
                // used as it is, with every ring size set to 3.
                if (work == null)
                {
                    work = indices;
                    ringSrc = new int[indices.Length / 3];
                    for (int g = 0; g < ringSrc.Length; g++) ringSrc[g] = 3;
                }
                // Only a successful rebuild sets splitBy; the triangle fallback leaves it at 0.
                LastSplitFaceCount += splitBy;

                Dictionary<int, int> welded = WeldTwins.Number(indices, verts, mesh.uv, mesh.normals);

                // The point each mesh vertex of this part was written as.
                var pointOfVertex = new Dictionary<int, int>(indices.Length);
                int srcVert = 0;
                for (int r = 0; r < ringSrc.Length; r++)
                {
                    int n = ringSrc[r];
                    var ring = new int[n];
                    Vector2[] uvRing = hasUv ? new Vector2[n] : null;
                    for (int c2 = 0; c2 < n; c2++)
                    {
                        // srcVert walks work ring by ring, so the ring sizes must add up to
                        // work.Length.
                        int v = work[srcVert + c2];
                        // A mesh vertex is written once per part; later rings reuse its point, and
                        // weights and morphs are set only the first time.
                        if (!pointOfVertex.TryGetValue(v, out int point))
                        {
                            // Twins share one number while welding is on; otherwise each vertex
                            // carries its own.
                            int pointNumber = WeldPoints ? WeldTwins.Of(welded, v) : v + 1;
                            // The point goes through the root-local matrix as a full position,
                            // translation included, and then into Lightwave axes.
                            point = layer.PointFor(
                                LwoAxes.ToLightwave(rootLocal.MultiplyPoint3x4(verts[v])), pointNumber, bone);
                            pointOfVertex[v] = point;
                            if (weights != null)
                            {
                                bool gap = false;
                                for (int w = 0; w < weights.mapNames.Count; w++)
                                {
                                    if (weights.TryGet(w, verts[v], out float value))
                                    {
                                        layer.SetWeight(weights.mapNames[w], point, value);
                                        LastWeightWritten++;
                                    }
                                    else gap = true;
                                }
                                // A vertex counts as missed only when some map lacks a value and
                                // no map has any value at that position.
                                if (gap && !weights.AnyAt(verts[v])) LastWeightMissed++;
                            }
                            if (morphs != null)
                            {
                                // MORF offsets are deltas - rotate/scale only, never the translate column.
                                for (int w = 0; w < morphs.mapNames.Count; w++)
                                {
                                    // Weights and morphs are looked up by the raw mesh-space
                                    // position, not by the transformed point.
                                    if (morphs.TryGet(w, verts[v], out Vector3 off))
                                    {
                                        layer.SetMorph(morphs.mapNames[w], point,
                                            LwoAxes.ToLightwave(rootLocal.MultiplyVector(off)));
                                        LastMorphWritten++;
                                    }
                                }
                            }
                        }
                        ring[c2] = point;
                        if (uvRing != null) uvRing[c2] = uvs[v];
                    }
                    layer.AddPolygon(ring, uvRing, surfaceIndex);
                    // Only rings of 4 or more corners are counted, so plain triangles never add to
                    // LastPolygonCount.
                    if (n > 3) LastPolygonCount++;
                    srcVert += n;
                }
                vertexPoints += pointOfVertex.Count;
            }

            // Parts that were null, had a bad submesh index or had no triangles make no surface;
            // if every part was like that, nothing is written.
            if (surfaces.Count == 0) { LastError = "every part was empty"; return false; }

            int pointCount = 0;
            foreach (LwoLayerData l in layers) pointCount += l.points.Count;
            // The welded count is the number of part vertices minus the points the layers hold,
            // for example 120 vertices on 100 points gives 20.
            LastWeldedCount = vertexPoints - pointCount;

            try
            {
                // Write the imported file back: only what changed is rebuilt, the rest keeps its bytes.
                byte[] bytes = null;
                // Write-back needs both the source bytes and Principled surfaces; any other case
                // falls through to a fresh encode.
                if (source != null && source.bytes != null)
                {
                    string sourceName = Path.GetFileName(source.path);
                    if (usePrincipled)
                    {
                        var names = new List<string>(graphs.Count);
                        for (int g = 0; g < graphs.Count; g++) names.Add(graphs[g].name);
                        bytes = LwoWriteBack.Encode(source.bytes, sourceName, layers, layerNumbers, names,
                            hasUv, clipPaths,
                            (w, s, finalName, uvMap) =>
                            {
                                // The PUBLISHED name, so a suffixed name and its clips agree.
                                graphs[s].name = finalName;
                                LwoFileEncoder3.WriteSurface(w, graphs[s], hasUv, uvMap);
                            }, out LastWriteBackReport);
                        // When Encode returns null, the report it gave out becomes the reason
                        // inside the fallback message.
                        LastWasWriteBack = bytes != null;
                        LastWriteBackReport = bytes != null
                            ? LastWriteBackReport
                            : "rebuilt from the mesh, not written over " + sourceName + " because " + LastWriteBackReport;
                    }
                    else LastWriteBackReport = "rebuilt from the mesh (legacy LWO2 surfaces asked for), not written over " + sourceName;
                    // Say what the rebuild leaves out of the source file.
                    if (!LastWasWriteBack)
                    {
                        // Losses are only described when the file is rebuilt; a successful
                        // write-back keeps the source bytes.
                        string lost = LwoWriteBack.DescribeRebuildLosses(source.bytes);
                        if (lost.Length > 0) LastWriteBackReport += ". NOT carried over: " + lost;
                    }
                    Debug.Log("[LwoSceneWriter] " + LastWriteBackReport);
                }
                if (bytes == null)
                {
                    // LWO3 Principled surfaces, or legacy LWO2 SURF when principled is off or a
                    // captured look is present.
                    bytes = usePrincipled
                        ? LwoFileEncoder3.Encode(layers, graphs, clipPaths, hasUv)
                        : LwoFileEncoder.Encode(layers, surfaces, clipPaths, hasUv);
                }
                // All encoding happens before this single call, so a failed encode leaves any
                // existing file at lwoPath as it was.
                File.WriteAllBytes(lwoPath, bytes);
            }
            catch (System.Exception ex)
            {
                LastError = ex.Message;
                Debug.LogError("[LwoSceneWriter] Failed to write '" + lwoPath + "': " + ex.Message);
                return false;
            }

            // Set only after a successful write, so a failed write leaves it false from the reset.
            LastWasPrincipled = usePrincipled;
            Debug.Log("[LwoSceneWriter] Wrote " + lwoPath + (usePrincipled ? " (LWO3, Principled BSDF)" : " (LWO2)") + ": " + layers.Count + " layer(s), "
                + surfaces.Count + " surface(s), " + pointCount + " points (" + LastWeldedCount + " welded), "
                + LastPolygonCount + " quads/n-gons"
                + (LastSplitFaceCount > 0 ? ", " + LastSplitFaceCount + " split by UV seams" : "")
                + (LastWeightWritten > 0 || LastWeightMissed > 0 ? ", weight map values " + LastWeightWritten
                    + (LastWeightMissed > 0 ? " (" + LastWeightMissed + " point(s) moved since import, no weight)" : "") : "")
                + (LastMorphWritten > 0 ? ", endomorph offsets " + LastMorphWritten : "") + ".");
            return true;
        }

        /// <summary>Interns a sidecar file into the model's <c>CLIP</c> table and returns its clip
        /// path; null when there is no file.</summary>
        static string ClipFor(string file, string dir, string lwoPath, List<string> clipPaths, Dictionary<string, int> clipOfFile)
        {
            // Clips are keyed by the bare file name, so the same file used by several surfaces or
            // channels is stored once.
            if (string.IsNullOrEmpty(file)) return null;
            if (!clipOfFile.TryGetValue(file, out int clip))
            {
                clipPaths.Add(LwoNeutralPath.For(Path.Combine(dir ?? "", file), lwoPath));
                clip = clipPaths.Count;
                clipOfFile[file] = clip;
            }
            // Clip indices are 1-based, so subtract 1 to index the list.
            return clipPaths[clip - 1];
        }
    }
}
