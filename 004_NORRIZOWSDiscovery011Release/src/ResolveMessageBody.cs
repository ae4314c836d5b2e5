/*
 * Holds the endpoint reference of a Resolve request and converts it to and from the SOAP Body.
 * Serialize writes it as EndpointReference inside Resolve inside Body. Deserialize walks the
 * Resolve children, reads an EndpointReference when it finds one, skips any other element, and
 * finally closes Resolve and Body.
 */
using System;
using System.Xml;
using NORRIZO.WSAddressing;

namespace NORRIZO.WSDiscovery
{
    public class ResolveMessageBody : Body
    {
        private EndpointReference endpointReference;

        internal ResolveMessageBody() { }

        public EndpointReference EndpointReference
        {
            get { return this.endpointReference; }
            set { this.endpointReference = value; }
        }

        internal override void Serialize(XmlWriter writer)
        {
            writer.WriteStartElement("Body", Constants.EnvelopeNamespace.ToString());
            writer.WriteStartElement("Resolve", Constants.DiscoveryNamespace.ToString());
            
            writer.WriteStartElement("EndpointReference",
                NORRIZO.WSAddressing.Constants.AddressingNamespace.ToString());
            // The reference must be set before serializing.
            this.endpointReference.Serialize(writer);
            writer.WriteEndElement();

            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        internal override void Deserialize(XmlReader reader)
        {
            // Body is accepted in the reader's current namespace, whatever that is.
            reader.ReadStartElement("Body", reader.NamespaceURI);
            reader.ReadStartElement("Resolve", Constants.DiscoveryNamespace.ToString());

            while (!reader.EOF && reader.NodeType != XmlNodeType.EndElement)
            {
                // Empty children carry nothing to read here and are simply stepped over.
                if (reader.IsEmptyElement)
                    reader.ReadStartElement();
                else
                {
                    // The name is captured before ReadStartElement because the reader then moves
                    // into the element's content.
                    String localName = reader.LocalName;
                    reader.ReadStartElement();

                    switch (localName)
                    {
                        case "EndpointReference":
                            this.endpointReference = new EndpointReference();
                            // If several EndpointReference elements appear, the last one read
                            // replaces the earlier ones.
                            this.endpointReference.Deserialize(reader);
                            break;
                        default:
                            System.Diagnostics.Trace.TraceError("Unknown element in WS discovery soap message: " + localName);
                            // Skips the unknown element's children up to its end tag, which the
                            // shared ReadEndElement below then consumes.
                            while (!reader.EOF && reader.NodeType != XmlNodeType.EndElement)
                                reader.Skip();
                            break;
                    }

                    reader.ReadEndElement();
                }
            }

            // Closes Resolve, then Body.
            reader.ReadEndElement();
            reader.ReadEndElement();
        }
    }
}
