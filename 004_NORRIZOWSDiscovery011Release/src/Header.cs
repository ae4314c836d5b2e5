/*
 * Holds the addressing header of a discovery message and converts it to and from the SOAP Header
 * element. A new instance gets a random uuid message id and the default discovery To address. The
 * owning message sets Action, and the other fields are optional. Serialize writes To, Action and
 * MessageID in that order, then RelatesTo and AppSequence only when they are set. Deserialize
 * reads the children in any order, skips what it does not know, and leaves the reader just past
 * the Header end tag, ready for the body.
 */
using System;
using System.Xml;
using NORRIZO.WSAddressing;
using NORRIZO.WSDiscovery.Utilities;

namespace NORRIZO.WSDiscovery
{
    public class Header
    {
        private MessageId id;
        private MessageId relatesTo;
        private To to;
        private EndpointReference replyTo;
        private ApplicationSequence applicationSequence;
        private Uri action;

        public Header()
        {
            // Example of the produced id: "uuid:" followed by the GUID's hyphenated text, a new
            // value per header.
            this.id = new MessageId(new Uri("uuid:" + Guid.NewGuid()));
            this.to = new To(Constants.DiscoveryUri);
        }

        public MessageId Id
        {
            get { return this.id; }
            set { this.id = value; }
        }

        public MessageId RelatesTo
        {
            get { return this.relatesTo; }
            set { this.relatesTo = value; }
        }

        public To To
        {
            get { return this.to; }
            set { this.to = value; }
        }

        public EndpointReference ReplyTo
        {
            get { return this.replyTo; }
            set { this.replyTo = value; }
        }

        public ApplicationSequence ApplicationSequence
        {
            get { return this.applicationSequence; }
            set { this.applicationSequence = value; }
        }

        internal Uri Action
        {
            get { return this.action; }
            set { this.action = value; }
        }

        internal void Serialize(XmlWriter writer)
        {
            writer.WriteStartElement("Header", Constants.EnvelopeNamespace.ToString());
            writer.WriteStartElement("To", NORRIZO.WSAddressing.Constants.AddressingNamespace.ToString());
            to.Serialize(writer);
            writer.WriteEndElement();

            writer.WriteStartElement("Action", NORRIZO.WSAddressing.Constants.AddressingNamespace.ToString());
            // Action must be set before serializing; the message subclasses set it in their
            // constructors.
            writer.WriteString(this.action.ToString());
            writer.WriteEndElement();

            writer.WriteStartElement("MessageID", NORRIZO.WSAddressing.Constants.AddressingNamespace.ToString());
            id.Serialize(writer);
            writer.WriteEndElement();

            // RelatesTo is emitted only on replies that set it, so a Probe carries no RelatesTo
            // element.
            if (relatesTo != null)
            {
                writer.WriteStartElement("RelatesTo", NORRIZO.WSAddressing.Constants.AddressingNamespace.ToString());
                relatesTo.Serialize(writer);
                writer.WriteEndElement();
            }

            if (applicationSequence != null)
            {
                writer.WriteStartElement("AppSequence",
                    Constants.DiscoveryNamespace.ToString());
                applicationSequence.Serialize(writer);
                writer.WriteEndElement();
            }

            writer.WriteEndElement();
        }
        
        internal void Deserialize(XmlReader reader)
        {
            // Passing the reader's own namespace means a Header element in any namespace is
            // accepted.
            reader.ReadStartElement("Header", reader.NamespaceURI);

            while (!reader.EOF && reader.NodeType != XmlNodeType.EndElement)
            {
            	// Tested before the empty-element branch. AppSequence has no content, so that
            	// branch would otherwise discard it unread.
            	if (reader.IsStartElement("AppSequence", Constants.DiscoveryNamespace.ToString()))
				{
            		this.applicationSequence = new ApplicationSequence();
            		this.applicationSequence.Deserialize(reader);
					// After ApplicationSequence has read the element, this moves the reader past
					// its start tag.
					reader.ReadStartElement();
				}
            	else if (reader.IsEmptyElement)
                    reader.ReadStartElement();
                else
                {
                    if (reader.IsStartElement("Action", NORRIZO.WSAddressing.Constants.AddressingNamespace.ToString()))
                    {
                        reader.ReadStartElement();
                        // A missing or non-URI Action text throws here, and the message-level
                        // Deserialize reports the failure.
                        this.action = new Uri(reader.ReadString());
                        reader.ReadEndElement();
                    }
                    else if (reader.IsStartElement("MessageID", NORRIZO.WSAddressing.Constants.AddressingNamespace.ToString()))
                    {
                        reader.ReadStartElement();
                        // Reads into the id created by the constructor instead of making a new
                        // one.
                        this.id.Deserialize(reader);
                        reader.ReadEndElement();
                    }
                    else if (reader.IsStartElement("RelatesTo", NORRIZO.WSAddressing.Constants.AddressingNamespace.ToString()))
                    {
                        reader.ReadStartElement(); 
                        relatesTo = new MessageId();
                        relatesTo.Deserialize(reader);
                        reader.ReadEndElement();
                    }
                    else if (reader.IsStartElement("To", NORRIZO.WSAddressing.Constants.AddressingNamespace.ToString()))
                    {
                        reader.ReadStartElement();
                        to = new To();
                        to.Deserialize(reader);
                        reader.ReadEndElement();
                    }
                    else
                    {
                        // else skip
                        System.Diagnostics.Trace.TraceWarning("Unknown element was skipped: " + reader.Name);
                        // Unknown elements are skipped with their whole subtree, so extension
                        // headers do not break parsing.
                        reader.Skip();
                    }
                }
            }
            // At this point the reader sits on the Header end tag, and Skip moves it on to the
            // following Body element.
            reader.Skip();
        }
    }
}
