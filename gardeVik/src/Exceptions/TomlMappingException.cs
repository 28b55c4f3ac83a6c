namespace gardeVik.Exceptions
{
    /// <summary>
    /// Thrown when TOML data cannot be mapped onto a type
    /// </summary>
    public class TomlMappingException : System.Exception
    {
        /// <summary>Initializes a new instance of the TomlMappingException class.</summary>
        public TomlMappingException(string message, System.Exception innerException) : base(message, innerException)
        {
        }
    }
}
