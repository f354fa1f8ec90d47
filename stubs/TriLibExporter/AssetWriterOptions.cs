// Stand-in for TriLibExporter.AssetWriterOptions (TriLib's exporter, not available here).
using TriLibExporter.Mappers;
using UnityEngine;

namespace TriLibExporter
{
    /// <summary>What an export writes and how.</summary>
    public class AssetWriterOptions : ScriptableObject
    {
        public bool ExportAsASCII;
        public bool EmbedTextures;
        public bool ExportMaterials = true;
        public bool ExportTextures = true;
        public bool MergeVertices;
        public bool CompressData = true;
        public bool ExportSkinning = true;
        public bool ExportAnimations = true;
        public bool ExportCameras;
        public bool ExportLights;
        public bool ExportInactiveGameObjects;
        public bool ExportVisibility = true;
        public bool CloseStream = true;
        public int Timeout = 180;
        public ExporterMaterialMapper[] MaterialMappers;
        public ExternalDataMapper ExternalDataMapper;
    }
}
