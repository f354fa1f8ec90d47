/*
 * Writes the Space Metal settings and per-surface texture data as a hand-built JSON document, for
 * rebuilding the effect without a kit. Build writes top-level strings, then a "dials" object, then
 * the formula, then a "surfaces" array. Str and Num each emit one indented "key": value line. Each
 * caller passes comma=false on the last member of an object, because JSON rejects trailing commas.
 * Esc makes string values JSON-legal. The settingsLine field embeds the compact
 * SpaceMetalSerializer line, so the same look can also be restored through
 * SpaceMetalSerializer.Apply.
 */
using System.Text;

namespace JalnoNor.SpaceMetal
{
    /// <summary>
    /// Every dial, every map, and the one formula, in one JSON file, so the
    /// effect can be rebuilt in an app or a shader that has no kit yet. The
    /// sharpness and width dials are also given as Blinn-Phong exponents.
    /// </summary>
    public static class SpaceMetalRecipe
    {
        public const string FileName = "SpaceMetal_Recipe.json";

        /// <summary>
        /// c and surfaces are dereferenced without checks, so neither may be null. An empty list
        /// writes "surfaces": [ and ] with nothing between.
        /// </summary>
        public static string Build(SpaceMetalController c,
            System.Collections.Generic.List<SpaceMetalKitSurface> surfaces, string stem)
        {
            var sb = new StringBuilder(4096);
            sb.Append("{\n");
            Str(sb, 1, "version", "SpaceMetal 1.0", true);
            Str(sb, 1, "model", stem, true);
            Str(sb, 1, "environment", "SpaceMetal_Env.exr", true);
            Str(sb, 1, "environmentPng", "SpaceMetal_Env.png", true);
            Str(sb, 1, "environmentLayout",
                "equirect 2:1, +Z (Unity forward) at the center, +Y up at the top, linear", true);
            // The key=value; line goes through Esc like any other string, so its '#' colours and
            // ';' separators survive unchanged.
            Str(sb, 1, "settingsLine", SpaceMetalSerializer.ToText(c), true);

            sb.Append("  \"dials\": {\n");
            // JSON booleans are avoided: flags are written as the numbers 1 or 0 through Num.
            Num(sb, 2, "metalOnly", c.metalOnly ? 1f : 0f, true);
            Num(sb, 2, "highlightBoost", c.highlightBoost, true);
            Num(sb, 2, "highlightSharpness", c.highlightSharpness, true);
            // The raw sharpness dial and the exponent derived from it by SpaceMetalMath sit side
            // by side. Shader ports can then use either.
            Num(sb, 2, "highlightBlinnExponent",
                SpaceMetalMath.HighlightExponent(c.highlightSharpness), true);
            Num(sb, 2, "sheenStrength", c.sheenStrength, true);
            Num(sb, 2, "sheenWidth", c.sheenWidth, true);
            Num(sb, 2, "sheenBlinnExponent", SpaceMetalMath.SheenExponent(c.sheenWidth), true);
            Num(sb, 2, "sheenTint", c.sheenTint, true);
            Num(sb, 2, "reflectStrength", c.reflectStrength, true);
            Num(sb, 2, "reflectTint", c.reflectTint, true);
            Num(sb, 2, "fresnelFace", c.fresnelFace, true);
            Num(sb, 2, "fresnelEdge", c.fresnelEdge, true);
            Num(sb, 2, "fresnelPower", c.fresnelPower, true);
            Num(sb, 2, "diffuse", c.diffuseAmount, true);
            // Last member of "dials", hence comma=false.
            Num(sb, 2, "ambientFloor", c.ambientFloor, false);
            sb.Append("  },\n");

            // A description string only; nothing here evaluates it.
            Str(sb, 1, "formula",
                "added = mask * ( sum over lights[ ((sheen*(N.H)^sheenExp + boost*(N.H)^hlExp) * lerp(1,albedo,sheenTint) + diffuse*albedo) * N.L * light ] + reflect * lerp(face,edge,(1-N.V)^power) * env(reflect(-V,N)) * lerp(1,albedo,reflectTint) + ambientFloor*albedo ); mask = metalOnly ? metallic : 1",
                true);

            sb.Append("  \"surfaces\": [\n");
            for (int i = 0; i < surfaces.Count; i++)
            {
                var s = surfaces[i];
                sb.Append("    {\n");
                Str(sb, 3, "name", s.name, true);
                Str(sb, 3, "baseColor", s.baseColorFile, true);
                Str(sb, 3, "normal", s.normalFile, true);
                // normalFlipGreen true becomes normalIsDirectX 1.
                Num(sb, 3, "normalIsDirectX", s.normalFlipGreen ? 1f : 0f, true);
                Str(sb, 3, "metallic", s.metallicFile, true);
                Str(sb, 3, "metallicChannel", SpaceMetalKitSurface.ChannelLetter(s.metallicChannel), true);
                Str(sb, 3, "roughness", s.roughnessFile, true);
                Str(sb, 3, "roughnessChannel", SpaceMetalKitSurface.ChannelLetter(s.roughnessChannel), true);
                Num(sb, 3, "roughnessIsSmoothness", s.roughnessIsSmoothness ? 1f : 0f, true);
                // Written as "#RRGGBB" via SpaceMetalSerializer.Hex, so alpha is not recorded.
                Str(sb, 3, "baseColorValue", SpaceMetalSerializer.Hex(s.baseColor), true);
                Num(sb, 3, "metallicValue", s.metallic, true);
                Num(sb, 3, "roughnessValue", s.roughness, false);
                // A comma goes between elements only. With three surfaces, i = 0 and 1 get "," and
                // i = 2 gets none.
                sb.Append("    }").Append(i < surfaces.Count - 1 ? "," : "").Append('\n');
            }
            sb.Append("  ]\n");
            sb.Append("}\n");
            return sb.ToString();
        }

        /// <summary>
        /// Two spaces per level: level 3 gives six spaces.
        /// </summary>
        private static void Indent(StringBuilder sb, int level)
        {
            for (int i = 0; i < level; i++) sb.Append("  ");
        }
        private static void Str(StringBuilder sb, int level, string key, string value, bool comma)
        {
            Indent(sb, level);
            sb.Append('"').Append(key).Append("\": ");
            // A null value becomes JSON null rather than "", so readers can tell "no file" from an
            // empty name.
            if (value == null) sb.Append("null");
            else sb.Append('"').Append(Esc(value)).Append('"');
            if (comma) sb.Append(',');
            sb.Append('\n');
        }
        private static void Num(StringBuilder sb, int level, string key, float value, bool comma)
        {
            Indent(sb, level);
            // The text from SpaceMetalKitText.F is written unquoted, so it lands in the JSON
            // exactly as that method formats it.
            sb.Append('"').Append(key).Append("\": ").Append(SpaceMetalKitText.F(value));
            if (comma) sb.Append(',');
            sb.Append('\n');
        }

        public static string Esc(string s)
        {
            var sb = new StringBuilder(s.Length + 8);
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                if (ch == '"') sb.Append("\\\"");
                else if (ch == '\\') sb.Append("\\\\");
                else if (ch < 0x20 || ch > 0x7E) sb.Append("\\u").Append(((int)ch).ToString("x4"));
                else sb.Append(ch);
            }
            return sb.ToString();
        }
    }
}
