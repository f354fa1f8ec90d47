namespace JalnoNor.Sdk
{
    /// <summary>
    /// A plugin-registered action. The host adds it to the main menu and makes it
    /// searchable.
    /// </summary>
    public interface ICommand
    {
        string Id { get; }
        string Label { get; }
        string Description { get; }
        string SearchKeywords { get; }

        /// <summary>Optional shortcut hint shown next to the command, e.g. "Ctrl+S".</summary>
        string ShortcutKey { get; }

        /// <summary>
        /// The host uses this to decide whether Execute is allowed; DisabledReason explains a false
        /// result.
        /// </summary>
        bool CanExecute(IPluginContext context);

        /// <summary>Human reason shown when CanExecute is false. Return null to hide it.</summary>
        string DisabledReason(IPluginContext context);

        /// <summary>
        /// Receives the context for this call only; it must not be kept past Unload.
        /// </summary>
        void Execute(IPluginContext context);
    }
}
