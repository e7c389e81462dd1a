namespace CyviTia.Phone.Net
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using CyviTia.Util.Threading;
    using Microsoft.Xna.Framework;

    /// <summary>
    /// Represents the window of a UDP transfer.
    /// </summary>
    public class UDPWindow : IEnumerable<DataTransferPacket>
    {
        /// <summary>
        /// Gets the packet with the desired sequence number.
        /// </summary>
        public DataTransferPacket this[int sequence]
        {
            // Throws KeyNotFoundException when no packet with that sequence is held.
            get { return m_packets[sequence]; }
        }

        private Dictionary<int, DataTransferPacket> m_packets;
        private PacketPool<DataTransferPacket> m_pool;

        ///<summary>
        /// How much bytes to write to the stream
        ///</summary>
        public ushort PacketContentSize { get; private set; }

        public int WindowStart { get; private set; }

        public int WindowLength { get; private set; }

        public int FullSize { get; private set; }

        public ushort PacketsInWindow { get; private set; }

        public int WindowEnd { get; private set; }

        public CyviTia.Util.Threading.SpinLock SpinLock { get; private set; }

        public UDPWindow(PacketPool<DataTransferPacket> pool, int fullSize, ushort packetContentSize,
            ushort packetsInWindow)
        {
            this.m_pool = pool;
            this.m_packets = new Dictionary<int, DataTransferPacket>(packetsInWindow);
            this.PacketsInWindow = packetsInWindow;
            this.FullSize = fullSize;
            this.PacketContentSize = packetContentSize;
            this.WindowStart = 0;
            // Window length in bytes; 500 content bytes × 4 packets gives 2000.
            this.WindowLength = this.PacketContentSize * this.PacketsInWindow;
            
            // A buffer smaller than one window shrinks it; 1200 bytes at 500 each gives length
            // 1200 and ceil(2.4) = 3 packets.
            if (this.WindowLength > this.FullSize)
            {
                this.WindowLength = this.FullSize;
                this.PacketsInWindow = (ushort) Math.Ceiling((float) this.FullSize/this.PacketContentSize);
            }

            this.WindowEnd = this.WindowLength;
            this.SpinLock = new SpinLock(100);
        }

        ///<summary>
        /// Adds a packet to the window.
        ///</summary>
        ///<param name="dtp">The packet.</param>
        ///<returns>True if the packet is inside the window, and didn't exist already in the window. False otherwise.</returns>
        public bool AddPacket(DataTransferPacket dtp)
        {
            if (this.IsInsideWindow(dtp) && !this.m_packets.ContainsKey(dtp.Sequence))
            {
                this.m_packets.Add(dtp.Sequence, dtp);
                return true;
            }
            else
            {
                return false;
            }
        }

        ///<summary>
        /// Fills the window with packets extracted from a given buffer.
        ///</summary>
        ///<param name="buffer">The byte array from where to take data.</param>
        ///<param name="sender">The packet's sender ID.</param>
        ///<param name="transferID">The packet's transfer ID</param>
        ///<returns>If we are near the end of the buffer.</returns>
        public bool FillWindow(byte[] buffer, byte sender, ushort transferID)
        {
            // Sequences step by the content size from WindowStart; for 1200 bytes they are 0, 500
            // and 1000.
            for (int seq = this.WindowStart; seq < this.WindowEnd && seq < this.FullSize; seq += this.PacketContentSize)
            {
                if (seq + this.PacketContentSize <= this.FullSize)
                {
                    var dtp = m_pool.BorrowPacket();
                    dtp.CopyContentFrom(buffer, seq, this.PacketContentSize);
                    dtp.SenderID = sender;
                    dtp.TransferID = transferID;
                    dtp.Type = PacketType.DataTransfer;
                    // Dictionary.Add throws on a duplicate sequence, so this runs only on an empty
                    // window, after Clean.
                    this.m_packets.Add(seq, dtp);
                }
                else
                {
                    // The last packet carries only the remainder, 200 bytes in the example above.
                    var dtp = m_pool.BorrowPacket();
                    dtp.CopyContentFrom(buffer, seq, (ushort) (this.FullSize - seq));
                    dtp.SenderID = sender;
                    dtp.TransferID = transferID;
                    dtp.Type = PacketType.DataTransfer;
                    this.m_packets.Add(seq, dtp);
                    break;
                }
            }

            // Callers invoke this after Clean has advanced the start, so false means the buffer is
            // exhausted.
            return this.WindowStart < this.FullSize;
        }

        public bool IsInsideWindow(DataTransferPacket dtp)
        {
            return this.IsInsideWindow(dtp.Sequence);
        }

        public bool IsFull
        {
            // On the last window PacketsInWindow is recomputed for the shorter remainder.
            get { return this.m_packets.Count == this.PacketsInWindow; }
        }

        public bool IsInsideWindow(int sequence)
        {
            // Half-open range: WindowEnd itself is outside.
            return sequence >= this.WindowStart && sequence < this.WindowEnd;
        }

        ///<summary>
        /// Cleans the window.
        ///</summary>
        public void Clean(byte[] buffer)
        {
            // Return all packets.
            foreach (var pac in this.m_packets.Values)
            {
                pac.CopyContentTo(buffer);
                this.m_pool.ReturnPacket(pac);
            }

            this.m_packets.Clear();
            this.IncrementStart();
        }

        public bool ContainsPacket(int seq)
        {
            return this.m_packets.ContainsKey(seq);
        }

        public void Clean()
        {
            // Return all packets.
            foreach (var pac in this.m_packets.Values)
            {
                this.m_pool.ReturnPacket(pac);
            }

            this.m_packets.Clear();
            this.IncrementStart();
            // The caller must already hold the spin lock; Clean(byte[]) leaves it alone.
            this.SpinLock.Unlock();
        }

        ///<summary>
        /// Advances the start of the window.
        ///</summary>
        private void IncrementStart()
        {
            this.WindowStart += this.WindowLength;
            // WindowEnd is not clamped; with 1200 bytes and length 1000 the second window runs
            // from 1000 to 2000.
            this.WindowEnd += this.WindowLength;

            // If we go over the full size.
            if (this.WindowStart + this.WindowLength > this.FullSize)
            {
                // Here that gives a length of 200 and 1 packet; one more advance gives 1200, 0 and
                // 0.
                this.WindowLength = this.FullSize - this.WindowStart;
                this.PacketsInWindow = (ushort) Math.Ceiling((float) this.WindowLength/this.PacketContentSize);
            }
        }

        #region IEnumerable<DataTransferPacket> Members

        public IEnumerator<DataTransferPacket> GetEnumerator()
        {
            return this.m_packets.Values.GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.m_packets.Values.GetEnumerator();
        }

        #endregion
    }
}
