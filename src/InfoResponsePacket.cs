using System;
using System.Text;

namespace CyviTia.Phone.Net
{
	/// <summary>
	/// Represents info response packet
	/// </summary>
	public class InfoResponsePacket : RawPacket
	{
		/// <summary>
		/// Char which separates the request from the response
		/// </summary>
		public const char Separator = ';';

		public InfoResponsePacket(string request, string response)
		{
			// Content is request, separator, response; the getters split at the first separator,
			// so the request must not contain one.
			String txtData = String.Format("{0}{2}{1}", request, response, Separator);

			// Size in UTF-8 bytes, not characters: "é" counts as 2.
			Int32 size = Encoding.UTF8.GetByteCount(txtData);
			// full packet size too big
			if (size + RawPacket.HeaderLength > RawPacket.MAX_PACKET_SIZE)
				throw new ArgumentException("Info response is too long");

			Data = new byte[size + RawPacket.HeaderLength];
			Encoding.UTF8.GetBytes(txtData, 0, txtData.Length, Data, RawPacket.HeaderLength);
			ContentSize = (UInt16)size;
			Type = PacketType.InfoResponse;
		}

		public InfoResponsePacket(byte[] data)
		{
			Data = data;
		}

		/// <summary>
		/// Get a request
		/// </summary>
		public string Request
		{
			get
			{
				string str = GetText(RawPacket.HeaderLength, ContentSize);
				// Substring throws when the content holds no separator.
				return str.Substring(0, str.IndexOf(Separator));
			}
		}

		/// <summary>
		/// Get the response to a request
		/// </summary>
		public string Response
		{
			get
			{
				string str = GetText(RawPacket.HeaderLength, ContentSize);
				return str.Substring(str.IndexOf(Separator) + 1);
			}
		}
	}
}
