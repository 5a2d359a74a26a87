using System;
using System.Collections.Generic;

namespace Seldelio.ZENDAVIK.Support
{
    /// <summary>
    /// Keeps a list of the worker threads the service starts while they run.
    /// </summary>
    public static class ThreadTracker
    {
        /// <summary>
        /// One tracked thread.
        /// </summary>
        public class ThreadInfo
        {
            public int ManagedThreadId { get; set; }
            public string HostingFunction { get; set; }
            public DateTime Started { get; set; }
            public DateTime? Stopped { get; set; }
        }

        private static readonly Dictionary<Guid, ThreadInfo> threads = new Dictionary<Guid, ThreadInfo>();

        /// <summary>
        /// Starts tracking a thread and returns the id to mark it stopped with.
        /// </summary>
        public static Guid AddThread(ThreadInfo info)
        {
            Guid id = Guid.NewGuid();
            info.Started = DateTime.Now;
            lock (threads)
            {
                threads.Add(id, info);
            }
            return id;
        }

        /// <summary>
        /// Marks a tracked thread as stopped and stops tracking it.
        /// </summary>
        public static void MarkStopped(Guid id)
        {
            lock (threads)
            {
                ThreadInfo info;
                if (threads.TryGetValue(id, out info))
                {
                    info.Stopped = DateTime.Now;
                    threads.Remove(id);
                }
            }
        }
    }
}
