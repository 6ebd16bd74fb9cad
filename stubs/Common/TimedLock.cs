// Replaces the cluster's PELDEBEX.Utils.Common TimedLock: a re-entrant Monitor lock that throws
// instead of waiting for ever.
using System;
using System.Threading;

namespace PELDEBEX.Utils.Common
{
    public sealed class TimedLock : IDisposable
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
        private object target;

        private TimedLock(object target)
        {
            this.target = target;
        }

        /// <summary>Enters the monitor of <paramref name="target"/>; throws TimeoutException after 30 s.</summary>
        public static TimedLock Lock(object target)
        {
            if (!Monitor.TryEnter(target, Timeout))
            {
                throw new TimeoutException("Timed out after " + Timeout + " waiting for a lock.");
            }
            return new TimedLock(target);
        }

        public void Dispose()
        {
            var held = Interlocked.Exchange(ref target, null);
            if (held != null)
            {
                Monitor.Exit(held);
            }
        }
    }
}
