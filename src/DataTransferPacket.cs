using System;
using System.Text;

namespace CyviTia.Phone.Net
{
	/// <summary>
	/// Represents a packet of data transfer protocol
	/// </summary>
	public class DataTransferPacket : RawPacket
	{
		/// <summary>
		/// Create a packet for data transfer protocol
		/// </summary>
		/// <param name="sender">Host ID of the sender</param>
		public DataTransferPacket(Byte sender, byte[] buffer, int sequence, ushort contentSize) :
			base(PacketType.DataTransfer, sender, (UInt16)(contentSize + RawPacket.HeaderLength + sizeof(Int32)))
		{
			// The packet holds the header, a 4-byte sequence and contentSize payload bytes.
			CopyContentFrom(buffer, sequence, contentSize);
		}

		/// <summary>
		/// Create a packet of a given data length
		/// </summary>
		/// <param name="fullPacketSize">Size of a packet in bytes</param>
		public DataTransferPacket(UInt16 fullPacketSize) : base(fullPacketSize) { }

		/// <summary>
		/// Content offset in whole byte stream
		/// </summary>
		public Int32 Sequence
		{
			// Sequence is the byte offset of this content in the whole file, not a packet counter;
			// Ack and Nak packets carry the same kind of offset.
			get { return GetInt32(RawPacket.HeaderLength); }
			set { Array.Copy(BitConverter.GetBytes(value), 0, Data, RawPacket.HeaderLength, sizeof(Int32)); }
		}

		/// <summary>
		/// Copy content into a download buffer
		/// </summary>
		public void CopyContentTo(byte[] buffer)
		{
			// ContentSize includes the 4-byte sequence, so the payload is ContentSize - 4 bytes,
			// written at buffer[Sequence]; Array.Copy throws if that runs past the buffer.
			Array.Copy(Data, RawPacket.HeaderLength + sizeof(Int32), buffer, Sequence, ContentSize - sizeof(Int32));
		}

		/// <summary>
		/// Copy content from a byte buffer
		/// </summary>
		public void CopyContentFrom(byte[] buffer, int sequence, ushort contentSize)
		{
			ContentSize = (UInt16)(contentSize + 4);
			Sequence = sequence;
			// The same sequence indexes the source buffer and goes on the wire. The payload is
			// written at 10, where CopyContentTo reads it back at HeaderLength + 4; the two
			// offsets must agree.
			Array.Copy(buffer, sequence, Data, 10, contentSize);
		}

		/// <summary>
		/// Create a Nak packet to request for retransmission
		/// </summary>
		/// <param name="sender">Host ID of sender</param>
		/// <param name="transfer">Transfer ID of a transmission</param>
		/// <param name="sequence">Sequence number to request</param>
		public static DataTransferPacket GetRequest(byte sender, ushort transfer, int sequence)
		{
			return GetDTP(PacketType.DTR_Nak, sender, transfer, sequence);
		}

		/// <summary>
		/// Create packet of Ack type
		/// </summary>
		/// <param name="sender">Host ID of sender</param>
		/// <param name="transfer">Transfer ID of a transmission</param>
		/// <param name="sequence">Sequence number to request</param>
		public static DataTransferPacket GetAck(byte sender, ushort transfer, int sequence)
		{
			return GetDTP(PacketType.DTR_Ack, sender, transfer, sequence);
		}

		private static DataTransferPacket GetDTP(PacketType pt, byte sender, ushort transfer, int sequence)
		{
			// Sized for the header and the 4-byte sequence with no payload, matching ContentSize
			// 4.
			DataTransferPacket pkt = new DataTransferPacket(10);
			// The type is written straight into byte 0.
			pkt.Data[0] = (byte)pt;
			pkt.ContentSize = 4;
			pkt.SenderID = sender;
			pkt.TransferID = transfer;
			pkt.Sequence = sequence;
			return pkt;
		}


		/// <summary>
		/// Get abort packet
		/// </summary>
		/// <param name="sender">Who is sending this message</param>
		/// <param name="transfer">The ID of transfer to abort</param>
		public static RawPacket GetAbort(byte sender, ushort transfer)
		{
			// An abort carries only the header and transfer ID, with no content.
			return new RawPacket(PacketType.DTR_Abort, sender, RawPacket.HeaderLength){TransferID = transfer};
		}
	}
}
