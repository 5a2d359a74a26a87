using System;
using System.Threading;

namespace Seldelio.ZENDAVIK.Support
{
    /// <summary>
    /// A one-shot timer that calls its handler once, a given number of milliseconds after it is
    /// armed, unless it is disarmed or armed again first.
    /// </summary>
    public class BTimer
    {
        /// <summary>
        /// How the timer is driven.
        /// </summary>
        public enum PacketiserTimerMode
        {
            /// <summary>
            /// A regular (thread pool) timer.
            /// </summary>
            Regular
        }

        private readonly Timer timer;
        private readonly Action handler;
        private readonly object armLock = new object();
        private bool armed;

        /// <summary>
        /// Creates a disarmed timer that calls handler when it expires.
        /// </summary>
        public BTimer(PacketiserTimerMode mode, Action handler)
        {
            this.handler = handler;
            this.timer = new Timer(Expired, null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Starts (or restarts) the timer to expire once after milliseconds.
        /// </summary>
        public void Arm(int milliseconds)
        {
            lock (armLock)
            {
                armed = true;
                timer.Change(milliseconds, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Stops the timer; a pending expiry is not delivered.
        /// </summary>
        public void Disarm()
        {
            lock (armLock)
            {
                armed = false;
                timer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        private void Expired(object state)
        {
            lock (armLock)
            {
                if (!armed)
                {
                    return;
                }
                armed = false;
            }
            handler?.Invoke();
        }
    }
}
