/*
 * Turns user-chosen image files into six cube face textures, from a single panorama, a single 4 by
 * 3 cross, one face file whose five siblings sit beside it, or six face files. LoadFromPaths
 * routes by the number of paths and by whether a file name ends with a face suffix, and every
 * route ends in six textures or null with an error message. Face files are sorted by
 * TryMatchSuffix and read by LoadSixFiles, crosses go through SkyboxCrossLayout, and panoramas are
 * resampled per face through CubePano. Source textures are destroyed once faces exist, and a
 * failed set destroys what it had already loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using JalnoNor.AssetForge;
using UnityEngine;

namespace JalnoNor.Skybox
{
    public static class SkyboxImageSet
    {
        public const int MinPanoFaceSize = 256;
        public const int MaxPanoFaceSize = 2048;
        public static void LoadInteractive(string dialogTitle, Action<Texture2D[], string> onLoaded)
        {
            // A null callback returns before any dialog opens.
            if (onLoaded == null)
            {
                return;
            }
            TriLibCore.SFB.ExtensionFilter[] filters = ImageFileExtensions.Filters("Skybox Images");
            string start = ImageDialogFolder.Start();
            FilePicker.Open(string.IsNullOrEmpty(dialogTitle) ? "Choose a Skybox" : dialogTitle,
                start == null ? "" : start, filters, true, paths =>
                {
                    // Cancelling gives null faces with an empty message, unlike a failure, whose
                    // message has text.
                    if (paths == null || paths.Count == 0)
                    {
                        onLoaded(null, "");
                        return;
                    }
                    string error;
                    Texture2D[] faces = LoadFromPaths(paths, out error);
                    onLoaded(faces, error ?? "");
                });
        }

        public static Texture2D[] LoadFromPaths(List<string> paths, out string error)
        {
            error = "";
            if (paths == null || paths.Count == 0)
            {
                error = "No skybox images were chosen.";
                return null;
            }
            // One file is either a face with siblings or a whole skybox on its own.
            if (paths.Count == 1)
            {
                TargetEngine onlyEngine;
                int onlyFace;
                if (TryMatchSuffix(paths[0], out onlyEngine, out onlyFace))
                {
                    return LoadSiblingSet(paths[0], onlyEngine, onlyFace, out error);
                }
                return LoadSingleImage(paths[0], out error);
            }
            // Any count other than one or six is refused.
            if (paths.Count != 6)
            {
                error = "Pick either ONE skybox image (a panorama, a 4x3 cross, or any single face) " +
                        "or all SIX faces - " + paths.Count + " files were chosen.";
                return null;
            }
            return LoadExplicitSet(paths, out error);
        }
        private static Texture2D[] LoadExplicitSet(List<string> paths, out string error)
        {
            error = "";
            // Slots are indexed by face index, not by the order the files were picked.
            string[] faceFile = new string[6];
            for (int i = 0; i < paths.Count; i++)
            {
                TargetEngine engine;
                int face;
                if (!TryMatchSuffix(paths[i], out engine, out face))
                {
                    error = "JalnoNor could not tell which skybox face this is: " +
                            Path.GetFileName(paths[i]) +
                            ". Face files need a face suffix (SkyboxUp/Dn/Ft/Bk/Lf/Rt or " +
                            "PY/NY/NZ/PZ/NX/PX).";
                    return null;
                }
                // Six files with no repeated face fill all six slots, so LoadSixFiles gets no null
                // path from here; the engine is not checked, so face files may mix suffix sets.
                if (faceFile[face] != null)
                {
                    error = "Two of the chosen files claim the same skybox face (" +
                            Path.GetFileName(faceFile[face]) + " and " +
                            Path.GetFileName(paths[i]) + ").";
                    return null;
                }
                faceFile[face] = paths[i];
            }
            return LoadSixFiles(faceFile, out error);
        }

        private static Texture2D[] LoadSiblingSet(string path, TargetEngine engine, int faceIndex,
            out string error)
        {
            error = "";
            string folder = Path.GetDirectoryName(path);
            string baseName = Path.GetFileNameWithoutExtension(path);
            string[] suffixes = EngineExportPreset.CubeFaceSuffixes(engine);
            // The stem keeps the file's own casing; only the matched suffix's length is cut off.
            string stem = baseName.Substring(0, baseName.Length - suffixes[faceIndex].Length);
            string[] faceFile = new string[6];
            List<string> missing = new List<string>();
            // Every missing sibling is gathered into one message rather than stopping at the
            // first.
            for (int i = 0; i < 6; i++)
            {
                faceFile[i] = FindFaceFile(folder, stem + suffixes[i]);
                if (faceFile[i] == null)
                {
                    missing.Add(stem + suffixes[i]);
                }
            }
            if (missing.Count > 0)
            {
                error = "This looks like one face of a six-image skybox, but " + missing.Count +
                        " sibling image(s) are missing next to it: " + string.Join(", ",
                            missing.ToArray()) + ". Nothing was applied.";
                return null;
            }
            return LoadSixFiles(faceFile, out error);
        }
        private static string FindFaceFile(string folder, string nameNoExt)
        {
            // Lists the folder on each call and returns the first image whose name without
            // extension equals nameNoExt ignoring case, whatever its extension.
            List<string> files = ImageFileExtensions.FilesIn(folder ?? "");
            for (int i = 0; i < files.Count; i++)
            {
                if (string.Equals(Path.GetFileNameWithoutExtension(files[i]), nameNoExt,
                        StringComparison.OrdinalIgnoreCase))
                {
                    return files[i];
                }
            }
            return null;
        }

        public static bool TryMatchSuffix(string path, out TargetEngine engine, out int faceIndex)
        {
            // Without a match the result is false, face -1 and engine Roblox.
            engine = TargetEngine.Roblox;
            faceIndex = -1;
            string baseName = Path.GetFileNameWithoutExtension(path);
            if (string.IsNullOrEmpty(baseName))
            {
                return false;
            }
            TargetEngine[] engines = { TargetEngine.Roblox, TargetEngine.Unity };
            // The longest matching suffix wins; on a tie the first one found stays, Roblox before
            // Unity and lower face index first.
            int bestLength = 0;
            for (int e = 0; e < engines.Length; e++)
            {
                string[] suffixes = EngineExportPreset.CubeFaceSuffixes(engines[e]);
                for (int f = 0; f < suffixes.Length; f++)
                {
                    string suffix = suffixes[f];
                    if (suffix.Length <= bestLength || baseName.Length < suffix.Length)
                    {
                        continue;
                    }
                    if (!baseName.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    // A suffix of one or two characters counts only as the whole name or after a
                    // character that is not a letter or digit: with a suffix AB, "night_AB"
                    // matches but "nightAB" does not.
                    if (suffix.Length <= 2 &&
                        baseName.Length > suffix.Length &&
                        char.IsLetterOrDigit(baseName[baseName.Length - suffix.Length - 1]))
                    {
                        continue;
                    }
                    engine = engines[e];
                    faceIndex = f;
                    bestLength = suffix.Length;
                }
            }
            return faceIndex >= 0;
        }

        private static Texture2D[] LoadSixFiles(string[] facePath, out string error)
        {
            error = "";
            Texture2D[] faces = new Texture2D[6];
            for (int i = 0; i < 6; i++)
            {
                faces[i] = LoadTexture(facePath[i]);
                if (faces[i] == null)
                {
                    // The first unreadable file destroys the textures loaded so far, so nothing
                    // partial reaches the caller.
                    DestroyAll(faces);
                    error = "JalnoNor could not read this image: " + Path.GetFileName(facePath[i]) +
                            ". Nothing was applied.";
                    return null;
                }
            }
            return faces;
        }
        private static Texture2D LoadTexture(string path)
        {
            try
            {
                Texture2D texture = ImageFileLoader.Load(path);
                if (texture == null)
                {
                    // A null from the loader raises ImageLoadAlert, while an exception only logs a
                    // warning.
                    ImageLoadAlert.Failure(path);
                    return null;
                }
                texture.wrapMode = TextureWrapMode.Clamp;
                return texture;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[SkyboxImageSet] Read failed: " + path + " - " + e.Message);
                return null;
            }
        }
        private static Texture2D[] LoadSingleImage(string path, out string error)
        {
            error = "";
            Texture2D image = LoadTexture(path);
            if (image == null)
            {
                error = "JalnoNor could not read this image: " + Path.GetFileName(path) + ".";
                return null;
            }
            // A 4:3 shape alone is not enough; the dead cells must also be blank before the image
            // is sliced as a cross.
            if (SkyboxCrossLayout.IsCrossAspect(image.width, image.height))
            {
                string why;
                if (SkyboxCrossLayout.DeadCellsLookBlank(image, out why))
                {
                    Texture2D[] faces = SkyboxCrossLayout.Slice(image, out error);
                    UnityEngine.Object.Destroy(image);
                    return faces;
                }
                // Size is read before Destroy so the message never touches the destroyed texture.
                int width = image.width;
                int height = image.height;
                UnityEngine.Object.Destroy(image);
                error = "This image is not a skybox: " + Path.GetFileName(path) + " is " +
                        width + " x " + height + ", which is the right shape for a 4x3 cross, but " +
                        why + ". Expected a 4x3 horizontal cross (for example 4096 x 3072), " +
                        "a panorama about twice as wide as tall (ratio 1.60 to 2.40, for example 4096 x 2048), " +
                        "or face files with a face suffix (SkyboxUp/Dn/Ft/Bk/Lf/Rt or PY/NY/NZ/PZ/NX/PX).";
                return null;
            }
            return FinishEquirect(image, path, out error);
        }
        private static Texture2D[] FinishEquirect(Texture2D pano, string path, out string error)
        {
            error = "";
            // Zero height gives ratio 0, which fails the range check.
            float ratio = pano.height > 0 ? (float)pano.width / pano.height : 0f;
            if (ratio < 1.6f || ratio > 2.4f)
            {
                int width = pano.width;
                int height = pano.height;
                UnityEngine.Object.Destroy(pano);
                error = "This image is not a skybox: " + Path.GetFileName(path) + " is " +
                        width + " x " + height + " (ratio " + ratio.ToString("0.00") + ":1). " +
                        "Expected a panorama about twice as wide as tall (ratio 1.60 to 2.40, " +
                        "for example 4096 x 2048), a 4x3 horizontal cross (for example 4096 x 3072), " +
                        "or face files with a face suffix (SkyboxUp/Dn/Ft/Bk/Lf/Rt or PY/NY/NZ/PZ/NX/PX).";
                return null;
            }
            // Face size is the power of two nearest a quarter of the width, kept within 256 to
            // 2048: width 4096 gives 1024, 3000 gives 750 and so 512, 8192 gives 2048, and 600
            // gives 128 raised to 256.
            int face = Mathf.Clamp(Mathf.ClosestPowerOfTwo(pano.width / 4),
                MinPanoFaceSize, MaxPanoFaceSize);
            Texture2D[] faces = new Texture2D[6];
            for (int i = 0; i < 6; i++)
            {
                faces[i] = FaceFromPano(pano, (CubeFace)i, face);
            }
            UnityEngine.Object.Destroy(pano);
            return faces;
        }
        private static Texture2D FaceFromPano(Texture2D pano, CubeFace face, int size)
        {
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32,
                mipChain: false);
            Color32[] pixels = new Color32[size * size];
            // Dividing by size - 1 puts the first and last pixels exactly on the face edges u = 0
            // and 1; size is at least 256, so this never divides by zero.
            float step = 1f / (size - 1);
            for (int y = 0; y < size; y++)
            {
                int row = y * size;
                float v = y * step;
                for (int x = 0; x < size; x++)
                {
                    Vector3 dir = CubePano.FaceUVToDirection(face, x * step, v);
                    Vector2 uv = CubePano.DirectionToPanoUV(dir);
                    Color sample = pano.GetPixelBilinear(uv.x, uv.y);
                    // Alpha is forced to 1 so each face comes out opaque whatever the panorama
                    // holds.
                    sample.a = 1f;
                    pixels[row + x] = sample;
                }
            }
            texture.SetPixels32(pixels);
            texture.Apply(updateMipmaps: false);
            texture.name = pano.name + "_" + face.ToString();
            texture.wrapMode = TextureWrapMode.Clamp;
            return texture;
        }
        public static void DestroyAll(Texture2D[] faces)
        {
            // Null arrays and null slots are skipped, so a partly filled set can be passed.
            if (faces == null)
            {
                return;
            }
            for (int i = 0; i < faces.Length; i++)
            {
                if (faces[i] != null)
                {
                    UnityEngine.Object.Destroy(faces[i]);
                }
            }
        }
    }
}
