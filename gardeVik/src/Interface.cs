namespace gardeVik
{
    /// <summary>
    /// The entry the game server calls: start the core in a server folder, tick it once a frame
    /// on the main thread, shut it down
    /// </summary>
    public static class Interface
    {
        /// <summary>
        /// Gets the running core, or null before Initialize and after Shutdown
        /// </summary>
        public static gardeVikCore gardeVik { get; private set; }

        /// <summary>
        /// Starts the core in root/gardevik
        /// </summary>
        /// <param name="rootDirectory">The game server's root folder</param>
        /// <param name="isTesting">True when the stand-in game server starts the core</param>
        public static void Initialize(string rootDirectory, bool isTesting = false)
        {
            if (gardeVik != null)
            {
                return;
            }

            gardeVik = new gardeVikCore(rootDirectory, isTesting);
            gardeVik.Initialize();
        }

        /// <summary>
        /// Runs one frame of the core; call on the game server's main thread
        /// </summary>
        public static void Tick()
        {
            gardeVik?.Tick();
        }

        /// <summary>
        /// Calls a hook on the plugins and returns their value; null when the core is not running
        /// </summary>
        public static object CallHook(string name, params object[] args)
        {
            return gardeVik?.CallHook(name, args);
        }

        /// <summary>
        /// Runs a command for a caller (null for the server console) and returns its value
        /// </summary>
        public static object CallCommand(string command, Common.IPlayer caller, params object[] args)
        {
            return gardeVik?.CallCommand(command, caller, args);
        }

        /// <summary>
        /// Shuts the core down
        /// </summary>
        public static void Shutdown()
        {
            gardeVik?.Shutdown();
            gardeVik = null;
        }
    }
}
