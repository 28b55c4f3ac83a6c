using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using gardeVik.Tests.Core;
using gardeVik.Utilities;
using Xunit;

namespace gardeVik.Tests.Compiler
{
    /// <summary>
    /// One stand-in server for the plugin file tests, started with their plugin files in its
    /// gardevik/plugins folder; each test works on plugins of its own
    /// </summary>
    public sealed class PluginServerFixture : IDisposable
    {
        public string Plugins { get; }

        public StandInServer Server { get; }

        public PluginServerFixture()
        {
            string root = Directory.CreateTempSubdirectory("gardevik-compiler-").FullName;
            Plugins = Path.Combine(root, "gardevik", "plugins");
            Directory.CreateDirectory(Plugins);
            Write("Start", "[Hook] string OnStart(string name) => \"started \" + name; [Command(\"begin\")] string Begin(string name) => \"begun \" + name;");
            Write("Edit", "[Hook] string OnEdit() => \"edit one\";");
            Write("Kept", "[Hook] string OnKept() => \"kept one\";");
            Write("Base", "public string Shout(string text) { Xunit.Assert.NotNull(text); return text.ToUpper(); }", "// Reference: xunit.assert");
            Write("Needs", "[Hook] string OnNeeds(string text) => Interface.gardeVik.Plugins.GetPlugins().OfType<Base>().Single().Shout(text);", "// Requires: Base");
            Write("Orphan", "[Hook] string OnOrphan() => \"orphan\";", "// Requires: Nowhere");
            Write("Unref", "[Hook] string OnUnref() => \"unref\";", "// Reference: NoSuchLibrary");
            Write("Gone", "[Hook] string OnGone() => \"here\";");
            Server = new StandInServer(root);
        }

        /// <summary>
        /// Writes a plugin file holding the class name with the members
        /// </summary>
        public void Write(string name, string members, string header = "")
        {
            File.WriteAllText(Path.Combine(Plugins, name + ".cs"),
                $"{header}\nusing System.Linq;\nnamespace gardeVik.Plugins\n{{\n    public class {name} : Plugin\n    {{\n        {members}\n    }}\n}}\n");
        }

        /// <summary>
        /// Sends the line every half second until a printed line contains the text
        /// </summary>
        public void CallUntil(string line, string text) => Server.CallUntil(line, text);

        public void Dispose()
        {
            Server.Quit();
            Server.Dispose();
            Directory.Delete(Path.GetDirectoryName(Path.GetDirectoryName(Plugins)), true);
        }
    }

    public class PluginFileTests : IClassFixture<PluginServerFixture>
    {
        private readonly PluginServerFixture _fixture;

        public PluginFileTests(PluginServerFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void PluginPresentAtStartIsLoadedAndHookAndCommandReachIt()
        {
            _fixture.CallUntil("OnStart bob", "OnStart returned started bob");
            _fixture.CallUntil("/begin bob", "/begin returned begun bob");
        }

        [Fact]
        public void EditedPluginIsRecompiledAndReloaded()
        {
            _fixture.CallUntil("OnEdit", "OnEdit returned edit one");
            _fixture.Write("Edit", "[Hook] string OnEdit() => \"edit two\";");
            _fixture.CallUntil("OnEdit", "OnEdit returned edit two");
        }

        [Fact]
        public void CompileErrorIsReportedAndLastGoodBuildStaysLoaded()
        {
            _fixture.Server.WaitFor("Loaded plugin Kept");
            _fixture.Write("Kept", "[Hook] string OnKept() => undefinedName;");
            _fixture.Server.WaitFor("Unable to compile Kept");
            _fixture.Server.WaitFor("Kept.cs(7,35): error CS0103: The name 'undefinedName' does not exist");
            _fixture.Server.WaitFor("Rolled back Kept.cs");
            _fixture.CallUntil("OnKept", "OnKept returned kept one");

            // The rolled-back build is the loaded one: removing the file unloads it
            File.Delete(Path.Combine(_fixture.Plugins, "Kept.cs"));
            _fixture.CallUntil("OnKept", "OnKept returned null");

            // A broken new plugin has no build to roll back to and is not loaded
            _fixture.Write("Fresh", "[Hook] string OnFresh() => \"fresh\" +;");
            _fixture.Server.WaitFor("No working build of Fresh.cs");
            _fixture.CallUntil("OnFresh", "OnFresh returned null");
            Assert.DoesNotContain(_fixture.Server.Output, x => x.Contains("Loaded plugin Fresh"));
        }

        [Fact]
        public void RequiredPluginLoadsFirstAndMissingRequirementOrAssemblyIsReported()
        {
            _fixture.CallUntil("OnNeeds bob", "OnNeeds returned BOB");
            string[] output = _fixture.Server.Output;
            Assert.True(Array.FindIndex(output, x => x.Contains("Loaded plugin Base")) < Array.FindIndex(output, x => x.Contains("Loaded plugin Needs")));

            // Reloading the required plugin reloads the plugin that requires it
            _fixture.Write("Base", "public string Shout(string text) => text.ToUpper() + \"?\";");
            _fixture.CallUntil("OnNeeds bob", "OnNeeds returned BOB?");

            _fixture.Server.WaitFor("Orphan is missing its required plugin Nowhere");
            _fixture.Server.WaitFor("NoSuchLibrary.dll: Could not find file");
            _fixture.CallUntil("OnOrphan", "OnOrphan returned null");
            _fixture.CallUntil("OnUnref", "OnUnref returned null");
            Assert.DoesNotContain(_fixture.Server.Output, x => x.Contains("Loaded plugin Orphan") || x.Contains("Loaded plugin Unref"));
        }

        [Fact]
        public void RemovedPluginIsUnloaded()
        {
            _fixture.CallUntil("OnGone", "OnGone returned here");
            File.Delete(Path.Combine(_fixture.Plugins, "Gone.cs"));
            _fixture.Server.WaitFor("Unloaded plugin Gone");
            _fixture.CallUntil("OnGone", "OnGone returned null");
        }
    }

    [Collection("Core")]
    public class PluginDirectoryTests
    {
        [Theory]
        [InlineData("sub", "A.cs", true)]
        [InlineData("sub", "sub/A.cs", true)]
        [InlineData("sub", "other/A.cs", false)]
        [InlineData("sub", "../A.cs", false)]
        [InlineData("*", "other/deep/A.cs", true)]
        public void PluginFilesAreTakenFromThePluginFolderAndTheFoldersNamedInTheConfiguration(string configured, string path, bool taken)
        {
            List<string> directories = Interface.gardeVik.Plugins.Configuration.Watchers.PluginDirectories;
            directories.Add(configured);
            try
            {
                Assert.Equal(taken, FileUtility.GetPluginDirectoryFilter()(Path.Combine(Interface.gardeVik.PluginDirectory, path)));
            }
            finally
            {
                directories.Remove(configured);
            }
        }
    }
}
