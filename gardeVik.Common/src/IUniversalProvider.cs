namespace gardeVik.Common
{
    /// <summary>
    /// Provides the game's universal (game-independent) objects; set by the game extension
    /// </summary>
    public interface IUniversalProvider
    {
    }
}
