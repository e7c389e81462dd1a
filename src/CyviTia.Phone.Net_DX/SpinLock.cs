using System;
using System.Threading;

namespace CyviTia.Util.Threading
{
    public class SpinLock
    {
        private TimeSpan waitInterval;
        private volatile bool locked;

        public long WaitTicks
        {
            get { return this.waitInterval.Ticks; }
            set { this.waitInterval = TimeSpan.FromTicks(value); }
        }

        public SpinLock(long ticks)
        {
            WaitTicks = ticks;
            this.locked = false;
        }

        public void Lock()
        {
            while(this.locked){
                Thread.Sleep(this.waitInterval);
            }
            this.locked = true;
        }

        public void Unlock()
        {
            this.locked = false;
        }
    }
}
