using System;
using System.Globalization;
using System.IO;
using System.Text;

/// <summary>
/// Writes the small per-export files next to a copied static viewer: scene.js with the scene settings, and
/// optionally scene_data.js with the model embedded as base64. Every file lands as UTF-8 without a BOM.
/// </summary>
public static class WebExportSceneFile
{
    public const string SceneName = "scene.js";
    public const string EmbeddedName = "scene_data.js";

    /// <param name="loop">Repeat the animation.</param>
    /// <param name="spin">Spin the model.</param>
    /// <param name="spinSeconds">One full turn in seconds.</param>
    /// <param name="background">A colour for the scene behind the model.</param>
    /// <param name="credit">Show the credit link.</param>
    /// <param name="glow">Make bright textures glow.</param>
    /// <param name="glowAmount">How strong the glow is.</param>
    /// <param name="motion">How the camera moves; "pingpong" when empty.</param>
    /// <param name="pingPongDegrees">Orbit swing either way about the initial view.</param>
    /// <param name="pingPongSeconds">Seconds per leg of the swing.</param>
    /// <param name="lights">The lighting literal from WebExportLightsFile; "" or "null" keeps the viewer's
    /// own lights.</param>
    public static void WriteScene(string folder, string mode, string title, string file, string mime,
                                  string embedded, string poster, bool loop, bool spin,
                                  float spinSeconds, string background, bool credit,
                                  bool glow, float glowAmount, string motion,
                                  float pingPongDegrees, float pingPongSeconds,
                                  string lights)
    {
        var sb = new StringBuilder();
        sb.Append("// Written by JalnoNor. Plain text - safe to edit.\n");
        sb.Append("window.JALNONOR_SCENE = {\n");
        sb.Append("  mode: ").Append(Quote(mode)).Append(",\n");
        sb.Append("  title: ").Append(Quote(title)).Append(",\n");
        sb.Append("  file: ").Append(Quote(file)).Append(",\n");
        sb.Append("  mime: ").Append(Quote(mime)).Append(",\n");
        sb.Append("  embedded: ").Append(Quote(embedded)).Append(",\n");
        sb.Append("  poster: ").Append(Quote(poster)).Append(",\n");
        sb.Append("  loop: ").Append(loop ? "true" : "false").Append(",\n");
        sb.Append("  spin: ").Append(spin ? "true" : "false").Append(",\n");
        // Invariant culture with up to three decimals keeps numbers valid in the script in every
        // locale.
        sb.Append("  spinSeconds: ").Append(spinSeconds.ToString("0.###", CultureInfo.InvariantCulture)).Append(",\n");
        sb.Append("  background: ").Append(Quote(background)).Append(",\n");
        sb.Append("  credit: ").Append(credit ? "true" : "false").Append(",\n");
        sb.Append("  glow: ").Append(glow ? "true" : "false").Append(",\n");
        sb.Append("  glowAmount: ").Append(glowAmount.ToString("0.###", CultureInfo.InvariantCulture)).Append(",\n");
        sb.Append("  motion: ")
          .Append(Quote(string.IsNullOrEmpty(motion) ? "pingpong" : motion))
          .Append(",\n");
        sb.Append("  pingPongDegrees: ").Append(pingPongDegrees.ToString("0.###", CultureInfo.InvariantCulture)).Append(",\n");
        sb.Append("  pingPongSeconds: ").Append(pingPongSeconds.ToString("0.###", CultureInfo.InvariantCulture)).Append(",\n");
        // An empty lights value is written as null so the viewer keeps its own lights; anything
        // else is spliced in raw and must already be a valid literal.
        sb.Append("  lights: ").Append(string.IsNullOrEmpty(lights) ? "null" : lights).Append("\n");
        sb.Append("};\n");
        File.WriteAllText(Path.Combine(folder, SceneName), sb.ToString(), new UTF8Encoding(false));
    }

    /// <summary>Base64 of the model written straight to the file in chunks</summary>
    public static void WriteEmbedded(string folder, string sourcePath)
    {
        // FileMode.Create truncates any earlier scene_data.js.
        using (var output = new FileStream(Path.Combine(folder, EmbeddedName), FileMode.Create, FileAccess.Write))
        using (var input = File.OpenRead(sourcePath))
        {
            WriteAscii(output, "window.JALNONOR_DATA = \"");

            // Each full chunk is a whole number of 3-byte groups, so no padding appears
            // mid-stream; only the final, shorter chunk may end in "=".
            const int chunk = 3 * 1024 * 64;   // a multiple of three, so a short read can't split a base64 group
            var raw = new byte[chunk];
            // Base64 gives 4 chars per 3 bytes: 196608 bytes become 262144 chars, plus spare room.
            var chars = new char[4 * chunk / 3 + 8];

            int n;
            do
            {
                n = 0;
                // Read may return fewer bytes than asked, so the loop fills the chunk until it is
                // full or the input ends.
                while (n < chunk)
                {
                    int r = input.Read(raw, n, chunk - n);
                    if (r <= 0) break;
                    n += r;
                }
                // An empty source, or input ending on a chunk boundary, stops here with nothing
                // more written.
                if (n == 0) break;

                int written = Convert.ToBase64CharArray(raw, 0, n, chars, 0);
                byte[] b = Encoding.ASCII.GetBytes(chars, 0, written);
                output.Write(b, 0, b.Length);
            } while (n >= chunk);

            // The closing quote is written even for an empty model, leaving an empty string.
            WriteAscii(output, "\";\n");
        }
    }

    /// <summary>Remove a leftover embedded model from an earlier export.</summary>
    public static void DeleteEmbedded(string folder)
    {
        string path = Path.Combine(folder, EmbeddedName);
        if (File.Exists(path)) File.Delete(path);
    }

    private static void WriteAscii(Stream s, string text)
    {
        byte[] b = Encoding.ASCII.GetBytes(text);
        s.Write(b, 0, b.Length);
    }

    /// <summary>A double-quoted, always-ASCII string literal safe to splice into an HTML file</summary>
    public static string Quote(string s)
    {
        if (s == null) s = "";
        var sb = new StringBuilder(s.Length + 2);
        sb.Append('"');
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (c == '"' || c == '\\') sb.Append('\\').Append(c);
            else if (c == '\n') sb.Append("\\n");
            else if (c == '\r') sb.Append("\\r");
            else if (c == '\t') sb.Append("\\t");
            else if (c < 32 || c > 126 || c == '<' || c == '>') sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
            else sb.Append(c);
        }
        sb.Append('"');
        return sb.ToString();
    }
}
