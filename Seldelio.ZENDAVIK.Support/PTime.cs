using System.Diagnostics;

namespace Seldelio.ZENDAVIK.Support
{
    /// <summary>
    /// A monotonic millisecond clock for the whole process, counted from its first use or from
    /// Start().
    /// </summary>
    public static class PTime
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();

        /// <summary>
        /// Restarts the clock from zero.
        /// </summary>
        public static void Start()
        {
            clock.Restart();
        }

        /// <summary>
        /// Milliseconds since the clock started.
        /// </summary>
        public static long GetMillis()
        {
            return clock.ElapsedMilliseconds;
        }
    }
}
