namespace gardeVik.Auth
{
    /// <summary>
    /// Extra information a host may pass to the initialization of the auth storage; the storage
    /// drivers read none
    /// </summary>
    public interface IInitializationInfo
    {
    }
}
