/*
 * Writes a binary glTF file from a list of parts in a coroutine that yields once per part and once
 * before writing. BeginExport validates the request and the target folder, resets the last-run
 * fields and starts RunExport. Every failure after the busy check ends in Fail, which clears
 * isRunning and raises OnFinished with false. RunExport encodes each part's submesh and appends
 * its positions, optional normals and UVs, indices and optional PNG to one GltfBufferBuilder,
 * recording the accessor and view indices in a GltfWritePart. The buffer, the JSON and the
 * container are then built and written in one step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace JalnoNor.Gltf
{
    /// <summary>
    /// Plain .glb: one node per part, each with its colour texture embedded as PNG where it has one
    /// (and UVs). Runs over several frames; OnFinished reports success or the reason it failed.
    /// </summary>
    public class GlbSceneExporter : MonoBehaviour
    {
        public bool logExport = true;

        /// <summary>
        /// Set only once BeginExport accepts a request, and cleared by Fail or at the end of a
        /// successful run. While it is true, further BeginExport calls are refused.
        /// </summary>
        public bool isRunning;
        public string lastError = "";
        public string lastPath = "";
        public long lastFileSize;
        public int lastPartCount;
        public int lastTextureCount;
        public int lastDroppedCount;
        public float progress01;
        public string progressLabel = "";

        public event Action<bool, string> OnFinished;

        public void BeginExport(string rootName, List<GlbExportPart> parts, string path)
        {
            // A rejected overlapping request raises OnFinished directly instead of going through
            // Fail, so isRunning and lastError of the run in progress stay untouched.
            if (isRunning)
            {
                Debug.LogError("[GLB] A GLB export is already running.");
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
            string dir = Path.GetDirectoryName(path);
            // A bare file name gives an empty directory, which is left alone. Only a folder that
            // does not exist is created.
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

            isRunning = true;
            lastError = "";
            lastPath = path;
            lastFileSize = 0;
            progress01 = 0f;
            // An empty root name is replaced by Model before it reaches the JSON writer.
            StartCoroutine(RunExport(string.IsNullOrEmpty(rootName) ? "Model" : rootName, parts, path));
        }

        private IEnumerator RunExport(string rootName, List<GlbExportPart> parts, string path)
        {
            GltfBufferBuilder buffer = new GltfBufferBuilder();
            List<GltfAccessor> accessors = new List<GltfAccessor>();
            List<GltfWritePart> written = new List<GltfWritePart>();
            int textures = 0, dropped = 0, triangles = 0;

            for (int i = 0; i < parts.Count; i++)
            {
                GlbExportPart part = parts[i];
                // Progress counts the parts done before each encode. For 4 parts it reads 0, 0.25,
                // 0.5 and 0.75, then 0.95 while writing and 1 on success.
                progress01 = (float)i / parts.Count;
                progressLabel = "Encoding " + (i + 1) + " of " + parts.Count + "...";
                // Yields before each encode so the label can be shown. The whole encode of one
                // part still runs within a single frame.
                yield return null;

                GlbEncodedMesh encoded = null;
                try
                {
                    encoded = part != null ? GlbMeshEncoder.Encode(part.mesh, part.submeshIndex, part.toRootLocal) : null;
                }
                catch (Exception ex)
                {
                    Debug.LogError("[GLB] Encoding " + (part != null ? part.name : "a part") + " threw: " + ex.Message);
                }
                // A null part, an encoder exception or an empty result only adds to dropped, and
                // the loop goes on with the next part.
                if (encoded == null || encoded.IsEmpty)
                {
                    dropped++;
                    continue;
                }

                GltfWritePart wp = new GltfWritePart { name = part.name };
                int posView = buffer.AddFloats(encoded.positions, 34962);
                accessors.Add(GltfAccessor.Vec3(posView, encoded.vertexCount, encoded.minPosition, encoded.maxPosition));
                // Each accessor index is the list count right after its Add, so it matches the
                // order in which accessors are written.
                wp.positionAccessor = accessors.Count - 1;
                if (encoded.HasNormals)
                {
                    // Only the position accessor carries min and max; normals pass null for both.
                    accessors.Add(GltfAccessor.Vec3(buffer.AddFloats(encoded.normals, 34962), encoded.vertexCount, null, null));
                    wp.normalAccessor = accessors.Count - 1;
                }
                if (encoded.HasUVs)
                {
                    accessors.Add(GltfAccessor.Vec2(buffer.AddFloats(encoded.uvs, 34962), encoded.vertexCount));
                    wp.uvAccessor = accessors.Count - 1;
                }
                // Indices use a different target value from the vertex data. Their count is the
                // index array length, and triangles adds a third of it, so 36 indices count as 12.
                accessors.Add(GltfAccessor.Indices(buffer.AddUInts(encoded.indices, 34963), encoded.indices.Length));
                wp.indexAccessor = accessors.Count - 1;
                triangles += encoded.indices.Length / 3;

                // An image is embedded only when a UV accessor was recorded, so a part with a
                // texture but no UVs is written without one.
                if (wp.uvAccessor >= 0 && part.texture != null)
                {
                    byte[] png = null;
                    try
                    {
                        // Any exception from the PNG encode only drops the image; the part's
                        // geometry is still written.
                        png = part.texture.EncodeToPNG();
                    }
                    catch (Exception ex)
                    {
                        Debug.LogWarning("[GLB] Could not encode the texture of " + part.name + ", leaving it out: " + ex.Message);
                    }
                    if (png != null && png.Length > 0)
                    {
                        wp.imageView = buffer.AddBytes(png);
                        textures++;
                    }
                }
                written.Add(wp);
            }

            // Reached when every part was dropped.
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
            // Building the binary chunk, the JSON and the container and writing the file share one
            // try, so a failure in any of them reaches Fail with the file name.
            try
            {
                byte[] bin = buffer.ToArray();
                string json = GltfJsonWriter.Build(rootName, written, accessors, buffer.Views, bin.Length);
                fileBytes = GlbContainerWriter.Build(json, bin);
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

            lastFileSize = fileBytes.Length;
            lastPartCount = written.Count;
            lastTextureCount = textures;
            lastDroppedCount = dropped;
            progress01 = 1f;
            progressLabel = "";
            // isRunning is cleared before OnFinished is raised, so a handler can start another
            // export straight away.
            isRunning = false;
            if (logExport)
            {
                Debug.Log("[GLB] Wrote " + path + " - " + written.Count + " parts, " + triangles + " triangles, "
                    + textures + " embedded textures, " + dropped + " skipped, " + fileBytes.Length + " bytes.");
            }
            string summary = "Exported " + written.Count + " part" + (written.Count == 1 ? "" : "s")
                + (textures > 0 ? " and " + textures + " texture" + (textures == 1 ? "" : "s") : "")
                + " to " + Path.GetFileName(path) + ".";
            // dropped also counts parts whose encoding threw, not only empty ones.
            if (dropped > 0) summary += " " + dropped + " empty submesh skipped.";
            if (OnFinished != null) OnFinished(true, summary);
        }

        /// <summary>
        /// lastPath and the last counts are not reset here, so they keep whatever the most recent
        /// accepted request or successful run left in them.
        /// </summary>
        private void Fail(string message)
        {
            isRunning = false;
            progress01 = 0f;
            progressLabel = "";
            lastError = message;
            Debug.LogError("[GLB] " + message);
            if (OnFinished != null) OnFinished(false, message);
        }
    }
}
