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
        /// <summary>Gets or sets what the compiler is asked to do.</summary>
        public CompileActionType Action { get; set; }

        /// <summary>Gets or sets the folder of the file.</summary>
        public string Directory { get; set; }

        /// <summary>Gets or sets the file name.</summary>
        public string FileName { get; set; }

        /// <summary>Gets or sets the plugin name the file is compiled under.</summary>
        public string PluginName { get; set; }
    }
}
