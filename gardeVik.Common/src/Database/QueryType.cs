namespace gardeVik.Common.Database
{
    /// <summary>
    /// How a query is run and what its result is
    /// </summary>
    public enum QueryType
    {
        Execute,
        ExecuteScalar,
        Query,
        QueryFirstOrDefault,
        QuerySingleOrDefault
    }
}
