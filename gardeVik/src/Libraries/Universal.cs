using gardeVik.Common;

namespace gardeVik.Libraries
{
    /// <summary>
    /// The game-independent view of the game: its provider is set by the game extension
    /// </summary>
    public class Universal
    {
        /// <summary>
        /// Gets or sets the game's universal provider, null until a game extension sets it
        /// </summary>
        public IUniversalProvider Provider { get; set; }
    }
}
