using System;
using System.Collections.Generic;
using System.Linq;
using gardeVik.Common;
using gardeVik.Libraries;
using gardeVik.Pooling;

namespace gardeVik.Auth.Managers
{
    /// <summary>
    /// Represents a base auth provider.
    /// </summary>
    internal abstract class BaseAuthProvider
    {
        /// <summary>
        /// Gets or sets the validate method.
        /// </summary>
        protected Func<string, bool> validate;

        /// <summary>
        /// Gets or sets the validate method.
        /// </summary>
        public Func<string, bool> Validate { get => validate; set => validate = value; }

        /// <summary>
        /// Gets or sets a dictionary of loaded permissions.
        /// </summary>
        protected readonly Dictionary<IPlugin, HashSet<string>> Permset;

        /// <summary>
        /// Gets a dictionary of loaded permissions.
        /// </summary>
        public IDictionary<IPlugin, HashSet<string>> LoadedPermissions => Permset;

        /// <summary>
        /// Gets the authentication provider.
        /// </summary>
        protected Provider Auth;

        /// <summary>
        /// Gets the logger.
        /// </summary>
        protected readonly ILogger Logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="BaseAuthProvider"/> class.
        /// </summary>
        /// <param name="auth">The authentication provider.</param>
        /// <param name="logger">The logger.</param>
        protected BaseAuthProvider(Provider auth, ILogger logger)
        {
            Logger = logger;
            Auth = auth;
            Permset = new Dictionary<IPlugin, HashSet<string>>();
        }

        /// <summary>
        /// Drops the plugin's permissions when it leaves its manager, so its names can be
        /// registered again later.
        /// </summary>
        private void owner_OnRemovedFromManager(IPlugin sender, IPluginManager manager)
        {
            Permset.Remove(sender);
        }

        /// <summary>
        /// Registers a permission for the specified plugin
        /// </summary>
        /// <param name="name"></param>
        /// <param name="owner"></param>
        /// <returns></returns>
        public bool RegisterPermission(string name, IPlugin owner)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }
            // Names are stored lower-case, so registration, lookup and removal ignore case.
            name = name.ToLower();
            if (PermissionExists(name))
            {
                // A name already registered by any plugin, this one included, is rejected; an
                // exact match or a matching wildcard both count.
                Logger.Warning(Interface.gardeVik.Strings.Plugin.DuplicatePermission.Interpolate(("name", name), ("plugin", owner.Title)));
                return false;
            }
            string pluginPrefix = $"{owner.Name.ToLower()}.";
            // Non-core plugins may only register names under their own lower-case name prefix,
            // e.g. plugin "Kits" may register "kits.use" but not "use".
            if (!name.StartsWith(pluginPrefix) && !owner.IsCorePlugin)
            {
                Logger.Warning(Interface.gardeVik.Strings.Plugin.MissingPluginPrefix.Interpolate(("prefix", pluginPrefix), ("name", name), ("plugin", owner.Title)));
                return false;
            }
            if (!Permset.TryGetValue(owner, out HashSet<string> perms))
            {
                perms = new HashSet<string>();
                Permset.Add(owner, perms);
                // The removal handler is hooked only when the plugin's first set is created, so it
                // is added once per plugin entry.
                owner.OnRemovedFromManager.Add(owner_OnRemovedFromManager);
            }
            // Returns false only if the set already held the name.
            return perms.Add(name);
        }

        public bool UnregisterPermission(string name, IPlugin plugin)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }
            name = name.ToLower();
            if (Permset.TryGetValue(plugin, out HashSet<string> perms) && perms.Contains(name))
            {
                return perms.Remove(name);
            }
            // The warning covers both an unknown plugin and a name the plugin never registered.
            Logger.Warning(Interface.gardeVik.Strings.Plugin.PermissionUnregisterMissing.Interpolate(("name", name), ("plugin", plugin.Title)));
            return false;
        }

        /// <summary>
        /// Returns true if the specified permission exists
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public bool PermissionExists(string name, IPlugin plugin = null)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }
            name = name.ToLower();
            // Check registered permissions
            if (plugin == null)
            {
                // Has any permission loaded?
                if (Permset.Count > 0)
                {
                    // Has all permission?
                    if (name.Equals("*"))
                    {
                        return true;
                    }
                    // Has last part wildcard?
                    if (name.EndsWith("*"))
                    {
                        // Trim out the wildcard
                        name = name.TrimEnd('*');
                        // Check all loaded plugin permissions
                        return Permset.Values.SelectMany((HashSet<string> v) => { return v; })
                            .Any((string p) => p.StartsWith(name));
                    }
                }
                // With nothing registered, wildcards fall through to an exact lookup and are found
                // only if stored literally.
                return Permset.Values.Any((HashSet<string> v) => v.Contains(name));
            }
            // Check specified plugin
            if (!Permset.TryGetValue(plugin, out HashSet<string> perms))
            {
                return false;
            }
            // Has any permission loaded?
            if (perms.Count > 0)
            {
                // Has all permission?
                if (name.Equals("*"))
                {
                    return true;
                }
                // Has last part wildcard?
                if (name.EndsWith("*"))
                {
                    // Trim out the wildcard
                    name = name.TrimEnd('*');
                    // Check plugin loaded permissions
                    return perms.Any(p => p.StartsWith(name));
                }
            }
            return perms.Contains(name);
        }

        /// <summary>
        /// Retrieves all registered permissions from all plugins
        /// </summary>
        /// <returns></returns>
        public string[] GetPermissions()
        {
            // A HashSet removes names shared by several plugins before the array is built.
            return new HashSet<string>(Permset.Values.SelectMany((HashSet<string> v) => { return v; })).ToArray();
        }

        /// <summary>
        /// Retrieves all registered permissions from specified plugin
        /// </summary>
        /// <param name="plugin"></param>
        /// <returns></returns>
        public string[] GetPermissions(IPlugin plugin)
        {
            // A plugin with no registrations gets the pooled empty array, never null.
            return Permset.TryGetValue(plugin, out HashSet<string> perms) ? perms.ToArray() : StringPool.Empty;
        }
    }
}
