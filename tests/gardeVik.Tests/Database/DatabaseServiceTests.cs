/*
 * Drives the database service as its own process through ServiceProcess, sending typed messages
 * and checking the replies. Each test starts a new process, so no state carries over between
 * tests; within a test, connections are opened under a name that later queries, transactions and
 * commits refer to. The assembly holding Row and Parent is sent first whenever a query asks for
 * rows by TypeName. Relation tests build Parent objects from split joined rows, and the last test
 * checks that bad requests get Error replies and leave the service able to answer.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using gardeVik.Common;
using gardeVik.Common.Database;
using Xunit;

namespace gardeVik.Tests.Database
{
    /// <summary>
    /// A row type pushed to the service in this test assembly
    /// </summary>
    public class Row
    {
        /// <summary>
        /// The key column; ChildrenById uses it as the dictionary key, giving 20 and 21 for p1.
        /// </summary>
        [PrimaryKey]
        public long Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// A row type with related rows
    /// </summary>
    public class Parent
    {
        [PrimaryKey]
        public long Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Relation members are filled from pieces of a split row; a query's Mapping names which
        /// one each piece after the parent goes to, in column order.
        /// </summary>
        [OneToMany]
        public List<Row> Children { get; set; }
        [OneToMany]
        public Dictionary<long, Row> ChildrenById { get; set; }
        [OneToOne]
        public Row Owner { get; set; }
        /// <summary>
        /// An array relation is answered with an Error, as the last test expects.
        /// </summary>
        [OneToMany]
        public Row[] ChildArray { get; set; }
    }

    public class DatabaseServiceTests
    {
        /// <summary>
        /// Parameters fill the @ names in the SQL, and TypeName is the full name of the type rows
        /// are built as, null for queries that return counts or scalars.
        /// </summary>
        private static Query Sql(string connection, QueryType type, string sql, object parameters = null, string typeName = null)
        {
            return new Query { Connection = connection, QueryType = type, Sql = sql, Parameters = parameters, TypeName = typeName };
        }

        private static Dictionary<string, object> Args(string name, object value)
        {
            return new Dictionary<string, object> { [name] = value };
        }

        /// <summary>
        /// Runs once ending with an Exit message and once by closing the service's input; either
        /// way the process must exit and log the matching reason.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void PingsVersionUntilAnsweredAndEndsOnExitOrEndOfInput(bool exit)
        {
            using ServiceProcess service = new ServiceProcess(answerFrom: 2);
            // After at least two pings the count must hold still over 1.5 seconds, so pinging
            // stops once answered while the process stays up.
            Assert.True(SpinWait.SpinUntil(() => service.Pings >= 2, 30000));
            Thread.Sleep(2500);
            int pings = service.Pings;
            Thread.Sleep(1500);
            Assert.Equal(pings, service.Pings);
            Assert.False(service.Process.HasExited);

            if (exit)
            {
                service.Push(MessageType.Exit);
            }
            else
            {
                service.CloseInput();
            }
            Assert.True(service.Process.WaitForExit(10000));
            // The service log file is named by the UTC day in dd-MM-yyyy form.
            string log = File.ReadAllText(Path.Combine(service.LogPath, $"database_{DateTime.UtcNow:dd-MM-yyyy}.txt"));
            Assert.Contains(exit ? "Exit received." : "Connection closed.", log);
        }

        /// <summary>
        /// Connect gives the connection state in ExtraData and Status gives it in Data; after
        /// Disconnect the same name reads as Closed.
        /// </summary>
        private static void AssertConnectStatusDisconnect(ServiceProcess service, ConnectionInfo info)
        {
            Message connected = service.Send(MessageType.Connect, info);
            Assert.Equal(MessageType.Connect, connected.Type);
            Assert.Equal(ConnectionState.Open, connected.ExtraData);
            Assert.Equal(ConnectionState.Open, service.Send(MessageType.Status, info.Name).Data);
            Assert.Equal(MessageType.Disconnect, service.Send(MessageType.Disconnect, info.Name).Type);
            Assert.Equal(ConnectionState.Closed, service.Send(MessageType.Status, info.Name).Data);
        }

        [Fact]
        public void ConnectsToSqliteFilesUnderTheDataPathOnly()
        {
            using ServiceProcess service = new ServiceProcess();
            AssertConnectStatusDisconnect(service, service.Sqlite("db", true));

            // The sibling folder's path begins with the whole data path text, so only a check on
            // the folder itself, not on a text prefix, refuses it; the reply must be an Error with
            // state Closed and no database file may be created.
            ConnectionInfo outside = service.Sqlite("outside", true);
            string sibling = Directory.CreateDirectory($"{service.DataPath}-other").FullName;
            outside.ConnectionString = $"Data Source={sibling}/test.db";
            Message refused = service.Send(MessageType.Connect, outside);
            Assert.Equal(MessageType.Error, refused.Type);
            Assert.Equal(ConnectionState.Closed, refused.ExtraData);
            Assert.False(File.Exists($"{sibling}/test.db"));
        }

        [MySqlFact]
        public void ConnectsToMariaDb()
        {
            using ServiceProcess service = new ServiceProcess();
            AssertConnectStatusDisconnect(service, ServiceProcess.MySql("db", true));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void RunsQueriesReturningRowsOfAPushedType(bool asBytes)
        {
            using ServiceProcess service = new ServiceProcess();
            // The assembly goes either as a file path or as its raw bytes, and both must make Row
            // available.
            string path = typeof(Row).Assembly.Location;
            Assert.Equal(MessageType.Assembly, service.Send(MessageType.Assembly, asBytes ? File.ReadAllBytes(path) : path).Type);
            service.Connect(service.Sqlite("db", false));
            // Id is INTEGER PRIMARY KEY, so SQLite numbers the three inserts 1, 2 and 3.
            service.Result(Sql("db", QueryType.Execute, "CREATE TABLE row (Id INTEGER PRIMARY KEY, Name TEXT)"));
            foreach (string name in new[] { "a", "b", "c" })
            {
                // Execute answers with the affected row count, 1 per insert.
                Assert.Equal(1, service.Result(Sql("db", QueryType.Execute, "INSERT INTO row (Name) VALUES (@name)", Args("name", name))));
            }
            // ExecuteScalar gives SQLite's count as a long: b and c differ from a, giving 2L.
            Assert.Equal(2L, service.Result(Sql("db", QueryType.ExecuteScalar, "SELECT COUNT(*) FROM row WHERE Name <> @name", Args("name", "a"))));

            string row = typeof(Row).FullName;
            // Query gives all rows as Row objects; QueryFirstOrDefault takes the first with Id
            // above 1, which is b, and QuerySingleOrDefault gives c with Id 3, or null when
            // nothing matches.
            IEnumerable<object> rows = Assert.IsAssignableFrom<IEnumerable<object>>(service.Result(Sql("db", QueryType.Query, "SELECT * FROM row ORDER BY Id", null, row)));
            Assert.Equal(new[] { "a", "b", "c" }, rows.Cast<Row>().Select(r => r.Name));
            Row first = Assert.IsType<Row>(service.Result(Sql("db", QueryType.QueryFirstOrDefault, "SELECT * FROM row WHERE Id > @id ORDER BY Id", Args("id", 1), row)));
            Assert.Equal("b", first.Name);
            Row single = Assert.IsType<Row>(service.Result(Sql("db", QueryType.QuerySingleOrDefault, "SELECT * FROM row WHERE Name = @name", Args("name", "c"), row)));
            Assert.Equal(3, single.Id);
            Assert.Null(service.Result(Sql("db", QueryType.QuerySingleOrDefault, "SELECT * FROM row WHERE Name = @name", Args("name", "z"), row)));
        }

        [Fact]
        public void FillsRelatedRowsOnceParentPerKey()
        {
            using ServiceProcess service = new ServiceProcess();
            service.Send(MessageType.Assembly, typeof(Parent).Assembly.Location);
            service.Connect(service.Sqlite("db", true));
            // p1 and p3 share owner 10 and p2 has owner 11; p1 has children 20 and 21, p2 has 22
            // and p3 none.
            service.Result(Sql("db", QueryType.Execute,
                "CREATE TABLE parent (Id INTEGER, Name TEXT, OwnerId INTEGER); CREATE TABLE row (Id INTEGER, ParentId INTEGER, Name TEXT);" +
                "INSERT INTO parent VALUES (1, 'p1', 10), (2, 'p2', 11), (3, 'p3', 10); INSERT INTO row VALUES (10, NULL, 'o1'), (11, NULL, 'o2'), (20, 1, 'c1'), (21, 1, 'c2'), (22, 2, 'c3');"));

            Query query = Sql("db", QueryType.Query,
                "SELECT p.Id, p.Name, c.Id, c.Name, o.Id, o.Name FROM parent p LEFT JOIN row c ON c.ParentId = p.Id JOIN row o ON o.Id = p.OwnerId ORDER BY p.Id, c.Id",
                null, typeof(Parent).FullName);
            // SplitOn Id cuts each row before every later Id column, giving parent, child and
            // owner pieces; the two pieces after the parent go to Children and Owner in that
            // order.
            query.Mapping = new[] { nameof(Parent.Children), nameof(Parent.Owner) };
            query.SplitOn = "Id";
            List<Parent> parents = Assert.IsAssignableFrom<IEnumerable<object>>(service.Result(query)).Cast<Parent>().ToList();

            // The left join gives p1 two rows, one per child, which are merged into one parent, so
            // three parents come back in key order.
            Assert.Equal(new[] { "p1", "p2", "p3" }, parents.Select(p => p.Name));
            Assert.Equal(new[] { "c1", "c2" }, parents[0].Children.Select(c => c.Name));
            Assert.Equal(new[] { "c3" }, parents[1].Children.Select(c => c.Name));
            // p3's all-null child columns give an empty list rather than a null child.
            Assert.Empty(parents[2].Children);
            Assert.Equal(new[] { "o1", "o2", "o1" }, parents.Select(p => p.Owner.Name));

            // Only the first mapping changes, so the same pieces fill the dictionary keyed by
            // child Id instead.
            query.Mapping[0] = nameof(Parent.ChildrenById);
            parents = Assert.IsAssignableFrom<IEnumerable<object>>(service.Result(query)).Cast<Parent>().ToList();
            Assert.Equal(new[] { 20L, 21L }, parents[0].ChildrenById.Keys);
            Assert.Empty(parents[2].ChildrenById);

            // A join across both relations repeats each child row: each child is added once
            query.Sql = "SELECT p.Id, p.Name, c.Id, c.Name, d.Id, d.Name FROM parent p LEFT JOIN row c ON c.ParentId = p.Id LEFT JOIN row d ON d.ParentId = p.Id ORDER BY p.Id, c.Id, d.Id";
            query.Mapping = new[] { nameof(Parent.Children), nameof(Parent.ChildrenById) };
            // p1 now comes in 2 x 2 rows with each child twice in both column sets, yet each
            // collection still holds c1 and c2 once.
            parents = Assert.IsAssignableFrom<IEnumerable<object>>(service.Result(query)).Cast<Parent>().ToList();
            Assert.Equal(new[] { "c1", "c2" }, parents[0].Children.Select(c => c.Name));
            Assert.Equal(new[] { 20L, 21L }, parents[0].ChildrenById.Keys);
        }

        /// <summary>
        /// The reader connection sees the table created through main, so both reach the same data;
        /// it must count 0 rows while the inserts sit in transaction tx, and 2 once tx is committed
        /// on main.
        /// </summary>
        private static void AssertKeptOnlyAfterCommit(ServiceProcess service, ConnectionInfo main, ConnectionInfo reader)
        {
            service.Connect(main);
            service.Connect(reader);
            service.Result(Sql(main.Name, QueryType.Execute, "DROP TABLE IF EXISTS service_tx; CREATE TABLE service_tx (Id INTEGER)"));
            foreach (int id in new[] { 1, 2 })
            {
                Query insert = Sql(main.Name, QueryType.Execute, "INSERT INTO service_tx VALUES (@id)", Args("id", id));
                insert.Transaction = "tx";
                service.Result(insert);
            }
            Query count = Sql(reader.Name, QueryType.ExecuteScalar, "SELECT COUNT(*) FROM service_tx");
            Assert.Equal(0L, service.Result(count));
            // Commit takes the transaction name and the connection it was opened on.
            Assert.Equal(MessageType.Commit, service.Send(MessageType.Commit, "tx", main.Name).Type);
            Assert.Equal(2L, service.Result(count));
        }

        [Fact]
        public void KeepsTransactionStatementsOnlyAfterCommit()
        {
            using ServiceProcess service = new ServiceProcess();
            foreach (bool persistent in new[] { true, false })
            {
                // Both runs share one process and its databases, which is why the helper drops the
                // table before creating it.
                AssertKeptOnlyAfterCommit(service, service.Sqlite("main", persistent), service.Sqlite("reader", false));
            }
        }

        [MySqlFact]
        public void KeepsMariaDbTransactionStatementsOnlyAfterCommit()
        {
            using ServiceProcess service = new ServiceProcess();
            foreach (bool persistent in new[] { true, false })
            {
                AssertKeptOnlyAfterCommit(service, ServiceProcess.MySql("main", persistent), ServiceProcess.MySql("reader", false));
            }
        }

        [Fact]
        public void AnswersFaultsWithErrorAndGoesOn()
        {
            using ServiceProcess service = new ServiceProcess();
            service.Send(MessageType.Assembly, typeof(Parent).Assembly.Location);
            service.Connect(service.Sqlite("db", true));
            Query arrayRelation = Sql("db", QueryType.Query, "SELECT 1 AS Id, 2 AS Id", null, typeof(Parent).FullName);
            arrayRelation.Mapping = new[] { nameof(Parent.ChildArray) };
            (MessageType, object)[] faults =
            {
                (MessageType.Connect, new ConnectionInfo { Name = "bad", Type = ConnectionType.MySQL, ConnectionString = "not a connection string" }),
                (MessageType.Query, arrayRelation),
                (MessageType.Query, Sql("unknown", QueryType.ExecuteScalar, "SELECT 1")),
                (MessageType.Query, Sql("db", QueryType.Execute, "SELEKT nothing")),
                (MessageType.Query, Sql("db", QueryType.Query, "SELECT 1")),
                (MessageType.Query, Sql("db", QueryType.Query, "SELECT 1", null, "gardeVik.Tests.Database.NoSuchRow")),
                (MessageType.Assembly, new byte[] { 1, 2, 3 }),
            };
            // The cases are a MySQL connection string that cannot be parsed, an array relation, an
            // unknown connection name, invalid SQL, a row query with no TypeName, a TypeName with
            // no such type, and three bytes that are not an assembly.
            foreach ((MessageType type, object data) in faults)
            {
                Assert.Equal(MessageType.Error, service.Send(type, data).Type);
            }
            // The service must still answer a plain query on the same connection after all the
            // errors.
            Assert.Equal(1L, service.Result(Sql("db", QueryType.ExecuteScalar, "SELECT 1")));
        }
    }
}
