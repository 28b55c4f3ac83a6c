namespace gardeVik.Common.Database
{
    /// <summary>
    /// The database engines the database service connects to
    /// </summary>
    public enum ConnectionType
    {
        MySQL,
        SQLite
    }
}
