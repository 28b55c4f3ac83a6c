namespace gardeVik.IO
{
    /// <summary>
    /// Provides standardized methods for working with file system paths.
    /// </summary>
    internal static class PathUtils
    {
        /// <summary>
        /// Quotes a path for use as a single command-line argument, escaping embedded quotes and
        /// wrapping in quotes when it contains whitespace.
        /// </summary>
        internal static string Escape(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                // An empty or null path becomes an explicit empty quoted argument rather than
                // disappearing from the command line.
                return "\"\"";
            }

            // Handle backslashes utilizing capture groups ("(\\*)" already captures
            // pattern "\\" backslash), to prevent improper interpretation, for cases like E"\\"
            path = System.Text.RegularExpressions.Regex.Replace(path, "(\\\\*)\"", "$1\\$0");

            // Ensure double quotes surround path (if space is present in path)
            path = System.Text.RegularExpressions.Regex.Replace(path, @"^(.*\s.*?)(\\*)$", "\"$1$2$2\"");

            return path;
        }

        /// <summary>
        /// Replaces forward and backslashes with the current OS directory separator.
        /// </summary>
        public static string Sanitize(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return string.Empty;
            }

            // Both separator styles are normalized first so the later prefix checks compare like
            // with like on any OS.
            path = path.Replace('\\', System.IO.Path.DirectorySeparatorChar)
                       .Replace('/', System.IO.Path.DirectorySeparatorChar);

            // Characters the platform rejects in paths are replaced with underscores instead of
            // throwing later.
            path = System.Text.RegularExpressions.Regex.Replace(path, "[" + System.Text.RegularExpressions.Regex.Escape(InvalidPathChars) + "]", "_");
            // Collapses dot runs, so "..\" segments become ".\" and cannot climb out of a folder.
            path = System.Text.RegularExpressions.Regex.Replace(path, @"\.+", ".");

            // Leading dots are stripped, so ".\file" or "..file" is resolved relative to the
            // working directory.
            return path.TrimStart('.');
        }

        /// <summary>
        /// Validates if the file lies within the instance directory
        /// </summary>
        public static string AssertValid(string filename)
        {
            filename = Sanitize(filename);
            // The check is an ordinal prefix match against the instance directory and its
            // separator, so the comparison is case-sensitive and a sibling folder is refused.
            if (!System.IO.Path.GetFullPath(filename).StartsWith(Interface.gardeVik.InstanceDirectory + System.IO.Path.DirectorySeparatorChar, System.StringComparison.Ordinal))
            {
                throw new System.Exception($"Access denied. Path must be within 'gardevik' directory!{System.Environment.NewLine}File: {filename}");
            }

            return filename;
        }

        /// <summary>
        /// Validates if the file is within the configuration folder
        /// </summary>
        public static bool IsConfig(string filename)
        {
            return System.IO.Path.GetFullPath(Sanitize(filename))
                .StartsWith(Interface.gardeVik.ConfigDirectory + System.IO.Path.DirectorySeparatorChar, System.StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns the data category the specified path should be saved to
        /// </summary>
        public static DataCategory GetDataCategory(string path)
        {
            // Configuration is checked before localization, so a path under both prefixes is
            // classed as configuration; anything else is data.
            string fullPath = System.IO.Path.GetFullPath(Sanitize(path));
            if (fullPath.StartsWith(Interface.gardeVik.ConfigDirectory + System.IO.Path.DirectorySeparatorChar, System.StringComparison.Ordinal))
            {
                return DataCategory.Configuration;
            }

            return fullPath.StartsWith(Interface.gardeVik.LangDirectory + System.IO.Path.DirectorySeparatorChar, System.StringComparison.Ordinal) ? DataCategory.Localization : DataCategory.Data;
        }

        /// <summary>
        /// Returns the default folder for a specified data category
        /// </summary>
        public static string GetDataDirectory(DataCategory dataCategory)
        {
            switch (dataCategory)
            {
                case DataCategory.Configuration:
                    return Interface.gardeVik.ConfigDirectory;

                case DataCategory.Localization:
                    return Interface.gardeVik.LangDirectory;

                // Unknown categories fall back to the data directory.
                default:
                    return Interface.gardeVik.DataDirectory;
            }
        }

        internal static string InvalidPathChars = new string(System.IO.Path.GetInvalidPathChars());
    }
}
