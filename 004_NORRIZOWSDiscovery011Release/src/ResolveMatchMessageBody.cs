/*
 * Holds the service infos returned in a ResolveMatches reply and converts them to and from the
 * SOAP Body. Serialize wraps each match in a ResolveMatch element, and Deserialize appends one
 * ServiceInfo per ResolveMatch element to the same list.
 */
using System;
using System.Xml;
using System.Collections.Generic;

namespace NORRIZO.WSDiscovery
{
	/// <summary>
	/// Represents the content of a resolve match message
	/// </summary>
	public class ResolveMatchMessageBody : Body
	{
		/// <summary>
		/// Created in the constructor and handed out directly through Matches, so callers fill this
		/// list before Serialize.
		/// </summary>
		private List<ServiceInfo> matches;

		internal ResolveMatchMessageBody()
		{
			matches = new List<ServiceInfo>();
		}

		/// <summary>
		/// The list of service infos, which represent the returned matches
		/// </summary>
		public IList<ServiceInfo> Matches
		{
			get { return matches; }
		}

		internal override void Serialize(XmlWriter writer)
		{
			writer.WriteStartElement("Body", Constants.EnvelopeNamespace.ToString());
			writer.WriteStartElement("ResolveMatches", Constants.DiscoveryNamespace.ToString());
			foreach (ServiceInfo serviceInfo in matches)
			{
				writer.WriteStartElement("ResolveMatch", Constants.DiscoveryNamespace.ToString());
				serviceInfo.Serialize(writer);
				writer.WriteEndElement();
			}
			writer.WriteEndElement();
			writer.WriteEndElement();
		}

		internal override void Deserialize(XmlReader reader)
		{
			reader.ReadStartElement("Body", reader.NamespaceURI);
			reader.ReadStartElement("ResolveMatches", Constants.DiscoveryNamespace.ToString());
			while (!reader.EOF && reader.NodeType != XmlNodeType.EndElement)
			{
				// An empty ResolveMatch element is consumed and adds no match.
				if (reader.IsEmptyElement)
					reader.ReadStartElement();
				else
				{
					if (reader.LocalName.Equals("ResolveMatch"))
					{
						reader.ReadStartElement();
						ServiceInfo serviceInfo = new ServiceInfo();
						serviceInfo.Deserialize(reader);
						// The list is not cleared first, so matches from an earlier Deserialize on
						// the same object remain.
						matches.Add(serviceInfo);
					}
					else
					{
						// Unknown elements are logged and their children skipped, so parsing
						// continues with the next sibling.
						System.Diagnostics.Trace.TraceError("Unknown element in WS discovery soap message: " + reader.LocalName);
						reader.ReadStartElement();
						while (!reader.EOF && reader.NodeType != XmlNodeType.EndElement)
							reader.Skip();
					}
					reader.ReadEndElement();
				}
			}
			reader.ReadEndElement();
			reader.ReadEndElement();
		}
	}
}
