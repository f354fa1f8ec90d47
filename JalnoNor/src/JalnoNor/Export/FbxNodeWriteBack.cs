using System.Collections.Generic;
using UnityEngine;
using TriLibCore.Fbx;
using TriLibExporter.Fbx.Writer;

namespace JalnoNor.Export
{
    /// <summary>Records the result of the last write-back, for the UI and the logs.</summary>
    public class FbxNodeWriteBack : MonoBehaviour
    {
        /// <summary>The live instance.</summary>
        public static FbxNodeWriteBack Active;
        public ModelImporter modelImporter;
        public FbxTextureNodeCapture capture;

        [Tooltip("Write the model's captured texture nodes back into the export. Off: materials and textures are written without them.")]
        public bool writeBackEnabled = true;

        [Tooltip("Repoint source texture/video links at the painted maps when the file has one slot per surface. Channel-packed baked maps still use the live list.")]
        public bool keepReplacedNetworks = true;

        [Tooltip("Log how much material state was written back.")]
        public bool logWriteBack = true;

        [TextArea(2, 5)] public string lastReport = "";

        public int lastTexturesWritten;
        public int lastVideosWritten;
        public int lastMaterialLinks;
        public int lastReplaced;
        public int lastUnmatchedLinks;
        public int lastSkippedEntries;
        public FbxWriteBackPlan lastPlan;

        private void Awake() => Active = this;
        private void OnDestroy() { if (Active == this) Active = null; }

        /// <summary>What could be written back. Null means nothing was captured, the source differs from
        /// the capture (so a material could cite a node the export would not carry), or the switch is off.</summary>
        public FbxWriteBackPlan BuildPlan(List<FbxWriteBackMaterial> exportedMaterials)
        {
            // The capture is written only for the same source file; otherwise the copied nodes
            // could refer to objects the export does not have.
            if (!writeBackEnabled || capture == null || capture.raw == null) return null;
            // The model does not have to still be imported for this to be worth writing: the raw
            // capture carries everything the write-back needs. What must still hold is that the export
            // references the same nodes the capture holds, which is what the file comparison gates.
            string current = modelImporter != null ? modelImporter.currentFilePath : null;
            if (!capture.HasRecordFor(current)) return null;
            return FbxWriteBackPlanner.Build(capture.raw, exportedMaterials, keepReplacedNetworks, current);
        }

        /// <summary>Records what a write-back produced. Null means nothing was written back.</summary>
        public void Finished(FbxWriteBackPlan plan)
        {
            // A null plan leaves the previous counts and report in place.
            if (plan == null) return;
            lastTexturesWritten = plan.TextureCount;
            lastVideosWritten = plan.VideoCount;
            lastMaterialLinks = plan.Links.Count;
            lastReplaced = plan.ReplacedTextures;
            lastUnmatchedLinks = plan.UnmatchedLinks;
            lastSkippedEntries = plan.SkippedNodes;
            lastReport = plan.Report();
            lastPlan = plan;
            if (logWriteBack) Debug.Log("[FbxNodeWriteBack] " + lastReport);
        }
    }

    /// <summary>A material object that exists only inside the export.</summary>
    public class FbxWriteBackMaterial
    {
        public object Source;
        public long Id;
        public string Name = "";
        /// <summary>
        /// WrittenCanonical holds the map types this export already wrote for the material; the
        /// planner uses it.
        /// </summary>
        public HashSet<string> WrittenCanonical = new HashSet<string>();
    }

    /// <summary>One surviving connection. Property "" is the material input.</summary>
    public class FbxWriteBackLink
    {
        public FBXRawObject Texture;
        public FbxWriteBackMaterial Material;
        public string Type = "OP";
        public string Property = "";
    }

    /// <summary>What will be written back before any bytes exist: the node list is the expensive part.</summary>
    public class FbxWriteBackPlan
    {
        public FBXRawCapture Raw;
        public string SourceFile = "";
        public List<FbxWriteBackMaterial> Materials = new List<FbxWriteBackMaterial>();
        public List<FBXRawObject> Objects = new List<FBXRawObject>();
        public List<FBXRawConnection> Internal = new List<FBXRawConnection>();
        public List<FbxWriteBackLink> Links = new List<FbxWriteBackLink>();
        public int TextureCount;
        public int VideoCount;
        public int ReplacedTextures;
        public int UnmatchedLinks;
        public int SkippedNodes;
        public Dictionary<long, long> NewIds = new Dictionary<long, long>();

        public string Report()
        {
            if (Objects.Count == 0)
                return "Nothing to write back from " + SourceFile + (ReplacedTextures > 0 ? " (" + ReplacedTextures + " source texture(s) replaced by painted maps, none carried extra data)." : ".");
            string r = "Wrote back " + TextureCount + " texture(s) and " + VideoCount + " video(s) from " + SourceFile + ": " + Links.Count + " material link(s), " + Internal.Count + " internal link(s)";
            if (ReplacedTextures > 0) r += ", " + ReplacedTextures + " replaced by painted maps (kept, not linked)";
            if (UnmatchedLinks > 0) r += ", " + UnmatchedLinks + " link(s) to a material that was not exported";
            if (SkippedNodes > 0) r += ", " + SkippedNodes + " entry(s) too large to keep";
            return r + ".";
        }
    }
}
