// Stand-in for a game server's player (the "@id" of an input line): NOT part of the product.
// It is a UniversalPlayer with an id, whose permissions and groups come from the Permission
// library; it is neither admin nor moderator.
using gardeVik.Auth;

namespace GameServer
{
    /// <summary>
    /// A stand-in player with an id
    /// </summary>
    public class StandInPlayer : UniversalPlayer
    {
        /// <summary>Initializes a new instance of the StandInPlayer class.</summary>
        public StandInPlayer(string id)
        {
            Id = id;
        }

        /// <summary>Gets the player's id.</summary>
        public override string Id { get; }

        /// <summary>Gets whether the player is an admin: never.</summary>
        public override bool IsAdmin => false;

        /// <summary>Gets whether the player is a moderator: never.</summary>
        public override bool IsModerator => false;

        /// <summary>Returns "player" and the id.</summary>
        public override string ToString()
        {
            return $"player {Id}";
        }
    }
}
