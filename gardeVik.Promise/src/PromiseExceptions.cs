using System;

namespace gardeVik
{
    /// <summary>
    /// The base of the errors the promise library raises itself. The library rethrows these
    /// instead of turning them into rejections.
    /// </summary>
    public class PromiseException : Exception
    {
        public PromiseException(string message) : base(message)
        {
        }

        public PromiseException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Raised when a promise is settled, joined or given progress in a state that does not allow it.
    /// </summary>
    public class PromiseStateException : PromiseException
    {
        public PromiseStateException(string message) : base(message)
        {
        }

        public PromiseStateException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Raised when a rejection reaches the end of a chain (Done) with no rejection handler, or when
    /// a Done handler throws. The reason is the inner exception.
    /// </summary>
    public class PromiseUnhandledException : PromiseException
    {
        public PromiseUnhandledException(Exception reason) : base("Unhandled promise rejection.", reason)
        {
        }
    }

    /// <summary>
    /// Raised when a promise cannot follow another because their value types do not match.
    /// </summary>
    public class PromiseTypeException : PromiseException
    {
        public PromiseTypeException() : base("The promise value types do not match.")
        {
        }
    }
}
