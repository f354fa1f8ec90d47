// Stand-in for TriLibExporter.IContextualizedError (TriLib's exporter, not available here).
using System;

namespace TriLibExporter
{
    /// <summary>An export failure and the context it happened in.</summary>
    public interface IContextualizedError
    {
        Exception GetInnerException();
        object GetContext();
    }
}
