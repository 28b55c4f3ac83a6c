/*
 * Tests the core's data file types against the one core started by CoreFixture, building every
 * path inside the core's config or data folder through Config and Data. Most tests save through
 * one instance and read back through a new one on the same path, so each check covers a real trip
 * through disk. Calls that return promises go through Settle, which hands back the resolved value
 * or rethrows the rejection. Being in the Core collection, these tests share the core and its
 * folders with the other classes there and never run in parallel with them.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using gardeVik.Configuration.Toml;
using gardeVik.Game.SCPSL;
using gardeVik.IO;
using ProtoBuf;
using Xunit;
using DataFormat = gardeVik.IO.DataFormat;

namespace gardeVik.Tests.Core
{
    /// <summary>
    /// Protobuf contract for the ProtoFile round trip and the TOML conversion; the numbers 1 and 2
    /// are the wire field numbers, so changing them changes how existing record.data files decode.
    /// </summary>
    [ProtoContract]
    public class Record
    {
        [ProtoMember(1)]
        public string Name { get; set; }

        [ProtoMember(2)]
        public int Score { get; set; }
    }

    [Collection("Core")]
    public class DataFileTests
    {
        private readonly CoreFixture _fixture;

        public DataFileTests(CoreFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// Names are given without an extension because each file type appends its own, as settings
        /// becomes settings.toml in the first test.
        /// </summary>
        private string Config(string name) => Path.Combine(_fixture.Core.ConfigDirectory, name);

        private string Data(string name) => Path.Combine(_fixture.Core.DataDirectory, name);

        /// <summary>
        /// Reads the outcome through Done callbacks, value for the result and error for the
        /// rejection; this relies on Done running them before it returns, since nothing here waits.
        /// </summary>
        private static T Settle<T>(IPromise<T> promise)
        {
            // Data files settle their promises at once
            T value = default;
            Exception error = null;
            promise.Done(x => value = x, x => error = x);
            // A rejection is rethrown so that Assert.ThrowsAny can see it as an ordinary
            // exception.
            return error == null ? value : throw error;
        }

        [Fact]
        public void TomlFileSavesAndLoadsThroughPromises()
        {
            Settings settings = new Settings { Name = "saved" };
            TomlFile<Settings> file = new TomlFile<Settings>(Config("settings"), settings);
            // SaveAsync resolves to the object it wrote and SaveFile to the file itself, which
            // Assert.Same checks by reference.
            Assert.Same(settings, Settle(file.SaveAsync()));
            Assert.Same(file, Settle(file.SaveFile()));
            Assert.True(File.Exists(Config("settings.toml")));

            // An instance built without an object reads from disk; LoadFile resolves to that same
            // instance, and its Object then holds the settings.
            TomlFile<Settings> again = new TomlFile<Settings>(Config("settings"));
            Assert.Same(again, Settle(again.LoadFile()));
            Assert.Equal("saved", again.Object.Name);
            Assert.Equal("saved", Settle(new TomlFile<Settings>(Config("settings")).LoadAsync()).Name);

            // Saving to a path outside the core's folders must be refused with an Access denied
            // message, and no .toml file may appear there.
            string outside = Path.Combine(_fixture.Root, "gardevik_other", "outside");
            Exception refused = Assert.ThrowsAny<Exception>(() => Settle(new TomlFile<Settings>(outside, settings).SaveAsync()));
            Assert.Contains("Access denied", refused.Message);
            Assert.False(File.Exists(outside + ".toml"));
        }

        [Fact]
        public void TomlSyncFileReadsAndWritesKeyPaths()
        {
            // A file that does not exist yet is empty, and a missing key path reads as null rather
            // than throwing.
            TomlSyncFile file = new TomlSyncFile(Data("sync"));
            Assert.Null(file["a", "b"]);
            Assert.Empty(file);

            // Writing through a key path builds what lies on the way: a, b makes table a holding
            // b, and the integer keys fill the array list at index 0 and 1.
            file["a", "b"] = "x";
            file["list", 0] = 1;
            file["list", 1] = 2;
            file["count"] = 3;
            Assert.Equal("x", file["a", "b"]);
            // Integers are read back as long, so the expected values are written 2L, 5L and 3L.
            Assert.Equal(2L, file["list", 1]);
            file.Save();

            TomlSyncFile again = new TomlSyncFile(Data("sync"));
            again.Load();
            // Keys are sorted before comparing because only the set of top-level keys a, count and
            // list is checked, not their order.
            Assert.Equal(new[] { "a", "count", "list" }, again.Select(x => x.Key).OrderBy(x => x));
            Assert.Equal("x", again["a", "b"]);
            again["list", 0] = 5;
            Assert.Equal(5L, again["list", 0]);
            Assert.Equal(3L, again["count"]);

            // Reading a missing key adds nothing to the file
            Assert.Null(again["missing", "deeper"]);
            // ToString gives the whole TOML text, so missing not appearing there shows the read
            // created no table.
            Assert.DoesNotContain("missing", again.ToString());

            // An index as the last key gives the item: a table or a row of an array of arrays
            again.FromString("rules = [{ id = 1 }, { id = 2 }]\nmatrix = [[1, 2], [3, 4]]\n");
            // rules, 1 gives the second inline table, whose id is 2; matrix, 1 gives the row [3,
            // 4], whose item at index 0 is 3.
            Assert.Equal(2L, Assert.IsType<TomlObject>(again["rules", 1]).Get("id"));
            Assert.Equal(3L, Assert.IsType<TomlObject>(again["matrix", 1]).Get(0));
        }

        [Fact]
        public void ProtoAndTextFilesSaveLoadAndConvert()
        {
            // ProtoFile appends .data to the path, which is why the later reads use record.data.
            ProtoFile<Record> proto = new ProtoFile<Record>(Data("record"), new Record { Name = "p", Score = 9 });
            proto.Save();
            ProtoFile<Record> loaded = new ProtoFile<Record>(Data("record"));
            loaded.Load();
            Assert.Equal(("p", 9), (loaded.Object.Name, loaded.Object.Score));
            // ToString of a protobuf file is the Base64 of its bytes, so the expected text is
            // built from the saved file itself.
            Assert.Equal(Convert.ToBase64String(File.ReadAllBytes(Data("record.data"))), loaded.ToString());
            // Without arguments the attachment gets the file name with its extension and the
            // binary content type.
            Common.Web.IMultipartFile attachment = loaded.ToAttachment();
            Assert.Equal(("record.data", "application/octet-stream"), (attachment.FileName, attachment.ContentType));

            TextFile text = new TextFile(Data("notes")) { Contents = "hello" };
            text.Save();
            TextFile readText = new TextFile(Data("notes"));
            readText.Load();
            Assert.Equal("hello", readText.ToString());
            // TextFile appends .txt; ToAttachment uses the content type it is given, and its data
            // is the contents as UTF-8 bytes.
            attachment = readText.ToAttachment("text/markdown");
            Assert.Equal(("notes.txt", "text/markdown", "hello"), (attachment.FileName, attachment.ContentType, Encoding.UTF8.GetString(attachment.Data)));

            // Convert gives a file of the other format on the same base path with the same object,
            // so saving writes record.toml holding Score = 9; converting a TomlFile to Proto gives
            // a ProtoFile.
            IDataFile<Record> toml = loaded.Convert(DataFormat.Toml);
            toml.Save();
            Assert.Contains("Score = 9", File.ReadAllText(Data("record.toml")));
            IDataFile<Record> back = new TomlFile<Record>(Data("record")).Convert(DataFormat.Proto);
            Assert.IsType<ProtoFile<Record>>(back);
        }

        [Fact]
        public void SaveInfoDescribesAnExistingSave()
        {
            // SaveName drops the .sav extension, and CreationTimeUnix is the UTC creation time in
            // whole seconds, cast to uint.
            string path = Data("world.sav");
            File.WriteAllText(path, "save");
            SaveInfo info = SaveInfo.Create(path);
            Assert.Equal("world", info.SaveName);
            Assert.Equal(File.GetCreationTime(path), info.CreationTime);
            Assert.Equal((uint)new DateTimeOffset(File.GetCreationTimeUtc(path)).ToUnixTimeSeconds(), info.CreationTimeUnix);
            // Create gives null for a save file that does not exist.
            Assert.Null(SaveInfo.Create(Data("none.sav")));
        }

        [Fact]
        public void ValheimConfigurationSavesAndLoadsAsToml()
        {
            ValheimConfiguration configuration = new ValheimConfiguration(Config("valheim"));
            configuration.Save();
            // The file's own state (Filename, IsLoaded, ...) is not written into it
            Assert.Equal(string.Empty, File.ReadAllText(Config("valheim.toml")).Trim());
            // Saving also records the written path in the core's ConfigChanges.
            Assert.Contains(Config("valheim.toml"), _fixture.Core.ConfigChanges);

            // Loading the empty file succeeds: IsLoaded is set and no exceptions are collected.
            ValheimConfiguration loaded = new ValheimConfiguration(Config("valheim"));
            loaded.Load();
            Assert.True(loaded.IsLoaded);
            Assert.False(loaded.HasExceptions);
        }
    }
}
