/*
 * Runs each auth test against its own server from AuthServer. AuthServer gives the test a
 * temporary root, writes the Kits plugin and an optional config/auth.toml there, and starts a
 * StandInServer. The test then sends that server console lines and waits on its output. The
 * plugins' hooks and commands reply with text that shows what the auth provider answered. Restart
 * quits the server and starts a new one on the same root, so stored grants and groups must survive
 * it. Dispose quits the server and deletes the root.
 */
using System;
using System.IO;
using System.Linq;
using gardeVik.Tests.Core;
using gardeVik.Tests.Database;
using Xunit;

namespace gardeVik.Tests.Auth
{
    /// <summary>
    /// A stand-in server in a folder of its own, with plugin files and an auth config written by
    /// the test
    /// </summary>
    public sealed class AuthServer : IDisposable
    {
        /// <summary>
        /// Registers "kits.use" and "kits.edit" when it loads; "/perm @id action name" grants,
        /// revokes, joins or leaves; "OnCheck @id" tells what the player holds; "OnKit" is gated
        /// </summary>
        public const string Kits = @"using gardeVik.Auth;
namespace gardeVik.Plugins
{
    public class Kits : Plugin
    {
        public Kits()
        {
            OnAddedToManager.Add((plugin, manager) => { Interface.gardeVik.Auth.Manager.RegisterPermission(""kits.use"", this); Interface.gardeVik.Auth.Manager.RegisterPermission(""kits.edit"", this); });
        }

        [Command(""perm"")]
        private string Perm(UniversalPlayer player, string action, string name) => action + "" "" + name + "" "" + (action == ""grant"" ? player.GrantPermission(name) : action == ""revoke"" ? player.RevokePermission(name) : action == ""join"" ? player.AddToGroup(name) : player.RemoveFromGroup(name));

        [Hook]
        private string OnCheck(UniversalPlayer player) => $""{player.HasPermission(""kits.use"")} {player.HasPermission(""kits.edit"")} {player.BelongsToGroup(""vip"")} {player.BelongsToGroup(""mod"")}"";

        [Hook(""OnKit""), Allows(""kits.use"")]
        private string Kit(UniversalPlayer player) => ""kit for "" + player.Id;
    }
}";

        /// <summary>
        /// Registers a taken name, a name without its prefix and one of its own; "OnExists name"
        /// tells whether a permission is registered
        /// </summary>
        public const string Rogue = @"namespace gardeVik.Plugins
{
    public class Rogue : Plugin
    {
        public Rogue()
        {
            OnAddedToManager.Add((plugin, manager) => { foreach (string name in new[] { ""kits.use"", ""use"", ""rogue.use"" }) Interface.gardeVik.Auth.Manager.RegisterPermission(name, this); });
        }

        [Hook]
        private bool OnExists(string name) => Interface.gardeVik.Auth.Manager.PermissionExists(name);
    }
}";

        /// <summary>
        /// Each AuthServer gets its own temporary root, so the tests share no config, plugin files
        /// or file-stored grants. Dispose deletes the root.
        /// </summary>
        public string Root { get; } = Directory.CreateTempSubdirectory("gardevik-auth-").FullName;

        public StandInServer Server { get; private set; }

        public AuthServer(string authConfig = null)
        {
            // The config folder is made before the server starts so auth.toml can be placed in it.
            // Without that file the core writes auth.toml with its defaults at start, and the
            // restart test reads that back as Driver = "file".
            Directory.CreateDirectory(Path.Combine(Root, "gardevik", "config"));
            if (authConfig != null)
            {
                File.WriteAllText(Path.Combine(Root, "gardevik", "config", "auth.toml"), authConfig);
            }

            Write("Kits", Kits);
            Restart();
        }

        /// <summary>
        /// Writes a plugin file, or deletes it for null source
        /// </summary>
        public void Write(string name, string source)
        {
            string file = Path.Combine(Root, "gardevik", "plugins", name + ".cs");
            // The plugins folder may not exist yet, for example before any server has started.
            // File.Delete and File.WriteAllText throw when the file's folder is missing.
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            if (source == null)
            {
                File.Delete(file);
            }
            else
            {
                File.WriteAllText(file, source);
            }
        }

        /// <summary>
        /// Quits the running server, if any, and starts a new one in the same folder
        /// </summary>
        public void Restart()
        {
            if (Server != null)
            {
                try
                {
                    // Quit is expected to return 0. Dispose sits in finally so the old server is
                    // released even when that assertion fails.
                    Assert.Equal(0, Server.Quit());
                }
                finally
                {
                    Server.Dispose();
                }
            }

            // The new server uses the same root, so config, plugin files and stored grants carry
            // over, which is what the restart test relies on.
            Server = new StandInServer(Root);
        }

        public void Dispose()
        {
            try
            {
                Server.Quit();
            }
            finally
            {
                Server.Dispose();
            }
            // The root is deleted only after the server is quit and disposed, because the server
            // works in files under it.
            Directory.Delete(Root, true);
        }
    }

