using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using gardeVik.Common.Database;
using gardeVik.Database;
using gardeVik.Logging;
using gardeVik.Tests.Core;
using Xunit;
using WatcherOptions = gardeVik.Configuration.gardeVikConfiguration.WatcherOptions;

namespace gardeVik.Tests.DatabaseClient
{
    /// <summary>
    /// The core database client as the start creates it, talking to the database service program
    /// </summary>
    [Collection("Core")]
    public class DatabaseClientTests
    {
        private readonly CoreFixture _fixture;

        public DatabaseClientTests(CoreFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// Waits for a promise and gives its value, or throws its rejection reason
        /// </summary>
        private static T Await<T>(IPromise<T> promise)
        {
            TaskCompletionSource<T> source = new TaskCompletionSource<T>();
            promise.Done(source.SetResult, source.SetException);
            return source.Task.WaitAsync(TimeSpan.FromSeconds(30)).GetAwaiter().GetResult();
        }

        [Fact]
        public void QueryResolvesWithRowsAndFailingQueryRejects()
        {
            gardeVik.Database.DatabaseClient database = _fixture.Core.Database;
            string file = Path.Combine(_fixture.Core.DataDirectory, "client.db");
            Await((IPromise<object>)database.Connect(new ConnectionInfo { Name = "client", Type = ConnectionType.SQLite, ConnectionString = $"Data Source={file}" }));
            Query Statement(string sql, QueryType type = QueryType.Execute) => new Query { Connection = "client", Sql = sql, QueryType = type };

            Await(database.Query<int>(Statement("CREATE TABLE options (ConfigWatchers INTEGER)")));
            Query insert = Statement("INSERT INTO options VALUES (@off), (@on)");
            insert.Parameters = new Dictionary<string, object> { ["off"] = 0, ["on"] = 1 };
            Assert.Equal(2, Await(database.Query<int>(insert)));

            // The row type lives in the core assembly, which the client pushed to the service
            Query select = Statement("SELECT ConfigWatchers FROM options ORDER BY ConfigWatchers", QueryType.Query);
            select.TypeName = typeof(WatcherOptions).FullName;
            IEnumerable<WatcherOptions> rows = Await(database.Query<IEnumerable<WatcherOptions>>(select));
            Assert.Equal(new[] { false, true }, rows.Select(row => row.ConfigWatchers));
            Assert.Equal(2L, Await(database.Query<long>(Statement("SELECT COUNT(*) FROM options", QueryType.ExecuteScalar))));

            DataException error = Assert.Throws<DataException>(() => Await(database.Query<int>(Statement("SELECT * FROM missing"))));
            Assert.Contains("no such table: missing", error.Message);
        }

        [Fact]
        public void PendingQueriesRejectWhenServiceStreamCloses()
        {
            // A program that is not there: dotnet ends at once and the client's stream closes
            gardeVik.Database.DatabaseClient database = new gardeVik.Database.DatabaseClient(Path.Combine(_fixture.Root, "missing.dll"), _fixture.Core.DataDirectory, _fixture.Core.LogDirectory, new ConsoleLogger());
            database.Start();
            try
            {
                DataException error = Assert.Throws<DataException>(() => Await(database.Query<int>(new Query { Connection = "client", Sql = "SELECT 1" })));
                // A query written after the process already ended is rejected as not running
                Assert.Contains(error.Message, new[] { "The database service stream closed", "The database service is not running" });
            }
            finally
            {
                database.Shutdown();
            }
        }
    }
}
