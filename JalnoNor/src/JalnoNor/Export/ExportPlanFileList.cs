/*
 * Predicts the file names an ExportPlan would write, without writing anything, so the dialog can
 * preview them and check for overwrites. MeshAndTextureFiles adds the mesh first, then takes one
 * of three texture branches: one shared composite, one file per composite suffix, or a PBR set.
 * Files then appends the Space Metal Kit files whenever the plan writes anything. The notes list
 * is cleared on every call and only the PBR branch fills it. Describe turns the result into one
 * short sentence.
 */
using System.Collections.Generic;

namespace JalnoNor.Export
{
    /// <summary>
    /// The file names an ExportPlan would write, computed before Export runs so
    /// the artist sees the consequence before committing to it.
    /// </summary>
    public static class ExportPlanFileList
    {
        /// <summary>
        /// Every file this plan would write: the mesh, the textures and the
        /// Space Metal Kit files.
        /// </summary>
        public static List<string> Files(
            ExportPlan plan,
            LayeredTextureExporter composite,
            PbrExporter pbr,
            string modelName,
            List<string> notes)
        {
            List<string> f = MeshAndTextureFiles(plan, composite, pbr, modelName, notes);
            // A null plan yields an empty list and no kit files.
            if (plan != null && plan.WritesAnything())
            {
                // Unlike texture names, the kit stem has no "Texture" fallback; it uses the model
                // name when the stem is empty or is the mesh-names stem.
                string kitStem = string.IsNullOrEmpty(plan.stem) ? modelName : plan.stem;
                if (ExportFileNamer.IsMeshNamesStem(kitStem)) kitStem = modelName;
                f.AddRange(JalnoNor.SpaceMetal.SpaceMetalKitWriter.PlannedFiles(kitStem));
            }
            return f;
        }

        static List<string> MeshAndTextureFiles(
            ExportPlan plan,
            LayeredTextureExporter composite,
            PbrExporter pbr,
            string modelName,
            List<string> notes)
        {
            List<string> files = new List<string>();
            // notes is cleared before the null check, so stale notes from an earlier plan never
            // survive.
            if (notes != null) notes.Clear();
            if (plan == null) return files;

            string stem = string.IsNullOrEmpty(plan.stem) ? modelName : plan.stem;
            // The fallback runs stem, then model name, then "Texture". For example stem "" with
            // model "Crate" gives "Crate", and both empty gives "Texture".
            if (string.IsNullOrEmpty(stem)) stem = "Texture";

            // The mesh, so the folder preview and the overwrite check see it.
            if ((int)plan.meshFormat != (int)MeshExportFormat.None)
            {
                // When the stem is the mesh-names marker, the mesh file takes the model name
                // instead, so "Crate" with OBJ gives "Crate.obj" and "Crate.mtl".
                string meshBase = ExportFileNamer.IsMeshNamesStem(stem) ? modelName : stem;
                meshBase = TextureExporter.SanitizeFilename(meshBase);
                files.Add(meshBase + "." + ExportPlan.MeshExtension(plan.meshFormat));
                if (plan.meshFormat == MeshExportFormat.Obj) files.Add(meshBase + ".mtl");
            }

            if (!plan.exportTextures)
            {
                // With textures off only mesh names are listed; the kit files are still added by
                // Files.
                return files;
            }

            string ext = TextureFileFormats.Extension(plan.format);

            // Shared texture applies only outside the PBR set.
            if (plan.sharedTexture && !plan.pbrSet)
            {
                // Checked before pbrSet is read, so sharedTexture together with pbrSet falls
                // through to the PBR branch below.
                if (pbr != null)
                {
                    files.AddRange(pbr.PlanSharedCompositeFiles(plan.naming, stem, modelName, ext));
                    return files;
                }
                // Without a PbrExporter the shared case is planned as a single composite file
                // named from the stem and the model name.
                files.Add(ExportFileNamer.Compose(stem, NamingConventionCatalog.CompositeSuffix(plan.naming), modelName) + "." + ext);
                return files;
            }

            if (!plan.pbrSet)
            {
                if (composite == null) return files;
                List<string> suffixes = new List<string>();
                string title, subDir;
                // If the composite exporter cannot plan its suffixes, the list stops at the mesh
                // files.
                if (!composite.PlanSuffixes(plan.allSubmeshes, plan.merge, suffixes, out title, out subDir))
                {
                    return files;
                }
                string compSuffix = NamingConventionCatalog.CompositeSuffix(plan.naming);
                for (int i = 0; i < suffixes.Count; i++)
                {
                    // Each suffix is joined with the naming convention's composite suffix, and the
                    // planned subDir is passed to Compose.
                    files.Add(ExportFileNamer.Compose(stem, suffixes[i] + compSuffix, subDir) + "." + ext);
                }
                return files;
            }

            if (pbr == null) return files;
            List<string> outSuffix = new List<string>();
            List<string> outNote = new List<string>();
            // The PBR set is planned only when PlanSet succeeds; its notes are added after the
            // names so the caller can show them.
            if (!pbr.PlanSet(plan.naming, outSuffix, outNote, plan.sharedTexture)) return files;
            for (int i = 0; i < outSuffix.Count; i++)
            {
                files.Add(ExportFileNamer.Compose(stem, outSuffix[i], modelName) + "." + ext);
            }
            if (notes != null) notes.AddRange(outNote);
            return files;
        }

        /// <summary>
        /// A shortened, readable rendering for the dialog: a count and the first
        /// few names, with the rest summed so the sentence stays on one line.
        /// </summary>
        public static string Describe(List<string> files, int maxNames)
        {
            if (files == null || files.Count == 0) return "Writes nothing.";
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("Writes ").Append(files.Count).Append(files.Count == 1 ? " file: " : " files: ");
            // With 5 files and maxNames 3 the loop lists three names and the result reads "Writes
            // 5 files: a, b, c + 2 more".
            int n = files.Count < maxNames ? files.Count : maxNames;
            for (int i = 0; i < n; i++)
            {
                if (i > 0) sb.Append(", ");
                sb.Append(files[i]);
            }
            // With maxNames of zero, no names are listed and the sentence gives only the count and
            // "+ N more".
            if (files.Count > n) sb.Append(" + ").Append(files.Count - n).Append(" more");
            return sb.ToString();
        }
    }
}
