namespace gardeVik.Common
{
    /// <summary>
    /// A player of the game server
    /// </summary>
    public interface IPlayer : IIdentity
    {
    }
}
