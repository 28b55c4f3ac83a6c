using System;
using gardeVik.Common;

namespace gardeVik.Plugins
{
    /// <summary>
    /// The callbacks of a context, run by Invoke as its event passes through its phases: Before,
    /// then one of Completed, Canceled or Failed, then After
    /// </summary>
    public abstract class ContextEventCallback<TEvent, TContext, TSender> where TEvent : EventArgs<TContext> where TSender : class
    {
        /// <summary>
        /// Called when the event is in its Before phase
        /// </summary>
        public Action<TSender, TEvent> OnBefore;

        /// <summary>
        /// Called once after the event ended
        /// </summary>
        public Action<TSender, TEvent> OnAfter;

        /// <summary>
        /// Called whatever the event's end
        /// </summary>
        public Action<TSender, TEvent> OnAlways;

        /// <summary>
        /// Called when the event completed
        /// </summary>
        public Action<TSender, TEvent> OnCompleted;

        /// <summary>
        /// Called when the event was canceled
        /// </summary>
        public Action<TSender, TEvent> OnCanceled;

        /// <summary>
        /// Called when the event failed
        /// </summary>
        public Action<TSender, TEvent> OnFailed;

        /// <summary>
        /// The callbacks of a caller that owns the context, by phase
        /// </summary>
        public Action<TSender, TEvent> Callback, BeforeCallback, AfterCallback, AlwaysCallback, CompletedCallback, CanceledCallback, FailedCallback;

        /// <summary>
        /// Runs the callbacks for the event's state
        /// </summary>
        public abstract bool Invoke(TEvent eventArgs, TSender sender = null);

        /// <summary>
        /// Clears the context for reuse
        /// </summary>
        public abstract void Dispose();
    }
}
