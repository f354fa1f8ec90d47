using UnityEngine;

namespace JalnoNor.Export
{
    /// <summary>
    /// Carries an ExportPlan from one re-export of the same model to the next.
    /// </summary>
    public class ExportPlanLink : MonoBehaviour
    {
        public ExportPlan plan;

        /// <summary>
        /// True when this plan was restored from the project rather than chosen
        /// in this session.
        /// </summary>
        public bool fromProject;

        public bool HasPlan()
        {
            // A plan without a folder cannot be replayed without the dialog, so it counts as no
            // plan.
            return plan != null && plan.WritesAnything() && !string.IsNullOrEmpty(plan.folder);
        }

        /// <summary>
        /// True when applying the plan writes a mesh, a PBR set or shared
        /// textures. A plain texture run does not need the full run.
        /// </summary>
        public bool NeedsFullRun()
        {
            if (!HasPlan()) return false;
            if ((int)plan.meshFormat != (int)MeshExportFormat.None) return true;
            if (plan.exportTextures && (plan.pbrSet || plan.sharedTexture)) return true;
            return false;
        }

        /// <summary>
        /// True when the applied plan already covers the texture writers.
        /// </summary>
        public bool CoversTextures()
        {
            return HasPlan() && plan.exportTextures;
        }

        /// <summary>
        /// Records a choice made in this session, which supersedes anything that
        /// was restored. Clone breaks the reference to the caller's plan.
        /// </summary>
        public void Arm(ExportPlan p)
        {
            // Clone stops later edits to the dialog's plan from changing the armed copy.
            plan = p == null ? null : p.Clone();
            if (plan != null) plan.keepLink = true;
            fromProject = false;
        }

        /// <summary>Restores a persisted plan, marking it so it is not mistaken for a new choice.</summary>
        public void RestoreFromProject(ExportPlan p)
        {
            plan = p == null ? null : p.Clone();
            if (plan != null) plan.keepLink = true;
            // An empty restore leaves fromProject false, so a cleared link is never marked as
            // restored.
            fromProject = plan != null;
        }

        public void Clear()
        {
            plan = null;
            fromProject = false;
        }

        /// <summary>A short line for the confirm prompt and log, never empty when HasPlan.</summary>
        public string Describe()
        {
            if (!HasPlan()) return "";
            string what = "";
            if ((int)plan.meshFormat != (int)MeshExportFormat.None) what = ExportPlan.MeshLabel(plan.meshFormat);
            if (plan.exportTextures)
            {
                // The PBR set is checked first, matching the file list, where the PBR set
                // overrides shared texture.
                string tex = plan.pbrSet ? "PBR set" : plan.sharedTexture ? "shared textures" : "textures";
                what = what.Length == 0 ? tex : what + " + " + tex;
            }
            return what + " in " + plan.folder;
        }
    }
}
