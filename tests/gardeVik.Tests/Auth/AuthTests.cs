using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using gardeVik.Auth.Managers;
using gardeVik.Plugins;
using gardeVik.Tests.Core;
using gardeVik.Tests.Database;
using gardeVik.Tests.Hooks;
using GameServer;
using Xunit;

namespace gardeVik.Tests.Auth
{
    /// <summary>
    /// A plugin registering "kits.use" and "kits.edit" when it loads, with a hook gated by the first
    /// </summary>
    public class Kits : Plugin
    {
        public readonly List<string> Ran = new List<string>();

        public Kits()
        {
            OnAddedToManager.Add((plugin, manager) => Assert.True(Interface.gardeVik.Auth.Manager.RegisterPermission("kits.use", this) && Interface.gardeVik.Auth.Manager.RegisterPermission("kits.edit", this)));
        }

        [Hook("OnKit"), Allows("kits.use")]
        private void Kit(StandInPlayer player) => Ran.Add(player.Id);
    }

    /// <summary>
    /// A plugin registering the names it is given when it loads
    /// </summary>
    public class Rogue : Plugin
    {
        public readonly List<bool> Registered = new List<bool>();

        public Rogue(params string[] names)
        {
            OnAddedToManager.Add((plugin, manager) => Array.ForEach(names, name => Registered.Add(Interface.gardeVik.Auth.Manager.RegisterPermission(name, this))));
        }
    }

    [Collection("Core")]
    public class AuthTests : IDisposable
    {
        private readonly CoreFixture _fixture;
        private readonly StringWriter _console = new StringWriter();
        private readonly TextWriter _stdout = Console.Out;
        private readonly List<string> _roots = new List<string>();

        public AuthTests(CoreFixture fixture)
        {
            _fixture = fixture;
            Console.SetOut(TextWriter.Synchronized(_console));
        }

        /// <summary>
        /// Puts the fixture's core back and deletes the folders the test started cores in
        /// </summary>
        public void Dispose()
        {
            Console.SetOut(_stdout);
            if (Interface.gardeVik.InstanceDirectory != Path.Combine(_fixture.Root, "gardevik"))
            {
                Interface.Shutdown();
                Interface.Initialize(_fixture.Root, true);
            }

            _roots.ForEach(root => Directory.Delete(root, true));
        }

        /// <summary>
        /// (Re)starts the core in a folder with the auth config (when given) and ticks it until the
        /// auth data is loaded (true) or failed to load (false)
        /// </summary>
        private bool Start(string root, string authConfig = null)
        {
            Interface.Shutdown();
            if (authConfig != null)
            {
                Directory.CreateDirectory(Path.Combine(root, "gardevik", "config"));
                File.WriteAllText(Path.Combine(root, "gardevik", "config", "auth.toml"), authConfig);
            }

            int loaded = Count("Auth loaded"), failed = Count("Failed to load auth");
            Interface.Initialize(root, true);
            for (DateTime end = DateTime.UtcNow.AddSeconds(30); Count("Auth loaded") == loaded && Count("Failed to load auth") == failed; Thread.Sleep(20))
            {
                Assert.True(DateTime.UtcNow < end, _console.ToString());
                Interface.Tick();
            }

            return Count("Auth loaded") > loaded;
        }

        private string NewRoot()
        {
            _roots.Add(Directory.CreateTempSubdirectory("gardevik-auth-").FullName);
            return _roots[^1];
        }

        private int Count(string text) => _console.ToString().Split(text).Length - 1;

        [Fact]
        public void PluginRegistersItsPermissionsAndLosesThemWhenItUnloads()
        {
            IAuthManager manager = _fixture.Core.Auth.Manager;
            Kits kits = new Kits();
            Rogue rogue = new Rogue("kits.use", "use", "rogue.use");
            using (new Loaded(kits))
            {
                Assert.True(manager.PermissionExists("kits.use", kits));
                using (new Loaded(rogue))
                {
                    Assert.Equal(new[] { false, false, true }, rogue.Registered);
                    Assert.Contains("Duplicate permission registered 'kits.use' (by plugin 'Rogue')", _console.ToString());
                    Assert.Contains("Missing plugin name prefix 'rogue.' for permission 'use' (by plugin 'Rogue')", _console.ToString());
                    Assert.Equal(new[] { "rogue.use" }, manager.GetPermissions(rogue));
                }

                Assert.False(manager.PermissionExists("rogue.use"));
            }

            Assert.False(manager.PermissionExists("kits.use"));
        }

        [Fact]
        public void GatedHookRunsForGrantedPlayerOnly()
        {
            Kits kits = new Kits();
            using (new Loaded(kits))
            {
                StandInPlayer granted = new StandInPlayer("granted"), other = new StandInPlayer("other");
                Assert.True(granted.GrantPermission("kits.use"));
                Interface.CallHook("OnKit", granted);
                Interface.CallHook("OnKit", other);
                Assert.Equal(new[] { "granted" }, kits.Ran);
                Assert.True(granted.RevokePermission("kits.use"));
            }
        }

        public static IEnumerable<object[]> Drivers()
        {
            yield return new object[] { null };
            yield return new object[] { "Driver = \"database\"\n[Database]\nType = \"sqlite\"\nConnectionString = \"Data Source=auth.db\"\n" };
        }

        [Theory]
        [MemberData(nameof(Drivers))]
        public void GrantsAndGroupsFollowAndOutliveARestart(string authConfig) => GrantsOutliveRestart(authConfig);

        [MySqlFact]
        public void GrantsAndGroupsOutliveARestartOnMariaDb()
        {
            GrantsOutliveRestart($"Driver = \"database\"\n[Database]\nType = \"mysql\"\nConnectionString = \"{MySqlFactAttribute.ConnectionString}\"\n");
        }

        private void GrantsOutliveRestart(string authConfig)
        {
            string root = NewRoot();
            Assert.True(Start(root, authConfig), _console.ToString());
            StandInPlayer player = new StandInPlayer(Guid.NewGuid().ToString("N"));
            using (new Loaded(new Kits()))
            {
                Assert.False(player.GrantPermission("kits.other"));
                Assert.True(player.GrantPermission("kits.use"));
                Assert.True(player.GrantPermission("KITS.EDIT"));
                Assert.False(player.GrantPermission("kits.use"));
                Assert.True(player.RevokePermission("kits.edit"));
                Assert.False(player.RevokePermission("kits.edit"));
                Assert.True(player.AddToGroup("vip"));
                Assert.True(player.AddToGroup("mod"));
                Assert.True(player.RemoveFromGroup("mod"));
                Assert.False(player.RemoveFromGroup("mod"));
                Assert.True(player.HasPermission("kits.use") && !player.HasPermission("kits.edit"));
                Assert.True(player.BelongsToGroup("vip") && !player.BelongsToGroup("mod"));
            }

            Assert.True(Start(root));
            Assert.True(player.HasPermission("kits.use") && !player.HasPermission("kits.edit"));
            Assert.True(player.BelongsToGroup("vip") && !player.BelongsToGroup("mod"));
            Assert.Contains(authConfig == null ? "Driver = \"file\"" : "Driver = \"database\"", File.ReadAllText(Path.Combine(root, "gardevik", "config", "auth.toml")));
        }

        [Fact]
        public void DatabaseDriverThatCannotConnectReportsTheFailure()
        {
            string outside = Path.Combine(Path.GetTempPath(), "auth-outside.db");
            Assert.False(Start(NewRoot(), $"Driver = \"database\"\n[Database]\nConnectionString = \"Data Source={outside}\"\n"));
            Assert.False(File.Exists(outside));
        }
    }
}
