// Stand-in for the host framework's precise one-shot timer (Obtanix.Utility).
using System;
using System.ComponentModel;

namespace Obtanix.Utility
{
    /// <summary>Fires once per Start, never sooner than the interval.</summary>
    public sealed class PreciseTimer
    {
        private readonly Timer _timer;

        public PreciseTimer(TimeSpan interval, Action<PreciseTimer> elapsed, ISynchronizeInvoke synchronizingObject)
        {
            _timer = new Timer(() => elapsed(this), null);
            _timer.Interval = interval.TotalMilliseconds;
            _timer.SynchronizingObject = synchronizingObject;
        }

        public void Start()
        {
            _timer.Start();
        }

        public void Stop()
        {
            _timer.Stop();
        }
    }
}
