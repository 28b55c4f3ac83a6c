using System;
using System.Collections.Generic;
using gardeVik.Common;

namespace gardeVik
{
    /// <summary>
    /// Queues actions from any thread and runs them on the main thread's tick; an action that
    /// returns false runs again on the next tick
    /// </summary>
    public class ChainDispatcher : IChainDispatcher
    {
        private readonly List<Func<bool>> _queue = new List<Func<bool>>();
        private readonly ILogger _logger;

        /// <summary>Initializes a new instance of the ChainDispatcher class.</summary>
        public ChainDispatcher(ILogger logger)
        {
            _logger = logger;
        }

        public void Dispatch(Func<bool> action)
        {
            lock (_queue)
            {
                _queue.Add(action);
            }
        }

        /// <summary>
        /// Runs the queued actions; called by the tick on the main thread
        /// </summary>
        internal void Update()
        {
            Func<bool>[] actions;
            lock (_queue)
            {
                actions = _queue.ToArray();
                _queue.Clear();
            }

            foreach (Func<bool> action in actions)
            {
                bool done = true;
                try
                {
                    done = action();
                }
                catch (Exception ex)
                {
                    _logger.Error($"Dispatched action failed: {ex}");
                }

                if (!done)
                {
                    Dispatch(action);
                }
            }
        }
    }
}
