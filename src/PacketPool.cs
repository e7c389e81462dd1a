/*
 * Hands out a fixed set of reusable packets: the constructor creates all of them, BorrowPacket
 * dequeues one and ReturnPacket enqueues it, both under a SpinLock so receive callbacks and
 * senders can share the pool. The pool never grows, so borrowing from an empty queue lets
 * Queue.Dequeue throw InvalidOperationException. Enumeration and Dispose cover only the packets
 * now in the queue, not borrowed ones.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Xna.Framework;
using CyviTia.Util.Threading;

namespace CyviTia.Phone.Net
{
    public class PacketPool<T> : IDisposable, IEnumerable<T> 
        where T : IMulticastPacket
    {
        private Queue<T> pool;
        private object SyncRoot;
        private volatile bool locked;
        private TimeSpan waitTime = TimeSpan.FromTicks(1000);
        private CyviTia.Util.Threading.SpinLock spinlock;

        private bool autoUnlock;
        public bool AutoUnlock
        {
            get
            {
                return this.autoUnlock;
            }
            set
            {
                this.autoUnlock = value;
            }
        }

        /// <summary>
        /// The activator is called capacity times with packetSize, so all packet memory is
        /// allocated here.
        /// </summary>
        public PacketPool(ushort capacity, ushort packetSize, Func<ushort, T> activator)
        {
            this.pool = new Queue<T>(capacity);
            this.SyncRoot = new object();
            for (int i = 0; i < capacity; i++)
            {
                pool.Enqueue(activator(packetSize));
            }
            this.spinlock = new CyviTia.Util.Threading.SpinLock(100);
        }

        public T BorrowPacket()
        {
            this.spinlock.Lock();
            try
            {
                // The finally unlocks even when Dequeue throws on an empty pool, so later calls do
                // not wait forever.
                return pool.Dequeue();
            }
            finally
            {
                this.spinlock.Unlock();
            }
        }

        public void ReturnPacket(T packet)
        {
            this.spinlock.Lock();
            // Duplicates are not checked: returning one packet twice queues it twice, and two
            // borrowers could then share it.
            pool.Enqueue(packet);
            this.spinlock.Unlock();
        }

        private void Wait()
        {
            while (pool.Count == 0)
            {
                Thread.Sleep(TimeSpan.FromMilliseconds(0.1));
            }
            Lock();
        }

        private void Lock()
        {
            while (locked) Thread.Sleep(waitTime);
            locked = true;
        }

        private void Notify()
        {
            locked = false;
        }

        public void Dispose()
        {
            lock (SyncRoot)
            {
                foreach (var p in this.pool)
                    p.Dispose();
                this.pool.Clear();
            }
            this.SyncRoot = null;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return this.pool.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.pool.GetEnumerator();
        }
    }
}
