using System;
using System.Collections.Generic;
using System.IO;
using gardeVik.Auth;
using gardeVik.Common;
using gardeVik.Configuration;
using gardeVik.Database;
using gardeVik.IO;
using gardeVik.Libraries;
using gardeVik.Logging;
using gardeVik.Plugins;
using gardeVik.Plugins.Compiler;

namespace gardeVik
{
    /// <summary>
    /// The framework core behind Interface.gardeVik: its folders and shared services
    /// </summary>
    public class gardeVikCore
    {
        /// <summary>
        /// Gets the instance folder, root/gardevik; files outside it are refused
        /// </summary>
        public string InstanceDirectory { get; }

        /// <summary>Gets the config folder, gardevik/config.</summary>
        public string ConfigDirectory { get; }

        /// <summary>Gets the data folder, gardevik/data.</summary>
        public string DataDirectory { get; }

        /// <summary>Gets the language folder, gardevik/lang.</summary>
        public string LangDirectory { get; }

        /// <summary>Gets the plugins folder, gardevik/plugins, whose files are compiled and loaded.</summary>
        public string PluginDirectory { get; }

        /// <summary>Gets the logs folder, gardevik/logs.</summary>
        public string LogDirectory { get; }

        /// <summary>
        /// Gets the folder of the gardeVik assemblies
        /// </summary>
        public string ExtensionDirectory { get; }

        /// <summary>
        /// Gets whether the core was started by the stand-in game server
        /// </summary>
        public bool IsTesting { get; }

        /// <summary>Gets the framework logger, which plugins log to by default.</summary>
        public ILogger RootLogger { get; }

        /// <summary>Gets the message templates the framework logs.</summary>
        public Strings Strings { get; } = new Strings();

        /// <summary>Gets the application container that makes plugins and holds the shared singletons.</summary>
        public IApplication Application { get; }

        /// <summary>Gets the libraries plugins call, such as the timer and permissions.</summary>
        public LibraryManager Libraries { get; } = new LibraryManager();

        /// <summary>
        /// Gets the main-thread dispatcher, run by the tick
        /// </summary>
        public IChainDispatcher Dispatcher => _dispatcher;

        /// <summary>
        /// Gets the client of the database service program, which the start runs with the data and logs folders
        /// </summary>
        public DatabaseClient Database { get; }

        /// <summary>
        /// Gets the auth provider, created by the start with config/auth.toml
        /// </summary>
        public Provider Auth { get; private set; }

        /// <summary>
        /// Gets the plugin manager, which holds the core configuration
        /// </summary>
        public PluginManager Plugins { get; }

        /// <summary>
        /// Gets the game-independent view of the game
        /// </summary>
        public Universal Universal { get; } = new Universal();

        /// <summary>
        /// The base hooks plugins published (their internal hooks), by fully qualified name
        /// </summary>
        internal Dictionary<string, KeyValuePair<IPlugin, HookMethod>> BaseHookMethods { get; } = new Dictionary<string, KeyValuePair<IPlugin, HookMethod>>();

        /// <summary>
        /// Gets the framework's extensions
        /// </summary>
        public ExtensionManager Extensions { get; } = new ExtensionManager();

        /// <summary>
        /// Gets whether the core is shutting down; the compile loop ends when it reads true, which
        /// Shutdown waits for
        /// </summary>
        internal bool IsShuttingDown
        {
            get
            {
                if (_shuttingDown)
                {
                    _compileLoopStopped.Set();
                }

                return _shuttingDown;
            }
        }

        /// <summary>
        /// Gets the full paths of config files the framework itself wrote
        /// </summary>
        public ICollection<string> ConfigChanges { get; } = new HashSet<string>();

        private readonly ChainDispatcher _dispatcher;
        private readonly Timer _timer;
        private readonly System.Threading.ManualResetEventSlim _compileLoopStopped = new System.Threading.ManualResetEventSlim();
        private volatile bool _shuttingDown;
        private PluginWatcher _pluginWatcher;

