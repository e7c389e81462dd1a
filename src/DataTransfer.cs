using System;
using System.Net;
using System.Net.Sockets;

namespace CyviTia.Phone.Net
{
	/// <summary>
	/// Common part of a transfer over its own multicast socket. Subclasses own the timer
	/// subscription and the handling of received packets.
	/// </summary>
	public abstract class DataTransfer : IDisposable
	{
		protected MulticastClient Multicast;

		protected byte[] hash;
		protected byte[] buffer;
		protected UInt16 transferID;
		protected UInt16 fullPacketSize;

		protected XNATimer timerExpiration;

		protected Socket sock;
		protected IPEndPoint endpoint;

		protected Int32 retry;
		protected IAsyncResult lastReceive;
		protected PacketPool<DataTransferPacket> pool;
		protected CyviTia.Util.Threading.SpinLock spinlock;
		private Object syncRoot;
		protected int expirationTime;

		public int MaxIdleTime { get; protected set; }
		public string FileName { get; protected set; }
		public bool HasFinished { get; private set; }

		/// <summary>
		/// Hash of the downloading file
		/// </summary>
		public byte[] Hash
		{ 
			get
			{
				byte[] b = new byte[hash.Length];
				hash.CopyTo(b, 0);
				return b;
			}
		}

		/// <summary>
		/// Get Text Representation of the file hash
		/// </summary>
		public string TextHash
		{
			get { return RawPacket.GetHexBytes(hash, 0, hash.Length); }
		}

		#region events

		/// <summary>
		/// Fires when download makes a progress
		/// </summary>
		public event Action<DataTransfer, Int32, Int32> ProgressChanged;

		/// <summary>
		/// Fires when download is started
		/// </summary>
		public event Action<DataTransfer> OpertionStarted;

		/// <summary>
		/// Fires when download is terminated
		/// </summary>
		public event Action<DataTransfer, Boolean> OpertionFinished;

		#endregion

		/// <summary>
		/// Create a scaffold dor data transfer operation
		/// </summary>
		/// <param name="mClient">Multicast client</param>
		/// <param name="expiredMs">Expiration time in milliseconds</param>
		public DataTransfer(MulticastClient mClient, int expiredMs)
		{
			// spinlock guards socket teardown in FinishTransfer; syncRoot makes
			// FireOperationFinished run one at a time.
			spinlock = new CyviTia.Util.Threading.SpinLock(100L);
			syncRoot = new object();
			// With MaxIdleTime at 4800 ms, ResetRetry gives 4800 / expiredMs expirations, e.g.
			// 4800 / 600 = 8. An expiredMs of 0 makes ResetRetry throw DivideByZeroException, and
			// anything above 4800 gives 0.
			MaxIdleTime = 4800;
			this.Multicast = mClient;
			this.expirationTime = expiredMs;

			timerExpiration = new XNATimer(mClient.Game);
			timerExpiration.Interval = TimeSpan.FromMilliseconds(expiredMs);

			ResetRetry();
		}

