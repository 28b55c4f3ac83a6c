using gardeVik.Common;

namespace gardeVik.Logging
{
    /// <summary>
    /// A logger that writes each message as one line to the console
    /// </summary>
    public class ConsoleLogger : ILogger
    {
        /// <summary>Writes a debug message.</summary>
        public void Debug(string message)
        {
            Write("Debug", message);
        }

        /// <summary>Writes an information message.</summary>
        public void Info(string message)
        {
            Write("Info", message);
        }

        /// <summary>Writes an error message.</summary>
        public void Error(string message)
        {
            Write("Error", message);
        }

        /// <summary>Writes a warning message.</summary>
        public void Warning(string message)
        {
            Write("Warning", message);
        }

        /// <summary>Writes an error message with the exception that caused it.</summary>
        public void Report(string message, System.Exception exception)
        {
            Write("Error", $"{message}: {exception}");
        }

        private static void Write(string level, string message)
        {
            System.Console.WriteLine($"[{level}] {message}");
        }
    }
}
