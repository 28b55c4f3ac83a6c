namespace gardeVik.Common
{
    /// <summary>
    /// Something hooks, commands and policies run in (a plugin, a hook decorator, a hook call);
    /// its type picks the gates a policy resolves for it
    /// </summary>
    public interface IContext
    {
    }
}
