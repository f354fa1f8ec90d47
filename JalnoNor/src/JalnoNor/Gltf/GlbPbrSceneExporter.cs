/*
 * Writes a set of mesh parts to one binary glTF file with embedded PBR textures, spreading the
 * work over frames as a Unity coroutine. BeginExport checks its inputs and the target folder, then
 * starts RunExport. For each part, RunExport encodes the geometry into a shared buffer and
 * accessor list, builds its texture maps, embeds them as PNGs and destroys those textures before
 * moving on. After the loop, the buffer and a JSON description are wrapped into the GLB container
 * and written to disk. The public fields expose progress and the last run's results, and
 * OnFinished reports success or failure with a message.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.IO;

namespace JalnoNor.Gltf
{
    /// <summary>
    /// Full PBR .glb: one node per part, with baseColor, normal, metallicRoughness, occlusion, height, and emissive embedded where present.
    /// </summary>
    public class GlbPbrSceneExporter : MonoBehaviour
    {
        public bool logExport = true;

        /// <summary>
        /// Set from the start of the coroutine until it finishes or fails; while it is set,
        /// BeginExport refuses a second export.
        /// </summary>
        public bool isRunning;
        public string lastError = "";
        public string lastPath = "";
        public long lastFileSize;
        public int lastPartCount;
        public int lastTextureCount;
        public int lastDroppedCount;
        public int lastGeneratedNormals;
        public int lastHeightWritten;
        /// <summary>
        /// Goes to i / parts.Count as each part starts (0, 0.25, 0.5, 0.75 for four parts), then
        /// 0.95 while writing and 1 when done.
        /// </summary>
        public float progress01;
        public string progressLabel = "";
        public string lastNote = "";

        public event Action<bool, string> OnFinished;

        public void BeginExport(string rootName, List<GlbExportPart> parts, string path, PbrExporter pbr)
        {
            // This path reports through OnFinished without calling Fail, because Fail would clear
            // isRunning and the progress of the export that is still running.
            if (isRunning)
            {
                Debug.LogError("[GLB PBR] A GLB export is already running.");
                if (OnFinished != null) OnFinished(false, "A GLB export is already running.");
                return;
            }

            if (parts == null || parts.Count == 0)
            {
                Fail("Export failed: nothing to write.");
                return;
            }

            if (string.IsNullOrEmpty(path))
            {
                Fail("Export failed: no file path.");
                return;
            }

            if (pbr == null)
            {
                Fail("Export failed: the PBR exporter is not wired.");
                return;
            }

            string dir = Path.GetDirectoryName(path);
            // A bare file name yields an empty dir, so no folder is created and the file is
            // written relative to the working directory.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                try
                {
                    Directory.CreateDirectory(dir);
                }
                catch (Exception ex)
                {
                    Fail("Export failed: cannot create the folder. " + ex.Message);
                    return;
                }
            }

            // State is reset only once every check has passed, so a rejected call leaves lastPath
            // and lastFileSize of the previous run in place.
            isRunning = true;
            lastError = "";
            lastPath = path;
            lastFileSize = 0;
            lastNote = "";
            progress01 = 0f;
            StartCoroutine(RunExport(string.IsNullOrEmpty(rootName) ? "Model" : rootName, parts, path, pbr));
        }

        private IEnumerator RunExport(string rootName, List<GlbExportPart> parts, string path, PbrExporter pbr)
        {
            GltfBufferBuilder buffer = new GltfBufferBuilder();
            List<GltfAccessor> accessors = new List<GltfAccessor>();
            List<GltfPbrWritePart> written = new List<GltfPbrWritePart>();

            int textures = 0;
            int dropped = 0;
            int generatedNormals = 0;
            int heightWritten = 0;
            int totalTriangles = 0;

            for (int i = 0; i < parts.Count; i++)
            {
                GlbExportPart part = parts[i];

                progress01 = (float)i / parts.Count;
                progressLabel = "Encoding " + (i + 1) + " of " + parts.Count + "...";
                // Yielding lets a frame draw the new progress before the part's heavier work.
                yield return null;

                GlbEncodedMesh encoded = null;
                try
                {
                    // Tangents are always requested here. An exception or an empty result counts
                    // the part as dropped and skips it, so one bad part does not stop the export.
                    encoded = GlbMeshEncoder.Encode(part.mesh, part.submeshIndex, part.toRootLocal, withTangents: true);
                }
                catch (Exception ex)
                {
                    Debug.LogError("[GLB PBR] Encoding " + part.name + " threw: " + ex.Message);
                    encoded = null;
                }

                if (encoded == null || encoded.IsEmpty)
                {
                    dropped++;
                    Debug.LogWarning("[GLB PBR] Skipped " + part.name + ": no usable triangles.");
                    continue;
                }

                GltfPbrWritePart wp = new GltfPbrWritePart { name = part.name };

                // 34962 and 34963 are glTF's ARRAY_BUFFER and ELEMENT_ARRAY_BUFFER targets, used
                // for vertex data and indices. Each accessor index is read as Count - 1 right
                // after the add, so it points at the accessor just appended. Only positions carry
                // min and max, which glTF requires for POSITION.
                int posView = buffer.AddFloats(encoded.positions, 34962);
                accessors.Add(GltfAccessor.Vec3(posView, encoded.vertexCount, encoded.minPosition, encoded.maxPosition));
                wp.positionAccessor = accessors.Count - 1;

                if (encoded.HasNormals)
                {
                    int normView = buffer.AddFloats(encoded.normals, 34962);
                    accessors.Add(GltfAccessor.Vec3(normView, encoded.vertexCount, null, null));
                    wp.normalAccessor = accessors.Count - 1;
                }

                if (encoded.HasTangents)
                {
                    // required for tangent-space normal maps
                    int tanView = buffer.AddFloats(encoded.tangents, 34962);
                    accessors.Add(GltfAccessor.Vec4Float(tanView, encoded.vertexCount));
                    wp.tangentAccessor = accessors.Count - 1;
                }

                if (encoded.HasUVs)
                {
                    int uvView = buffer.AddFloats(encoded.uvs, 34962);
                    accessors.Add(GltfAccessor.Vec2(uvView, encoded.vertexCount));
                    wp.uvAccessor = accessors.Count - 1;
                }

                int idxView = buffer.AddUInts(encoded.indices, 34963);
                accessors.Add(GltfAccessor.Indices(idxView, encoded.indices.Length));
                wp.indexAccessor = accessors.Count - 1;

                // The triangle total is used only in the log line.
                totalTriangles += encoded.indices.Length / 3;

                progressLabel = "Maps " + (i + 1) + " of " + parts.Count + "...";
                yield return null;

                GlbPbrPartMaps maps = null;
                try
                {
                    // A part without a positional but with its own texture gets copies made with
                    // Instantiate, because DestroyAll at the end of the part destroys whatever the
                    // set holds and must not touch the part's own textures. A negative
                    // roughnessFactor falls back to 0.5.
                    if (part.positional < 0 && part.texture != null)
                    {
                        maps = new GlbPbrPartMaps
                        {
                            baseColor = Instantiate(part.texture),
                            normal = part.normalTexture != null ? Instantiate(part.normalTexture) : null,
                            metallicFactor = 0f,
                            roughnessFactor = part.roughnessFactor >= 0f ? part.roughnessFactor : 0.5f,
                        };
                    }
                    else
                    {
                        maps = GlbPbrPartMaps.Build(pbr, part.positional);
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogError("[GLB PBR] Building maps for " + part.name + " threw: " + ex.Message);
                    // After a throw, the part still gets a material with default factors and no
                    // textures.
                    maps = new GlbPbrPartMaps();
                }

                wp.metallicFactor = maps.metallicFactor;
                wp.roughnessFactor = maps.roughnessFactor;

                // Textures are embedded only for parts with a UV accessor, since without texture
                // coordinates they cannot be mapped. A texture that fails to encode is left out
                // with a view of -1.
                if (wp.uvAccessor >= 0)
                {
                    wp.imageView = AddPng(buffer, maps.baseColor, part.name, "baseColor", ref textures);
                    wp.normalView = AddPng(buffer, maps.normal, part.name, "normal", ref textures);
                    wp.metallicRoughnessView = AddPng(buffer, maps.metallicRoughness, part.name, "metallicRoughness", ref textures);
                    wp.occlusionView = AddPng(buffer, maps.occlusion, part.name, "occlusion", ref textures);
                    wp.heightView = AddPng(buffer, maps.height, part.name, "height", ref textures);
                    wp.emissiveView = AddPng(buffer, maps.emissive, part.name, "emissive", ref textures);

                    if (wp.heightView >= 0) heightWritten++;

                    if (wp.normalView >= 0 && maps.normalGenerated)
                        generatedNormals++;
                }

                // Build sets both factors to 1 when it packs a metallicRoughness texture. If that
                // texture was not embedded, 1 and 1 would make the surface fully metallic and
                // fully rough, so the factors fall back to 0 and 0.5.
                if (wp.metallicRoughnessView < 0 && maps.metallicRoughness != null)
                {
                    wp.metallicFactor = 0f;
                    wp.roughnessFactor = 0.5f;
                }

                // Destroying the maps here, once their PNG bytes are in the buffer, keeps only one
                // part's textures alive at a time.
                maps.DestroyAll();
                written.Add(wp);
                yield return null;
            }

            if (written.Count == 0)
            {
                Fail("Export failed: no submesh had any usable geometry.");
                yield break;
            }

            progressLabel = "Writing the file...";
            progress01 = 0.95f;
            yield return null;

            byte[] fileBytes = null;
            string error = null;
            // An error is captured here and reported after the try, and the file write below works
            // the same way.
            try
            {
                byte[] bin = buffer.ToArray();
                string json = GltfPbrJsonWriter.Build(rootName, written, accessors, buffer.Views, bin.Length);
                fileBytes = GlbContainerWriter.Build(json, bin);
            }
            catch (Exception ex)
            {
                error = "Export failed while assembling the file: " + ex.Message;
            }

            if (error != null)
            {
                Fail(error);
                yield break;
            }

            try
            {
                File.WriteAllBytes(path, fileBytes);
            }
            catch (Exception ex)
            {
                error = "Export failed while writing " + Path.GetFileName(path) + ": " + ex.Message;
            }

            if (error != null)
            {
                Fail(error);
                yield break;
            }

            // The last* statistics are set only on success; Fail leaves the previous run's values.
            lastFileSize = fileBytes.Length;
            lastPartCount = written.Count;
            lastTextureCount = textures;
            lastDroppedCount = dropped;
            lastGeneratedNormals = generatedNormals;
            lastHeightWritten = heightWritten;
            lastNote = BuildNote(textures, generatedNormals, heightWritten);

            progress01 = 1f;
            progressLabel = "";
            // isRunning is cleared before OnFinished, so a handler can start another export.
            isRunning = false;

            if (logExport)
            {
                Debug.Log("[GLB PBR] Wrote " + path
                    + " - " + written.Count + " parts, " + totalTriangles + " triangles, " + textures
                    + " embedded textures, " + generatedNormals + " generated normals, " + heightWritten
                    + " height maps, " + dropped + " skipped, " + fileBytes.Length + " bytes.");
            }

            string summary = "Exported " + written.Count + " part" + (written.Count == 1 ? "" : "s")
                + " and " + textures + " PBR texture" + (textures == 1 ? "" : "s")
                + " to " + Path.GetFileName(path) + ".";
            if (dropped > 0)
                summary += " " + dropped + " empty submesh skipped.";

            if (OnFinished != null) OnFinished(true, summary);
        }

        /// <summary>
        /// For example, BuildNote(3, 1, 0) gives "GLB: full PBR, 3 embedded maps, normal generated
        /// from color on 1 part".
        /// </summary>
        public string BuildNote(int textures, int generatedNormals, int heightWritten)
        {
            string note = "GLB: full PBR, " + textures + " embedded map" + (textures == 1 ? "" : "s");
            if (generatedNormals > 0)
                note += ", normal generated from color on " + generatedNormals + " part" + (generatedNormals == 1 ? "" : "s");
            if (heightWritten > 0)
                note += ", height on " + heightWritten + " part" + (heightWritten == 1 ? "" : "s") + " (JalnoNor extension: other apps skip it)";
            return note;
        }

        private int AddPng(GltfBufferBuilder buffer, Texture2D tex, string partName, string slot, ref int count)
        {
            if (tex == null)
                return -1;

            byte[] png = null;
            try
            {
                png = tex.EncodeToPNG();
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[GLB PBR] Could not encode " + slot + " for " + partName + ", leaving it out: " + ex.Message);
            }

            if (png == null || png.Length == 0)
                return -1;

            // The count rises only when bytes were actually added, and the returned buffer view
            // index is what the JSON refers to.
            count++;
            return buffer.AddBytes(png);
        }

        /// <summary>
        /// BeginExport also calls this before any coroutine starts; clearing isRunning is harmless
        /// there because it is not yet set.
        /// </summary>
        private void Fail(string message)
        {
            isRunning = false;
            progress01 = 0f;
            progressLabel = "";
            lastError = message;
            Debug.LogError("[GLB PBR] " + message);
            if (OnFinished != null) OnFinished(false, message);
        }
    }
}
