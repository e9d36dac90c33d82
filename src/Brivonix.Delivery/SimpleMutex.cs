using System;
using System.Threading;

namespace Brivonix.Delivery
{
    /// <summary>
    /// Holds the named mutex from Acquire until Dispose, which must run on the acquiring thread.
    /// The name is used as given.
    /// </summary>
    public class SimpleMutex : IDisposable
    {
        private readonly Mutex mutex_;

        /// <summary>
        /// Returns null when another holder keeps the mutex for longer than wait.
        /// </summary>
        public static SimpleMutex Acquire(string name, TimeSpan wait)
        {
            SimpleMutex m = new SimpleMutex(name);
            try
            {
                if (!m.mutex_.WaitOne(wait))
                {
                    m.mutex_.Dispose();
                    return null;
                }
            }
            catch (AbandonedMutexException)
            {
                // the previous holder died: the mutex is now ours
            }
            return m;
        }

        private SimpleMutex(string name)
        {
            mutex_ = new Mutex(false, name);
        }

        public void Dispose()
        {
            mutex_.ReleaseMutex();
            mutex_.Dispose();
        }
    }
}
