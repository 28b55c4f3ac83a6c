using System;
using System.IO;
using gardeVik;
using Xunit;

namespace gardeVik.Tests.Core
{
    /// <summary>
    /// Starts the static core once in a temp server folder for every test in the "Core" collection
    /// </summary>
    public sealed class CoreFixture : IDisposable
    {
        public string Root { get; } = Directory.CreateTempSubdirectory("gardevik-core-").FullName;

        public gardeVikCore Core => Interface.gardeVik;

        public CoreFixture()
        {
            Interface.Initialize(Root, true);
        }

        public void Dispose()
        {
            Interface.Shutdown();
            Directory.Delete(Root, true);
        }
    }

    /// <summary>
    /// Tests sharing the core; they do not run in parallel with each other
    /// </summary>
    [CollectionDefinition("Core", DisableParallelization = true)]
    public class CoreCollection : ICollectionFixture<CoreFixture>
    {
    }
}
