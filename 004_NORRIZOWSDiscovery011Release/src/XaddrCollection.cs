using System;
using System.Collections.Generic;
using System.Xml;
using NORRIZO.WSDiscovery.Utilities;
namespace NORRIZO.WSDiscovery
{
	/// <summary>
	/// Represents a list of addresses for the location of various independent endpoints
	/// </summary>
	public class XaddrCollection : List<Uri>
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public XaddrCollection()
			: base()
		{ }


		#region (de)-serialization

		internal void Serialize(XmlWriter writer)
		{
			// according to the protocoll, the single xaddrs
			// have to be separated by spaces
			bool afterFirst = false;
			foreach (Uri uri in this)
			{
				// A space goes between addresses only, never before the first or after the last.
				if (afterFirst)
					writer.WriteString(" ");
				writer.WriteString(uri.ToString());
				afterFirst = true;
			}
		}

		/// <summary>
		/// Each token is taken as an absolute URI; a malformed one makes new Uri throw.
		/// </summary>
		internal void Deserialize(XmlReader reader)
		{
			// find all uris in a row
			string[] tokens = Utilities.Utilities.RealSplit(reader.ReadString(), ' ');
			foreach (string address in tokens)
				this.Add(new Uri(address));
		}
		#endregion
	}
}
