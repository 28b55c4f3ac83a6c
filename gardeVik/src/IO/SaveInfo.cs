/*
 * Wraps a save file path, exposing its name without extension and its creation time, both as a
 * local DateTime and as a Unix-style value; Create returns null when the file is missing, and
 * Refresh re-reads the times.
 */
namespace gardeVik.IO
{
    /// <summary>
    /// Represents a save information data
    /// </summary>
    public class SaveInfo : gardeVik.Common.ISaveInfo
    {
        private readonly string _fullPath;

        public string SaveName { get; }

        public System.DateTime CreationTime { get; private set; }

        public uint CreationTimeUnix { get; private set; }

        public void Refresh()
        {
            // If the file has since disappeared, the times read earlier are kept unchanged.
            if (!System.IO.File.Exists(_fullPath))
            {
                return;
            }

            CreationTime = System.IO.File.GetCreationTime(_fullPath);
            CreationTimeUnix = Utility.Time.ToTimestamp(CreationTime);
        }

        public SaveInfo() { }

        private SaveInfo(string filePath)
        {
            _fullPath = filePath;
            SaveName = Utility.GetFileNameWithoutExtension(filePath);
            Refresh();
        }

        public static SaveInfo Create(string filePath)
        {
            return System.IO.File.Exists(filePath) ? new SaveInfo(filePath) : null;
        }
    }
}
