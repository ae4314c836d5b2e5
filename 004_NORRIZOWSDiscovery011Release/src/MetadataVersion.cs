using System;
using System.Globalization;
using System.Xml;
namespace NORRIZO.WSDiscovery
{
	/// <summary>
	/// Represents the metadata version of a service.
	/// 
	/// Only available in discovery-proxy and service instances,
	/// <example>DiscoveryProxy.MetadataDictionary.MetadataVersion</example>
	/// </summary>
	public class MetadataVersion
	{

		/// <summary>
		/// Stays 0 until set or read by Deserialize when built by the internal constructor.
		/// </summary>
		private uint metadataVersion;

		internal MetadataVersion()
		{
		}

		/// <summary>
		/// Constructor for MetadataVersion for a specifc uint value
		/// </summary>
		/// <param name="metadataVersion">A uint value</param>
		public MetadataVersion(uint metadataVersion)
		{
			this.metadataVersion = metadataVersion;
		}

		/// <summary>
		/// Gets or sets the metadata version
		/// </summary>
		public uint Value
		{
			get { return metadataVersion; }
			set { metadataVersion = value; }
		}

		/// <summary>
		/// Indicates whether the current object is equal to another object of the same type.
		/// </summary>
		/// <param name="obj">An object to compare with this object.</param>
		/// <returns>true if the current object is equal to the other parameter; otherwise, false.</returns>
		public override bool Equals(object obj)
		{
			// Equality is by value only. Null and objects of other types are never equal.
			MetadataVersion matcher = obj as MetadataVersion;
			if (matcher == null)
			{
				return false;
			}
			return metadataVersion.Equals(matcher.metadataVersion);
		}

		/// <summary>
		/// Creates a hash code.
		/// </summary>
		/// <returns>The hash code</returns>
		public override int GetHashCode()
		{
			// Matches Equals, so equal versions hash alike as dictionary keys.
			return metadataVersion.GetHashCode();
		}

		/// <summary>
		/// Represents the string 
		/// </summary>
		/// <returns>A string that represents the current object.</returns>
		public override string ToString()
		{
			return metadataVersion.ToString(CultureInfo.InvariantCulture);
		}

		#region (de)-serialization

		internal void Serialize(XmlWriter writer)
		{
			// The invariant culture keeps the text the same on every machine, and it is the form
			// Deserialize parses.
			writer.WriteString(metadataVersion.ToString(CultureInfo.InvariantCulture));
		}

		internal void Deserialize(XmlReader reader)
		{
			// Text that is not a number throws FormatException. A value outside uint throws
			// OverflowException, for example "-1".
			metadataVersion = uint.Parse(reader.ReadString(), NumberStyles.Number, CultureInfo.InvariantCulture);
		}
		#endregion
	}
}
