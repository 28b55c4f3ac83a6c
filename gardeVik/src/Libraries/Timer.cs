using System;
using System.Collections.Generic;
using System.Diagnostics;
using gardeVik.Common;

namespace gardeVik.Libraries
{
    /// <summary>
    /// Runs callbacks after intervals; the timers are checked on every tick of the main thread
    /// </summary>
    public class Timer
    {
        private class TimerInstance
        {
            internal double Interval;
            internal int Repetitions;
            internal Action Callback;
            internal object Owner;
            internal double NextTime;
        }

        private readonly List<TimerInstance> _timers = new List<TimerInstance>();
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private readonly ILogger _logger;

        /// <summary>Initializes a new instance of the Timer class.</summary>
        public Timer(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Runs the callback every interval seconds, repetitions times (0 or less: until shutdown)
        /// </summary>
        /// <param name="owner">The plugin the timer belongs to, or null for the framework</param>
        public void Repeat(float interval, int repetitions, Action callback, object owner)
        {
            lock (_timers)
            {
                _timers.Add(new TimerInstance
                {
                    Interval = interval,
                    Repetitions = repetitions,
                    Callback = callback,
                    Owner = owner,
                    NextTime = _clock.Elapsed.TotalSeconds + interval
                });
            }
        }

        /// <summary>
        /// Stops the timers of an owner; called when a plugin is removed
        /// </summary>
        public void Destroy(object owner)
        {
            lock (_timers)
            {
                _timers.RemoveAll(x => x.Owner == owner);
            }
        }

        /// <summary>
        /// Runs the timers that are due; called by the tick on the main thread
        /// </summary>
        internal void Update()
        {
            double now = _clock.Elapsed.TotalSeconds;
            List<TimerInstance> due = new List<TimerInstance>();
            List<TimerInstance> finished = new List<TimerInstance>();
            lock (_timers)
            {
                foreach (TimerInstance timer in _timers)
                {
                    if (timer.NextTime <= now)
                    {
                        due.Add(timer);
                        timer.NextTime = now + timer.Interval;
                        if (timer.Repetitions > 0 && --timer.Repetitions == 0)
                        {
                            finished.Add(timer);
                        }
                    }
                }

                _timers.RemoveAll(finished.Contains);
            }

            foreach (TimerInstance timer in due)
            {
                try
                {
                    timer.Callback();
                }
                catch (Exception ex)
                {
                    _logger.Error($"Timer callback of {timer.Owner ?? "gardeVik"} failed: {ex}");
                }
            }
        }
    }
}
