/*
 * Runs a database broker over the process's standard input and output. Listen wraps stdin/stdout
 * in an ObjectStreamClient and waits for a Version handshake. OnMessage then routes each incoming
 * Message to a handler, and the handler's reply is pushed back on the same stream. All handlers
 * share three dictionaries keyed by name: connection settings, open connections and named
 * transactions. A client must send Connect with a ConnectionInfo before Query, Disconnect or
 * Commit can find that name; a Query that names a transaction begins it, and a later Commit ends
 * it. Results and failures are both returned as Messages carrying the request Id.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Dapper;
using MySql.Data.MySqlClient;
using gardeVik.Common;
using gardeVik.Common.Database;
using gardeVik.Common.Serialization;

namespace gardeVik.Database
{
    /// <summary>
    /// Server to run as database connection manager
    /// </summary>
    public class DatabaseService
    {
        /// <summary>
        /// Keeps the Listen loop alive while it waits for the handshake. It is recomputed on each
        /// pass; once the client is ready it is set false, because _ready alone then keeps the loop
        /// going.
        /// </summary>
        private bool _shouldRun = true;

        /// <summary>
        /// Connection settings by ConnectionInfo.Name. They are kept after a connection closes so
        /// Query and Commit can reopen it, and a later Connect with the same name replaces the
        /// entry.
        /// </summary>
        private readonly Dictionary<string, ConnectionInfo> connectionInfos = new Dictionary<string, ConnectionInfo>();
        /// <summary>
        /// Live connection objects by the same name. A non-persistent connection stays here while
        /// closed, so the private Connect reopens that same object next time.
        /// </summary>
        private readonly Dictionary<string, IDbConnection> connections = new Dictionary<string, IDbConnection>();
        /// <summary>
        /// Open transactions by client-chosen transaction name. Each is created by the first Query
        /// that names it and removed by Commit.
        /// </summary>
        private readonly Dictionary<string, IDbTransaction> transactions = new Dictionary<string, IDbTransaction>();

        /// <summary>
        /// Set when the client answers with a Version message. It is never cleared, so after that
        /// only _exitReceived ends Listen.
        /// </summary>
        private bool _ready;
        private bool _exitReceived;
        /// <summary>
        /// Type lookups by name that were found among loaded assemblies; TypeBinder lookups are not
        /// stored here.
        /// </summary>
        private readonly Dictionary<string, Type> cachedGenerics = new Dictionary<string, Type>();

        private Logger _logger;

        public readonly string LogPath;
        /// <summary>
        /// Root directory that SQLite database files must lie within; see CheckPath.
        /// </summary>
        private readonly string DataPath;

        public DatabaseService(string logPath = null, string dataPath = null)
        {
            LogPath = logPath;
            // Without a data path, SQLite files are confined to the process's current directory.
            DataPath = dataPath ?? Environment.CurrentDirectory;
        }

        /// <summary>
        /// Returns the logfile name, format:(database_dd-MM-yyyy.txt)
        /// </summary>
        private string GetLogFileName()
        {
            // Listen calls this once, so the date is fixed in UTC when Listen starts and a
            // long-running service keeps appending to that one file.
            return $"database_{DateTime.UtcNow:dd-MM-yyyy}.txt";
        }
        
        /// <summary>
        /// Synchonously listens for client messages
        /// </summary>
        public void Listen()
        {
            try
            {
                TextWriter logWriter = null;
                // Without a log path _logger stays null, and every _logger?.Log call is skipped.
                if (!string.IsNullOrEmpty(LogPath))
                {
                    if (!Directory.Exists(LogPath))
                    {
                        Directory.CreateDirectory(LogPath);
                    }

                    StreamWriter stream = File.AppendText(Path.Combine(LogPath, GetLogFileName()));
                    // AutoFlush writes each line through at once. The synchronized wrapper
                    // serializes writes coming from the message and error handlers.
                    stream.AutoFlush = true;
                    logWriter = TextWriter.Synchronized(stream);
                    // Each log line is prefixed with this assembly's version.
                    _logger = new Logger(logWriter, Assembly.GetExecutingAssembly().GetName().Version.ToString());
                }

                // Input is on stdin
                Stream stdin = Console.OpenStandardInput();

                // Output is on stdout
                Stream stdout = Console.OpenStandardOutput();

                // Setup ObjectStreamClient for current process
                ObjectStreamClient<Message> objectStreamClient = new ObjectStreamClient<Message>(stdin, stdout, null);

                // Setup connection message received event handler
                objectStreamClient.Message += OnMessage;

                // Setup error event handler
                objectStreamClient.Error += OnError;

                // Let the magic happen
                objectStreamClient.Start();

                // Counts unanswered handshake passes; one Version request is sent per second until
                // the client replies.
                int attempts = 0;

                while (!_exitReceived && (_shouldRun || _ready))
                {
                    // With no reply, attempts runs 0 to 29 and keeps _shouldRun true. On the 31st
                    // pass 30 < 30 is false, so after that pass's request and sleep the loop
                    // exits, about 31 seconds in. Once _ready is true, _shouldRun is forced false
                    // and the loop runs on _ready until Exit or a closed stream sets
                    // _exitReceived.
                    _shouldRun = _ready ? false : attempts++ < 30;

                    // Did client receive any responses?
                    if (!_ready)
                    {
                        // Push version request
                        objectStreamClient.PushMessage(new Message { Type = MessageType.Version } );
                    }
                    // The sleep also paces the ready loop, so an exit is noticed within about a
                    // second.
                    Thread.Sleep(1000);
                }

                Logger.Test("Server stopped");

                // Reached after Exit, a closed stream or a handshake timeout.
                objectStreamClient.Stop();
            }
            catch (Exception ex)
            {
                // Setup failures, such as creating the log directory or file, go to OnError
                // instead of escaping Listen.
                OnError(ex);
            }
        }

        /// <summary>
        /// Called when the object server received an item
        /// </summary>
        /// <param name="objectStream"></param>
        /// <param name="message"></param>
        public void OnMessage(ObjectStreamConnection<Message, Message> objectStream, Message message)
        {
            // null message means connection closed
            if (message == null)
            {
                _logger?.Log("Connection closed.");
                Logger.Test("Connection closed.");
                // Ends the Listen loop on its next check.
                _exitReceived = true;
                return;
            }

            _logger?.Log($"Got Message: {message.Type}: {message.Id}");
            Logger.Test($"Got Message: {message.Type}: {message.Id}");

            // Every request except Exit and Version goes through Handle, which sends the handler's
            // reply; unknown types get no reply.
            switch (message.Type)
            {
                case MessageType.Connect:
                    Handle(Connect, objectStream, message);
                    break;

                case MessageType.Disconnect:
                    Handle(Disconnect, objectStream, message);
                    break;

                case MessageType.Query:
                    Handle(Query, objectStream, message);
                    break;

                case MessageType.Assembly:
                    Handle(AssemblyPush, objectStream, message);
                    break;

                case MessageType.Status:
                    Handle(Status, objectStream, message);
                    break;

                case MessageType.Commit:
                    Handle(Commit, objectStream, message);
                    break;

                case MessageType.Exit:
                    _logger?.Log("Exit received.");
                    // Closes and disposes every live connection whose settings are known; the
                    // dictionaries themselves are left as they are.
                    Disconnect(connections);
                    _exitReceived = true;
                    break;

                case MessageType.Version:
                    // This is the client's reply to the Version requests Listen pushes, and it
                    // completes the handshake.
                    _ready = true;
                    break;
            }
        }

        /// <summary>
        /// Runs one handler and pushes its reply on the stream the request came from; a null reply
        /// sends nothing.
        /// </summary>
        private void Handle(Func<ObjectStreamConnection<Message, Message>, Message, Message> callback, ObjectStreamConnection<Message, Message> objectStream, Message message)
        {
            Logger.Test($"Handling Message: {message.Type}: {message.Id}");
            Message response = callback(objectStream, message);
            if (response != null)
            {
                Logger.Test($"Sending Message: {response.Type}: {response.Id}");
                objectStream.PushMessage(response);
            }
        }

        /// <summary>
        /// Reports the live state of a named connection. A name that was never connected is
        /// reported as Closed in a normal Status reply, not as an error.
        /// </summary>
        public Message Status(ObjectStreamConnection<Message, Message> objectStream, Message message)
        {
            if (!(message.Data is string connectionName))
            {
                return new Message
                {
                    Id = message.Id,
                    Data = "Connection info does not contain a valid connection name",
                    ExtraData = ConnectionState.Closed,
                    Type = MessageType.Error
                };
            }

            if (connections.TryGetValue(connectionName, out IDbConnection connection))
            {
                return new Message
                {
                    Id = message.Id,
                    Data = connection.State,
                    Type = MessageType.Status
                };
            }

            return new Message
            {
                Id = message.Id,
                Data = ConnectionState.Closed,
                Type = MessageType.Status
            };
        }

        /// <summary>
        /// Loads an assembly sent by the client, either from raw bytes in Data or from a file path
        /// string. It then registers the assembly with AssemblyRegister together with that source.
        /// </summary>
        public Message AssemblyPush(ObjectStreamConnection<Message, Message> objectStream, Message message)
        {
            Assembly asm = null;

            try
            {
                if (message.Data is byte[] rawAssembly)
                {
                    asm = Assembly.Load(rawAssembly);
                    AssemblyRegister.Loaded(asm, rawAssembly);
                }
                else if (message.Data is string referencedAssembly)
                {
                    asm = Assembly.LoadFrom(referencedAssembly);
                    AssemblyRegister.Loaded(asm, referencedAssembly);
                }
            }
            catch (Exception ex)
            {
                return new Message
                {
                    Id = message.Id,
                    Data = ex.Message,
                    Type = MessageType.Error
                };
            }

            // asm stays null when Data is neither bytes nor a string, which falls through to the
            // invalid-data reply.
            if (asm != null)
            {
                try
                {
                    return new Message
                    {
                        Id = message.Id,
                        Data = $"Assembly {asm.FullName} added",
                        Type = MessageType.Assembly
                    };
                }
                catch (Exception ex)
                {
                    return new Message
                    {
                        Id = message.Id,
                        Data = ex.Message,
                        Type = MessageType.Error
                    };
                }
            }

            return new Message
            {
                Id = message.Id,
                Data = "Assembly data is invalid",
                Type = MessageType.Error
            };
        }

        /// <summary>
        /// Registers or replaces connection settings and opens a fresh connection for them. The
        /// reply carries the outcome text and the resulting ConnectionState.
        /// </summary>
        public Message Connect(ObjectStreamConnection<Message, Message> objectStream, Message message)
        {
            if (!(message.Data is ConnectionInfo connectionInfo))
            {
                return new Message
                {
                    Id = message.Id,
                    Data = "Connection info does not contain valid connection",
                    ExtraData = ConnectionState.Closed,
                    Type = MessageType.Error
                };
            }

            // Settings are upserted by name, so a reconnect with changed settings replaces the old
            // ones.
            if (!connectionInfos.ContainsKey(connectionInfo.Name))
            {
                connectionInfos.Add(connectionInfo.Name, connectionInfo);
            }
            else
            {
                connectionInfos[connectionInfo.Name] = connectionInfo;
            }

            // An existing connection is closed, disposed and dropped first. The private Connect
            // below then builds a new one from the new settings instead of reusing the old object.
            if (connections.TryGetValue(connectionInfo.Name, out IDbConnection connection))
            {
                Disconnect(connectionInfo, connection);
                connections.Remove(connectionInfo.Name);
            }

            // On a creation failure connection is null; the Disconnect overload below returns
            // early for null.
            ConnectionState connectionState = Connect(connectionInfo, out connection, out string connectionMessage);
            // A non-persistent connection is only test-opened here. It is closed but not disposed
            // and stays in connections, so Query and Commit can reopen it on demand.
            if (!connectionInfo.Persistent)
            {
                Disconnect(connectionInfo, connection, false);
            }

            // The reply Type is Connect only for an Open state; ExtraData carries the state either
            // way.
            return new Message
            {
                Id = message.Id,
                Data = connectionMessage,
                ExtraData = connectionState,
                Type = connectionState == ConnectionState.Open ? MessageType.Connect : MessageType.Error
            };
        }

        /// <summary>
        /// Closes, disposes and removes a named connection. Its settings stay in connectionInfos,
        /// so a later Query can still reconnect by that name with a new object.
        /// </summary>
        public Message Disconnect(ObjectStreamConnection<Message, Message> objectStream, Message message)
        {
            if (!(message.Data is string connectionName))
            {
                return new Message
                {
                    Id = message.Id,
                    Data = "Connection info does not contain a valid connection name",
                    ExtraData = ConnectionState.Closed,
                    Type = MessageType.Error
                };
            }

            if (!connectionInfos.TryGetValue(connectionName, out ConnectionInfo info))
            {
                return new Message
                {
                    Id = message.Id,
                    Data = "Connection info not found",
                    Type = MessageType.Error
                };
            }

            // A name with settings but no live connection still gets a success reply.
            if (connections.TryGetValue(connectionName, out IDbConnection connection))
            {
                Disconnect(info, connection);
                connections.Remove(connectionName);
            }

            return new Message
            {
                Id = message.Id,
                Data = $"Connection to {connectionName} closed",
                ExtraData = ConnectionState.Closed,
                Type = MessageType.Disconnect
            };
        }

        /// <summary>
        /// Shared open step for Connect, Query and Commit. It reuses the cached connection for
        /// info.Name or creates and caches one, then opens it if needed. The returned state is the
        /// connection's actual state, and message explains the outcome.
        /// </summary>
        private ConnectionState Connect(ConnectionInfo info, out IDbConnection connection, out string message)
        {
            if (!connections.TryGetValue(info.Name, out connection))
            {
                try
                {
                    // A creation error, such as a malformed connection string, leaves connection
                    // null with nothing cached.
                    connection = CreateConnection(info);
                }
                catch (Exception ex)
                {
                    message = $"Connection to {info.Name} failed with error: {ex.Message}";
                    return ConnectionState.Closed;
                }

                // CreateConnection returns null for a SQLite file outside DataPath or for an
                // unsupported type, so a null is never cached.
                if (connection != null)
                {
                    connections.Add(info.Name, connection);
                }
                else
                {
                    message = $"Connection to {info.Name} failed due to security constraints";
                    return ConnectionState.Closed;
                }
            }

            // An already open connection is reused as is. This is how a transaction started by
            // Query is still usable at Commit.
            if (connection.State == ConnectionState.Open)
            {
                message = $"Connection to {info.Name} already connected";
                return connection.State;
            }
            try
            {
                connection.Open();
                if (connection.State == ConnectionState.Open)
                {
                    message = $"Connection to {info.Name} succeeded";
                    return connection.State;
                }
            }
            catch (Exception ex)
            {
                // A failed Open keeps the connection cached, so the next call retries Open on the
                // same object.
                message = $"Connection to {info.Name} failed with error: {ex.Message}{Environment.NewLine}{ex.StackTrace}";
                return connection.State;
            }

            // Open returned without error, but the state is still not Open.
            message = $"Connection to {info.Name} failed";
            return connection.State;
        }

        /// <summary>
        /// Closes a connection if it is open and by default disposes it. Callers that keep the
        /// object cached for reopening pass dispose false. A null connection is ignored.
        /// </summary>
        private void Disconnect(ConnectionInfo info, IDbConnection connection, bool dispose = true)
        {
            if (connection == null)
            {
                return;
            }

            if (connection.State == ConnectionState.Open)
            {
                connection.Close();
            }

            if (dispose)
            {
                connection.Dispose();
            }

            if (info.Type == ConnectionType.SQLite)
            {
                // Empties every System.Data.SQLite connection pool, not only this connection's, so
                // pooled handles don't keep database files open after Close.
                SQLiteConnection.ClearAllPools();
            }
        }

        /// <summary>
        /// Used on Exit, which passes the field this parameter hides; connections whose name has no
        /// stored settings are skipped.
        /// </summary>
        private void Disconnect(IDictionary<string, IDbConnection> connections)
        {
            foreach (KeyValuePair<string, IDbConnection> connection in connections)
            {
                if (connectionInfos.TryGetValue(connection.Key, out ConnectionInfo info))
                {
                    Disconnect(info, connection.Value);
                }
            }
        }

        /// <summary>
        /// Runs one SQL command from a Query payload on a named connection and returns Dapper's
        /// result in a Result message. Type information decides how rows are materialized: a
        /// TypeName yields one type and its ObjectModel, and each Mapping name adds a related type
        /// for multi-mapping.
        /// </summary>
        public Message Query(ObjectStreamConnection<Message, Message> objectStream, Message message)
        {
            if (!(message.Data is Query queryData) || string.IsNullOrEmpty(queryData.Sql))
            {
                return new Message
                {
                    Id = message.Id,
                    Data = "Data does not contain a valid query",
                    Type = MessageType.Error
                };
            }

            // The connection must have been registered by Connect first.
            if (!connectionInfos.TryGetValue(queryData.Connection, out ConnectionInfo connectionInfo))
            {
                return new Message
                {
                    Id = message.Id,
                    Data = "Connection info not found",
                    Type = MessageType.Error
                };
            }

            // This reopens a non-persistent connection that Connect or an earlier Query closed.
            ConnectionState state = Connect(connectionInfo, out IDbConnection connection, out string connectionMessage);
            if (state != ConnectionState.Open)
            {
                return new Message
                {
                    Id = message.Id,
                    Data = connectionMessage,
                    ExtraData = state,
                    Type = MessageType.Error
                };
            }

            List<Type> types = null;
            ObjectModel model = null;

            if (queryData.TypeName != null)
            {
                // Try resolving a type and model from the type name
                Type type = GetGeneric(queryData.TypeName, queryData.Plugin);
                // An unresolvable TypeName stops the query instead of falling back to untyped
                // execution.
                if (type != null)
                {
                    if (types == null)
                    {
                        types = new List<Type>();
                    }
                    model = ModelResolver.Resolve(type);
                    types.Add(type);
                }
                else
                {
                    return new Message
                    {
                        Id = message.Id,
                        Data = $"Type initialization failed: {queryData.TypeName}",
                        Type = MessageType.Error
                    };
                }
            }

            // Mapping is read only when a TypeName produced a model; otherwise it is ignored.
            // Example: a TypeName resolving to an order type with Mapping ["Customer", "Lines"]
            // gives types [order type, Customer relation's DataType, Lines relation's DataType],
            // three types for one multi-map query.
            if (queryData.Mapping != null && queryData.Mapping.Length > 0 && model != null)
            {
                // Try resolving other types from the mapping
                foreach (string name in queryData.Mapping)
                {
                    TypeVariable variable = model.GetRelation(name);
                    if (variable != null)
                    {
                        if (types == null)
                        {
                            types = new List<Type>();
                        }
                        types.Add(variable.DataType);
                    }
                    else
                    {
                        return new Message
                        {
                            Id = message.Id,
                            Data = $"Relationship mapping failed: {name}",
                            Type = MessageType.Error
                        };
                    }
                }
            }

            // Execute and ExecuteScalar need no types. Every other query type is refused without
            // them, which also ensures types is non-null in the Query cases below.
            if (types == null || (types != null && types.Count == 0))
            {
                if (queryData.QueryType != QueryType.Execute && queryData.QueryType != QueryType.ExecuteScalar)
                {
                    return new Message
                    {
                        Id = message.Id,
                        Data = "Cannot perform query without type information",
                        Type = MessageType.Error
                    };
                }
            }

            IDbTransaction transaction = null;
            // The first query naming a transaction begins it on this connection and stores it;
            // later queries with the same name reuse the stored transaction.
            if (!string.IsNullOrEmpty(queryData.Transaction) && !transactions.TryGetValue(queryData.Transaction, out transaction))
            {
                transaction = connection.BeginTransaction();
                transactions.Add(queryData.Transaction, transaction);
            }
            
            object result = null;

            try
            {
                Logger.Test($"Query ({queryData.QueryType}) \"{queryData.Sql}\"");
                switch (queryData.QueryType)
                {
                    case QueryType.Execute:
                        // Execute returns the affected row count, and ExecuteScalar returns the
                        // first column of the first row.
                        result = connection.Execute(queryData.Sql, queryData.Parameters, transaction, queryData.Timeout, queryData.CommandType);
                        break;
                    case QueryType.ExecuteScalar:
                        result = connection.ExecuteScalar(queryData.Sql, queryData.Parameters, transaction, queryData.Timeout, queryData.CommandType);
                        break;
                    case QueryType.Query:
                        // With one type, Dapper's Type-based Query maps each row to that type.
                        // Buffered decides whether rows are read into a list before returning.
                        if (types.Count == 1)
                        {
                            result = connection.Query(types[0], queryData.Sql, queryData.Parameters, transaction, queryData.Buffered, queryData.Timeout, queryData.CommandType);
                        }
                        else if (types.Count > 1)
                        {
                            // Reset runs before any rows are mapped, since the callback below goes
                            // through this same Mapper for every row.
                            model.Mapper.Reset();
                            // Dapper splits each row at the SplitOn columns into one object per
                            // type, in types order, and the callback combines them using the
                            // Mapping names. Distinct then drops results that compare equal (by
                            // reference unless the type overrides Equals), so a parent returned
                            // again for later joined rows appears once.
                            result = connection.Query<object>(queryData.Sql, types.ToArray(), objects => model.Map(objects, queryData.Mapping), queryData.Parameters, transaction, queryData.Buffered, queryData.SplitOn, queryData.Timeout, queryData.CommandType).Distinct().ToList();
                        }
                        break;
                    case QueryType.QueryFirstOrDefault:
                        if (types.Count > 0)
                        {
                            // Only the first type is used here; mapped relation types are ignored.
                            result = connection.QueryFirstOrDefault(types[0], queryData.Sql, queryData.Parameters, transaction, queryData.Timeout, queryData.CommandType);
                        }
                        break;
                    case QueryType.QuerySingleOrDefault:
                        if (types.Count > 0)
                        {
                            // Dapper's single-or-default throws when more than one row comes back,
                            // which surfaces as an error reply.
                            result = connection.QuerySingleOrDefault(types[0], queryData.Sql, queryData.Parameters, transaction, queryData.Timeout, queryData.CommandType);
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // The error reply carries the message, source and stack trace back to the client.
                _logger?.Log($"Error: {ex.Message}({ex.Source}){Environment.NewLine}{ex.StackTrace}");
                Logger.Test($"Error: {ex.Message}({ex.Source}){Environment.NewLine}{ex.StackTrace}");
                return new Message
                {
                    Id = message.Id,
                    Data = $"{ex.Message}({ex.Source})\n{ex.StackTrace}",
                    Type = MessageType.Error
                };
            }
            finally
            {
                // An open transaction keeps its connection until Commit closes it
                if (!connectionInfo.Persistent && transaction == null)
                {
                    // This finally also runs after the error reply, so a non-persistent connection
                    // is closed (not disposed) whether or not the query failed.
                    Disconnect(connectionInfo, connection, false);
                }
            }
            Logger.Test(result?.GetType().Name);
            // Data may be null, for example for a QueryFirstOrDefault with no rows or a QueryType
            // the switch does not handle.
            return new Message
            {
                Id = message.Id,
                Data = result,
                Type = MessageType.Result
            };
        }

        /// <summary>
        /// Commits a named transaction that earlier Query calls started. Data holds the transaction
        /// name and ExtraData the connection name. The transaction is removed and disposed whether
        /// the commit succeeds or fails.
        /// </summary>
        public Message Commit(ObjectStreamConnection<Message, Message> objectStream, Message message)
        {
            if (!(message.Data is string name) || !(message.ExtraData is string connectionName))
            {
                return new Message
                {
                    Id = message.Id,
                    Data = "Transaction name is not valid",
                    Type = MessageType.Error
                };
            }

            if (!connectionInfos.TryGetValue(connectionName, out ConnectionInfo connectionInfo))
            {
                return new Message
                {
                    Id = message.Id,
                    Data = "Connection info not found",
                    Type = MessageType.Error
                };
            }
            // A non-persistent connection was left open by Query while its transaction was
            // pending, so this normally reports it already connected.
            ConnectionState state = Connect(connectionInfo, out IDbConnection connection, out string connectionMessage);
            if (state != ConnectionState.Open)
            {
                return new Message
                {
                    Id = message.Id,
                    Data = connectionMessage,
                    Type = MessageType.Error
                };
            }

            if (string.IsNullOrEmpty(name) || !transactions.TryGetValue(name, out IDbTransaction transaction))
            {
                return new Message
                {
                    Id = message.Id,
                    Data = "Transaction not found",
                    Type = MessageType.Error
                };
            }
            
            try
            {
                transaction.Commit();
            }
            catch (Exception ex)
            {
                try
                {
                    // A failed commit is rolled back and answered with TransactionFail. A failing
                    // rollback adds its own reason to the reply text.
                    transaction.Rollback();
                    return new Message
                    {
                        Id = message.Id,
                        Data = $"Transaction failed with reason: {ex.Message}{Environment.NewLine}{ex.StackTrace}",
                        Type = MessageType.TransactionFail
                    };
                }
                catch (Exception tex)
                {
                    return new Message
                    {
                        Id = message.Id,
                        Data = $"Transaction failed with reason: {ex.Message}{Environment.NewLine}{ex.StackTrace}{Environment.NewLine}Transaction rollback failed with reason: {tex.Message}{Environment.NewLine}{tex.StackTrace}",
                        Type = MessageType.TransactionFail
                    };
                }
            }
            finally
            {
                // The finally also runs after the failure returns, so a failed transaction is gone
                // afterwards; a new Query with that name starts a new one.
                transactions.Remove(name);
                transaction.Dispose();
                if (!connectionInfo.Persistent)
                {
                    // This is where a non-persistent connection held open for the transaction is
                    // finally closed.
                    Disconnect(connectionInfo, connection, false);
                }
            }

            return new Message
            {
                Id = message.Id,
                Data = "Transaction success",
                Type = MessageType.Commit
            };
        }

        /// <summary>
        /// Attempts to retrieve a System.Type type
        /// </summary>
        /// <param name="typeName"></param>
        /// <param name="plugin"></param>
        /// <returns></returns>
        private Type GetGeneric(string typeName, string plugin = null)
        {
            // Checks the cache first, then every loaded assembly for non-plugin names. Only hits
            // from loaded assemblies are cached.
            if (!string.IsNullOrEmpty(typeName))
            {
                if (cachedGenerics.TryGetValue(typeName, out Type type))
                {
                    return type;
                }
                Logger.Test($"Searching for {typeName}");
                // Names under the gardeVik.Plugins namespace skip the loaded-assembly scan and can
                // resolve only through TypeBinder.
                if (!typeName.StartsWith("gardeVik.Plugins"))
                {
                    foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        type = assembly.GetType(typeName);
                        if (type != null)
                        {
                            cachedGenerics.Add(typeName, type);
                            return type;
                        }
                    }
                }

                // plugin acts only as a switch: its value isn't passed on, and the TypeBinder
                // result is not cached.
                if (!string.IsNullOrEmpty(plugin))
                {
                    return TypeBinder.GetTypeFromStack(typeName);
                }
            }

            // Also reached for an empty name, or for a name not found in loaded assemblies when no
            // plugin is given.
            return null;
        }

        #region Connection

        /// <summary>
        /// Builds an unopened connection for the settings' type. MySQL strings are used as given,
        /// SQLite only when the file lies under DataPath, and any other type yields null.
        /// </summary>
        private IDbConnection CreateConnection(ConnectionInfo connectionInfo)
        {
            switch (connectionInfo.Type)
            {
                case ConnectionType.MySQL:
                    return new MySqlConnection(connectionInfo.ConnectionString);
                case ConnectionType.SQLite:

                    if (CheckPath(connectionInfo.ConnectionString))
                    {
                        return new SQLiteConnection(connectionInfo.ConnectionString);
                    }
                    break;
            }
            return null;
        }

        private bool CheckPath(string connectionString)
        {
            // Resolves both paths to full paths, makes the data source relative to DataPath, and
            // rejects it if the first segment is "..". Example: with DataPath /srv/data, Data
            // Source /srv/data/app.db gives app.db and passes, while /srv/other.db gives
            // ../other.db and fails. A relative Data Source resolves against the current
            // directory.
            return Path.GetRelativePath(DataPath, new SQLiteConnectionStringBuilder(connectionString).DataSource).Split(Path.DirectorySeparatorChar)[0] != "..";
        }
        #endregion
        
        /// <summary>
        /// Called when an exception is thrown
        /// </summary>
        /// <param name="exception"></param>
        private void OnError(Exception exception)
        {
            // Exceptions from the stream client and from Listen setup are only logged; nothing is
            // sent to the client.
            Logger.Test($"Error: {exception.Message}{Environment.NewLine}{exception.StackTrace}");
            _logger?.Log($"Error: {exception.Message}{Environment.NewLine}{exception.StackTrace}");
        }
    }
}
