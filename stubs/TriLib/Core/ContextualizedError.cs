// Stand-in for TriLibCore.ContextualizedError (TriLib, not available here).
using System;

namespace TriLibCore
{
    /// <summary>An exception raised while loading, with the context it was raised in.</summary>
    public class ContextualizedError<T> : Exception, IContextualizedError
    {
        public T ErrorContext;

        public ContextualizedError(Exception innerException, T errorContext) : base(innerException?.Message, innerException)
        {
            ErrorContext = errorContext;
        }

        public Exception GetInnerException()
        {
            return InnerException;
        }

        public object GetContext()
        {
            return ErrorContext;
        }
    }
}
