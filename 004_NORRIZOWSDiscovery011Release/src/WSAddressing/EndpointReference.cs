using System;
using System.Xml;

namespace NORRIZO.WSAddressing
{
	/// <summary>
	/// A WS-Addressing endpoint reference, identified by its address
	/// </summary>
	public class EndpointReference
	{
		private Address address;

		/// <summary>
		/// Constructor for an endpoint reference with an empty address
		/// </summary>
		public EndpointReference()
		{
			address = new Address();
		}

		/// <summary>
		/// The address of the endpoint reference
		/// </summary>
		public Address Address
		{
			get { return address; }
			set { address = value; }
		}

		#region (de)-serialization

		/// <summary>
		/// Writes the children, inside the element the caller has written
		/// </summary>
		internal void Serialize(XmlWriter writer)
		{
			writer.WriteStartElement("Address", Constants.AddressingNamespace.ToString());
			writer.WriteString(address.Value.ToString());
			writer.WriteEndElement();
		}

		/// <summary>
		/// Reads the children, up to the end of the element the caller has read the start of
		/// </summary>
		internal void Deserialize(XmlReader reader)
		{
			while (reader.MoveToContent() == XmlNodeType.Element)
			{
				if (reader.IsStartElement("Address", Constants.AddressingNamespace.ToString()))
					address.Value = new Uri(reader.ReadElementString().Trim());
				else
					reader.Skip();
			}
		}
		#endregion
	}
}
