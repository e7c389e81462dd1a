using System;
using System.Xml.Serialization;

namespace CyviTia.Phone.Net
{
	/// <summary>
	/// Represents offered cached file
	/// </summary>
	public struct CacheFile : IEquatable<CacheFile>
	{
		/// <summary>
		/// Name of the file
		/// </summary>
		[XmlAttribute]
		public string Name { get; internal set; }

		/// <summary>
		/// Length of the file
		/// </summary>
		[XmlAttribute]
		public UInt32 Length { get; internal set; }

		/// <summary>
		/// Hash of the content
		/// </summary>
		public string Hash { get; internal set; }

		[XmlAttribute]
		public Int32 Offset { get; internal set; }

		/// <summary>
		/// Equality depends on the hash alone, so entries with different names, lengths or offsets
		/// but the same hash compare equal.
		/// </summary>
		public bool Equals(CacheFile other)
		{
			return this.Hash == other.Hash;
		}
	}
}
