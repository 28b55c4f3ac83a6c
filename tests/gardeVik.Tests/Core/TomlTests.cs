/*
 * Sends plain objects through TomlConvert to check how their members map to TOML and back.
 * Settings holds one member of most kinds: text, numbers, an enum, a nested object, lists, a
 * dictionary, a table array, a set, a date, a renamed key, a nullable value and values with
 * defaults. Sample sets each to a non-default value and AssertSample checks them after a read.
 * Routes, with its aggregate dictionary of IRoute, checks how top-level tables turn into typed
 * entries picked through an alias on a key.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using gardeVik.Configuration.Toml;
using Xunit;

namespace gardeVik.Tests.Core
{
    public enum Mode
    {
        Off,
        Fast
    }

    /// <summary>
    /// Rate is a field next to the property Host, so fields are mapped too; the second mirror reads
    /// back its Rate of 2.
    /// </summary>
    public class Endpoint
    {
        public string Host { get; set; }

        public double Rate;
    }

    /// <summary>
    /// The Name comment must show up in the output as a # line.
    /// </summary>
    [TomlComment("Server settings")]
    public class Settings
    {
        [TomlProperty(Comment = "The server's name")]
        public string Name { get; set; } = "default";

        /// <summary>
        /// Port is left out of the written text when it equals its DefaultValue.
        /// </summary>
        [DefaultValue(7777)]
        public int Port { get; set; } = 7777;

        /// <summary>
        /// Enum values are written as lowercase strings, so Fast becomes "fast".
        /// </summary>
        public Mode Mode { get; set; }

        public Endpoint Main { get; set; } = new Endpoint();

        public List<int> Numbers { get; set; } = new List<int>();

        public Dictionary<string, int> Limits { get; set; } = new Dictionary<string, int>();

        /// <summary>
        /// TomlTableArray writes the list as [[Mirrors]] tables instead of an inline array.
        /// </summary>
        [TomlTableArray]
        public List<Endpoint> Mirrors { get; set; } = new List<Endpoint>();

        public DateTime Since { get; set; }

        public HashSet<string> Tags { get; set; } = new HashSet<string>();

        /// <summary>
        /// The key in the file is Slots, not MaxSlots.
        /// </summary>
        [TomlProperty("Slots"), DefaultValue(10)]
        public int MaxSlots { get; set; } = 10;

        public byte Level { get; set; }

        public int? Limit { get; set; }
    }

    /// <summary>
    /// The alias on Kind picks the concrete type from a table's Kind value plus the suffix: Static
    /// gives StaticRoute, and Missing gives MissingRoute, a type that does not exist.
    /// </summary>
    public interface IRoute
    {
        [TomlTypeAlias("Route")]
        [TomlProperty("Kind")]
        string Kind { get; }
    }

    public class StaticRoute : IRoute
    {
        public string Kind { get; set; }

        public string Folder { get; set; }
    }

    public class Routes
    {
        public string Title { get; set; }

        /// <summary>
        /// TomlAggregate spreads the dictionary over top-level tables named by their keys, so
        /// [docs] becomes Entries["docs"] and no Entries key is written.
        /// </summary>
        [TomlAggregate]
        public Dictionary<string, IRoute> Entries { get; set; } = new Dictionary<string, IRoute> { ["web"] = new StaticRoute { Kind = "Static" } };
    }

    [Collection("Core")]
    public class TomlTests
    {
        private static Settings Sample()
        {
            return new Settings
            {
                Name = "alpha",
                Mode = Mode.Fast,
                Main = new Endpoint { Host = "localhost", Rate = 1.5 },
                Numbers = new List<int> { 1, 2, 3 },
                Limits = new Dictionary<string, int> { ["players"] = 20 },
                Mirrors = new List<Endpoint> { new Endpoint { Host = "a" }, new Endpoint { Host = "b", Rate = 2 } },
                Since = new DateTime(2024, 5, 6, 7, 8, 9),
                Tags = new HashSet<string> { "x", "y" },
                MaxSlots = 5,
                Level = 3,
                Limit = 4
            };
        }

        private static void AssertSample(Settings settings)
        {
            Assert.Equal(("alpha", 7777, Mode.Fast), (settings.Name, settings.Port, settings.Mode));
            Assert.Equal(("localhost", 1.5), (settings.Main.Host, settings.Main.Rate));
            Assert.Equal(new[] { 1, 2, 3 }, settings.Numbers);
            Assert.Equal(20, settings.Limits["players"]);
            Assert.Equal(new[] { "a", "b" }, settings.Mirrors.Select(x => x.Host));
            Assert.Equal(2, settings.Mirrors[1].Rate);
            Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9), settings.Since);
            Assert.Equal(new[] { "x", "y" }, settings.Tags.OrderBy(x => x));
            Assert.Equal((5, (byte)3, (int?)4), (settings.MaxSlots, settings.Level, settings.Limit));
        }

        [Fact]
        public void ConvertWritesAndReadsBackObjects()
        {
            // The text must hold the Name comment, the enum as a lowercase string, Main as its own
            // table and Mirrors as a table array, without Port.
            string toml = TomlConvert.SerializeObject(Sample());
            Assert.Contains("# The server's name", toml);
            Assert.DoesNotContain("Port", toml);
            Assert.Contains("Mode = \"fast\"", toml);
            Assert.Contains("[Main]", toml);
            Assert.Contains("[[Mirrors]]", toml);

            AssertSample(TomlConvert.DeserializeObject<Settings>(toml, out IEnumerable<Exception> exceptions));
            Assert.Empty(exceptions);

            // Populating an object that holds Port 1 ends with 7777, so a key missing from the
            // text takes its default instead of keeping the old value.
            Settings existing = new Settings { Port = 1 };
            TomlConvert.PopulateObject(toml, existing, out exceptions);
            AssertSample(existing);
            Assert.Empty(exceptions);

            // Errors come back in the list: a syntax error keeps what was read before it, a
            // mapping error stops at the member that cannot take the value
            Settings broken = TomlConvert.DeserializeObject<Settings>("Name = \"beta\"\nPort = = 3\n", out exceptions);
            // Name, read before the bad line, is kept, and the parser's syntax error is the only
            // exception reported.
            Assert.Equal("beta", broken.Name);
            Assert.IsType<Tommy.TomlSyntaxException>(Assert.Single(exceptions));
            // A string for the int Port gives a single ArgumentException.
            TomlConvert.DeserializeObject<Settings>("Port = \"many\"", out exceptions);
            Assert.IsType<ArgumentException>(Assert.Single(exceptions));
        }

        [Fact]
        public void AggregateTablesBecomeTypedEntriesByAlias()
        {
            string toml = "Title = \"site\"\n[docs]\nKind = \"Static\"\nFolder = \"www\"\n";
            Routes routes = TomlConvert.DeserializeObject<Routes>(toml, out IEnumerable<Exception> exceptions);
            Assert.Empty(exceptions);
            Assert.Equal("www", Assert.IsType<StaticRoute>(routes.Entries["docs"]).Folder);
            // Every read replaces the defaults, not only the first one of the type
            Assert.Equal(new[] { "docs" }, routes.Entries.Keys);
            Assert.Equal(new[] { "docs" }, TomlConvert.DeserializeObject<Routes>(toml).Entries.Keys);

            string written = TomlConvert.SerializeObject(routes);
            Assert.Contains("[docs]", written);
            Assert.DoesNotContain("Entries", written);

            // The alias gives MissingRoute, which no type matches, and the error names that type.
            TomlConvert.DeserializeObject<Routes>("[api]\nKind = \"Missing\"\n", out exceptions);
            Assert.Contains("Missing type: MissingRoute", Assert.Single(exceptions).Message);
        }
    }
}
