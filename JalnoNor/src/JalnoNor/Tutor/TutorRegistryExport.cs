// Writes the feature registry out for the Tutor's manual.

using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace JalnoNor.Tutor
{
    /// <summary>
    /// The Tutor's manual file (tutor_corpus.json, shipped in StreamingAssets) is made from the feature
    /// registry: one chunk per entry, its title the entry's name, its section where the control lives, its
    /// text the description, its keywords the entry's, and its reveal the entry's name, which TutorReveals
    /// looks up to show the control. Export writes the file; Json gives its text.
    /// </summary>
    public class TutorRegistryExport : MonoBehaviour
    {
        public FeatureRegistry registry;

        public int lastCount;
        public string lastReport = "";

        public const string Source = "feature registry";

        public List<TutorChunk> Chunks()
        {
            if (registry == null) registry = FindObjectOfType<FeatureRegistry>(true);
            var chunks = new List<TutorChunk>();
            if (registry == null) return chunks;
            var ids = new HashSet<string>();
            foreach (FeatureEntry e in registry.entries)
            {
                // The corpus skips entries without text, so they are not written.
                if (e == null || string.IsNullOrEmpty(e.displayName) || string.IsNullOrEmpty(e.description)) continue;
                string id = Slug(e.displayName);
                for (int n = 2; !ids.Add(id); n++) id = Slug(e.displayName) + "-" + n;
                chunks.Add(new TutorChunk
                {
                    id = id,
                    title = e.displayName,
                    section = e.locationPath ?? "",
                    source = Source,
                    text = e.description,
                    keywords = e.keywords ?? "",
                    reveal = e.displayName
                });
            }
            return chunks;
        }

        /// <summary>The corpus as TutorCorpus.Parse reads it: an object with a version and a chunks array.</summary>
        public string Json()
        {
            List<TutorChunk> chunks = Chunks();
            var sb = new StringBuilder();
            sb.Append("{\n  \"version\": ");
            JsonValue.Quote(sb, Application.version + "+" + chunks.Count);
            sb.Append(",\n  \"chunks\": [");
            for (int i = 0; i < chunks.Count; i++)
            {
                TutorChunk c = chunks[i];
                sb.Append(i == 0 ? "\n    {" : ",\n    {");
                Field(sb, "id", c.id, true);
                Field(sb, "title", c.title, false);
                Field(sb, "section", c.section, false);
                Field(sb, "source", c.source, false);
                Field(sb, "text", c.text, false);
                Field(sb, "keywords", c.keywords, false);
                Field(sb, "reveal", c.reveal, false);
                sb.Append('}');
            }
            sb.Append("\n  ]\n}\n");
            lastCount = chunks.Count;
            return sb.ToString();
        }

        /// <summary>Writes the corpus to path (the shipped file is TutorPaths.CorpusFilePath()); returns the chunk count, or -1.</summary>
        public int Export(string path)
        {
            if (string.IsNullOrEmpty(path)) path = TutorPaths.CorpusFilePath();
            try
            {
                string text = Json();
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                File.WriteAllText(path, text, new UTF8Encoding(false));
                lastReport = "Wrote " + lastCount + " chunks to " + path + ".";
                return lastCount;
            }
            catch (IOException ex)
            {
                lastReport = "Could not write the manual: " + ex.Message;
                return -1;
            }
        }

        static void Field(StringBuilder sb, string name, string value, bool first)
        {
            if (!first) sb.Append(", ");
            sb.Append('"').Append(name).Append("\": ");
            JsonValue.Quote(sb, value ?? "");
        }

        static string Slug(string s)
        {
            var sb = new StringBuilder();
            foreach (char ch in s.ToLowerInvariant())
            {
                if ((ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9')) sb.Append(ch);
                else if (sb.Length > 0 && sb[sb.Length - 1] != '-') sb.Append('-');
            }
            return sb.ToString().Trim('-');
        }
    }
}
