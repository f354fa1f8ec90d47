using System.Collections.Generic;
using System.IO;
using System.Text;
using JalnoNor.Export;
using UnityEngine;

namespace JalnoNor.SpaceMetal
{
    /// <summary>
    /// Writes the Space Metal kit into its own folder beside the exported textures.
    /// </summary>
    public static class SpaceMetalKitWriter
    {
        public const int EnvWidth = 1024;

        public static string KitFolderName(string stem)
        {
            return TextureExporter.SanitizeFilename(string.IsNullOrEmpty(stem) ? "Model" : stem) + "_SpaceMetal";
        }

        /// <summary>The kit's environment PNG, relative to the texture folder and forward-slashed.</summary>
        public static string EnvPngRelative(string stem) => KitFolderName(stem) + "/" + SpaceMetalEnvBaker.PngName;

        /// <summary>
        /// The paths the kit will add to the texture folder - nothing is written. Empty when there is no
        /// active controller, the effect is off, or the kit is not written with exports.
        ///
        /// Kept next to <see cref="Write"/> so adding a file to one and not the other is a visible
        /// two-line diff.
        /// </summary>
        public static List<string> PlannedFiles(string stem)
        {
            var paths = new List<string>();
            var c = SpaceMetalController.Active;
            if (c == null || !c.effectOn || !c.writeKitWithExports) return paths;

            string rel = KitFolderName(stem) + "/";
            paths.Add(rel + SpaceMetalEnvBaker.ExrName);
            paths.Add(rel + SpaceMetalEnvBaker.PngName);
            paths.Add(rel + "README.txt");
            paths.Add(rel + "SpaceMetal_Recipe.json");
            paths.Add(rel + "Blender_SpaceMetal.py");
            paths.Add(rel + "Unreal_SpaceMetal.py");
            paths.Add(rel + "LightWave_SpaceMetal.txt");
            paths.Add(rel + "Unity/SpaceMetalLit.shader");
            paths.Add(rel + "Unity/SpaceMetalMaterialSetup.cs");
            return paths;
        }

        /// <summary>
        /// Writes the kit folder and adds every file it wrote to <paramref name="written"/>.
        ///
        /// <paramref name="lwoCarriesIt"/> chooses between the two statements in the README about
        /// whether the LightWave values are already in the exported file.
        /// </summary>
        public static bool Write(SpaceMetalController c, string textureFolder, string stem,
            List<SpaceMetalKitSurface> surfaces, bool lwoCarriesIt, List<string> written, out string error)
        {
            error = "";
            if (c == null) { error = "no Space Metal settings"; return false; }
            if (surfaces == null) surfaces = new List<SpaceMetalKitSurface>();

            string folder = Path.Combine(textureFolder, KitFolderName(stem));
            try
            {
                Directory.CreateDirectory(folder);
                Directory.CreateDirectory(Path.Combine(folder, "Unity"));

                string envError;
                if (!SpaceMetalEnvBaker.WriteFiles(c, folder, EnvWidth, out envError))
                {
                    error = "environment bake failed: " + envError;
                    return false;
                }
                Add(written, Path.Combine(folder, SpaceMetalEnvBaker.ExrName));
                Add(written, Path.Combine(folder, SpaceMetalEnvBaker.PngName));

                // The Blender and Unreal scripts get the kit folder as an absolute path.
                string absFolder = Path.GetFullPath(folder);

                Text(written, Path.Combine(folder, "README.txt"), SpaceMetalReadme.Build(stem, surfaces.Count, lwoCarriesIt));
                Text(written, Path.Combine(folder, "SpaceMetal_Recipe.json"), SpaceMetalRecipe.Build(c, surfaces, stem));
                Text(written, Path.Combine(folder, "Blender_SpaceMetal.py"), SpaceMetalBlenderScript.Build(c, surfaces, absFolder, stem));
                Text(written, Path.Combine(folder, "Unreal_SpaceMetal.py"), SpaceMetalUnrealScript.Build(c, surfaces, absFolder, stem));
                Text(written, Path.Combine(folder, SpaceMetalLightwave.SettingsFile), SpaceMetalLightwave.SettingsText(c, surfaces));
                Text(written, Path.Combine(Path.Combine(folder, "Unity"), "SpaceMetalLit.shader"), SpaceMetalUnityKit.BuildShader());
                Text(written, Path.Combine(Path.Combine(folder, "Unity"), "SpaceMetalMaterialSetup.cs"), SpaceMetalUnityKit.BuildScript(c, surfaces));
                return true;
            }
            catch (System.Exception ex)
            {
                error = ex.Message;
                Debug.LogWarning("[SpaceMetal] Kit write failed: " + ex);
                return false;
            }
        }

        private static void Text(List<string> written, string path, string content)
        {
            File.WriteAllText(path, content.Replace("\r\n", "\n"), new UTF8Encoding(false));
            Add(written, path);
        }

        private static void Add(List<string> written, string path)
        {
            if (written != null) written.Add(path);
        }
    }
}
