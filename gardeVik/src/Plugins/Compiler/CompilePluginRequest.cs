using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using gardeVik.Common;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;

namespace gardeVik.Plugins.Compiler
{
    /// <summary>
    /// One plugin file on its way through the compile stages: read and parse it with the plugins it
    /// requires and the assemblies it references, then, once compiled, find its plugin class and
    /// create the instance
    /// </summary>
    internal class CompilePluginRequest
    {
        /// <summary>
        /// A comment line "// Requires: Name" names a plugin the file requires
        /// </summary>
        private const string RequiresPrefix = "Requires:";

        /// <summary>
        /// A comment line "// Reference: Name" names an assembly (Name.dll beside the gardeVik
        /// assemblies) the file compiles against
        /// </summary>
        private const string ReferencePrefix = "Reference:";

        /// <summary>
        /// Passes that ValidateRequires waits for a required plugin to load before it fails
        /// </summary>
        private const int MaxReferenceRetries = 50;

        /// <summary>
        /// Seconds a request may take, from the start of its compilation or a reset, before it
        /// times out
        /// </summary>
        internal const double TimeoutSeconds = 60;

        private readonly ILogger _logger;
        private Client _client;

        /// <summary>Initializes a new instance of the CompilePluginRequest class.</summary>
        /// <param name="logger">The log</param>
        /// <param name="directory">The folder of the file</param>
        /// <param name="fileName">The file name, with or without ".cs"</param>
        /// <param name="pluginName">The plugin name: the file name without extension and underscores</param>
        public CompilePluginRequest(ILogger logger, string directory, string fileName, string pluginName)
        {
            _logger = logger;
            Directory = directory;
            FileName = Path.GetExtension(fileName) == ".cs" ? fileName : fileName + ".cs";
            Name = Path.GetFileNameWithoutExtension(FileName);
            PluginName = pluginName;
        }

        /// <summary>Gets the folder of the file.</summary>
        public string Directory { get; }

        /// <summary>Gets the file name, with ".cs".</summary>
        public string FileName { get; }

        /// <summary>
        /// Gets the file name without extension, which is also the name of the plugin class
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Gets the plugin name the compiler keeps the plugin under
        /// </summary>
        public string PluginName { get; }

        /// <summary>Gets or sets the stage the request is at.</summary>
        public PluginCompileStage CurrentStep { get; set; }

        /// <summary>
        /// Gets the errors that failed the request
        /// </summary>
        public List<string> Errors { get; } = new List<string>();

        /// <summary>
        /// Gets or sets when the request times out; MinValue for no timeout
        /// </summary>
        public DateTime TimeoutTime { get; set; } = DateTime.MinValue;

        /// <summary>Gets or sets the place in the load order; a required plugin loads before its dependent.</summary>
        public int LoadOrder { get; set; }

        /// <summary>Gets or sets the place of the file in the compile order of its batch.</summary>
        public int CompileOrder { get; set; }

        /// <summary>Gets or sets the passes spent waiting for the old builds to unload; past 5 the request fails.</summary>
        public int UnloadAttempts { get; set; }

        /// <summary>Gets or sets the passes ValidateRequires has waited for the required plugins.</summary>
        public int ReferenceRetries { get; set; }

        /// <summary>Gets or sets the ticks spent waiting for the new build to load before it is rolled back.</summary>
        public int LoadRetries { get; set; }

        /// <summary>Gets or sets the ticks spent waiting for the rolled-back build to load before giving up.</summary>
        public int RollbackRetries { get; set; }

        /// <summary>
        /// Gets or sets whether the request is compiled only because a plugin of its batch requires
        /// it or is required by it
        /// </summary>
        public bool DependentCompilation { get; set; }

        /// <summary>
        /// Gets or sets when the request may finish; null for always
        /// </summary>
        public Func<bool> FinishWhen { get; set; }

        /// <summary>
        /// Gets or sets when the request is no longer needed; null for never
        /// </summary>
        public Func<bool> SkipWhen { get; set; }

        /// <summary>
        /// Gets whether the request was dropped without being loaded
        /// </summary>
        public bool IsSkipped { get; private set; }

        /// <summary>
        /// Gets the actions that load again the plugins unloaded along with this one, run when it
        /// is rolled back
        /// </summary>
        public ActionList OnRollback { get; } = new ActionList();

