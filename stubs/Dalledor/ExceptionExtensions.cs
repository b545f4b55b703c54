// Stand-in for the Dalledor framework (outside code): classification of exceptions that must never be swallowed.
using System;
using System.Threading;

namespace Dalledor.Diagnostics.Logs
{
    public static class ExceptionExtensions
    {
        /// <summary>
        /// <see langword="true"/> for exceptions that must not be caught and logged:
        /// out of memory, stack overflow, thread abort and access violation.
        /// </summary>
        public static bool IsCritical(this Exception exception)
        {
            return exception is OutOfMemoryException
                   || exception is StackOverflowException
                   || exception is ThreadAbortException
                   || exception is AccessViolationException;
        }
    }
}
