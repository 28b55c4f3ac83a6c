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
        /// Gets a library of the specified type, by its type name when a name is given
        /// </summary>
        public T Get<T>(string name = null) where T : class
        {
            return _libraries.OfType<T>().FirstOrDefault(x => name == null || x.GetType().Name == name);
        }
    }
}
