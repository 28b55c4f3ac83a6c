namespace gardeVik.IO
{
    /// <summary>
    /// The formats a data file can be stored in
    /// </summary>
    public enum DataFormat
    {
        Toml,
        Proto
    }
}
