/*
 * Mutual exclusion without reentry: Lock retries an atomic 0-to-1 swap of an int flag and sleeps
 * WaitTicks after each failed try, and Unlock sets the flag back to 0 from any thread, so one
 * waiter can win.
 */
using System;
using System.Threading;

namespace CyviTia.Util.Threading
{
    public class SpinLock
    {
        private TimeSpan waitInterval;
        private int locked;

        public long WaitTicks
        {
            get { return this.waitInterval.Ticks; }
            set { this.waitInterval = TimeSpan.FromTicks(value); }
        }

        public SpinLock(long ticks)
        {
            WaitTicks = ticks;
            this.locked = 0;
        }

        public void Lock()
        {
            while(Interlocked.CompareExchange(ref this.locked, 1, 0) != 0){
                Thread.Sleep(this.waitInterval);
            }
        }

        public void Unlock()
        {
            Interlocked.Exchange(ref this.locked, 0);
        }
    }
}
