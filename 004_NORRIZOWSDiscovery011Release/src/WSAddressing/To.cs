using System;
using System.Xml;

namespace NORRIZO.WSAddressing
{
	/// <summary>
	/// The destination of a message (wsa:To)
	/// </summary>
	public class To
	{
		private Uri value;

		/// <summary>
		/// Constructor for an empty destination, to be deserialized
		/// </summary>
		public To()
		{ }

		/// <summary>
		/// Constructor for a destination
		/// </summary>
		/// <param name="value">The destination's URI</param>
		public To(Uri value)
		{
			this.value = value;
		}

		/// <summary>
		/// The destination's URI
		/// </summary>
		public Uri Value
		{
			get { return value; }
		}

		#region (de)-serialization

		internal void Serialize(XmlWriter writer)
		{
			writer.WriteString(value.ToString());
		}

		internal void Deserialize(XmlReader reader)
		{
			value = new Uri(reader.ReadString().Trim());
		}
		#endregion
	}
}
