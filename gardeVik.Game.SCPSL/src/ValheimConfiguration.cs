using gardeVik.IO;

namespace gardeVik.Game.SCPSL
{
    /// <summary>
    /// Represents the server configuration
    /// </summary>
    public class ValheimConfiguration : TomlFile
    {
        /// <summary>
        /// Initializes a new instance of the ValheimConfiguration class
        /// </summary>
        /// <param name="filename">The configuration file name</param>
        public ValheimConfiguration(string filename) : base(filename)
        {
        }
    }
}
