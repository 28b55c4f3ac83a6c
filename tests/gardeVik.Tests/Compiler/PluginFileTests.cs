/*
 * Tests how the server compiles, loads, reloads and unloads plugin source files, sharing one
 * StandInServer across the test class through PluginServerFixture. The fixture writes every plugin
 * before the server starts. It also writes a core config naming sub as an extra plugin folder to
 * read. This way, loading at start, load order by requirement and compile failures all happen at
 * once. Each test then edits, deletes or calls its own plugins and waits on the shared output.
 * Waits often start from an index taken just before a change, so older lines don't satisfy them.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using gardeVik.Tests.Core;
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
            // Because gardevik/gardevik.toml is written before start, the core loads it instead of
            // writing its defaults. It names sub, so Nested under plugins/sub loads while Skipped
            // under plugins/other does not.
            File.WriteAllText(Path.Combine(root, "gardevik", "gardevik.toml"), "[Watchers]\nPluginDirectories = [\"sub\"]\n");
            Write("Nested", "[Hook] string OnNested() => \"nested\";", folder: "sub");
            Write("Skipped", "[Hook] string OnSkipped() => \"skipped\";", folder: "other");
            Write("Start", "[Hook] string OnStart(string name) => \"started \" + name; [Command(\"begin\")] string Begin(string name) => \"begun \" + name;");
            Write("Edit", "[Hook] string OnEdit() => \"edit one\";");
            Write("Kept", "int _count; [Hook] string OnKept(string by) => \"kept \" + (_count += int.Parse(by));");
            // The Reference header lets Base compile against xunit.assert. Needs requires Base and
            // Tip requires Needs, so they must load as Base, Needs, Tip.
            Write("Base", "public static string Shout(string text) { Xunit.Assert.NotNull(text); return text.ToUpper(); }", "// Reference: xunit.assert");
            Write("Needs", "[Hook] string OnNeeds(string text) => Shout(text); public static string Shout(string text) => Base.Shout(text);", "// Requires: Base");
            Write("Tip", "[Hook] string OnTip(string text) => Needs.Shout(text) + \"!\";", "// Requires: Needs");
            // Ant, Bee and Cat require each other in a cycle. OnBee builds "b" + Cat.C, and C is
            // "c" + Ant.A, which gives "bca1".
            Write("Ant", "public static string A => \"a1\";", "// Requires: Bee");
            Write("Bee", "[Hook] string OnBee() => B; public static string B => \"b\" + Cat.C;", "// Requires: Cat");
            Write("Cat", "public static string C => \"c\" + Ant.A;", "// Requires: Ant");
            // Broken never compiles, so Leans, which requires it, has no working build either.
            // Orphan requires a plugin that does not exist, and Unref references a library that
            // cannot be found. Sleep's hook blocks the main thread for two seconds.
            Write("Broken", "public static string Text => undefinedName;");
            Write("Leans", "[Hook] string OnLeans() => Broken.Text;", "// Requires: Broken");
            Write("Sleep", "[Hook] void OnSleep() => System.Threading.Thread.Sleep(2000);");
            Write("Orphan", "[Hook] string OnOrphan() => \"orphan\";", "// Requires: Nowhere");
            Write("Unref", "[Hook] string OnUnref() => \"unref\";", "// Reference: NoSuchLibrary");
            Write("Gone", "[Hook] string OnGone() => \"here\";");
            Server = new StandInServer(root);
        }

        /// <summary>
        /// Writes a plugin file holding the class name with the members
        /// </summary>
        public void Write(string name, string members, string header = "", string folder = "")
        {
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(Plugins, folder)).FullName, name + ".cs"),
                $"{header}\nusing System.Linq;\nnamespace gardeVik.Plugins\n{{\n    public class {name} : Plugin\n    {{\n        {members}\n    }}\n}}\n");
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
            // Plugins is root/gardevik/plugins, so two GetDirectoryName steps give the temporary
            // root.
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
            _fixture.Server.CallUntil("OnStart bob", "OnStart returned started bob");
            _fixture.Server.CallUntil("/begin bob", "/begin returned begun bob");

            // Of the folders under the plugin folder, only those named in the configuration are read
            _fixture.Server.CallUntil("OnNested", "OnNested returned nested");
            Assert.DoesNotContain(_fixture.Server.Output, x => x.Contains("Loaded plugin Skipped"));
        }

        [Fact]
        public void EditedPluginIsRecompiledAndReloaded()
        {
            _fixture.Server.CallUntil("OnEdit", "OnEdit returned edit one");
            _fixture.Write("Edit", "[Hook] string OnEdit() => \"edit two\";");
            _fixture.Server.CallUntil("OnEdit", "OnEdit returned edit two");

            // A save handed on while the build of the one before waits to be loaded (the main
            // thread sleeps) is compiled and loaded too
            int start = _fixture.Server.Output.Length;
            _fixture.Write("Edit", "[Hook] string OnEdit() => \"edit three\";");
            // Waiting for "Compiling" after start ties the wait to the third save. The OnSleep
            // line then keeps the main thread busy for two seconds. The 300 ms pause lets it begin
            // before the fourth save, and it is the fourth version that must end up loaded.
            _fixture.Server.WaitFor("Compiling Edit.cs", from: start);
            _fixture.Server.Send("OnSleep");
            Thread.Sleep(300);
            _fixture.Write("Edit", "[Hook] string OnEdit() => \"edit four\";");
            _fixture.Server.CallUntil("OnEdit", "OnEdit returned edit four");
        }

        [Fact]
        public void CompileErrorIsReportedAndLastGoodBuildStaysLoaded()
        {
            // OnKept adds its argument to _count: 0 and then 3, so the instance holds 3 when the
            // broken edit arrives.
            _fixture.Server.CallUntil("OnKept 0", "OnKept returned kept 0");
            _fixture.Server.Send("OnKept 3");
            _fixture.Server.WaitFor("OnKept returned kept 3");
            int start = _fixture.Server.Output.Length;
            _fixture.Write("Kept", "[Hook] string OnKept() => undefinedName;");
            _fixture.Server.WaitFor("Unable to compile Kept");
            _fixture.Server.WaitFor("Kept.cs(7,35): error CS0103: The name 'undefinedName' does not exist");
            _fixture.Server.WaitFor("Rolled back Kept.cs");

            // The kept instance keeps its count and runs its hook method once a call
            _fixture.Server.WaitFor("Loaded plugin Kept", from: start);
            _fixture.Server.Send("OnKept 1");
            // With the count kept at 3, one call with 1 gives "kept 4", whereas a newly made
            // instance would answer "kept 1". WaitFor returns the matching line for the check.
            Assert.EndsWith("kept 4", _fixture.Server.WaitFor("OnKept returned kept", from: start));

            // The rolled-back build is the loaded one: removing the file unloads it
            start = _fixture.Server.Output.Length;
            File.Delete(Path.Combine(_fixture.Plugins, "Kept.cs"));
            _fixture.Server.WaitFor("Unloaded plugin Kept", from: start);
            _fixture.Server.Send("OnKept 1");
            // With no plugin subscribed, the hook returns null, which the server prints as "null".
            _fixture.Server.WaitFor("OnKept returned null", from: start);

            // A broken new plugin has no build to roll back to and is not loaded
            _fixture.Write("Fresh", "[Hook] string OnFresh() => \"fresh\" +;");
            _fixture.Server.WaitFor("No working build of Fresh.cs");
            _fixture.Server.CallUntil("OnFresh", "OnFresh returned null");
            Assert.DoesNotContain(_fixture.Server.Output, x => x.Contains("Loaded plugin Fresh"));
        }

        [Fact]
        public void RequiredPluginLoadsFirstAndMissingRequirementOrAssemblyIsReported()
        {
            // A chain of requirements loads in its order, at start and after an edit
            _fixture.Server.CallUntil("OnTip bob", "OnTip returned BOB!");
            // Starting at 0, this checks the load lines written at start-up.
            AssertLoadedInOrder(0, "Base", "Needs", "Tip");

            // Reloading the required plugin reloads the plugins that require it
            int start = _fixture.Server.Output.Length;
            // The edited Base adds "?". Needs and Tip only show it if they were reloaded after
            // Base, giving "BOB?!" for OnTip and "BOB?" for OnNeeds.
            _fixture.Write("Base", "public static string Shout(string text) => text.ToUpper() + \"?\";");
            _fixture.Server.CallUntil("OnTip bob", "OnTip returned BOB?!");
            _fixture.Server.CallUntil("OnNeeds bob", "OnNeeds returned BOB?");
            AssertLoadedInOrder(start, "Base", "Needs", "Tip");

            // A cycle of requirements reloads whole when one of it is edited
            _fixture.Server.CallUntil("OnBee", "OnBee returned bca1");
            _fixture.Write("Ant", "public static string A => \"a2\";", "// Requires: Bee");
            // "bca2" shows that Bee, which reaches Ant only through Cat, was reloaded although
            // only Ant's file changed.
            _fixture.Server.CallUntil("OnBee", "OnBee returned bca2");

            // Editing a plugin whose required plugin never compiled compiles that one again too
            _fixture.Server.WaitFor("No working build of Leans.cs");
            start = _fixture.Server.Output.Length;
            _fixture.Write("Leans", "[Hook] string OnLeans() => Broken.Text + \"!\";", "// Requires: Broken");
            _fixture.Server.WaitFor("No working build of Broken.cs", from: start);

            // Orphan and Unref are reported and never loaded, so calls to their hooks find no
            // subscriber.
            _fixture.Server.WaitFor("Orphan is missing its required plugin Nowhere");
            _fixture.Server.WaitFor("NoSuchLibrary.dll: Could not find file");
            _fixture.Server.CallUntil("OnOrphan", "OnOrphan returned null");
            _fixture.Server.CallUntil("OnUnref", "OnUnref returned null");
            Assert.DoesNotContain(_fixture.Server.Output, x => x.Contains("Loaded plugin Orphan") || x.Contains("Loaded plugin Unref"));
        }

        private void AssertLoadedInOrder(int start, params string[] names)
        {
            string[] output = _fixture.Server.Output;
            // For each name, finds the first "Loaded plugin" line at or after start. Indices 4, 9,
            // 12 pass, while a -1 (not found) or 4, 12, 9 (out of order) fails. The output since
            // start becomes the failure message.
            int[] lines = names.Select(name => Array.FindIndex(output, start, x => x.Contains("Loaded plugin " + name))).ToArray();
            Assert.True(lines.Min() >= 0 && lines.SequenceEqual(lines.Order()), string.Join("\n", output.Skip(start)));
        }

        [Fact]
        public void RemovedPluginIsUnloaded()
        {
            _fixture.Server.CallUntil("OnGone", "OnGone returned here");
            // The server notices the deletion and unloads Gone, after which the hook has no
            // subscriber and returns null.
            File.Delete(Path.Combine(_fixture.Plugins, "Gone.cs"));
            _fixture.Server.WaitFor("Unloaded plugin Gone");
            _fixture.Server.CallUntil("OnGone", "OnGone returned null");
        }
    }
}
