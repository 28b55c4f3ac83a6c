namespace gardeVik.Common
{
    /// <summary>
    /// Holds the loaded plugins and routes hooks and commands to them
    /// </summary>
    public interface IPluginManager
    {
    }
}
