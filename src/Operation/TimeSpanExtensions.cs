/*
 * Scales a TimeSpan by a factor; for example, 200 ms times 1.5 gives 0.3 s.
 */
using System;

namespace Obtanix.Xcp.Operation
{
    internal static class TimeSpanExtensions
    {
        public static TimeSpan MultiplyBy(this TimeSpan time, double multiplier)
        {
            return TimeSpan.FromSeconds(time.TotalSeconds*multiplier);
        }
    }
}
