/*
 * Reads the log and data directories from the command line, then builds the database service from
 * them and starts it listening.
 */
using System;
using System.IO;
using gardeVik.Common;
using Mono.Options;

namespace gardeVik.Database
{
    /// <summary>
    /// Starts the database service
    /// </summary>
    internal class Program
    {
        private static void Main(string[] args)
        {
            // Parse arguments
            string logPath = null;
            string dataPath = null;
            OptionSet options = new OptionSet()
              .Add("l|logPath=", "the database logging directory.", value =>
              {
                  // A path naming no existing directory is dropped silently, leaving logPath null
                  // for the service.
                  if (Directory.Exists(value))
                  {
                      logPath = value;
                  }
              })
              .Add("d|dataPath=", "the database data directory.", value =>
              {
                  if (Directory.Exists(value))
                  {
                      dataPath = value;
                  }
              });

            try
            {
                // Parsing runs the callbacks above; a malformed option such as a missing value
                // throws, and the service is never started.
                options.Parse(args);
            }
            catch (OptionException)
            {
                Console.Write($"Argument exception: Invalid service arguments");
                return;
            }

            Logger.Test($"Creating service: {logPath}");
            DatabaseService service = new DatabaseService(logPath, dataPath);
            service.Listen();
        }
    }
}
