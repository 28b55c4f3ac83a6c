namespace gardeVik.IO
{
    /// <summary>
    /// The kinds of files, each kept in its own folder of the instance
    /// </summary>
    public enum DataCategory
    {
        Data,
        Configuration,
        Localization
    }
}
