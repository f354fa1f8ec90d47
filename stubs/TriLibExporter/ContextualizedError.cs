// Stand-in for TriLibExporter.ContextualizedError (TriLib's exporter, not available here).
using System;

namespace TriLibExporter
{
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
