namespace Multimedia
{
    // The timer's resolution information. (See timeGetDevCaps).
    public struct TimerCaps
    {
        // minimum supported period in milliseconds
        public int periodMin;
        // maximum supported period in milliseconds
        public int periodMax;
    }

    // Timer mode enumeration.
    public enum TimerMode
    {
        /// <summary>
        /// Fires once, after the delay.
        /// </summary>
        OneShot, // program timer for single event
        /// <summary>
        /// Keeps firing every period until it is stopped.
        /// </summary>
        Periodic, // program for continuous periodic event
    }
}