        /// <summary>Initializes a new instance of the gardeVikCore class.</summary>
        internal gardeVikCore(string rootDirectory, bool isTesting)
        {
            IsTesting = isTesting;
            InstanceDirectory = Path.GetFullPath(Path.Combine(rootDirectory, "gardevik"));
            ConfigDirectory = Path.Combine(InstanceDirectory, "config");
            DataDirectory = Path.Combine(InstanceDirectory, "data");
            LangDirectory = Path.Combine(InstanceDirectory, "lang");
            PluginDirectory = Path.Combine(InstanceDirectory, "plugins");
            LogDirectory = Path.Combine(InstanceDirectory, "logs");
            ExtensionDirectory = Path.GetDirectoryName(typeof(gardeVikCore).Assembly.Location);

            RootLogger = new ConsoleLogger();
            ApplicationContainer application = new ApplicationContainer();
            Application = application;
            _dispatcher = new ChainDispatcher(RootLogger);
            _timer = new Timer(RootLogger);
            Libraries.Register(_timer);
            application.Singleton(RootLogger);
            application.Singleton(_dispatcher);
            application.Singleton(application);
            Database = new DatabaseClient(Path.Combine(ExtensionDirectory, "database", "gardeVik.Database.dll"), DataDirectory, LogDirectory, RootLogger);
            Plugins = new PluginManager(new gardeVikConfiguration(Path.Combine(InstanceDirectory, "gardevik")));
        }

        /// <summary>
        /// Creates the folders and loads the core configuration, writing it when missing
        /// </summary>
        internal void Initialize()
        {
            foreach (string directory in new[] { InstanceDirectory, ConfigDirectory, DataDirectory, LangDirectory, PluginDirectory, LogDirectory })
            {
                Directory.CreateDirectory(directory);
            }

            LoadOrWrite(Plugins.Configuration);
            Database.Start();

            CompilablePluginLoader loader = new CompilablePluginLoader(Plugins, _dispatcher, RootLogger);
            Client compiler = new Client(new PluginProvider(new Apps.Compiler()), loader);
            compiler.Initialize();
            _pluginWatcher = new PluginWatcher(compiler, loader, _dispatcher, PluginDirectory);

            // The compiler stays paused until the auth data is ready, so plugins can register
            // their permissions when they load
            Configuration.Auth auth = new Configuration.Auth(Path.Combine(ConfigDirectory, "auth"));
            LoadOrWrite(auth);
            Auth = new Provider(auth);
            Libraries.Register(new Permission());
            Auth.Initialize(RootLogger).Done(() =>
            {
                RootLogger.Info($"Auth loaded ({auth.Driver})");
                compiler.Paused = false;
            }, ex =>
            {
                LogException("Failed to load auth", ex);
                compiler.Paused = false;
            });

            RootLogger.Info($"gardeVik started in {InstanceDirectory}");
        }

        /// <summary>
        /// Loads a configuration file, writing it with its defaults when missing
        /// </summary>
        private void LoadOrWrite(TomlFile configuration)
        {
            if (File.Exists(configuration.path))
            {
                configuration.Load();
                if (configuration.HasExceptions)
                {
                    configuration.Report(RootLogger);
                }
            }
            else
            {
                configuration.Save();
            }
        }

        /// <summary>
        /// Runs the dispatched actions and the due timers; called once a frame on the main thread
        /// </summary>
        internal void Tick()
        {
            _dispatcher.Update();
            _timer.Update();
        }

        /// <summary>
        /// Logs an error with the exception that caused it
        /// </summary>
        public void LogException(string message, Exception exception)
        {
            RootLogger.Report(message, exception);
        }

        /// <summary>
        /// Calls a hook on every plugin subscribed to it and returns the plugins' value
        /// </summary>
        public object CallHook(string name, params object[] args)
        {
            return Plugins.CallHook(name, args);
        }

        /// <summary>
        /// Runs a command for a caller (null for the server console) and returns its value
        /// </summary>
        public object CallCommand(string command, IPlayer caller, params object[] args)
        {
            return Plugins.CallCommand(command, caller, args);
        }

        /// <summary>
        /// Stops the core
        /// </summary>
        internal void Shutdown()
        {
            _pluginWatcher?.Dispose();
            _shuttingDown = true;
            _compileLoopStopped.Wait(TimeSpan.FromSeconds(30));
            Database.Shutdown();
            RootLogger.Info("gardeVik shut down");
        }
    }
}
