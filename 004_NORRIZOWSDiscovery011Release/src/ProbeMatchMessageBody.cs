/*
 * Holds the list of matches in a ProbeMatch reply and converts it to and from the SOAP Body.
 * Serialize wraps each ServiceInfo in a ProbeMatch element inside ProbeMatches inside Body.
 * Deserialize walks the ProbeMatches children, builds a ServiceInfo for each ProbeMatch, and
 * closes the two wrapper elements at the end.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace NORRIZO.WSDiscovery
{
    public class ProbeMatchMessageBody : Body
    {
        private List<ServiceInfo> matches;

        internal ProbeMatchMessageBody()
        {
            this.matches = new List<ServiceInfo>();
        }

        /// <summary>
        /// Exposed as the live list, so callers add matches to it directly before serializing.
        /// </summary>
        public IList<ServiceInfo> Matches { get { return this.matches; } }

        internal override void Serialize(XmlWriter writer)
        {
            writer.WriteStartElement("Body", Constants.EnvelopeNamespace.ToString());
            writer.WriteStartElement("ProbeMatches", Constants.DiscoveryNamespace.ToString());

            // An empty list still produces an empty ProbeMatches element.
            foreach (ServiceInfo s in matches)
            {
                writer.WriteStartElement("ProbeMatch", Constants.DiscoveryNamespace.ToString());
                s.Serialize(writer);
                writer.WriteEndElement();
            }

            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        internal override void Deserialize(XmlReader reader)
        {
            // Accepts Body in whatever namespace the reader is positioned on.
            reader.ReadStartElement("Body", reader.NamespaceURI);
            reader.ReadStartElement("ProbeMatches", Constants.DiscoveryNamespace.ToString());

            while (!reader.EOF && reader.NodeType != XmlNodeType.EndElement)
            {
                if (reader.IsEmptyElement)
                    reader.ReadStartElement();
                else
                {
                    // Matched by local name only, so a ProbeMatch in any namespace is accepted.
                    if (reader.LocalName.Equals("ProbeMatch"))
                    {
                        reader.ReadStartElement();
                        ServiceInfo probeMatch = new ServiceInfo();
                        probeMatch.Deserialize(reader);
                        this.matches.Add(probeMatch);
                    }
                    else
                    {
                        System.Diagnostics.Trace.TraceError("Unknown element in WS discovery soap message: " + reader.LocalName);
                        reader.ReadStartElement();
                        // Skips every child of the unknown element, leaving the reader on its end
                        // tag for the ReadEndElement below.
                        while (!reader.EOF && reader.NodeType != XmlNodeType.EndElement)
                            reader.Skip();
                    }

                    // Closes the current ProbeMatch or unknown element, so the loop sees the next
                    // sibling or the ProbeMatches end tag.
                    reader.ReadEndElement();
                }
            }

            // Closes ProbeMatches first, then Body.
            reader.ReadEndElement();
            reader.ReadEndElement();
        }
    }
}
