/*
 * Writes and reads the SOAP Body of a discovery Probe. Serialize emits Body and Probe elements,
 * adding Types and Scopes children only when the inherited types or scopes are set. Deserialize
 * walks the same structure back into those fields.
 */
using System;
using System.Xml;

namespace NORRIZO.WSDiscovery
{
	/// <summary>
	/// Probe message body
	/// </summary>
	public class ProbeMessageBody : ServiceInfo
	{
		internal ProbeMessageBody()
		{
		}


		internal override void Serialize(XmlWriter writer)
		{
			writer.WriteStartElement("Body", Constants.EnvelopeNamespace.ToString());
			writer.WriteStartElement("Probe", Constants.DiscoveryNamespace.ToString());
			if (types != null)
			{
				writer.WriteStartElement("Types", Constants.DiscoveryNamespace.ToString());
				types.Serialize(writer);
				writer.WriteEndElement();
			}
			if (scopes != null)
			{
				writer.WriteStartElement("Scopes", Constants.DiscoveryNamespace.ToString());
				if (scopes.MatchBy != null)
					writer.WriteAttributeString("MatchBy", scopes.MatchBy.ToString());
				scopes.Serialize(writer);
				writer.WriteEndElement();
			}
			writer.WriteEndElement();
			writer.WriteEndElement();
		}

		internal override void Deserialize(XmlReader reader)
		{
			// Body is matched in whatever namespace the reader is on, so the envelope namespace is
			// not checked here; Probe must be in the discovery namespace.
			reader.ReadStartElement("Body", reader.NamespaceURI);
			reader.ReadStartElement("Probe", Constants.DiscoveryNamespace.ToString());
			while (!reader.EOF && reader.NodeType != XmlNodeType.EndElement)
			{
				// An empty child such as an empty Types element is consumed without setting
				// anything, so types or scopes keep their previous values.
				if (reader.IsEmptyElement)
					reader.ReadStartElement();
				else
				{
					switch (reader.LocalName)
					{
						case "Types":
							reader.ReadStartElement();
							types = new ServiceTypeCollection();
							types.Deserialize(reader);
							break;
						case "Scopes":
							// MatchBy has to be read before ReadStartElement moves the reader off
							// the start tag and its attributes; a missing attribute leaves MatchBy
							// null.
							string matchBy = reader.GetAttribute("MatchBy");
							reader.ReadStartElement();
							scopes = new ServiceScopeCollection();
							scopes.MatchBy = matchBy != null ? new Uri(matchBy) : null;
							scopes.Deserialize(reader);
							break;
						default:
							System.Diagnostics.Trace.TraceError("Unknown element in WS discovery soap message: " + reader.LocalName);
							reader.ReadStartElement();
							while (!reader.EOF && reader.NodeType != XmlNodeType.EndElement)
								reader.Skip();
							break;
					}
					// ReadEndElement expects the reader on the child's end tag, so
					// types.Deserialize and scopes.Deserialize must stop there.
					reader.ReadEndElement();
				}
			}
			reader.ReadEndElement();
			reader.ReadEndElement();
		}
	}
}
