// Stand-in for TriLibCore.Interfaces.IContextualizedError (TriLib, not available here).
using System;

namespace TriLibCore.Interfaces
{
    public interface IContextualizedError
    {
        Exception GetInnerException();
        object GetContext();
    }
}
