// Stand-in for a game server's player (the "@id" of an input line): NOT part of the product.
// It is a player with an id and no permissions; the auth issue makes it a UniversalPlayer
// subclass whose permissions come from the Permission library.
using gardeVik.Common;

namespace GameServer
{
    /// <summary>
    /// A stand-in player with an id and no permissions
    /// </summary>
    public class StandInPlayer : IAuthorizable
    {
        /// <summary>Initializes a new instance of the StandInPlayer class.</summary>
        public StandInPlayer(string id)
        {
            Id = id;
        }

        public string Id { get; }

        public bool HasPermission(string perm)
        {
            return false;
        }

        public override string ToString()
        {
            return $"player {Id}";
        }
    }
}
