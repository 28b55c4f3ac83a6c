using System.IO;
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

        [Fact]
        public void StandInServerStartsInEmptyFolderTicksAndQuits()
        {
            string root = Directory.CreateTempSubdirectory("gardevik-start-").FullName;
            try
            {
                using (StandInServer server = new StandInServer(root))
                {
                    server.WaitFor("gardeVik started");
                    foreach (string folder in new[] { "config", "data", "lang", "plugins", "logs" })
                    {
                        Assert.True(Directory.Exists(Path.Combine(root, "gardevik", folder)), folder);
                    }

                    string config = File.ReadAllText(Path.Combine(root, "gardevik", "gardevik.toml"));
                    Assert.Contains("ConfigWatchers = true", config);
                    Assert.Equal(0, server.Quit());
                    Assert.Contains(server.Output, x => x.Contains("gardeVik shut down"));
                }
            }
            finally
            {
                Directory.Delete(root, true);
            }

            // The tick runs due timers and dispatched actions; an action returning false runs again
            int timerRuns = 0, dispatched = 0;
            _fixture.Core.Libraries.Get<Timer>(null).Repeat(0, 2, () => timerRuns++, null);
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
