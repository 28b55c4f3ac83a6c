using System;
using System.Collections.Generic;
using System.Linq;
using gardeVik.Common;
using gardeVik.Common.Database;
using gardeVik.Data;
using gardeVik.Database;

namespace gardeVik.Auth.Managers
{
    /// <summary>
    /// A row of an auth table: a user's permission, or a group's user
    /// </summary>
    public class AuthRow
    {
        /// <summary>
        /// Gets or sets the user's id
        /// </summary>
        public string UserId { get; set; }

        /// <summary>
        /// Gets or sets the permission granted to the user
        /// </summary>
        public string Permission { get; set; }

        /// <summary>
        /// Gets or sets the group the user is in
        /// </summary>
        public string GroupName { get; set; }
    }

    /// <summary>
    /// Keeps users and groups in tables of the database that the auth configuration names, through
    /// the core database client
    /// </summary>
    internal class DatabaseAuthManager : BaseAuthProvider, IAuthManager
    {
        /// <summary>
        /// An auth table: its key column, value column and how a row gives them
        /// </summary>
        private sealed class Table
        {
            internal string Name, Key, Value;
            internal Func<AuthRow, string> RowKey, RowValue;
        }

        private static readonly Dictionary<AuthData, Table> Tables = new Dictionary<AuthData, Table>
        {
            [AuthData.Users] = new Table { Name = "gardevik_user_permissions", Key = "UserId", Value = "Permission", RowKey = row => row.UserId, RowValue = row => row.Permission },
            [AuthData.Groups] = new Table { Name = "gardevik_group_users", Key = "GroupName", Value = "UserId", RowKey = row => row.GroupName, RowValue = row => row.UserId }
        };

        private readonly Dictionary<AuthData, Dictionary<string, HashSet<string>>> _data = Tables.Keys.ToDictionary(x => x, x => new Dictionary<string, HashSet<string>>());

        public IDictionary<string, HashSet<string>> Users => _data[AuthData.Users];

        public IDictionary<string, HashSet<string>> Groups => _data[AuthData.Groups];

        /// <summary>Initializes a new instance of the DatabaseAuthManager class.</summary>
        public DatabaseAuthManager(Provider auth, ILogger logger) : base(auth, logger)
        {
        }

        /// <summary>
        /// Connects through the database service and creates the tables if missing; the promise
        /// settles on the main thread
        /// </summary>
        internal static IPromise CreateTables(DatabaseClient database, IChainDispatcher dispatcher, ConnectionInfo connection)
        {
            IPromise<int[]> created = database.Connect(connection).Then(() => Promise.All(Tables.Values.Select(table =>
                database.Query<int>(Statement(QueryType.Execute, $"CREATE TABLE IF NOT EXISTS {table.Name} ({table.Key} VARCHAR(64) NOT NULL, {table.Value} VARCHAR(191) NOT NULL, PRIMARY KEY ({table.Key}, {table.Value}))")))));
            return OnMainThread(dispatcher, created, null);
        }

        /// <summary>
        /// Reads the tables of the kinds of data; their rows fill the data on the main thread
        /// </summary>
        public IPromise Load(AuthData data)
        {
            AuthData[] kinds = Tables.Keys.Where(x => (data & x) != 0).ToArray();
            IPromise<List<AuthRow>>[] reads = kinds.Select(kind =>
            {
                Query query = Statement(QueryType.Query, $"SELECT {Tables[kind].Key}, {Tables[kind].Value} FROM {Tables[kind].Name}");
                query.TypeName = typeof(AuthRow).FullName;
                return Interface.gardeVik.Database.Query<List<AuthRow>>(query);
            }).ToArray();
            return OnMainThread(Interface.gardeVik.Dispatcher, Promise.All(reads), results =>
            {
                for (int i = 0; i < kinds.Length; i++)
                {
                    Dictionary<string, HashSet<string>> values = _data[kinds[i]];
                    values.Clear();
                    foreach (AuthRow row in results[i])
                    {
                        string key = Tables[kinds[i]].RowKey(row);
                        if (!values.TryGetValue(key, out HashSet<string> set))
                        {
                            values[key] = set = new HashSet<string>();
                        }

                        set.Add(Tables[kinds[i]].RowValue(row));
                    }
                }
            });
        }

        /// <summary>
        /// Inserts the added row or deletes the removed one
        /// </summary>
        public IPromise Save(AuthData data, string key, string value, bool added)
        {
            Table table = Tables[data];
            Query query = Statement(QueryType.Execute, added
                ? $"INSERT INTO {table.Name} ({table.Key}, {table.Value}) VALUES (@key, @value)"
                : $"DELETE FROM {table.Name} WHERE {table.Key} = @key AND {table.Value} = @value");
            query.Parameters = new Dictionary<string, object> { ["key"] = key, ["value"] = value };
            return Interface.gardeVik.Database.Query<int>(query);
        }

        private static Query Statement(QueryType type, string sql)
        {
            return new Query { Connection = Configuration.Auth.ConnectionName, QueryType = type, Sql = sql };
        }

        /// <summary>
        /// Settles on the main thread once the source fulfils and then has run, or rejects
        /// </summary>
        private static IPromise OnMainThread<T>(IChainDispatcher dispatcher, IPromise<T> source, Action<T> then)
        {
            ISettleablePromise settled = Promise.Create();
            source.Done(value => dispatcher.Dispatch(() =>
            {
                try
                {
                    then?.Invoke(value);
                }
                catch (Exception ex)
                {
                    settled.ReportRejected(ex);
                    return true;
                }

                settled.ReportFulfilled();
                return true;
            }), ex => dispatcher.Dispatch(() =>
            {
                settled.ReportRejected(ex);
                return true;
            }));
            return settled;
        }
    }
}
