namespace gardeVik.Pooling
{
    /// <summary>
    /// A string builder handed out by Pools.StringBuilders
    /// </summary>
    public class PooledStringBuilder
    {
        /// <summary>
        /// Gets the underlying builder
        /// </summary>
        public System.Text.StringBuilder Builder { get; } = new System.Text.StringBuilder();

        public override string ToString()
        {
            return Builder.ToString();
        }
    }
}
