namespace gardeVik.Plugins.Compiler
{
    /// <summary>
    /// The stages a compile request goes through, in order; NextStep moves to the following one
    /// </summary>
    internal enum PluginCompileStage
    {
        None,
        AwaitingUnload,
        PreParseScript,
        AddDefaultReferences,
        ValidateAssemblyReferences,
        ValidatePluginReferences,
        WaitingOnDependencies,
        SortLoadOrder,
        ReadyToCompile,
        CompilerProcessing,
        EnsureUnloaded,
        FindPluginType,
        ValidateRequires,
        CreatePluginInstance,

        /// <summary>
        /// The plugin instance was created; the request waits to be loaded on the main thread
        /// </summary>
        Finished,
        CompileFailed
    }
}
