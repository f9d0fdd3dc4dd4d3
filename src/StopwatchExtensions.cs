/*
 * Converts a Stopwatch's raw ticks to nanoseconds using its timer frequency.
 */
using System.Diagnostics;

namespace FeverDetection
{
    public static class StopwatchExtensions
    {
        public static long ElapsedNanoseconds(this Stopwatch stopwatch)
        {
            return (long)(stopwatch.ElapsedTicks * (1000000000.0 / Stopwatch.Frequency));
        }
    }
}
