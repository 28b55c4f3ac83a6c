namespace gardeVik.Common
{
    /// <summary>
    /// An extension of the framework: an assembly that plugins compile against, such as a game's
    /// </summary>
    public interface IExtension
    {
        /// <summary>
        /// Gets the extension's name, e.g. gardeVik.Game.Name
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Gets the extension's assembly file name
        /// </summary>
        string Filename { get; }

        /// <summary>
        /// Gets whether the extension is the game's
        /// </summary>
        bool IsGameExtension { get; }

        /// <summary>
        /// Gets the game's branch, or null
        /// </summary>
        string Branch { get; }

        /// <summary>
        /// Gets the names of the assemblies every plugin compiles against
        /// </summary>
        string[] DefaultReferences { get; }
    }
}
