/*
 * Sends a byte buffer to every other group member over a separate socket, one window of packets at
 * a time. InitializeTransfer announces the file (hash, length, window settings, port) on the
 * multicast group, fills the first window and starts a three-second connect phase. During that
 * phase, acks with sequence 0 register receivers. BeginUploading then sends the window, and the
 * expiration timer resends it on timeout. The next window is filled only once every registered
 * receiver has acked the current window's end offset. The transfer finishes when the buffer is
 * used up, or fails when every receiver aborts or retries run out.
 */
namespace CyviTia.Phone.Net
{
    using System;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;
    using CyviTia.Util.Threading;
    using System.Windows.Threading;
    using System.Linq;
    using System.Collections.Generic;

    /// <summary>
    /// Represents an upload data transfer through a multicast group.
    /// </summary>
    public class Upload : DataTransfer
    {
        /// <summary>
        /// Sender IDs that acked sequence 0 during the connect phase; a window advances only when
        /// the ack set reaches this count.
        /// </summary>
        private HashSet<byte> acceptedReceivers;

        /// <summary>
        /// Sender IDs that have acked the current window end; cleared each time the window
        /// advances.
        /// </summary>
        private HashSet<byte> ack;

        /// <summary>
        /// Fires once, three seconds after InitializeTransfer, ending the phase in which receivers
        /// may register.
        /// </summary>
        private DispatcherTimer waitForConnect;

        private UDPWindow win;

        public Upload(MulticastClient mClient, byte[] data, string name, ushort packetsInWindow,
            ushort fullPacketSize, int expiredMs) : base(mClient, expiredMs)
        {
            // The limit is on UTF-8 bytes, not characters, so a shorter name with multi-byte
            // characters can still be rejected.
            if (Encoding.UTF8.GetByteCount(name) > 256)
            {
                throw new ArgumentOutOfRangeException("name", "Length has more than 256 bytes");
            }

            this.waitForConnect = new DispatcherTimer();
            this.waitForConnect.Interval = TimeSpan.FromSeconds(3);
            this.waitForConnect.Tick += this.BeginUploading;
            this.waitForConnect.Stop();

            // The same delta and port are sent in the init packet, so receivers can find this
            // socket.
            byte[] addressDelta = new byte[] {32, 0};
            this.InitSocket(addressDelta, (ushort) (mClient.multicastEndpoint.Port + 1));

            this.FileName = name;
            this.buffer = data;
            this.hash = this.ComputeHash();
            this.acceptedReceivers = new HashSet<byte>();
            this.ack = new HashSet<byte>();
            this.fullPacketSize = fullPacketSize;
            // Pool capacity grows with group size and window size, e.g. 3 present members and 8
            // packets per window give 3*3*8*4 = 288 packets.
            this.pool = new PacketPool<DataTransferPacket>((ushort) (Multicast.Presence.Count*3*packetsInWindow*4),
                fullPacketSize, CreatePacket);
            // Each packet carries fullPacketSize minus the raw header and 4 more bytes of payload.
            this.win = new UDPWindow(this.pool, this.buffer.Length, (ushort) (fullPacketSize - 4 - RawPacket.HeaderLength),
                packetsInWindow);
        }

        protected override void ReceiveExpired(object sender, EventArgs e)
        {
            // Resends the whole current window until retries reach zero, then aborts.
            if (this.retry == 0)
            {
                this.Abort();
            }
            else
            {
                this.retry--;
                this.SendWindow();
            }
        }

        private void BeginUploading(object sender, EventArgs e)
        {
            this.waitForConnect.Stop();
            // ReceiveExpired is attached only here, because InitializeTransfer detaches it while
            // receivers connect.
            this.timerExpiration.Tick += this.ReceiveExpired;
            this.SendWindow();
            this.timerExpiration.Start();
        }

