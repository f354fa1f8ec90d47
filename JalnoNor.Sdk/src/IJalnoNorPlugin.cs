namespace JalnoNor.Sdk
{
    /// <summary>
    /// Root plugin entry point.
    ///
    /// A plugin folder must contain plugin.json, JalnoNor.Sdk.dll and the
    /// plugin entry assembly. Load may register commands, layer filters and other
    /// entries only; heavy work belongs in commands after user interaction.
    /// </summary>
    public interface IJalnoNorPlugin
    {
        /// <summary>Stable identifier matching plugin.json Id.</summary>
        string Id { get; }

        /// <summary>Name shown in the SDK module list.</summary>
        string DisplayName { get; }

        /// <summary>
        /// Display-only; compatibility is decided by ApiVersion.
        /// </summary>
        string Version { get; }
        string Author { get; }

        /// <summary>Must equal SdkVersion.ApiVersion the plugin was built against.</summary>
        int ApiVersion { get; }

        /// <summary>Called once when enabled. Register commands/layer filters here and return.</summary>
        void Load(IPluginContext context);

        /// <summary>Called when disabled and on host shutdown.</summary>
        void Unload();
    }
}
