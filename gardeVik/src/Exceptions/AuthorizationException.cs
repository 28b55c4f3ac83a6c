using System;

namespace gardeVik.Exceptions
{
    /// <summary>
    /// Thrown when a call cannot be authorized, e.g. it carries no player to check
    /// </summary>
    public class AuthorizationException : Exception
    {
        /// <summary>Initializes a new instance of the AuthorizationException class.</summary>
        public AuthorizationException(string message) : base(message)
        {
        }
    }
}