		/// <summary>
		/// Initialize a socket
		/// </summary>
		/// <param name="addressDelta">Difference between base multicast address and the address of a packet group</param>
		/// <param name="port">Port number</param>
		protected void InitSocket(byte[] addressDelta, UInt16 port)
		{
			// At most two delta bytes. They are added to the second and third bytes of the group
			// address, wrapping past 255 in the default unchecked context: a delta of {0, 5} turns
			// x.1.2.y into x.1.7.y.
			if (addressDelta.Length > 2)
				throw new ArgumentException("Address");

			byte[] baseMulticast = Multicast.multicastEndpoint.Address.GetAddressBytes();
			for (int i = 0; i < addressDelta.Length; i++)
				baseMulticast[i + 1] += addressDelta[i];

			IPAddress address = new IPAddress(baseMulticast);
			endpoint = new IPEndPoint(address, port);

			sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
			// ReuseAddress must be set before Bind so several sockets can share the port.
			sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
			sock.Bind(new IPEndPoint(IPAddress.Any, port));
			// A time-to-live of 1 keeps the packets on the local subnet.
			sock.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 1);
			sock.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(address));
		}

		protected DataTransferPacket CreatePacket(ushort packetSize)
		{
			return new DataTransferPacket(packetSize);
		}

		protected void ResetRetry()
		{
			// Integer division; any remainder is dropped.
			this.retry = this.MaxIdleTime / expirationTime;
		}

		/// <summary>
		/// Start receiving attempt
		/// </summary>
		protected IAsyncResult BeginReceive()
		{
			// Any failure returns null. On success the borrowed packet travels as the async state
			// and EndReceiveCallback takes charge of it.
			try
			{
				DataTransferPacket dtp = pool.BorrowPacket();
				EndPoint ep = new IPEndPoint(this.endpoint.Address, this.endpoint.Port);
				return sock.BeginReceiveFrom(dtp.Data, 0, dtp.Data.Length, SocketFlags.None, ref ep, EndReceiveCallback, dtp);
			}
			catch (System.Exception)
			{
			}
			return null;
		}

		/// <summary>
		/// Start process data
		/// </summary>
		private void EndReceiveCallback(IAsyncResult result)
		{
			DataTransferPacket packet = null;
			int size;
			try
			{
				packet = (DataTransferPacket)result.AsyncState;
				EndPoint ep = new IPEndPoint(this.endpoint.Address, this.endpoint.Port);
				size = sock.EndReceiveFrom(result, ref ep);
			}
			catch (System.Exception)
			{
				if (packet != null)
					pool.ReturnPacket(packet);
				return;
			}
			// A zero-byte receive returns the packet and ends this receive chain. Otherwise
			// ProcessPacket owns the packet and one new receive replaces the finished one. A
			// failed EndReceiveFrom, as after the socket is disposed, also ends the chain.
			if (size == 0)
				pool.ReturnPacket(packet);
			else
			{
				ProcessPacket(packet);
				lastReceive = BeginReceive();
			}
		}

		/// <summary>
		/// Accept packet
		/// </summary>
		protected abstract void ProcessPacket(DataTransferPacket packet);

		protected void FireProgressChanged(int actual, int of)
		{
			if (ProgressChanged != null)
				ProgressChanged(this, actual, of);
		}

		/// <summary>
		/// Fire Operation started event
		/// </summary>
		protected void FireOperationStarted()
		{
			if (OpertionStarted != null)
				OpertionStarted(this);
		}

		/// <summary>
		/// Fire Operation complete event
		/// </summary>
		/// <param name="success"></param>
		protected void FireOperationFinished(bool success)
		{
			// The sock check under the monitor lets the finished event fire once; FinishTransfer
			// nulls sock, so later calls do nothing.
			System.Threading.Monitor.Enter(syncRoot);
			if (sock != null)
			{
				FinishTransfer();
				if (OpertionFinished != null)
					OpertionFinished(this, success);
			}
			System.Threading.Monitor.Exit(syncRoot);
		}

		#region send messages

		/// <summary>
		/// Send a packet to a defined broadcast address
		/// </summary>
		/// <param name="packet"></param>
		protected void Send(RawPacket packet)
		{
			try
			{
				// Sends the header plus ContentSize bytes; send errors are swallowed.
				sock.SendTo(packet.Data, 0, RawPacket.HeaderLength + packet.ContentSize,
					SocketFlags.None, endpoint);
			}
			catch (System.Exception)
			{
			}
		}

		/// <summary>
		/// Call EndSendTo
		/// </summary>
		protected void EndSendCallback(IAsyncResult result)
		{
			try
			{
				sock.EndSendTo(result);
			}
			catch (System.Exception)
			{
			}
		}

		#endregion

		/// <summary>
		/// Terminated the download operation
		/// </summary>
		private void FinishTransfer()
		{
			spinlock.Lock();
			if (sock != null)
			{
				timerExpiration.Stop();
				// Removes the handler the subclass added, so the released timer no longer calls
				// back into this transfer.
				timerExpiration.Tick -= new EventHandler(ReceiveExpired);
				lastReceive = null;
				sock.Dispose();
				sock = null;
			}
			spinlock.Unlock();
			// Set after the socket is released; FileManager.ReleaseResources disposes only
			// transfers with this flag.
			this.HasFinished = true;
		}

		/// <summary>
		/// Send abort request
		/// </summary>
		public void Abort()
		{
			if (sock != null)
			{
				timerExpiration.Stop();
				RawPacket p = DataTransferPacket.GetAbort(Multicast.MyID, transferID);
				try
				{
					// The abort is repeated RepeatTimes times because single UDP datagrams can be
					// lost.
					for (int i = 0; i < Multicast.RepeatTimes; i++)
						Send(p);
				}
				catch (System.Exception)
				{
				}
				p.Dispose();
				FireOperationFinished(false);
			}
		}

		/// <summary>
		/// Is expiration found
		/// </summary>
		protected abstract void ReceiveExpired(object sender, EventArgs e);

		#region IDisposable Members

		/// <summary>
		/// After this, Hash and TextHash throw and Content is null.
		/// </summary>
		public virtual void Dispose()
		{
			if (sock != null)
				sock.Dispose();
			sock = null;
			endpoint = null;
			lastReceive = null;
			timerExpiration = null;
			buffer = null;
			hash = null;
			Multicast = null;
			ProgressChanged = null;
			OpertionFinished = null;
			OpertionStarted = null;
		}

		#endregion

		/// <summary>
		/// Get the content
		/// </summary>
		public byte[] Content { get { return buffer; } }

		/// <summary>
		/// Implement, Send Request and Init Packet
		/// </summary>
		public abstract void InitializeTransfer();

		/// <summary>
		/// Compute the hash of the transferred content
		/// </summary>
		public byte[] ComputeHash()
		{
			// Uses the single SHA-1 instance shared through FileManager.
			return FileManager.HashAlgorithm.ComputeHash(buffer);
		}
	}
}
