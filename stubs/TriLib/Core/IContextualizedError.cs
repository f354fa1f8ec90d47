// Stand-in for TriLibCore.IContextualizedError (TriLib, not available here).
using System;

namespace TriLibCore
{
    public interface IContextualizedError
    {
        Exception GetInnerException();
        object GetContext();
    }
}
