using System;
using System.Buffers.Binary;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using gardeVik.Common.Serialization;
using Newtonsoft.Json;

namespace gardeVik.Common
{
    /// <summary>
    /// Handles a message read from an object stream; a null message means the input ended
    /// </summary>
    public delegate void ConnectionMessageEventHandler<TRead, TWrite>(ObjectStreamConnection<TRead, TWrite> connection, TRead message)
        where TRead : class
        where TWrite : class;

    /// <summary>
    /// Handles an exception raised while reading or handling a message
    /// </summary>
    public delegate void StreamExceptionEventHandler(Exception exception);

    /// <summary>
    /// Reads and writes objects as frames of a 4-byte big-endian length and a UTF-8 JSON body that
    /// carries type names
    /// </summary>
    /// <typeparam name="TRead">The type of object read</typeparam>
    /// <typeparam name="TWrite">The type of object written</typeparam>
    public class ObjectStreamConnection<TRead, TWrite>
        where TRead : class
        where TWrite : class
    {
        private readonly Stream _inStream;
        private readonly Stream _outStream;
        private readonly JsonSerializer _serializer;
        private readonly object _writeLock = new object();
        private volatile bool _running;

        /// <summary>
        /// Raised on the reader thread for each message read, and with null when the input ends
        /// </summary>
        public event ConnectionMessageEventHandler<TRead, TWrite> ReceiveMessage;

        /// <summary>
        /// Raised when reading or handling a message fails
        /// </summary>
        public event StreamExceptionEventHandler Error;

        /// <summary>
        /// Creates a connection over an input and an output stream
        /// </summary>
        /// <param name="inStream">The stream messages are read from</param>
        /// <param name="outStream">The stream messages are written to</param>
        /// <param name="binder">The type binder, or null for <see cref="TypeBinder"/></param>
        public ObjectStreamConnection(Stream inStream, Stream outStream, SerializationBinder binder)
        {
            _inStream = inStream;
            _outStream = outStream;
            _serializer = JsonSerializer.Create(new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.All, SerializationBinder = (TypeBinder)binder ?? new TypeBinder() });
        }

        /// <summary>
        /// Starts reading messages on a background thread
        /// </summary>
        public void Open()
        {
            _running = true;
            new Thread(Read) { IsBackground = true, Name = "ObjectStreamReader" }.Start();
        }

        /// <summary>
        /// Stops raising messages and closes the output
        /// </summary>
        public void Close()
        {
            _running = false;
            lock (_writeLock)
            {
                _outStream.Close();
            }
        }

        /// <summary>
        /// Writes a message
        /// </summary>
        /// <param name="message"></param>
        public void PushMessage(TWrite message)
        {
            StringWriter json = new StringWriter();
            _serializer.Serialize(json, message, typeof(TWrite));
            byte[] body = Encoding.UTF8.GetBytes(json.ToString());
            byte[] length = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(length, body.Length);
            lock (_writeLock)
            {
                _outStream.Write(length, 0, length.Length);
                _outStream.Write(body, 0, body.Length);
                _outStream.Flush();
            }
        }

        private void Read()
        {
            byte[] length = new byte[4];
            while (_running)
            {
                byte[] body;
                try
                {
                    if (!ReadExactly(length))
                    {
                        break;
                    }

                    body = new byte[BinaryPrimitives.ReadInt32BigEndian(length)];
                    if (!ReadExactly(body))
                    {
                        break;
                    }
                }
                catch (Exception ex)
                {
                    OnError(ex);
                    break;
                }

                try
                {
                    using (JsonTextReader reader = new JsonTextReader(new StringReader(Encoding.UTF8.GetString(body))))
                    {
                        TRead message = (TRead)_serializer.Deserialize(reader, typeof(TRead));
                        if (_running)
                        {
                            ReceiveMessage?.Invoke(this, message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    OnError(ex);
                }
            }

            if (_running)
            {
                try
                {
                    ReceiveMessage?.Invoke(this, null);
                }
                catch (Exception ex)
                {
                    OnError(ex);
                }
            }
        }

        private bool ReadExactly(byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int count = _inStream.Read(buffer, read, buffer.Length - read);
                if (count == 0)
                {
                    return false;
                }
                read += count;
            }
            return true;
        }

        private void OnError(Exception exception)
        {
            try
            {
                Error?.Invoke(exception);
            }
            catch (Exception)
            {
                // An error handler that fails has nobody left to tell.
            }
        }
    }
}
