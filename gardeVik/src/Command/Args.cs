using gardeVik.Common;

namespace gardeVik.Command
{
    /// <summary>
    /// A command call: who called it, its name and its arguments; injected into command methods
    /// that take it
    /// </summary>
    public class Args
    {
        /// <summary>
        /// Gets the player who called the command, or null for the server console
        /// </summary>
        public IPlayer Caller { get; internal set; }

        /// <summary>
        /// Gets the command name
        /// </summary>
        public string Command { get; internal set; }

        /// <summary>
        /// Gets the arguments typed after the command
        /// </summary>
        public object[] Arguments { get; internal set; }

        /// <summary>
        /// Clears the call for pooled reuse
        /// </summary>
        internal void Reset()
        {
            Caller = null;
            Command = null;
            Arguments = null;
        }
    }
}
