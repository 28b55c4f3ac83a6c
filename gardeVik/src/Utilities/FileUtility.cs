using System;
using System.IO;
using System.Linq;
using gardeVik.Configuration;

namespace gardeVik.Utilities
{
    /// <summary>
    /// Helpers for the framework's files
    /// </summary>
    public static class FileUtility
    {
        /// <summary>
        /// Gets a filter that accepts a file in the plugin folder, or in a folder under it named
        /// in Watchers.PluginDirectories ("*" names every folder under it)
        /// </summary>
        public static Func<string, bool> GetPluginDirectoryFilter()
        {
            string root = Interface.gardeVik.PluginDirectory;
            gardeVikConfiguration configuration = Interface.gardeVik.Plugins.Configuration;
            return path =>
            {
                string directory = Path.GetRelativePath(root, Path.GetDirectoryName(Path.GetFullPath(path)));
                if (directory == ".")
                {
                    return true;
                }

                if (directory.StartsWith("..") || Path.IsPathRooted(directory))
                {
                    return false;
                }

                return configuration.Watchers.PluginDirectories.Any(x => x.Trim() == "*" ||
                    Path.GetFullPath(Path.Combine(root, x.Trim())) == Path.GetFullPath(Path.Combine(root, directory)));
            };
        }
    }
}
