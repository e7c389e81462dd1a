using System;
using System.Net;
using System.Text;

namespace CyviTia.Phone.Net
{
	/// <summary>
	/// Represents a packet arriving from multicast communication
	/// </summary>
	public class RawPacket : IMulticastPacket, IDisposable
	{
		/// <summary>
		/// The maximum packet size
		/// </summary>
		public const UInt16 MAX_PACKET_SIZE = 512;

		/// <summary>
		/// Header length
		/// </summary>
		public const UInt16 HeaderLength = 6;

		#region info

		private IPEndPoint sender;

		private byte[] data;

		/// <summary>
		/// Sender's address
		/// </summary>
		public IPEndPoint Sender
		{
			get { return sender; }
			set { sender = value; }
		}

		/// <summary>
		/// Packet data
		/// </summary>
		public byte[] Data
		{
			get { return data; }
			protected set { data = value; }
		}

		/// <summary>
		/// Type of the packet
		/// </summary>
		public PacketType Type
		{
			// The type is byte 0 of the buffer.
			get { return (PacketType)Data[0]; }
			set { Data[0] = (byte)value; }
		}

		/// <summary>
		/// Transfer ID
		/// </summary>
		public UInt16 TransferID
		{
			// Bytes 1 and 2 in this machine's byte order (BitConverter), so both ends must share
			// the same endianness.
			get { return BitConverter.ToUInt16(Data, 1); }
			set
			{
				byte[] transferIDBytes = BitConverter.GetBytes(value);
				Data[1] = transferIDBytes[0];
				Data[2] = transferIDBytes[1];
			}
		}

		/// <summary>
		/// Who is the sender
		/// </summary>
		public byte SenderID
		{
			// The sender ID is the single byte at offset 3.
			get { return Data[3]; }
			set { Data[3] = value; }
		}

		/// <summary>
		/// Amount of bytes which belongs to content itself
		/// </summary>
		public UInt16 ContentSize
		{
			// Bytes 4 and 5, in this machine's byte order.
			get { return BitConverter.ToUInt16(Data, 4); }
			set 
			{
				// Content must fit after the 6-byte header; for a 512-byte packet at most 506
				// bytes.
				if (value > Data.Length - HeaderLength)
					throw new ArgumentOutOfRangeException("DataSize", "Maximum: " + (RawPacket.MAX_PACKET_SIZE - HeaderLength));
				byte[] summaryBytes = BitConverter.GetBytes(value);
				Data[4] = summaryBytes[0];
				Data[5] = summaryBytes[1];
			}
		}

		/// <summary>
		/// Get text data
		/// </summary>
		public string TextData
		{
			// Hex of the content bytes only; content 0x01, 0xAB gives "01 AB " with a trailing
			// space.
			get { return GetHexBytes(Data, HeaderLength, ContentSize, " "); }
		}

		#endregion

		/// <summary>
		/// Create a packet of a maximum size
		/// </summary>
		public RawPacket() : this(RawPacket.MAX_PACKET_SIZE) { }

		/// <summary>
		/// Create a packet of a given size
		/// </summary>
		/// <param name="size"></param>
		public RawPacket(UInt16 size)
		{
			// The header accessors index bytes 0 to 5, so a smaller buffer cannot hold them.
			if (size < HeaderLength)
				throw new ArgumentOutOfRangeException("Nice try to buffer underflow =)");
			Data = new byte[size];
		}

		/// <summary>
		/// Create a packet
		/// </summary>
		public RawPacket(PacketType type, Byte senderID)
			: this(type, senderID, RawPacket.MAX_PACKET_SIZE) { }

		/// <summary>
		/// Create a packet with a specific size
		/// </summary>
		public RawPacket(PacketType type, Byte senderID, UInt16 size) : this(size)
		{
			Data[0] = (byte)type;
			SenderID = senderID;
		}

		/// <summary>
		/// Set integer at a given offset
		/// </summary>
		public void SetInt32(Int32 value, Int32 offset)
		{
			// Four bytes in machine byte order; offset + 4 must lie inside Data or Array.Copy
			// throws.
			byte[] d = BitConverter.GetBytes(value);
			Array.Copy(d, 0, Data, offset, d.Length);
		}

		#region static tools

		/// <summary>
		/// Get Text representation of a byte[] within a given range
		/// </summary>
		/// <param name="buffer">Buffer to get data from</param>
		/// <param name="start">Starting index</param>
		/// <param name="length">Length to read</param>
		public static string GetHexBytes(byte[] buffer, Int32 start, Int32 length)
		{
			return GetHexBytes(buffer, start, length, String.Empty);
		}

		/// <summary>
		/// Get Text representation of a byte[] within a given range
		/// </summary>
		/// <param name="buffer">Buffer to get data from</param>
		/// <param name="start">Starting index</param>
		/// <param name="length">Length to read</param>
		/// <param name="padding">Padding</param>
		public static string GetHexBytes(byte[] buffer, Int32 start, Int32 length, String padding)
		{
			StringBuilder str = new StringBuilder();
			// Two uppercase hex digits per byte, each followed by padding; a length of 0 yields an
			// empty string.
			for (int i = 0; i < length; i++)
				str.AppendFormat("{0:X2}{1}", buffer[i + start], padding);
			return str.ToString();
		}

		#endregion
		#region converters

		/// <summary>
		/// Convert data region into text string
		/// </summary>
		/// <param name="start">Byte index to start</param>
		/// <param name="length">Amount of bytes to convert</param>
		public String GetText(UInt16 start, UInt16 length)
		{
			// Start is an index into the whole buffer, so pass HeaderLength to skip the header.
			return Encoding.UTF8.GetString(Data, start, length);
		}

		/// <summary>
		/// Convert 2 bytes to unsigned integer
		/// </summary>
		/// <param name="offset">Offset in packet</param>
		public UInt16 GetUint16(UInt16 offset)
		{
			return BitConverter.ToUInt16(Data, offset);
		}

		/// <summary>
		/// Convert 4 bytes to integer
		/// </summary>
		/// <param name="offset">Offset in packet</param>
		public Int32 GetInt32(UInt16 offset)
		{
			return BitConverter.ToInt32(Data, offset);
		}

		#endregion

		#region IDisposable Members

		public void Dispose()
		{
			// After this, the header accessors throw because Data is null.
			Data = null;
			Sender = null;
		}

		#endregion

		/// <summary>
		/// Convert 4 bytes to single value
		/// </summary>
		/// <param name="offset">Offset in a packet</param>
		public float GetSingle(ushort offset)
		{
			return BitConverter.ToSingle(Data, offset);
		}

		/// <summary>
		/// Copy 4 bytes from a single float value
		/// </summary>
		/// <param name="value">Value</param>
		/// <param name="offset">Offset in a packet</param>
		public void SetSingle(float value, int offset)
		{
			byte[] d = BitConverter.GetBytes(value);
			Array.Copy(d, 0, Data, offset, d.Length);
		}
	}
}
