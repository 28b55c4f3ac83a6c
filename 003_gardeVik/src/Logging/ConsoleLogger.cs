using gardeVik.Common;

namespace gardeVik.Logging
{
    /// <summary>
    /// A logger that writes each message as one line to the console
    /// </summary>
    public class ConsoleLogger : ILogger
    {
        public void Debug(string message)
        {
            Write("Debug", message);
        }

        public void Info(string message)
        {
            Write("Info", message);
        }

        public void Error(string message)
        {
            Write("Error", message);
        }

        public void Warning(string message)
        {
            Write("Warning", message);
        }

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
