/*
 * Builds the plain-text readme for a Space Metal export as a single string, from the model stem,
 * the surface count and whether an .lwo carries the LightWave surfaces. The sections are written
 * in a fixed order: header, explanation, lighting advice, then Blender, Unreal, Unity, LightWave
 * and a catch-all section. The LightWave section is the only one that changes with the input. The
 * recipe's file name comes from SpaceMetalRecipe.FileName, so renaming the recipe carries through
 * here. Every other kit file name is a literal in this file. Lines end in "\n" whatever the
 * platform.
 */
using System.Text;

namespace JalnoNor.SpaceMetal
{
    /// <summary>
    /// The little instruction file in the export folder: how to bring the
    /// Space Metal look into each supported app.
    /// </summary>
    public static class SpaceMetalReadme
    {
        /// <summary>
        /// Nothing in Build uses this name; the text it returns never names its own file.
        /// </summary>
        public const string FileName = "README.txt";

        /// <param name="lwoCarriesIt">True when the LightWave surfaces are in an
        /// .lwo, false when there is no .lwo to carry them.</param>
        public static string Build(string stem, int surfaceCount, bool lwoCarriesIt)
        {
            // 4096 only pre-sizes the buffer; a long stem or surface count still fits because the
            // builder grows.
            var sb = new StringBuilder(4096);
            // The stem is appended unescaped because the output is plain text. The version text
            // also appears as a literal in the recipe's "version" field, so the two must be edited
            // together.
            sb.Append("SPACE METAL KIT - ").Append(stem)
              .Append("  (").Append("SpaceMetal 1.0").Append(")\n");
            // No plural handling: a count of 0 prints "0 surface(s).", and so does any other
            // count.
            sb.Append("Made by JalnoNor. ")
              .Append(surfaceCount).Append(" surface(s).\n\n");

            sb.Append("Real metal in space goes black: nothing to reflect, one point-like sun. Space Metal\n");
            sb.Append("adds what reality does not - a broad sun sheen, a tight glint, reflections that get\n");
            sb.Append("stronger toward the edges, a fake studio to reflect, and a little diffuse - so hull\n");
            sb.Append("panels read even where they reflect nothing. The textures sit one folder up; this\n");
            sb.Append("folder holds the look for each app.\n\n");

            sb.Append("LIGHT EVERY APP THE SAME WAY: one sun, a black sky, no ambient. The reflections come\n");
            sb.Append("from the material (SpaceMetal_Env), not from the scene.\n\n");

            // The script and component names in this and the next sections are only text; renaming
            // a kit script means editing the matching literal here.
            sb.Append("BLENDER (2.93 - 4.x, Cycles or EEVEE)\n");
            sb.Append("  Import the model. Scripting > Open ").Append("Blender_SpaceMetal.py")
              .Append(" > Run Script.\n");
            sb.Append("  Materials whose names match the surfaces are rebuilt; if none match, the selected\n");
            sb.Append("  objects get the first surface. Sun Strength about 3 = JalnoNor's key light at 1.\n");
            sb.Append("  Reflections rotated? Change the \"Env Rotation\" node's angle.\n\n");

            sb.Append("UNREAL ENGINE 5\n");
            sb.Append("  Enable the Python Editor Script Plugin. Tools > Execute Python Script >\n");
            sb.Append("  ").Append("Unreal_SpaceMetal.py")
              .Append(". It imports the textures and builds M_SpaceMetal_<surface>\n");
            sb.Append("  under /Game/SpaceMetal. Drag them onto the mesh slots. SunDirection is copied from\n");
            sb.Append("  the level's Directional Light when the script runs; re-set it if the sun moves.\n");
            sb.Append("  Too faint or too hot for your exposure? SpaceMetalScale. Reflections rotated? EnvRotation.\n\n");

            sb.Append("UNITY (URP 14+)\n");
            sb.Append("  Copy the whole export folder (textures + this kit) into Assets. Add\n");
            sb.Append("  Unity/").Append("SpaceMetalMaterialSetup.cs")
              .Append(" to the imported model and press Play, or right-click\n");
            sb.Append("  the component > Apply Space Metal. Textures are found by file name, and normal and\n");
            sb.Append("  data maps are set to the right import type for you.\n\n");

            sb.Append("LIGHTWAVE\n");
            // With lwoCarriesIt true the paragraph describes what the .lwo already holds; with
            // false it tells the user to export LWO or type the numbers by hand.
            if (lwoCarriesIt)
            {
                sb.Append("  The .lwo already carries the look: Specular + Glossiness for the broad sheen, an\n");
                sb.Append("  Incidence Angle gradient on Reflection, and ")
                  .Append("SpaceMetal_Env.png").Append(" as the\n");
                sb.Append("  spherical reflection map. Turn on Ray Trace Reflection in Render Globals.\n");
            }
            else
            {
                sb.Append("  Export as LWO and the look is written into the file. For FBX/OBJ, type the\n");
                sb.Append("  numbers from ").Append("LightWave_SpaceMetal.txt")
                  .Append(" into the Surface Editor.\n");
            }
            // Written after both branches, so the pointer to the numbers file is always present.
            sb.Append("  Every surface's numbers are in ").Append("LightWave_SpaceMetal.txt")
              .Append(".\n\n");

            sb.Append("ANYTHING ELSE\n");
            // The one file name taken from a constant rather than typed in, so it cannot drift
            // from what SpaceMetalRecipe calls itself.
            sb.Append("  ").Append(SpaceMetalRecipe.FileName)
              .Append(" has every dial, every map, and the formula in one line.\n");
            // This orientation note restates the recipe's "environmentLayout" string; change both
            // together.
            sb.Append("  ").Append("SpaceMetal_Env.exr").Append(" / .png: the studio, equirect 2:1, Unity forward (+Z) in\n");
            sb.Append("  the middle, up at the top.\n");
            return sb.ToString();
        }
    }
}