    public class AuthTests
    {
        [Fact]
        public void PluginRegistersItsPermissionsAndLosesThemWhenItUnloads()
        {
            using (AuthServer auth = new AuthServer())
            {
                // Rogue is written only after Kits has loaded, so kits.use already belongs to
                // Kits. Of Rogue's three names, kits.use is reported as taken and use as missing
                // its rogue. prefix. kits.use stays with Kits, since it disappears once Kits
                // unloads.
                auth.Server.WaitFor("Loaded plugin Kits");
                auth.Write("Rogue", AuthServer.Rogue);
                auth.Server.WaitFor("Duplicate permission registered 'kits.use' (by plugin 'Rogue')");
                auth.Server.WaitFor("Missing plugin name prefix 'rogue.' for permission 'use' (by plugin 'Rogue')");
                auth.Server.CallUntil("OnExists rogue.use", "OnExists returned True");
                auth.Server.CallUntil("OnExists kits.use", "OnExists returned True");

                // Deleting Kits.cs unloads Kits along with its permissions. The reply only turns
                // False once the server has seen the deletion. rogue.use belongs to the
                // still-loaded Rogue, so it stays.
                auth.Write("Kits", null);
                auth.Server.CallUntil("OnExists kits.use", "OnExists returned False");
                auth.Server.CallUntil("OnExists rogue.use", "OnExists returned True");
            }
        }

        [Fact]
        public void GatedHookRunsForGrantedPlayerOnly()
        {
            using (AuthServer auth = new AuthServer())
            {
                // This call also makes sure Kits is loaded before anything else runs. The later
                // lines are only sent, but the server handles input lines one at a time in order,
                // so the OnKit and OnCheck replies come in sending order.
                auth.Server.CallUntil("/perm @granted grant kits.use", "/perm returned grant kits.use True");
                // A granted "prefix.*" covers the permissions under it, "*" every one
                auth.Server.Send("/perm @wild grant kits.*");
                auth.Server.Send("/perm @all grant *");
                // OnKit is gated on kits.use. @other holds nothing, so the hook method is not run
                // and the call returns null, while @wild gets through kits.*. @all's * grants both
                // kits permissions, but its two groups stay False False.
                auth.Server.Send("OnKit @other");
                auth.Server.Send("OnKit @granted");
                auth.Server.Send("OnKit @wild");
                auth.Server.Send("OnCheck @all");
                auth.Server.WaitFor("OnCheck returned");
                Assert.Equal(new[] { "OnKit returned null", "OnKit returned kit for granted", "OnKit returned kit for wild", "OnCheck returned True True False False" },
                    auth.Server.Output.Where(x => x.StartsWith("OnKit") || x.StartsWith("OnCheck")));
            }
        }

        [Theory]
        [InlineData(null)]
        [InlineData("Driver = \"database\"\n[Database]\nType = \"sqlite\"\nConnectionString = \"Data Source=auth.db\"\n")]
        public void GrantsAndGroupsFollowAndOutliveARestart(string authConfig)
        {
            // A fresh random id keeps any grant stored for a player by an earlier run, such as in
            // a shared database, from affecting the first check.
            string player = "@" + Guid.NewGuid().ToString("N");
            using (AuthServer auth = new AuthServer(authConfig))
            {
                auth.Server.CallUntil($"OnCheck {player}", "OnCheck returned False False False False");
                // Each entry is an action, a name and the expected result. The command drops the
                // text after the last space, so "grant KITS.EDIT True" sends "/perm @id grant
                // KITS.EDIT". In order: kits.other is not registered (False), and a repeated grant
                // or revoke returns False. KITS.EDIT is later revoked as kits.edit, so names match
                // regardless of case. The end state is kits.use and vip held, kits.edit and mod
                // not.
                string[] changes = { "grant kits.other False", "grant kits.use True", "grant KITS.EDIT True", "grant kits.use False", "revoke kits.edit True", "revoke kits.edit False", "join vip True", "join mod True", "leave mod True", "leave mod False" };
                foreach (string change in changes)
                {
                    auth.Server.Send($"/perm {player} {change.Substring(0, change.LastIndexOf(' '))}");
                }

                // The last change's reply shows all ten were handled, since the lines run in
                // order.
                auth.Server.WaitFor("/perm returned leave mod False");
                Assert.Equal(changes.Select(x => "/perm returned " + x), auth.Server.Output.Where(x => x.StartsWith("/perm")));
                auth.Server.CallUntil($"OnCheck {player}", "OnCheck returned True False True False");

                // The same answer after a restart shows the grants and groups were stored, not
                // only kept in memory. Without a given auth.toml, the default written uses the
                // file driver; a given one keeps its database driver.
                auth.Restart();
                auth.Server.CallUntil($"OnCheck {player}", "OnCheck returned True False True False");
                Assert.Contains(authConfig == null ? "Driver = \"file\"" : "Driver = \"database\"", File.ReadAllText(Path.Combine(auth.Root, "gardevik", "config", "auth.toml")));
            }
        }

        [MySqlFact]
        public void GrantsAndGroupsOutliveARestartOnMariaDb()
        {
            // Runs the same steps with a database driver whose connection string comes from
            // MySqlFactAttribute.
            GrantsAndGroupsFollowAndOutliveARestart($"Driver = \"database\"\n[Database]\nType = \"mysql\"\nConnectionString = \"{MySqlFactAttribute.ConnectionString}\"\n");
        }

        [Fact]
        public void DatabaseDriverThatCannotConnectReportsTheFailure()
        {
            // The database file lies in the system temp folder, outside the instance folder. The
            // test expects the auth load to fail, and the core logs that failure. It also expects
            // no file to be created at that path.
            string outside = Path.Combine(Path.GetTempPath(), $"auth-outside-{Guid.NewGuid():N}.db");
            using (AuthServer auth = new AuthServer($"Driver = \"database\"\n[Database]\nConnectionString = \"Data Source={outside}\"\n"))
            {
                auth.Server.WaitFor("Failed to load auth");
                Assert.False(File.Exists(outside));
            }
        }
    }
}
