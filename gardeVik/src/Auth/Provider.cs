using gardeVik.Auth.Managers;
using gardeVik.Common;
using gardeVik.Configuration;
using gardeVik.Data;
using gardeVik.Plugins;

namespace gardeVik.Auth
{
    /// <summary>
    /// Represents the class that provides the Auth component.
    /// </summary>
    public class Provider
    {
        /// <summary>
        /// Gets the authentication provider configuration.
        /// </summary>
        public gardeVik.Configuration.Auth Configuration { get; internal set; }

        /// <summary>
        /// Gets the authentication provider manager.
        /// </summary>
        public IAuthManager Manager { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="Provider"/> class.
        /// </summary>
        /// <param name="auth">The authentication provider configuration.</param>
        public Provider(gardeVik.Configuration.Auth auth)
        {
            Configuration = auth;
        }

        /// <summary>
        /// Initializes the authentication provider.
        /// </summary>
        /// <param name="logger">The logger.</param>
        /// <param name="info">The initialization info.</param>
        /// <returns></returns>
        public IPromise Initialize(ILogger logger, IInitializationInfo info = null)
        {
            // The manager is created and loaded only after the configuration has finished
            // initializing against the database and dispatcher.
            return Configuration.Initialize(Interface.gardeVik.Database, Interface.gardeVik.Dispatcher, info).Then(() =>
            {
                // Loads every kind of auth data into the new manager and returns its promise, so
                // Initialize completes only after loading.
                return CreateManager(logger).Load(AuthData.All);
            });
        }

        private IAuthManager CreateManager(ILogger logger)
        {
            // Any driver other than Database falls back to file storage.
            if (Configuration.Driver == StorageDriver.Database)
            {
                // Manager is replaced on every Initialize call, so callers that keep an earlier
                // reference hold a stale manager.
                Manager = new DatabaseAuthManager(Interface.gardeVik.Auth, logger);
            }
            else
            {
                Manager = new FileAuthManager(Interface.gardeVik.Auth, logger);
            }
            return Manager;
        }
    }
}
