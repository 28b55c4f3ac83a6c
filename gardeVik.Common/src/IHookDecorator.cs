namespace gardeVik.Common
{
    /// <summary>
    /// An object that adds hook and command methods to a plugin
    /// </summary>
    public interface IHookDecorator : INameable
    {
        /// <summary>
        /// Removes the hooks and commands it added
        /// </summary>
        void Unregister();
    }
}
