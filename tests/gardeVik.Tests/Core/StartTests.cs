/*
 * Checks a full start of the game server process in an empty folder, and then the tick of the
 * shared core from CoreFixture. The first part drops a plugin source file into the running server,
 * calls its hook through console input until the answer is printed, and deletes the file to see
 * the plugin unload and its timer stop. The second part queues a timer and a dispatched action on
 * the shared core and runs them by calling Interface.Tick directly.
 */
using System.IO;
using System.Linq;
using gardeVik.Libraries;
using Xunit;

namespace gardeVik.Tests.Core
{
    [Collection("Core")]
    public class StartTests
    {
        private readonly CoreFixture _fixture;

        public StartTests(CoreFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// The plugin starts a repeating timer owned by itself that logs probe tick every 0.2
        /// seconds; its hook saves valheim.toml and a protobuf file, then returns the value read
        /// back from that file.
        /// </summary>
        private const string ProbeSource = @"// Reference: gardeVik.Game.SCPSL
using System.IO;
using System.Linq;
using System.Threading;
using gardeVik.Game.SCPSL;
using gardeVik.IO;
using ProtoBuf;
namespace gardeVik.Plugins
{
    [ProtoContract]
    public class Score
    {
        [ProtoMember(1)]
        public int Value { get; set; }
    }

    public class Probe : Plugin
    {
        public Probe() => Interface.gardeVik.Libraries.Get<gardeVik.Libraries.Timer>().Repeat(0.2f, 0, () => Interface.gardeVik.RootLogger.Info(""probe tick""), this);

        [Hook]
        private string OnProbe()
        {
            new ValheimConfiguration(Path.Combine(Interface.gardeVik.ConfigDirectory, ""valheim"")).Save();
            string path = Path.Combine(Interface.gardeVik.DataDirectory, ""score"");
            new ProtoFile<Score>(path, new Score { Value = 7 }).Save();
            ProtoFile<Score> read = new ProtoFile<Score>(path);
            read.Load();
            return ""score "" + read.Object.Value;
        }
    }
}
";

        [Fact]
        public void StandInServerStartsInEmptyFolderTicksAndQuits()
        {
            string root = Directory.CreateTempSubdirectory("gardevik-start-").FullName;
            try
            {
                using (StandInServer server = new StandInServer(root))
                {
                    // Start-up is awaited first because the folders and gardevik.toml are checked
                    // as results of it.
                    server.WaitFor("gardeVik started");
                    foreach (string folder in new[] { "config", "data", "lang", "plugins", "logs" })
                    {
                        Assert.True(Directory.Exists(Path.Combine(root, "gardevik", folder)), folder);
                    }

                    string config = File.ReadAllText(Path.Combine(root, "gardevik", "gardevik.toml"));
                    Assert.Contains("ConfigWatchers = true", config);

                    // A plugin file uses protobuf contracts and the game extension; its timer
                    // stops when its file is deleted
                    string probe = Path.Combine(root, "gardevik", "plugins", "Probe.cs");
                    File.WriteAllText(probe, ProbeSource);
                    // The hook name is resent every half second because the plugin only answers
                    // once the server has compiled and loaded the new file; the printed line
                    // carries the hook's return value.
                    server.CallUntil("OnProbe", "OnProbe returned score 7");
                    Assert.True(File.Exists(Path.Combine(root, "gardevik", "config", "valheim.toml")));
                    server.WaitFor("probe tick");
                    File.Delete(probe);
                    server.WaitFor("Unloaded plugin Probe");
                    // Ticks are counted after unload and again a second later; at 0.2 seconds a
                    // live timer would add about five, so equal counts show it stopped with its
                    // plugin.
                    int ticks = server.Output.Count(x => x.Contains("probe tick"));
                    System.Threading.Thread.Sleep(1000);
                    Assert.Equal(ticks, server.Output.Count(x => x.Contains("probe tick")));
                    // Quit must give exit code 0, followed by the shut down line in the output.
                    Assert.Equal(0, server.Quit());
                    Assert.Contains(server.Output, x => x.Contains("gardeVik shut down"));
                }
            }
            finally
            {
                // The server folder is removed even when an assertion above fails.
                Directory.Delete(root, true);
            }

            // The tick runs due timers and dispatched actions; an action returning false runs again
            int timerRuns = 0, dispatched = 0;
            // Interval 0 with 2 runs makes the timer due on every tick, so three ticks run it
            // twice and no more.
            _fixture.Core.Libraries.Get<Timer>(null).Repeat(0, 2, () => timerRuns++, null);
            // The action returns false on its first run (dispatched becomes 1) and true on its
            // second, so it is kept once for the next tick; the third tick finds nothing, leaving
            // both counts at 2.
            _fixture.Core.Dispatcher.Dispatch(() => ++dispatched == 2);
            for (int i = 0; i < 3; i++)
            {
                Interface.Tick();
            }

            Assert.Equal(2, timerRuns);
            Assert.Equal(2, dispatched);
        }
    }
}