        /// <summary>
        /// Gets the lock taken to read or replace PluginReferences
        /// </summary>
        public object ReferenceLock { get; } = new object();

        /// <summary>
        /// Gets or sets the plugins the file requires
        /// </summary>
        public List<PluginReference> PluginReferences { get; set; } = new List<PluginReference>();

        /// <summary>
        /// Gets the assembly names the file references
        /// </summary>
        public List<string> ReferencedAssemblyNames { get; } = new List<string>();

        /// <summary>
        /// Gets the assemblies the file is compiled against, by assembly name
        /// </summary>
        public Dictionary<string, AssemblyReference> ReferencedAssemblies { get; } = new Dictionary<string, AssemblyReference>();

        /// <summary>
        /// Gets the parsed file
        /// </summary>
        public SyntaxTree SyntaxTree { get; private set; }

        /// <summary>
        /// Gets or sets the assembly the file was compiled into
        /// </summary>
        public Assembly CompiledAssembly { get; set; }

        /// <summary>
        /// Gets the image of CompiledAssembly, for compiling other plugins against it
        /// </summary>
        public byte[] CompiledImage { get; private set; }

        /// <summary>
        /// Gets the plugin class found in the compiled assembly
        /// </summary>
        public Type PluginType { get; private set; }

        /// <summary>
        /// Gets the plugin instance
        /// </summary>
        public Plugin Plugin { get; private set; }

        /// <summary>
        /// Gets or sets whether the instance of this request was created
        /// </summary>
        public bool IsScriptLoaded { get; set; }

        /// <summary>
        /// Gets whether the instance is in the plugin manager
        /// </summary>
        public bool IsLoaded => Plugin?.IsLoaded == true;

        /// <summary>
        /// Gets whether a loaded build of the plugin may be unloaded; core plugins stay
        /// </summary>
        public bool CanBeUnloaded => Plugin?.IsCorePlugin != true;

        /// <summary>Gets whether the request failed.</summary>
        public bool HasFailed => CurrentStep == PluginCompileStage.CompileFailed;

        /// <summary>
        /// Gets whether the request is done: its instance created, failed or skipped
        /// </summary>
        public bool IsFinished => IsSkipped || CurrentStep >= PluginCompileStage.Finished;

        /// <summary>
        /// Moves to the next stage; a finished request stays
        /// </summary>
        public void NextStep()
        {
            if (CurrentStep < PluginCompileStage.Finished)
            {
                CurrentStep++;
            }
        }

        /// <summary>
        /// Fails the request with an error
        /// </summary>
        public void EncounteredError(string message)
        {
            Errors.Add(message);
            CurrentStep = PluginCompileStage.CompileFailed;
        }

        /// <summary>
        /// Drops the request
        /// </summary>
        public void Skip()
        {
            IsSkipped = true;
            _logger.Debug($"{PluginName} is no longer compiled with the plugins it was queued with");
        }

        /// <summary>
        /// Reads and parses the file and its "// Requires:" and "// Reference:" lines
        /// </summary>
        /// <param name="gameExtensionName">A compile symbol for the game, or null</param>
        /// <param name="gameExtensionBranch">A compile symbol for the game's branch, or null</param>
        /// <param name="atStageOnly">False to parse whatever the stage</param>
        /// <returns>Whether the file was parsed; false while the request is at another stage</returns>
        public bool Load(string gameExtensionName, string gameExtensionBranch, bool atStageOnly = true)
        {
            if (atStageOnly && CurrentStep != PluginCompileStage.PreParseScript)
            {
                return false;
            }

            string source;
            try
            {
                source = File.ReadAllText(Path.Combine(Directory, FileName));
            }
            catch (Exception exception)
            {
                EncounteredError(Interface.gardeVik.Strings.PluginLoader.PluginLoadFailureMessage.Interpolate(("plugin", Name), ("message", exception.Message)));
                return false;
            }

            string[] symbols = new[] { gameExtensionName, gameExtensionBranch }.Where(x => x != null).ToArray();
            SyntaxTree = CSharpSyntaxTree.ParseText(source, new CSharpParseOptions(LanguageVersion.Latest, preprocessorSymbols: symbols), FileName);

            List<PluginReference> pluginReferences = new List<PluginReference>();
            ReferencedAssemblyNames.Clear();
            foreach (SyntaxTrivia comment in SyntaxTree.GetRoot().DescendantTrivia().Where(x => x.IsKind(SyntaxKind.SingleLineCommentTrivia)))
            {
                string line = comment.ToString().Substring(2).Trim();
                if (line.StartsWith(RequiresPrefix))
                {
                    pluginReferences.Add(new PluginReference(line.Substring(RequiresPrefix.Length).Trim()));
                }
                else if (line.StartsWith(ReferencePrefix))
                {
                    ReferencedAssemblyNames.Add(line.Substring(ReferencePrefix.Length).Trim());
                }
            }

            lock (ReferenceLock)
            {
                PluginReferences = pluginReferences;
            }

            return true;
        }