        /// <summary>
        /// Process UDP packets.
        /// </summary>
        /// <param name="packet">Received packet.</param>
        protected override void ProcessPacket(DataTransferPacket packet)
        {
            // Packets from this member are ignored but are still returned to the pool below.
            if (packet.SenderID != this.Multicast.MyID)
            {
                this.timerExpiration.Stop();
                int sequence;
                // Any packet resets the retry count, but the default case restores it, so only
                // acks, naks and aborts count as progress.
                var retryBak = this.retry;
                this.ResetRetry();

                switch (packet.Type)
                {
                    case PacketType.DTR_Ack:
                        if (this.transferID != packet.TransferID)
                        {
                            break;
                        }

                        sequence = packet.Sequence;
                        this.win.SpinLock.Lock();

                        // WindowEnd keeps growing by the old window length even after the last
                        // window shrinks. With 1000 bytes, 100-byte packets and 4 per window, the
                        // last window covers 800..999 while WindowEnd is 1200, so its ack carries
                        // 1000 (FullSize).
                        if ((sequence == this.win.WindowEnd || (this.win.WindowEnd > this.win.FullSize && 
                            sequence == this.win.FullSize)) && !this.waitForConnect.IsEnabled)
                        {
                            this.ack.Add(packet.SenderID);
                            
                            // Got the ack from everyone.
                            if (this.ack.Count == this.acceptedReceivers.Count)
                            {
                                this.ack.Clear();
                                // Clean returns the packets to the pool, moves the window forward
                                // and unlocks the spin lock.
                                this.win.Clean();
                                bool hasMore = this.win.FillWindow(this.buffer, this.Multicast.MyID,
                                    this.transferID);

                                // FillWindow reports false once WindowStart has reached FullSize,
                                // i.e. the last window was acked.
                                if (!hasMore)
                                {
                                    // Transfer has finished.
                                    this.win.SpinLock.Unlock();
                                    this.pool.ReturnPacket(packet);
                                    this.FireOperationFinished(true);
                                    return;
                                }

                                // Fire progress changed
                                this.FireProgressChanged(this.win.WindowStart, this.win.FullSize);
                            }
                        }
                        else if (sequence == 0 && win.WindowStart == 0)
                        {
                            // Registration only happens before the first window has moved; later
                            // sequence-0 acks are ignored.
                            this.acceptedReceivers.Add(packet.SenderID);
                        }

                        this.win.SpinLock.Unlock();
                        break;

                    // Handle NAK.
                    case PacketType.DTR_Nak:
                        // Ignore NAK from another transfer.
                        if (this.transferID != packet.TransferID)
                        {
                            break;
                        }

                        sequence = packet.Sequence;
                        this.win.SpinLock.Lock();

                        if (this.win.IsInsideWindow(sequence) && !this.waitForConnect.IsEnabled)
                        {
                            try
                            {
                                // Naks use the byte offset of the missing packet, which is the
                                // window's dictionary key.
                                this.Send(this.win[sequence]);
                            }
                            catch
                            {
                                ;
                            }
                        }

                        this.win.SpinLock.Unlock();
                        break;

                    // Handle a single receiver's abort.
                    case PacketType.DTR_Abort:
                        // Abort is not filtered by transfer ID; any member's abort removes it from
                        // the receivers.
                        this.acceptedReceivers.Remove(packet.SenderID);

                        // All receivers aborted.
                        if (this.acceptedReceivers.Count == 0)
                        {
                            this.pool.ReturnPacket(packet);
                            this.FireOperationFinished(false);
                            return;
                        }
                        break;
                    default:
                        // Leaves the retry count as it was before the reset above.
                        this.retry = retryBak;
                        break;
                }

                this.timerExpiration.Start();
            }

            this.pool.ReturnPacket(packet);
        }

        public override void InitializeTransfer()
        {
            if (this.lastReceive != null)
            {
                // lastReceive is set only by InitializeTransfer, so a second call throws.
                throw new InvalidOperationException("Upload already initialzed.");
            }

            // With fewer than two present members there is nobody to receive, so the transfer
            // fails at once.
            if (this.Multicast.Presence.Count < 2)
            {
                this.FireOperationFinished(false);
                return;
            }
            
            // The static counter is post-incremented, so consecutive uploads get 1, 2, 3 and so
            // on.
            this.transferID = TransferID++;
            // Blocks in 2 ms steps until timerExpiration has been assigned.
            while (this.timerExpiration == null)
            {
                Thread.Sleep(2);
            }
            
            using (var dtip = new DataTransferInitPacket(this.Multicast.MyID, this.transferID, this.FileName)
                {
                    Hash = this.hash,
                    FileLength = this.buffer.Length,
                    PacketInWindow = this.win.PacketsInWindow,
                    PacketFullSize = this.fullPacketSize,
                    RetryTimeout = (ushort) this.timerExpiration.Interval.TotalMilliseconds,
                    AddressDelta = new byte[] {32, 0},
                    Port = (ushort)(this.Multicast.multicastEndpoint.Port + 1)
                })
            {
                this.timerExpiration.Tick -= this.ReceiveExpired;

                // Send init packet to multicast.
                this.Multicast.Send(dtip);

                // Expect the acks.
                for (int x = 0; x < (this.Multicast.Presence.Count*2); x++)
                {
                    // Starts twice as many receives as there are present members; only the last
                    // one is kept in lastReceive.
                    this.lastReceive = this.BeginReceive();
                }
            }

            // Fill the window.
            this.win.FillWindow(this.buffer, this.Multicast.MyID, this.transferID);

            this.FireOperationStarted();

            // No data is sent until this timer ticks and calls BeginUploading.
            this.waitForConnect.Start();
        }

        private void SendWindow()
        {
            // Enumerating the window while another thread cleans it would invalidate the
            // enumeration.
            this.win.SpinLock.Lock();

            try
            {
                foreach (DataTransferPacket pac in this.win)
                {
                    this.Send(pac);
                }
            }
            catch
            {
                // A send failure stops the rest of this window; the expiration timer resends it
                // later.
                ;
            }

            this.win.SpinLock.Unlock();
        }

        public override void Dispose()
        {
            this.waitForConnect.Stop();
            this.waitForConnect.Tick -= this.BeginUploading;
            base.Dispose();
            // Returns any windowed packets to the pool before the pool is disposed.
            this.win.Clean();
            this.win = null;
            this.pool.Dispose();
            this.pool = null;

            this.acceptedReceivers.Clear();
            this.acceptedReceivers = null;

            this.ack.Clear();
            this.ack = null;
        }

        /// <summary>
        /// Shared by all uploads; as a ushort it wraps from 65535 to 0.
        /// </summary>
        private static ushort TransferID = 1;
    }
}
