using System.Collections.Generic;
using gardeVik.Common;

namespace gardeVik.Plugins
{
    /// <summary>
    /// Holds the framework's extensions
    /// </summary>
    public class ExtensionManager
    {
        /// <summary>
        /// Gets the extensions
        /// </summary>
        public List<IExtension> All { get; } = new List<IExtension>();
    }
}
