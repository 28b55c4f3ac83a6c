/*
 * Starts the built database service as a child dotnet process, in a fresh temporary folder with
 * data and logs subfolders. It talks to that process through an object stream client that reads
 * the child's stdout and writes its stdin. Incoming messages pass through OnMessage, which answers
 * Version pings once their count reaches a threshold and queues every other message as a reply.
 * Send pushes a message with the next id and takes one queued reply, checking that the ids match,
 * so each request is paired with the reply that follows it. Dispose stops the client, gives the
 * process ten seconds to exit before killing it, and then deletes the whole folder.
 * MySqlFactAttribute turns MySQL tests into skips when no server connection string is set.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using gardeVik.Common;
using gardeVik.Common.Database;
using Xunit;

namespace gardeVik.Tests.Database
{
    /// <summary>
    /// The built database service program, run in a temporary folder and talked to over its
    /// stdin/stdout with the Common object stream; Version pings are answered and counted
    /// </summary>
    internal sealed class ServiceProcess : IDisposable
    {
        /// <summary>
        /// The service DLL is expected under a "database" folder next to the test assembly.
        /// </summary>
        private static readonly string DllPath = Path.Combine(AppContext.BaseDirectory, "database", "gardeVik.Database.dll");
        private readonly ObjectStreamClient<Message> _client;
        /// <summary>
        /// Filled by OnMessage on the client's reader and emptied by Send. Once CompleteAdding has
        /// run and the queue is empty, TryTake returns false at once instead of waiting out its
        /// timeout.
        /// </summary>
        private readonly BlockingCollection<Message> _replies = new BlockingCollection<Message>();
        /// <summary>
        /// Incremented before each push, so the first message carries id 1 and Send can compare a
        /// reply with the latest id.
        /// </summary>
        private int _nextId;
        /// <summary>
        /// Changed with Interlocked in OnMessage and read with Volatile in Pings, so a test can
        /// poll the count while the reader updates it.
        /// </summary>
        private int _pings;
        /// <summary>
        /// For example, with 3 the first two pings get no answer and the third and every later one
        /// are answered.
        /// </summary>
        private readonly int _answerFrom;

        public readonly string Root;
        public readonly string DataPath;
        public readonly string LogPath;
        public readonly Process Process;

        public int Pings => Volatile.Read(ref _pings);

        /// <param name="answerFrom">The first Version ping that is answered</param>
        public ServiceProcess(int answerFrom = 1)
        {
            _answerFrom = answerFrom;
            // CreateTempSubdirectory gives a new, uniquely named folder for each instance, so
            // parallel processes never share data or logs.
            Root = Directory.CreateTempSubdirectory("gardevik-db").FullName;
            DataPath = Directory.CreateDirectory(Path.Combine(Root, "data")).FullName;
            LogPath = Directory.CreateDirectory(Path.Combine(Root, "logs")).FullName;
            ProcessStartInfo info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = Root };
            // ArgumentList passes each item as its own argument, so a temp path containing spaces
            // stays whole.
            foreach (string argument in new[] { DllPath, "-l", LogPath, "-d", DataPath })
            {
                info.ArgumentList.Add(argument);
            }
            Process = Process.Start(info);
            // The client reads the child's stdout and writes to its stdin; the order of the two
            // streams matters.
            _client = new ObjectStreamClient<Message>(Process.StandardOutput.BaseStream, Process.StandardInput.BaseStream, null);
            _client.Message += OnMessage;
            _client.Start();
        }

        private void OnMessage(ObjectStreamConnection<Message, Message> connection, Message message)
        {
            // Null means the service's output ended. Completing the queue makes a waiting or later
            // Send fail quickly with "no reply" instead of blocking for thirty seconds.
            if (message == null)
            {
                _replies.CompleteAdding();
            }
            else if (message.Type == MessageType.Version)
            {
                // Increment returns the new count: with the default of 1 every ping is answered;
                // with 2 the first is ignored.
                if (Interlocked.Increment(ref _pings) >= _answerFrom)
                {
                    // The answer goes back on the connection the ping came in on.
                    connection.PushMessage(new Message { Type = MessageType.Version });
                }
            }
            else
            {
                // Every message that is neither the end marker nor a ping counts as a reply.
                _replies.Add(message);
            }
        }

        public void Push(MessageType type, object data = null, object extraData = null)
        {
            _client.PushMessage(new Message { Id = ++_nextId, Type = type, Data = data, ExtraData = extraData });
        }

        /// <summary>
        /// Sends a message and returns the reply carrying its id
        /// </summary>
        public Message Send(MessageType type, object data, object extraData = null)
        {
            Push(type, data, extraData);
            // The thirty second bound turns a silent service into a failure that names the message
            // type.
            Assert.True(_replies.TryTake(out Message reply, TimeSpan.FromSeconds(30)), $"no reply to {type}");
            // Replies are queued in arrival order, so a leftover reply to an earlier Push fails
            // here because its id does not match.
            Assert.Equal(_nextId, reply.Id);
            return reply;
        }

        public void Connect(ConnectionInfo info)
        {
            Message reply = Send(MessageType.Connect, info);
            // If the reply type is not Connect, its Data is shown as the failure text when it is a
            // string.
            Assert.True(MessageType.Connect == reply.Type, reply.Data as string);
        }

        /// <summary>
        /// Runs a query and returns the data of its Result reply
        /// </summary>
        public object Result(Query query)
        {
            Message reply = Send(MessageType.Query, query);
            Assert.True(MessageType.Result == reply.Type, reply.Data as string);
            return reply.Data;
        }

        public ConnectionInfo Sqlite(string name, bool persistent)
        {
            // Every SQLite connection made by this helper points at the same test.db file in the
            // data folder.
            return new ConnectionInfo { Name = name, Type = ConnectionType.SQLite, Persistent = persistent, ConnectionString = $"Data Source={Path.Combine(DataPath, "test.db")}" };
        }

        public static ConnectionInfo MySql(string name, bool persistent)
        {
            return new ConnectionInfo { Name = name, Type = ConnectionType.MySQL, Persistent = persistent, ConnectionString = MySqlFactAttribute.ConnectionString };
        }

        /// <summary>
        /// Closes the service's input, which ends it
        /// </summary>
        public void CloseInput()
        {
            _client.Stop();
        }

        public void Dispose()
        {
            _client.Stop();
            // Waits for the process before deleting the folder, because a running service may
            // still hold files under Root; killing it after ten seconds keeps the test from
            // hanging.
            if (!Process.WaitForExit(10000))
            {
                Process.Kill();
            }
            Process.Dispose();
            // The deletion is recursive, so the data and logs subfolders go with their contents.
            Directory.Delete(Root, true);
        }
    }

    /// <summary>
    /// A fact run against the MariaDB server whose connection string GARDEVIK_TEST_MYSQL holds
    /// (.ci/run starts it); skipped when that variable is unset
    /// </summary>
    public sealed class MySqlFactAttribute : FactAttribute
    {
        /// <summary>
        /// Reads the environment on every access rather than caching the value.
        /// </summary>
        public static string ConnectionString => Environment.GetEnvironmentVariable("GARDEVIK_TEST_MYSQL");

        public MySqlFactAttribute()
        {
            // Setting Skip in the constructor makes xUnit report the test as skipped instead of
            // running it.
            if (string.IsNullOrEmpty(ConnectionString))
            {
                Skip = "GARDEVIK_TEST_MYSQL is not set";
            }
        }
    }
}
