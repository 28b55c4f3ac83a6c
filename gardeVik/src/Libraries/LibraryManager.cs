using System.Collections.Generic;
using System.Linq;

namespace gardeVik.Libraries
{
    /// <summary>
    /// Holds the framework's libraries (Timer, Permission, ...)
    /// </summary>
    public class LibraryManager
    {
        private readonly List<object> _libraries = new List<object>();

        /// <summary>
        /// Adds a library
        /// </summary>
        public void Register(object library)
        {
            _libraries.Add(library);
        }

        /// <summary>
        /// Gets the library of the specified type
        /// </summary>
        /// <param name="name">Not used; the callers pass null</param>
        public T Get<T>(string name = null) where T : class
        {
            return _libraries.OfType<T>().FirstOrDefault();
        }
    }
}
