// Stand-in for GaussianSplattingTorsavan.Runtime.Utils.GaussianDataConverter (Gaussian-splat package, not available here): reads PLY and SPZ splat files, and compiled layer files, into a GaussianSplatAsset.
using System;
using System.IO;
using UnityEngine;

namespace GaussianSplattingTorsavan.Runtime.Utils
{
    public static class GaussianDataConverter
    {
        /// <summary>
        /// Reads a .ply or .spz (.szp) file; null, with the reason logged, when it can't be read. The
        /// formats are recorded on the asset; no GPU packing is done.
        /// </summary>
        public static GaussianSplatAsset ConvertFileToAsset(string path, GaussianSplatAsset.VectorFormat posFormat,
            GaussianSplatAsset.VectorFormat scaleFormat, GaussianSplatAsset.ColorFormat colorFormat, GaussianSplatAsset.SHFormat shFormat)
        {
            Vector3[] positions;
            Color[] colors;
            try
            {
                string ext = Path.GetExtension(path ?? "").ToLowerInvariant();
                byte[] bytes = File.ReadAllBytes(path);
                if (ext == ".ply")
                {
                    SplatPlyReader.Read(bytes, out positions, out colors);
                }
                else if (ext == ".spz" || ext == ".szp")
                {
                    SplatSpzReader.Read(bytes, out positions, out colors);
                }
                else
                {
                    throw new InvalidDataException("not a .ply or .spz file");
                }
            }
            catch (Exception e)
            {
                Debug.LogError("[GaussianDataConverter] Cannot read " + path + ": " + e.Message);
                return null;
            }

            var asset = ScriptableObject.CreateInstance<GaussianSplatAsset>();
            asset.name = Path.GetFileNameWithoutExtension(path);
            asset.posFormat = posFormat;
            asset.scaleFormat = scaleFormat;
            asset.colorFormat = colorFormat;
            asset.shFormat = shFormat;
            asset.SetSplats(positions, colors);
            return asset;
        }

        /// <summary>
        /// Loads the compiled layers base_pos.bytes, _oth, _col, _shs and _chk next to path (which may
        /// name the base or any one of them). The position layer is taken as Norm11, 4 bytes a splat.
        /// </summary>
        public static GaussianSplatAsset LoadExternalAssetFiles(string path)
        {
            string basePath = LayerBase(path);
            try
            {
                byte[] pos = File.ReadAllBytes(basePath + "_pos.bytes");
                byte[] chunks = File.ReadAllBytes(basePath + "_chk.bytes");
                var asset = ScriptableObject.CreateInstance<GaussianSplatAsset>();
                asset.name = Path.GetFileName(basePath);
                asset.SetLayers(pos, ReadOptional(basePath + "_oth.bytes"), ReadOptional(basePath + "_col.bytes"),
                    ReadOptional(basePath + "_shs.bytes"), chunks, pos.Length / 4);
                return asset;
            }
            catch (Exception e)
            {
                Debug.LogError("[GaussianDataConverter] Cannot load the layers of " + basePath + ": " + e.Message);
                return null;
            }
        }

        static string LayerBase(string path)
        {
            path = path ?? "";
            foreach (string layer in new[] { "_pos", "_oth", "_col", "_shs", "_chk" })
            {
                if (path.EndsWith(layer + ".bytes", StringComparison.OrdinalIgnoreCase))
                {
                    return path.Substring(0, path.Length - layer.Length - 6);
                }
            }
            return path.EndsWith(".bytes", StringComparison.OrdinalIgnoreCase) ? path.Substring(0, path.Length - 6) : path;
        }

        static byte[] ReadOptional(string path)
        {
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }
    }
}
