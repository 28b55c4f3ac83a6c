using System;
using System.IO;

namespace gardeVik.Database
{
    /// <summary>
    /// Database service logger
    /// </summary>
    internal class Logger
    {
        private static readonly string TestLogFile = "DatabaseTest.log";
        private TextWriter _logger;
        private string _version;

        /// <summary>
        /// A null writer is accepted and turns every Log call into a no-op.
        /// </summary>
        public Logger(TextWriter logWriter, string version)
        {
            _logger = logWriter;
            _version = version;
        }

        /// <summary>
        /// Logs a message
        /// </summary>
        internal void Log(string message)
        {
            if (_logger != null)
            {
                // Each message is prefixed with the version, so "ready" with version 2.1 becomes
                // "[Database v2.1] ready".
                _logger.WriteLine($"[Database v{_version}] {message}");
            }
        }

        /// <summary>
        /// Logs an exception
        /// </summary>
        internal void Log(Exception exception)
        {
            if (_logger != null)
            {
                // Exception entries carry no version prefix, and the stack trace follows on its
                // own line.
                _logger.WriteLine($"Error: {exception.Message}{Environment.NewLine}{exception.StackTrace}");
            }
        }

        /// <summary>
        /// Test logging hook, disabled in this build
        /// </summary>
        /// <param name="message"></param>
        internal static void Test(string message)
        {
        }

        /// <summary>
        /// Test logging hook for exceptions, disabled in this build
        /// </summary>
        /// <param name="exception"></param>
        internal static void Test(Exception exception)
        {
        }

        internal static void ClearTestLog()
        {
        }
    }
}