        /// <summary>
        /// Starts the time the compilation may take
        /// </summary>
        public void OnCompilationStarted()
        {
            TimeoutTime = DateTime.UtcNow.AddSeconds(TimeoutSeconds);
        }

        /// <summary>
        /// Fails the request unless it finished in time
        /// </summary>
        public void OnCompilationTimeout()
        {
            if (!IsFinished)
            {
                EncounteredError(Interface.gardeVik.Strings.Compiler.Timeout.Interpolate("plugin", Name));
            }
        }

        /// <summary>
        /// Drops what a failed compilation left; the compiler's errors are in Errors
        /// </summary>
        public void OnCompilationFailed()
        {
            TimeoutTime = DateTime.MinValue;
            CompiledAssembly = null;
            CompiledImage = null;
        }

        /// <summary>
        /// Takes the assembly of the batch and moves on
        /// </summary>
        public void OnCompileRequestSuccess(CompilerRequest request)
        {
            _client = request.Client;
            CompiledAssembly = request.LoadedAssembly;
            CompiledImage = request.DLLBytes;
            TimeoutTime = DateTime.MinValue;
            NextStep();
        }

        /// <summary>
        /// Drops the assembly of a batch sent back to be compiled again
        /// </summary>
        public void OnCompileRequestRecompile(CompilerRequest request)
        {
            CompiledAssembly = null;
            CompiledImage = null;
        }

        /// <summary>
        /// Finds the plugin class gardeVik.Plugins.Name in the compiled assembly
        /// </summary>
        public bool FindPluginType()
        {
            PluginType = CompiledAssembly?.GetType($"gardeVik.Plugins.{Name}");
            if (PluginType == null || !PluginType.IsAssignableFrom<Plugin>())
            {
                EncounteredError(Interface.gardeVik.Strings.Compiler.TypeMissing.Interpolate("plugin", Name));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Determines whether every required plugin is queued or loaded; the request waits for
        /// them a while, then fails
        /// </summary>
        /// <param name="pendingPlugins">The names of the queued plugins</param>
        public bool ValidateRequires(IEnumerable<string> pendingPlugins)
        {
            string[] missing;
            lock (ReferenceLock)
            {
                missing = PluginReferences
                    .Where(x => x.Required && !pendingPlugins.Contains(x.PluginName) && _client?.GetCompiledPlugin(x.PluginName)?.IsLoaded != true)
                    .Select(x => x.PluginName)
                    .ToArray();
            }

            if (missing.Length == 0)
            {
                return true;
            }

            if (++ReferenceRetries > MaxReferenceRetries)
            {
                EncounteredError(Interface.gardeVik.Strings.Compiler.RequirementsMissingLog.Interpolate(
                    ("plugin", Name),
                    ("requirements", string.Join(", ", missing)),
                    ("dependency", "plugin")));
            }

            return false;
        }

        /// <summary>
        /// Creates the plugin instance through the application container
        /// </summary>
        public void CreatePlugin(CompilablePluginLoader loader)
        {
            try
            {
                Plugin = Interface.gardeVik.Application.Make<Plugin>(PluginType);
                IsScriptLoaded = true;
            }
            catch (Exception exception)
            {
                EncounteredError(Interface.gardeVik.Strings.PluginLoader.PluginLoadFailureMessage.Interpolate(
                    ("plugin", Name),
                    ("message", (exception.InnerException ?? exception).Message)));
            }
        }
    }

    /// <summary>
    /// Actions run together
    /// </summary>
    internal class ActionList : List<Action>
    {
        /// <summary>
        /// Runs the actions in the order they were added
        /// </summary>
        public void Invoke()
        {
            foreach (Action action in ToArray())
            {
                action();
            }
        }
    }
}
