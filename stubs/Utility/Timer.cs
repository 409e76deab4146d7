// Stand-in for the host framework's one-shot timer (Obtanix.Utility).
using System;
using System.ComponentModel;

namespace Obtanix.Utility
{
    /// <summary>
    /// A one-shot timer: each Start fires elapsed once after Interval ms,
    /// posted through SynchronizingObject when one is set.
    /// </summary>
    public sealed class Timer : IDisposable
    {
        private readonly object _lock = new object();
        private readonly Action _elapsed;
        private readonly Action<Exception> _elapsedFailed;
        private readonly System.Threading.Timer _timer;
        private long _generation;
        private bool _enabled;
        private bool _isDisposed;

        public Timer(Action elapsed, Action<Exception> elapsedFailed)
        {
            _elapsed = elapsed;
            _elapsedFailed = elapsedFailed;
            _timer = new System.Threading.Timer(OnTimerFired, null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
        }

        /// <summary>The delay in milliseconds.</summary>
        public double Interval { get; set; }

        public bool Enabled
        {
            get { lock (_lock) { return _enabled; } }
        }

        public bool IsDisposed
        {
            get { lock (_lock) { return _isDisposed; } }
        }

        public ISynchronizeInvoke SynchronizingObject { get; set; }

        /// <summary>Arms the timer once for Interval ms, restarting it if already armed.</summary>
        public void Start()
        {
            lock (_lock)
            {
                if (_isDisposed)
                {
                    return;
                }
                _generation++;
                _enabled = true;
                _timer.Change((long)Math.Ceiling(Interval), System.Threading.Timeout.Infinite);
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                _generation++;
                _enabled = false;
                if (!_isDisposed)
                {
                    _timer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
                }
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                if (_isDisposed)
                {
                    return;
                }
                _generation++;
                _enabled = false;
                _isDisposed = true;
                _timer.Dispose();
            }
        }

        private void OnTimerFired(object state)
        {
            long generation;
            ISynchronizeInvoke synchronizingObject;
            lock (_lock)
            {
                generation = _generation;
                synchronizingObject = SynchronizingObject;
            }
            Action tick = () => Tick(generation);
            if (synchronizingObject != null)
            {
                synchronizingObject.BeginInvoke(tick, null);
            }
            else
            {
                tick();
            }
        }

        private void Tick(long generation)
        {
            lock (_lock)
            {
                if (!_enabled || _isDisposed || generation != _generation)
                {
                    return;
                }
                _enabled = false;
            }
            try
            {
                _elapsed();
            }
            catch (Exception exception)
            {
                if (_elapsedFailed == null)
                {
                    throw;
                }
                _elapsedFailed(exception);
            }
        }
    }
}
