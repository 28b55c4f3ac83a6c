using System;

namespace gardeVik.Common
{
    /// <summary>
    /// Describes a save file of the game server
    /// </summary>
    public interface ISaveInfo
    {
        /// <summary>
        /// Gets the name of the save
        /// </summary>
        string SaveName { get; }

        /// <summary>
        /// Gets the time the save file was created
        /// </summary>
        DateTime CreationTime { get; }

        /// <summary>
        /// Gets the time the save file was created as a Unix timestamp
        /// </summary>
        uint CreationTimeUnix { get; }

        /// <summary>
        /// Reads the save file's times again
        /// </summary>
        void Refresh();
    }
}
