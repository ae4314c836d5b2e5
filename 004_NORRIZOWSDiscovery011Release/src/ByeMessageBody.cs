/*
 * Writes and reads the Body, Bye and EndpointReference element nesting of a WS-Discovery Bye
 * message, and the endpoint reference handles its own inner content. Deserialize expects the
 * reader to be positioned on the Body start element.
 */
using System.Diagnostics;
using NORRIZO.WSAddressing;

namespace NORRIZO.WSDiscovery
{
	using System.Xml;
	/// <summary>
	/// A ByeMessageBody class. Contains a field for EndpointReference.
	/// </summary>
	public class ByeMessageBody : Body
	{
		private EndpointReference _endpointReference;


		internal ByeMessageBody()
		{ }


		/// <summary>
		/// Gets or sets EndpointReference.
		/// </summary>
		public EndpointReference EndpointReference
		{
			get
			{
				return _endpointReference;
			}
			set
			{
				_endpointReference = value;
			}
		}



		internal override void Serialize(System.Xml.XmlWriter writer)
		{
			writer.WriteStartElement("Body", Constants.EnvelopeNamespace.ToString());
			writer.WriteStartElement("Bye", Constants.DiscoveryNamespace.ToString());
			writer.WriteStartElement("EndpointReference", Constants.DiscoveryNamespace.ToString());
			// The endpoint reference must be set before Serialize, because its contents come from
			// its own Serialize call.
			_endpointReference.Serialize(writer);
			writer.WriteEndElement(); // EndpointReference
			writer.WriteEndElement(); // Bye
			writer.WriteEndElement(); // Body
		}

		internal override void Deserialize(System.Xml.XmlReader reader)
		{
			// Body is accepted in whatever namespace the reader reports, while Bye must be in the
			// discovery namespace.
			reader.ReadStartElement("Body", reader.NamespaceURI);
			reader.ReadStartElement("Bye", Constants.DiscoveryNamespace.ToString());
			while (!reader.EOF && !(reader.NodeType == XmlNodeType.EndElement))
			{
				// Empty child elements have no end tag for the ReadEndElement below, so they are
				// consumed whole and ignored.
				if (reader.IsEmptyElement)
				{
					reader.ReadStartElement();
					continue;
				}
				var localName = reader.LocalName;
				reader.ReadStartElement();
				switch (localName)
				{
					case "EndpointReference":
						_endpointReference = new EndpointReference();
						_endpointReference.Deserialize(reader);
						break;
					default:
						Trace.TraceError("Unknown element in WS discovery soap message: " + localName);
						// Skips the unknown element's children up to its own end tag, so the
						// ReadEndElement below closes it.
						while (!reader.EOF && reader.NodeType != XmlNodeType.EndElement)
							reader.Skip();
						break;
				}
				reader.ReadEndElement();
			}
			// Closes Bye and then Body, leaving the reader after the message body.
			reader.ReadEndElement();
			reader.ReadEndElement();
		}
	}
}
