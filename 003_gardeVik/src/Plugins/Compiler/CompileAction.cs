namespace gardeVik.Plugins.Compiler
{
    /// <summary>
    /// What a queued file event asks the compiler to do
    /// </summary>
    internal enum CompileActionType
    {
        /// <summary>
        /// Compile and load the file
        /// </summary>
        Load
    }

    /// <summary>
    /// A file event waiting for the compile thread to turn it into a request
    /// </summary>
    internal class CompileAction
    {
        public CompileActionType Action { get; set; }

        public string Directory { get; set; }

        public string FileName { get; set; }

        public string PluginName { get; set; }
    }
}
