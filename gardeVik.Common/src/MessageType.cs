namespace gardeVik.Common
{
    /// <summary>
    /// The kinds of message exchanged with the database service
    /// </summary>
    public enum MessageType
    {
        Version,
        Connect,
        Disconnect,
        Query,
        Assembly,
        Status,
        Commit,
        Exit,
        Error,
        Result,
        TransactionFail
    }
}
