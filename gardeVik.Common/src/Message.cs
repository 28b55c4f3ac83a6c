using gardeVik.Common.Serialization;
using Newtonsoft.Json;

namespace gardeVik.Common
{
    /// <summary>
    /// A message sent over an object stream
    /// </summary>
    public class Message
    {
        /// <summary>
        /// The request id that a reply carries back
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// The kind of message
        /// </summary>
        public MessageType Type { get; set; }

        /// <summary>
        /// The payload, kept with its runtime type
        /// </summary>
        [JsonConverter(typeof(TypedValueConverter))]
        public object Data { get; set; }

        /// <summary>
        /// An extra payload, kept with its runtime type
        /// </summary>
        [JsonConverter(typeof(TypedValueConverter))]
        public object ExtraData { get; set; }
    }
}
