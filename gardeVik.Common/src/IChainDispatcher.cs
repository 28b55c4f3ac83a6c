using System;

namespace gardeVik.Common
{
    /// <summary>
    /// Runs actions on the main thread
    /// </summary>
    public interface IChainDispatcher
    {
        /// <summary>
        /// Queues an action for the main thread; it runs again on the next tick until it returns true
        /// </summary>
        void Dispatch(Func<bool> action);
    }
}
