/*
 * Keeps a singleton cache of received files in isolated storage, and describes the group members,
 * chat messages and round-trip timings that the multicast code passes around. Each cache file is
 * named by its hash text and holds the UTF-8 file name, a zero byte, then the content.
 * BeginDownload writes the name part and starts a Download, and the finish handler appends the
 * content and records a CacheFile. ReadFileDB rebuilds the same CacheFile list at startup by
 * finding the zero byte, and OpenFile seeks past the name using each entry's Offset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;
using Microsoft.Xna.Framework;

namespace CyviTia.Phone.Net
{
	public class FileManager : IEnumerable<CacheFile>
	{
		public const string CacheFolder = "cache";
		/// <summary>
		/// Twenty bytes is the size of a SHA-1 digest, matching the shared hasher below.
		/// </summary>
		public const int HashLength = 20;
		static System.Security.Cryptography.SHA1Managed sha1 = new System.Security.Cryptography.SHA1Managed();
		static public System.Security.Cryptography.HashAlgorithm HashAlgorithm
		{
			get { return sha1; }
		}
		List<DataTransfer> transfers;
		List<CacheFile> filedb;
		static FileManager inst;
		object SyncRoot;

		public static FileManager Instance
		{
			get
			{
				if (inst == null)
					inst = new FileManager();
				return inst;
			}
		}

		/// <summary>
		/// Fires when a new `Download` is added.
		/// </summary>
		public event Action<Download, GroupMember> DownloadCreated;
		public System.IO.IsolatedStorage.IsolatedStorageFile StorageFile { get; private set; }

		private FileManager()
		{
			StorageFile = System.IO.IsolatedStorage.IsolatedStorageFile.GetMachineStoreForDomain();
			transfers = new List<DataTransfer>();
			filedb = new List<CacheFile>();

			// The folder must exist before ReadFileDB enumerates it.
			if (!StorageFile.DirectoryExists(CacheFolder))
				StorageFile.CreateDirectory(CacheFolder);

			SyncRoot = new object();

			ReadFileDB();
		}
		private void ReadFileDB()
		{
			// The name terminator is searched for only within the first 512 bytes read. For the
			// name "a.jpg", nameEnd is 5, so Offset is 6 and Length is the file length minus 6.
			byte[] hashName = new byte[512];
			foreach (var fn in StorageFile.GetFileNames(Path.Combine(CacheFolder, "*")))
			{
				using (var fs = StorageFile.OpenFile(Path.Combine(CacheFolder, fn), FileMode.Open, FileAccess.Read))
				{
					int re = fs.Read(hashName, 0, hashName.Length);
					int nameEnd = 0;
					for (nameEnd = 0; nameEnd < re; nameEnd++)
						if (hashName[nameEnd] == 0)
							break;

					filedb.Add(new CacheFile()
					{
						Hash = fn,
						Length = (uint)(fs.Length - nameEnd - 1),
						Name = Encoding.UTF8.GetString(hashName, 0, nameEnd),
						Offset = nameEnd + 1
					});
				}
			}
		}


		public bool BeginDownload(IMulticastPacket dtp, GroupMember gm, MulticastClient client)
		{
			if (dtp.Type != PacketType.DataTransferInit)
				throw new ArgumentException("Expecting DataTransferInit packet, got " + dtp.Type);

			// The hash text, which also names the cache file, comes from the HashLength bytes
			// starting at offset 10 of the packet data.
			var hash = RawPacket.GetHexBytes(dtp.Data, 10, FileManager.HashLength);

			System.IO.IsolatedStorage.IsolatedStorageFileStream fs;
			string finalPath;
			lock (SyncRoot)
			{
				finalPath = Path.Combine(CacheFolder, hash);
				// The existence check and the create happen under one lock, so two init packets
				// for the same hash cannot both start a download.
				if (StorageFile.FileExists(finalPath)) return false; // Already have this file.

				fs = StorageFile.OpenFile(finalPath, FileMode.OpenOrCreate, FileAccess.ReadWrite);
			}
			// Copies the file name bytes, which start at packet offset 40 (20 + HashLength), into
			// the header.
			fs.Write(dtp.Data, 20 + FileManager.HashLength, dtp.ContentSize - 14 - FileManager.HashLength);
			// Writes the zero terminator that ReadFileDB and the Offset values depend on.
			fs.WriteByte(0);
			fs.Close();
			var down = new Download(new DataTransferInitPacket(dtp.Data), client);
			down.OpertionFinished += down_OpertionFinished;
			// Subscribers are notified before InitializeTransfer, so their handlers are attached
			// before the transfer starts.
			if (DownloadCreated != null) DownloadCreated(down, gm);
			client.FireDownloadCreated(down, gm);
			transfers.Add(down);
			down.InitializeTransfer();
			return true;
		}

		void down_OpertionFinished(DataTransfer transfer, bool success)
		{
			var hash = transfer.TextHash;
			var finalPath = Path.Combine(CacheFolder, hash);
			// A failed transfer leaves only a header, so the file is removed and any delete error
			// is ignored.
			if (!success)
			{
				try
				{
					if (StorageFile.FileExists(finalPath))
						StorageFile.DeleteFile(finalPath);
				}
				catch { }
			}
			else
			{
				// Appends the content after the name header. The write is asynchronous and the
				// stream is disposed in its callback, so the CacheFile entry is recorded before
				// the write completes.
				var fs = StorageFile.OpenFile(finalPath, FileMode.Append, FileAccess.Write);
				fs.BeginWrite(transfer.Content, 0, transfer.Content.Length, delegate(IAsyncResult result)
				{
					fs.EndWrite(result);
					fs.Dispose();
				}, null);

				// Offset is the name's byte length plus the terminator, the same value ReadFileDB
				// derives.
				filedb.Add(new CacheFile()
				{
					Name = transfer.FileName,
					Hash = hash,
					Length = (uint)transfer.Content.Length,
					Offset = Encoding.UTF8.GetByteCount(transfer.FileName) + 1
				});
			}

		}

		public void DeleteFile(CacheFile cf)
		{
			filedb.Remove(cf);
			StorageFile.DeleteFile(Path.Combine(CacheFolder, cf.Hash));
		}

		public Stream OpenRead(CacheFile cf)
		{
			return OpenFile(cf, FileMode.Open, FileAccess.Read);
		}
		public Stream OpenWrite(CacheFile cf)
		{
			// Opens in Open mode at the content offset, so writes overwrite content in place.
			return OpenFile(cf, FileMode.Open, FileAccess.Write);
		}

		public void ReleaseResources()
		{
			lock (SyncRoot)
			{
				// ToList takes a snapshot, so removing transfers does not disturb the query. Only
				// finished transfers are disposed.
				var done = (from dt in transfers where dt.HasFinished select dt).ToList();
				foreach (var trans in done)
				{
					transfers.Remove(trans);
					trans.Dispose();
				}
			}
		}

		private System.IO.Stream OpenFile(CacheFile cf, FileMode fm, FileAccess fa)
		{
			var stream = StorageFile.OpenFile(Path.Combine(CacheFolder, cf.Hash), fm, fa);
			stream.Position = cf.Offset;
			return stream;
		}



		public IEnumerator<CacheFile> GetEnumerator()
		{
			return filedb.GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return filedb.GetEnumerator();
		}
	}
	public class GroupMember : IEquatable<GroupMember>
	{
		public GroupMember(IMulticastPacket packet)
		{
			switch (packet.Type)
			{
				case PacketType.PresenceResponse:
					// PresenceResponse content has one leading byte before the name; the other two
					// types are all name.
					Name = packet.GetText(RawPacket.HeaderLength + 1, (ushort)(packet.ContentSize - 1));
					break;
				case PacketType.RegisterMember:
				case PacketType.LeaveGroup:
					Name = packet.GetText(RawPacket.HeaderLength, packet.ContentSize);
					break;
				default:
					throw new NotSupportedException(
						packet.Type + " is not valid for group member info.");
			}
			EndPoint = packet.Sender;
			this.ID = packet.SenderID;
		}
		public void Rename(string name)
		{
			Name = name;
		}

		public IPEndPoint EndPoint { get; private set; }
		public byte ID { get; private set; }
		public string Name { get; private set; }
		public bool ReadyToPlay { get; set; }


		public bool Equals(GroupMember other)
		{
			// Identity is the sender ID alone; the name and endpoint are ignored.
			return ID == other.ID;
		}
	}
	/// <summary>
	/// Stores each item as its own dictionary key; Add ignores duplicates instead of throwing.
	/// </summary>
	public class HashSet<T>
	{
		Dictionary<T, T> hashset;

		public HashSet()
		{
			this.hashset = new Dictionary<T, T>(8);
		}
		public void Add(T p)
		{
			if (!hashset.ContainsKey(p))
				hashset.Add(p, p);
		}

		public int Count { get { return hashset.Count; } }

		public void Clear()
		{
			this.hashset.Clear();
		}

		public void Remove(T p)
		{
			this.hashset.Remove(p);
		}
	}
	public class Message
	{
		public Message(string data, string sender)
		{
			// Received is the local time at which the message object is built.
			Received = DateTime.Now;
			Sender = sender;
			Text = data;
		}
		public Message(IMulticastPacket packet)
			: this(
				Encoding.UTF8.GetString(packet.Data, RawPacket.HeaderLength, packet.ContentSize),
				packet.Sender.ToString())
		{ }

		public DateTime Received { get; private set; }
		public string Text { get; private set; }
		public string Sender { get; set; }
	}

	class RoundTrip : IComparable<RoundTrip>
	{
		public DateTime sendDate;
		public DateTime receiveDate;
		public bool received;

		public TimeSpan Time
		{
			get
			{
				// A trip with no reply counts as zero time, so it sorts with the fastest.
				if (received)
					return receiveDate - sendDate;
				else return TimeSpan.FromMilliseconds(0);
			}
		}

		#region IComparable<RoundTrip> Members

		public int CompareTo(RoundTrip other)
		{
			// The millisecond difference is truncated to int, so trips 0.7 ms apart compare as
			// equal.
			return (int)(this.Time.TotalMilliseconds - other.Time.TotalMilliseconds);
		}

		public static decimal Selector(RoundTrip rt)
		{
			return rt.Time.Ticks;
		}
		#endregion
		public override string ToString()
		{
			if (received)
				return Time.Ticks.ToString();
			else
				return "null";
		}

		
	}
}
