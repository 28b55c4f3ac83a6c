namespace gardeVik.Common
{
    /// <summary>
    /// An event carrying a context object and its state
    /// </summary>
    public class EventArgs<T>
    {
        /// <summary>
        /// The context of the event
        /// </summary>
        public T context;

        /// <summary>
        /// The phase of the event
        /// </summary>
        public EventState state;

        /// <summary>
        /// Why the event is in its state (e.g. why it was canceled)
        /// </summary>
        public string stateReason;

        /// <summary>
        /// Starts the event: its Before phase
        /// </summary>
        public void Start()
        {
            state = EventState.Before;
        }

        /// <summary>
        /// Resets the event for reuse
        /// </summary>
        public virtual void Dispose()
        {
            state = EventState.Null;
            stateReason = string.Empty;
        }
    }
}
