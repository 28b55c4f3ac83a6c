using System.IO;
using System.Runtime.Serialization;

namespace gardeVik.Common
{
    /// <summary>
    /// An object stream endpoint that reads and writes messages of one type over a pair of streams
    /// </summary>
    /// <typeparam name="T">The message type</typeparam>
    public class ObjectStreamClient<T> where T : class
    {
        private readonly ObjectStreamConnection<T, T> _connection;

        /// <summary>
        /// Raised on the reader thread for each message read, and with null when the input ends
        /// </summary>
        public event ConnectionMessageEventHandler<T, T> Message
        {
            add { _connection.ReceiveMessage += value; }
            remove { _connection.ReceiveMessage -= value; }
        }

        /// <summary>
        /// Raised when reading or handling a message fails
        /// </summary>
        public event StreamExceptionEventHandler Error
        {
            add { _connection.Error += value; }
            remove { _connection.Error -= value; }
        }

        /// <summary>
        /// Creates a client over an input and an output stream
        /// </summary>
        /// <param name="inStream">The stream messages are read from</param>
        /// <param name="outStream">The stream messages are written to</param>
        /// <param name="binder">The type binder, or null for the default type binder</param>
        public ObjectStreamClient(Stream inStream, Stream outStream, SerializationBinder binder)
        {
            _connection = new ObjectStreamConnection<T, T>(inStream, outStream, binder);
        }

        /// <summary>
        /// Starts reading messages
        /// </summary>
        public void Start()
        {
            _connection.Open();
        }

        /// <summary>
        /// Stops reading messages and closes the output
        /// </summary>
        public void Stop()
        {
            _connection.Close();
        }

        /// <summary>
        /// Writes a message
        /// </summary>
        /// <param name="message"></param>
        public void PushMessage(T message)
        {
            _connection.PushMessage(message);
        }
    }
}
