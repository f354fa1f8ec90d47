namespace JalnoNor.Sdk
{
    /// <summary>
    /// Everything a plugin can talk to. Passed to IJalnoNorPlugin.Load and to every
    /// command/filter/exporter invocation. Must never be retained past Unload.
    /// </summary>
    public interface IPluginContext
    {
        /// <summary>Register an entry the host draws in its main menu.</summary>
        void RegisterCommand(ICommand command);

        /// <summary>Register a per-pixel layer edit reachable from the Plugin layer filter menu.</summary>
        void RegisterLayerFilter(ILayerFilter filter);

        /// <summary>Register an export pipeline for the Export Data utility.</summary>
        void RegisterExporter(IExporter exporter);

        /// <summary>Read/write access to the host layer stack.</summary>
        ILayerService Layers { get; }

        /// <summary>Read-only access to the open model and its per-part meshes/textures.</summary>
        IModelService Model { get; }

        /// <summary>Project file state.</summary>
        IProjectService Project { get; }

        /// <summary>Status text and busy flag shown at the bottom of the host window.</summary>
        IUiService Ui { get; }

        /// <summary>Back into the host's SDK log channel.</summary>
        ILogService Log { get; }

        /// <summary>Per-plugin persistent preferences.</summary>
        IPrefsService Prefs { get; }

        /// <summary>Host-provided folders (plugin folder, data folder, Export textures).</summary>
        IPathService Paths { get; }

        /// <summary>Optional hooks raised on the host's main thread.</summary>
        IEventService Events { get; }

        /// <summary>Host application version string (for compatibility checks).</summary>
        string HostVersion { get; }
    }
}
