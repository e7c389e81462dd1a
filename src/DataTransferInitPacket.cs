using System;
using System.Text;

namespace CyviTia.Phone.Net
{
	/// <summary>
	/// Packet representing the init of data transfer protocol
	/// </summary>
	public class DataTransferInitPacket : RawPacket
	{
		/// <summary>
		/// The size counts the int32 file length, the 20-byte hash, five 2-byte fields and the
		/// UTF-8 name.
		/// </summary>
		public DataTransferInitPacket(Byte senderID, UInt16 transferID, string filename) : 
			base(PacketType.DataTransferInit, senderID, (UInt16)(RawPacket.HeaderLength + sizeof(Int32) + FileManager.HashLength + 2 + 2 + 2 + 2 + 2 + Encoding.UTF8.GetByteCount(filename)))
		{
			// 40 = 10 + the 20-byte hash + five 2-byte fields at 30 to 39.
			UInt16 fileNameStart = 40;
			byte[] fileName = Encoding.UTF8.GetBytes(filename);
			// maximum 256 symbols
			if (fileName.Length > 256)
				throw new ArgumentException("Filename is too long, maximum=256", "filename");
			Array.Copy(fileName, 0, Data, fileNameStart, fileName.Length);
			TransferID = transferID;
			// ContentSize excludes the header and runs to the end of the name; FileName uses this
			// to recover the name's length.
			ContentSize = (UInt16)(fileNameStart - RawPacket.HeaderLength + fileName.Length);
		} // .ctor

		/// <summary>
		/// Wraps received bytes as they are, without checking the type; callers check Type first.
		/// </summary>
		public DataTransferInitPacket(byte[] data)
		{
			Data = data;
		} // .ctor

		/// <summary>
		/// Length of the file in bytes
		/// </summary>
		public Int32 FileLength
		{
			get { return GetInt32(RawPacket.HeaderLength); }
			// BitConverter uses the machine's byte order, so both ends must share it; this holds
			// for every numeric field here.
			set { Array.Copy(BitConverter.GetBytes(value), 0, Data, RawPacket.HeaderLength, sizeof(Int32)); }
		}

		/// <summary>
		/// 20 bytes, file hash given 
		/// </summary>
		public byte[] Hash
		{
			get
			{
				byte[] hash = new byte[FileManager.HashLength];
				// Bytes 10 to 29; the next field, PacketFullSize, starts at 30.
				Array.Copy(Data, 10, hash, 0, FileManager.HashLength);
				return hash;
			}
			set { Array.Copy(value, 0, Data, 10, FileManager.HashLength); }
		}

		/// <summary>
		/// Length of a packet data in bytes
		/// </summary>
		public ushort PacketFullSize
		{
			get { return BitConverter.ToUInt16(Data, 30); }
			set { Array.Copy(BitConverter.GetBytes(value), 0, Data, 30, 2); }
		}

		/// <summary>
		/// Amount of packets in window
		/// </summary>
		public ushort PacketInWindow
		{
			get { return BitConverter.ToUInt16(Data, 32); }
			set { Array.Copy(BitConverter.GetBytes(value), 0, Data, 32, 2); }
		}

		/// <summary>
		/// Retry timeout
		/// </summary>
		public ushort RetryTimeout
		{
			get { return BitConverter.ToUInt16(Data, 34); }
			set { Array.Copy(BitConverter.GetBytes(value), 0, Data, 34, 2); }
		}

		/// <summary>
		/// Address to reroute
		/// </summary>
		public byte[] AddressDelta
		{
			get
			{
				byte[] addr = new byte[2];
				Array.Copy(Data, 36, addr, 0, 2);
				return addr;
			}
			set { Array.Copy(value, 0, Data, 36, 2); }
		}

		/// <summary>
		/// Port which transfer over
		/// </summary>
		public ushort Port
		{
			get { return BitConverter.ToUInt16(Data, 38); }
			set { Array.Copy(BitConverter.GetBytes(value), 0, Data, 38, 2); }
		}

		/// <summary>
		/// Name of the file to transfer
		/// </summary>
		public String FileName
		{
			get
			{
				const ushort offset = 40;
				// ContentSize + HeaderLength is where the packet ends, so subtracting 40 leaves
				// the name's byte length.
				return GetText(offset, (UInt16)(ContentSize - offset + RawPacket.HeaderLength));
			}
		}
	}
}
