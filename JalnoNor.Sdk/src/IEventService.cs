using System;

namespace JalnoNor.Sdk
{
    /// <summary>
    /// Raised on the host's main thread.
    /// </summary>
    public interface IEventService
    {
        /// <summary>
        /// All handlers run on the host main thread, so they should return quickly.
        /// </summary>
        event Action ModelLoaded;
        event Action ModelClosed;
        event Action LayersChanged;
        event Action ProjectSaved;
        event Action ProjectOpened;
        /// <summary>
        /// The string argument carries export detail supplied by the host.
        /// </summary>
        event Action<string> ExportFinished;
    }
}
