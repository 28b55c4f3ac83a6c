using System;
using System.Collections.Generic;
using System.IO;
using gardeVik.Common;
using gardeVik.Data;
using gardeVik.IO;

namespace gardeVik.Auth.Managers
{
    /// <summary>
    /// The object of the auth data file
    /// </summary>
    public class AuthFileData
    {
        /// <summary>
        /// Gets or sets the permissions granted to each user, by user id
        /// </summary>
        public Dictionary<string, HashSet<string>> Users { get; set; } = new Dictionary<string, HashSet<string>>();

        /// <summary>
        /// Gets or sets the ids of the users in each group, by group name
        /// </summary>
        public Dictionary<string, HashSet<string>> Groups { get; set; } = new Dictionary<string, HashSet<string>>();
    }

    /// <summary>
    /// Keeps users and groups in the data file data/auth.toml
    /// </summary>
    internal class FileAuthManager : BaseAuthProvider, IAuthManager
    {
        private readonly TomlFile<AuthFileData> _file;

        public IDictionary<string, HashSet<string>> Users => _file.Object.Users;

        public IDictionary<string, HashSet<string>> Groups => _file.Object.Groups;

        /// <summary>Initializes a new instance of the FileAuthManager class.</summary>
        public FileAuthManager(Provider auth, ILogger logger) : base(auth, logger)
        {
            _file = new TomlFile<AuthFileData>(Path.Combine(Interface.gardeVik.DataDirectory, "auth"), new AuthFileData());
        }

        /// <summary>
        /// Reads the data file, which holds every kind of data, when it exists; the promise is
        /// settled when this returns
        /// </summary>
        public IPromise Load(AuthData data)
        {
            try
            {
                if (File.Exists(_file.path))
                {
                    _file.Load();
                    if (_file.HasExceptions)
                    {
                        _file.Report(Logger);
                    }
                }
            }
            catch (Exception ex)
            {
                return Promise.Reject(ex);
            }

            return Promise.Resolve();
        }

        /// <summary>
        /// Writes the data file
        /// </summary>
        public IPromise Save(AuthData data, string key, string value, bool added)
        {
            return _file.SaveFile();
        }
    }
}
