using System.Data.Common;
using System.IO;
using gardeVik.Auth;
using gardeVik.Auth.Managers;
using gardeVik.Common;
using gardeVik.Common.Database;
using gardeVik.Configuration.Toml;
using gardeVik.Database;
using gardeVik.IO;

namespace gardeVik.Configuration
{
    /// <summary>
    /// The auth configuration, config/auth.toml: where users' permissions and groups are kept
    /// </summary>
    public class Auth : TomlFile
    {
        /// <summary>
        /// The name of the database connection the database driver opens
        /// </summary>
        internal const string ConnectionName = "gardevik.auth";

        /// <summary>
        /// Gets or sets the storage driver
        /// </summary>
        [TomlProperty(Comment = "Where users' permissions and groups are kept: file (data/auth.toml) or database")]
        public StorageDriver Driver { get; set; } = StorageDriver.File;

        /// <summary>
        /// Gets or sets the database the database driver uses
        /// </summary>
        [TomlComment("The database of the database driver")]
        public DatabaseOptions Database { get; set; } = new DatabaseOptions();

        /// <summary>Initializes a new instance of the Auth class.</summary>
        public Auth(string filename) : base(filename)
        {
        }

        /// <summary>
        /// Makes the storage ready: for the database driver, connects through the database service
        /// and creates the tables if missing. The promise settles on the main thread.
        /// </summary>
        public IPromise Initialize(DatabaseClient database, IChainDispatcher dispatcher, IInitializationInfo info)
        {
            if (Driver != StorageDriver.Database)
            {
                return Promise.Resolve();
            }

            // A relative SQLite file lies in the data folder, where the database service allows it
            DbConnectionStringBuilder connection = new DbConnectionStringBuilder { ConnectionString = Database.ConnectionString };
            if (Database.Type == ConnectionType.SQLite && connection.TryGetValue("Data Source", out object file))
            {
                connection["Data Source"] = Path.Combine(Interface.gardeVik.DataDirectory, file.ToString());
            }

            ConnectionInfo connectionInfo = new ConnectionInfo { Name = ConnectionName, Type = Database.Type, ConnectionString = connection.ConnectionString, Persistent = Database.Persistent };
            return DatabaseAuthManager.CreateTables(database, dispatcher, connectionInfo);
        }

        /// <summary>
        /// The database of the database driver
        /// </summary>
        public class DatabaseOptions
        {
            /// <summary>
            /// Gets or sets the database engine
            /// </summary>
            [TomlProperty(Comment = "sqlite or mysql")]
            public ConnectionType Type { get; set; } = ConnectionType.SQLite;

            /// <summary>
            /// Gets or sets the connection string; a relative SQLite Data Source lies in the data folder
            /// </summary>
            [TomlProperty(Comment = "The connection string; a relative SQLite Data Source lies in the data folder")]
            public string ConnectionString { get; set; } = "Data Source=auth.db";

            /// <summary>
            /// Gets or sets whether the connection stays open between queries
            /// </summary>
            [TomlProperty(Comment = "Keep the connection open between queries")]
            public bool Persistent { get; set; } = true;
        }
    }
}
