namespace gardeVik.Common
{
    /// <summary>
    /// The phase of an event
    /// </summary>
    public enum EventState
    {
        /// <summary>Not started</summary>
        Null,
        /// <summary>Started, before its handlers ran</summary>
        Before,
        /// <summary>Running: a plain hook call, or an event not stopped</summary>
        Continue,
        /// <summary>Stopped by a handler</summary>
        Canceled,
        /// <summary>Finished</summary>
        Completed,
        /// <summary>A handler threw</summary>
        Failed
    }
}
