namespace JalnoNor.Sdk
{
    /// <summary>
    /// Host-provided file locations.
    /// </summary>
    public interface IPathService
    {
        /// <summary>Folder containing the plugin files (plugin.json, JalnoNor.Sdk.dll and the plugin entry assembly).</summary>
        string PluginFolder { get; }

        /// <summary>Folder reserved for plugin-owned data files.</summary>
        string DataFolder { get; }

        /// <summary>Folder where a plugin should write exported textures and data.</summary>
        string ExportTexturesFolder { get; }
    }
}
