using System;
using System.Net.Sockets;

namespace CyviTia.Phone.Net
{
	/// <summary>
	/// Receiving side of a transfer, built from a DataTransferInit packet. Acks carry the window
	/// start, the byte count received in order.
	/// </summary>
	public class Download : DataTransfer
	{
		UDPWindow win;
		DataTransferPacket request, ack;

		/// <summary>
		/// The ID of the sender of data
		/// </summary>
		public byte SenderID { get; private set; }

		/// <summary>
		/// Get the downloaded buffer
		/// </summary>
		public byte[] Buffer { get { return buffer; } }

		/// <summary>
		/// Initialize download from far side command
		/// </summary>
		public Download(DataTransferInitPacket dtip, MulticastClient mClient) :
			base(mClient, dtip.RetryTimeout)
		{
			if (dtip.Type != PacketType.DataTransferInit)
				throw new ArgumentException("Expecting DataTransferInit packet, got " + dtip.Type);

			InitSocket(dtip.AddressDelta, dtip.Port);
			// FinishTransfer removes this handler.
			timerExpiration.Tick += ReceiveExpired;

			SenderID = dtip.SenderID;
			hash = dtip.Hash;
			buffer = new byte[dtip.FileLength];
			this.fullPacketSize = dtip.PacketFullSize;

			UInt16 packetInWindow = dtip.PacketInWindow;

			transferID = dtip.TransferID;
			request = DataTransferPacket.GetRequest(Multicast.MyID, transferID, 0);
			ack = DataTransferPacket.GetAck(Multicast.MyID, transferID, 0);
			FileName = dtip.FileName;

			// Pool size is ((members * 2) + 2) * packets per window * retries, cast to ushort so
			// it wraps past 65535: 3 members, 8 per window and 8 retries give 8 * 8 * 8 = 512.
			pool = new PacketPool<DataTransferPacket>(
				(ushort)(((Multicast.Presence.Count * 2) + 2) * packetInWindow * retry),
				fullPacketSize, CreatePacket);
			// Payload per packet is the full packet size minus the header and the 4-byte sequence.
			win = new UDPWindow(pool, this.buffer.Length, (UInt16)(fullPacketSize - 4 - RawPacket.HeaderLength), packetInWindow);
		}

		protected override void ProcessPacket(DataTransferPacket packet)
		{
			bool returnPacket = true;
			// Packets from other senders in the group are only returned to the pool and leave the
			// timer running.
			if (SenderID == packet.SenderID)
			{
				// Stopped here and restarted at the end, so the expiration measures idle time
				// since this sender's last packet.
				timerExpiration.Stop();
				
				switch (packet.Type)
				{
					// packet with a file portion was received
					case PacketType.DataTransfer:
						win.SpinLock.Lock();

						// Any data packet from the sender refills the retry budget.
						this.ResetRetry();

						bool added = win.AddPacket(packet);
						// no need to free packet, it was left in a window
						if (added)
						{
							// The window now holds the packet, so it must not go back to the pool
							// here.
							returnPacket = false;

							// if window is full, sent acknowledge
							if (win.IsFull)
							{
								win.Clean(buffer);

								ack.Sequence = win.WindowStart;
								// sent ack multiple times, so far side would be consistent
								for (int i = 0; i < Multicast.RepeatTimes / 2; i++)
									Send(ack);
								FireProgressChanged(win.WindowStart, win.FullSize);
							}

							// all content goes here
							// done with a file, send last ack
							if (win.WindowStart == win.FullSize)
							{
								// free size of the packet
								win.SpinLock.Unlock();
								pool.ReturnPacket(packet);

								// The final ack is repeated RepeatTimes times, twice as often as a
								// window ack.
								for (int i = 0; i < Multicast.RepeatTimes; i++)
									Send(ack);
								// Success needs the SHA-1 of the received buffer to equal the hash
								// from the init packet, length included.
								byte[] contentHash = ComputeHash();
								bool check = contentHash.Length == hash.Length;
								for (int i = 0; i < hash.Length && check; i++)
								{
									check = hash[i] == contentHash[i];
								}
								FireOperationFinished(check);
								// Returning skips the timer restart below.
								return; // return from this function after finish
							}
						}

						win.SpinLock.Unlock();
						break;

					// An abort from the sender ends the download as failed, without restarting the
					// timer.
					case PacketType.DTR_Abort:
						pool.ReturnPacket(packet);
						FireOperationFinished(false);
						return;
				}
				timerExpiration.Start();
			}
			if (returnPacket)
				pool.ReturnPacket(packet);
		}

		/// <summary>
		/// Set up transfer and start receive operation
		/// </summary>
		public override void InitializeTransfer()
		{
			if (lastReceive != null)
				throw new InvalidOperationException("Transfer already initialized");
			// One receive is posted per group member so several packets can be pending; each
			// completed receive posts one more.
			for (int i = 0; i < Multicast.Presence.Count; i++)
			{
				this.lastReceive = this.BeginReceive();
			}
			// An ack for offset 0 tells the sender this receiver is ready.
			ack.Sequence = 0;
			for (int i = 0; i < Multicast.RepeatTimes; i++)
				Send(ack);
			timerExpiration.Start();
			FireOperationStarted();
		}

		protected override void ReceiveExpired(object sender, EventArgs e)
		{
			// At zero retries the download aborts. Otherwise it acks the window start again (only
			// after some progress) and sends a request for each missing slot, using up one retry.
			if (retry == 0)
				Abort();
			else
			{
				try
				{
					win.SpinLock.Lock();
					if (win.WindowStart > 0)
					{
						ack.Sequence = win.WindowStart;
						Send(ack);
					}
					this.SendRequests();
					win.SpinLock.Unlock();
				}
				catch (System.Exception)
				{
					if (win != null) win.SpinLock.Unlock(); // taken above, unless the window is disposed
				}
				retry--;
			}
		}

		/// <summary>
		/// Request missing packets
		/// </summary>
		void SendRequests()
		{
			// Steps by PacketContentSize, so each i is a byte offset like Sequence; stops at the
			// window end or at the end of the file.
			for (int i = win.WindowStart; i < win.WindowEnd && i < win.FullSize;
				i += win.PacketContentSize)
			{
				if (!win.ContainsPacket(i))
				{
					request.Sequence = i;
					Send(request);
				}
			}
		}

		public override void Dispose()
		{
			base.Dispose();
			ack.Dispose();
			request.Dispose();
			win.Clean();
			win = null;
			pool.Dispose();
			pool = null;
			request = null;
			ack = null;
		}
	}
}
