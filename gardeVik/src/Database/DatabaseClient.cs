using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using gardeVik.Common;
using gardeVik.Common.Database;

namespace gardeVik.Database
{
    /// <summary>
    /// The core's client of the database service program (Interface.gardeVik.Database): starts it,
    /// talks to it with the object stream on its stdin/stdout and settles one promise per request
    /// from the reply carrying the request's id. Promises settle on the stream's reader thread:
    /// callers needing the main thread go through the core's dispatcher, and none may block there.
    /// </summary>
    public class DatabaseClient
    {
        private readonly Dictionary<int, IQueryPromise> _pending = new Dictionary<int, IQueryPromise>();
        private readonly string _programPath;
        private readonly string _dataDirectory;
        private readonly string _logDirectory;
        private readonly ILogger _logger;
        private Process _process;
        private ObjectStreamClient<Message> _stream;
        private int _nextId;

        /// <summary>
        /// Initializes a new instance of the DatabaseClient class
        /// </summary>
        /// <param name="programPath">The service program, gardeVik.Database.dll</param>
        /// <param name="dataDirectory">The folder SQLite files must lie under</param>
        /// <param name="logDirectory">The folder of the service's log</param>
        /// <param name="logger">The logger</param>
        public DatabaseClient(string programPath, string dataDirectory, string logDirectory, ILogger logger)
        {
            _programPath = programPath;
            _dataDirectory = dataDirectory;
            _logDirectory = logDirectory;
            _logger = logger;
        }

        /// <summary>
        /// Starts the service program and pushes the core assembly, where the framework's row types live
        /// </summary>
        public void Start()
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            foreach (string argument in new[] { _programPath, "-l", _logDirectory, "-d", _dataDirectory })
            {
                info.ArgumentList.Add(argument);
            }
            _process = Process.Start(info);
            _stream = new ObjectStreamClient<Message>(_process.StandardOutput.BaseStream, _process.StandardInput.BaseStream, null);
            _stream.Message += OnMessage;
            _stream.Error += OnError;
            _stream.Start();
            Send<object>(MessageType.Assembly, typeof(DatabaseClient).Assembly.Location)
                .Catch(ex => _logger.Error($"The database service did not take the core assembly: {ex.Message}"));
        }

        /// <summary>
        /// Opens a named connection; the promise rejects when the service cannot connect
        /// </summary>
        public IPromise Connect(ConnectionInfo info)
        {
            return Send<object>(MessageType.Connect, info);
        }

        /// <summary>
        /// Runs a query on a connection and gives its result as T: the rows of a Query (T a list
        /// or enumerable of the row type named by TypeName), the row of QueryFirstOrDefault and
        /// QuerySingleOrDefault, the affected count of Execute or the value of ExecuteScalar
        /// </summary>
        public IPromise<T> Query<T>(Query query)
        {
            return Send<T>(MessageType.Query, query);
        }

        /// <summary>
        /// Commits the named transaction of a connection; the promise rejects when it fails
        /// </summary>
        public IPromise Commit(string transaction, string connection)
        {
            return Send<object>(MessageType.Commit, transaction, connection);
        }

        /// <summary>
        /// Sends Exit, closes the stream and rejects what is still pending
        /// </summary>
        public void Shutdown()
        {
            if (_process == null)
            {
                return;
            }
            TryPush(new Message { Type = MessageType.Exit });
            _stream.Error -= OnError;
            _stream.Stop();
            RejectPending("The database client shut down");
            if (!_process.WaitForExit(5000))
            {
                _process.Kill();
            }
            _process.Dispose();
            _process = null;
        }

        private IPromise<T> Send<T>(MessageType type, object data, object extraData = null)
        {
            QueryPromise<T> promise = new QueryPromise<T>();
            Message message = new Message { Type = type, Data = data, ExtraData = extraData };
            lock (_pending)
            {
                message.Id = ++_nextId;
                _pending.Add(message.Id, promise);
            }
            if (!TryPush(message) && Take(message.Id) != null)
            {
                promise.Reject(new DataException("The database service is not running"));
            }
            return promise.Promise;
        }

        private bool TryPush(Message message)
        {
            try
            {
                _stream.PushMessage(message);
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
            {
                return false;
            }
        }

        private IQueryPromise Take(int id)
        {
            lock (_pending)
            {
                return _pending.Remove(id, out IQueryPromise promise) ? promise : null;
            }
        }

        private void OnMessage(ObjectStreamConnection<Message, Message> connection, Message message)
        {
            if (message == null)
            {
                RejectPending("The database service stream closed");
                return;
            }
            if (message.Type == MessageType.Version)
            {
                connection.PushMessage(new Message { Type = MessageType.Version });
                return;
            }
            IQueryPromise promise = Take(message.Id);
            if (message.Type == MessageType.Error || message.Type == MessageType.TransactionFail)
            {
                promise?.Reject(new DataException(message.Data as string));
            }
            else
            {
                promise?.Resolve(message.Data);
            }
        }

        private void OnError(Exception exception)
        {
            _logger.Error($"Database service stream failed: {exception}");
        }

        private void RejectPending(string reason)
        {
            IQueryPromise[] pending;
            lock (_pending)
            {
                pending = new IQueryPromise[_pending.Count];
                _pending.Values.CopyTo(pending, 0);
                _pending.Clear();
            }
            foreach (IQueryPromise promise in pending)
            {
                promise.Reject(new DataException(reason));
            }
        }
    }
}
