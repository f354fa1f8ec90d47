namespace JalnoNor.Sdk
{
    /// <summary>
    /// Optional plugin export pipeline. Host-specific implementations decide formats,
    /// engine presets, and package layout.
    /// </summary>
    public interface IExporter
    {
        string Id { get; }
        string Label { get; }
        string Description { get; }

        /// <summary>Files this exporter will write for a selected folder and base name.</summary>
        string[] PlannedFiles(string baseName, IPluginContext context);

        /// <summary>
        /// Writes into the chosen folder using baseName; PlannedFiles should list the same files.
        /// </summary>
        void Export(string folder, string baseName, IPluginContext context);
    }
}
