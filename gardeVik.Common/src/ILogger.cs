using System;

namespace gardeVik.Common
{
    /// <summary>
    /// Writes messages of the framework and its plugins to a log
    /// </summary>
    public interface ILogger
    {
        /// <summary>
        /// Logs a debugging message
        /// </summary>
        void Debug(string message);

        /// <summary>
        /// Logs an informational message
        /// </summary>
        void Info(string message);

        /// <summary>
        /// Logs an error message
        /// </summary>
        void Error(string message);

        /// <summary>
        /// Logs a warning message
        /// </summary>
        void Warning(string message);

        /// <summary>
        /// Logs an error message with the exception that caused it
        /// </summary>
        void Report(string message, Exception exception);
    }
}
