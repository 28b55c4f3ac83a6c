using gardeVik.Pooling;

namespace gardeVik.Text
{
    /// <summary>
    /// A text writer that writes into a pooled string builder
    /// </summary>
    public class StringWriter : System.IO.StringWriter
    {
        /// <summary>Initializes a new instance of the StringWriter class.</summary>
        public StringWriter(PooledStringBuilder builder) : base(builder.Builder)
        {
        }
    }
}
