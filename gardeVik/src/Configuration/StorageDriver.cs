namespace gardeVik.Configuration
{
    /// <summary>
    /// Where the auth provider keeps users' permissions and groups
    /// </summary>
    public enum StorageDriver
    {
        /// <summary>
        /// Data files under the instance data folder
        /// </summary>
        File,

        /// <summary>
        /// Tables of a database reached through the database service
        /// </summary>
        Database
    }
}
