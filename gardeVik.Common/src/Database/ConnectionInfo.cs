namespace gardeVik.Common.Database
{
    /// <summary>
    /// Describes a named database connection
    /// </summary>
    public class ConnectionInfo
    {
        /// <summary>
        /// The name queries use to refer to this connection
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The database engine
        /// </summary>
        public ConnectionType Type { get; set; }

        /// <summary>
        /// The engine's connection string
        /// </summary>
        public string ConnectionString { get; set; }

        /// <summary>
        /// Whether the connection stays open between queries
        /// </summary>
        public bool Persistent { get; set; }
    }
}
