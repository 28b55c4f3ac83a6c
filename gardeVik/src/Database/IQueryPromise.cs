namespace gardeVik.Database
{
    /// <summary>
    /// Completion contract for a database query: delivers a result or a failure.
    /// </summary>
    public interface IQueryPromise
    {
        /// <summary>
        /// Resolves a promise
        /// </summary>
        void Resolve(object result);

        /// <summary>
        /// Rejects a promise
        /// </summary>
        void Reject(System.Exception exception);
    }
}
