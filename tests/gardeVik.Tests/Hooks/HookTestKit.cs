using System;
using System.Collections.Generic;
using System.Linq;
using gardeVik.Common;
using gardeVik.Plugins;
using Xunit;

namespace gardeVik.Tests.Hooks
{
    /// <summary>
    /// A player holding the given permissions
    /// </summary>
    public class TestPlayer : IAuthorizable
    {
        private readonly HashSet<string> _perms;

        public TestPlayer(string id, params string[] perms)
        {
            Id = id;
            _perms = new HashSet<string>(perms);
        }

        public string Id { get; }

        public bool HasPermission(string perm) => _perms.Contains(perm);
    }

    /// <summary>
    /// Adds plugins to the running core's manager, as the plugin loader does, and removes them at
    /// the end
    /// </summary>
    public sealed class Loaded : IDisposable
    {
        private readonly Plugin[] _plugins;

        public Loaded(params Plugin[] plugins)
        {
            _plugins = plugins;
            foreach (Plugin plugin in plugins)
            {
                Assert.True(Interface.gardeVik.Plugins.AddPlugin(plugin));
            }
        }

        public void Dispose()
        {
            foreach (Plugin plugin in _plugins)
            {
                Assert.True(Interface.gardeVik.Plugins.RemovePlugin(plugin));
            }
        }

        /// <summary>
        /// Sorted, comma-joined
        /// </summary>
        public static string Join(IEnumerable<string> values) => string.Join(",", values.OrderBy(x => x, StringComparer.Ordinal));
    }
}
