/*
 * Serves as the base for all discovery messages and converts a header and body to and from a SOAP
 * envelope in UTF-8 bytes. Serialize writes the envelope with the addressing and discovery
 * namespaces declared once at the top, then lets the header and body write themselves. Deserialize
 * reads the header first, picks the message subclass from its Action, installs the parsed header,
 * and lets that subclass's body read the rest. Any failure in either direction is traced, then
 * rethrown as InvalidOperationException.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using NORRIZO.WSAddressing;
using NORRIZO.WSDiscovery.Utilities;

namespace NORRIZO.WSDiscovery
{
    public abstract class WSDiscoveryMessage
    {
        /// <summary>
        /// Set by each subclass's constructor; Deserialize replaces it with the parsed header.
        /// </summary>
        internal Header header;
        internal Body body;

        internal WSDiscoveryMessage() { }

        public Header Header
        {
            get { return this.header; }
        }

        /// <summary>
        /// Subclasses hide this property with `new`, so a base reference still returns the untyped
        /// Body.
        /// </summary>
        public virtual Body Body
        {
            get { return this.body; }
        }

        public byte[] Serialize()
        {
            byte[] result = null;

            try
            {
                // I write the envelope
                MemoryStream ms = new MemoryStream();
                // Writes UTF-8 with no byte order mark into an in-memory buffer.
                XmlTextWriter writer =
                    new XmlTextWriter(new StreamWriter(ms, Utf8NoBomEncoding.Instance));

                writer.WriteStartDocument();
                writer.WriteStartElement(
                    Constants.EnvelopePrefix,
                    "Envelope",
                    Constants.EnvelopeNamespace.ToString());

                // Declaring both prefixes on Envelope lets the header and body elements in those
                // namespaces reuse them instead of redeclaring them.
                writer.WriteAttributeString(
                    "xmlns", NORRIZO.WSAddressing.Constants.AddressingNamespacePrefix, null, 
                    NORRIZO.WSAddressing.Constants.AddressingNamespace.ToString());
                
                writer.WriteAttributeString(
                    "xmlns", Constants.DiscoveryPrefix, null, 
                    Constants.DiscoveryNamespace.ToString());

                this.header.Serialize(writer);
                this.body.Serialize(writer);
                
                // Closes the still-open Envelope element, and Flush pushes the StreamWriter's
                // buffered text into the stream.
                writer.WriteEndDocument();
                writer.Flush();

                // GetBuffer returns the whole internal array, including unused capacity. With
                // Length 900 and Capacity 1024, only the first 900 bytes are copied, and a full
                // buffer is returned as is.
                if (ms.Length != ms.Capacity)
                {
                    result = new byte[ms.Length];
                    Array.Copy(ms.GetBuffer(), 0, result, 0, ms.Length);
                }
                else
                    result = ms.GetBuffer();
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.TraceError("Serialization exception: " + e.ToString());
                throw new InvalidOperationException("Serialization Error", e);
            }

            return result;
        }

        public static WSDiscoveryMessage Deserialize(byte[] xmlData)
        {
            WSDiscoveryMessage message = null;

            try
            {
                XmlTextReader reader = 
                    new XmlTextReader(new StreamReader(new MemoryStream(xmlData), Encoding.UTF8));
                // Whitespace nodes are dropped, so the element loops in Header and the bodies see
                // only elements and end tags.
                reader.WhitespaceHandling = WhitespaceHandling.None;
                // A document containing a DTD makes the reader throw, and the caller receives that
                // as a deserialization error. With the resolver set to null, no external resources
                // are loaded.
                reader.DtdProcessing = DtdProcessing.Prohibit;
                reader.XmlResolver = null;

                // Skips the XML declaration and any leading nodes so the reader sits on the
                // Envelope element.
                reader.MoveToContent();

                // The reader's current namespace is passed, so Envelope is accepted under any SOAP
                // namespace.
                reader.ReadStartElement("Envelope", reader.NamespaceURI);

                Header header = new Header();
                header.Deserialize(reader);
                
                // Exactly one of six known Action values selects the message type. Any other value
                // leaves message null, so the assignment below throws and the caller gets an
                // InvalidOperationException.
                if (header.Action.Equals(Constants.HelloAction))
                    message = new HelloMessage();
                else if (header.Action.Equals(Constants.ByeAction))
                    message = new ByeMessage();
                else if (header.Action.Equals(Constants.ProbeAction))
                    message = new ProbeMessage();
                else if (header.Action.Equals(Constants.ProbeMatchAction))
                    message = new ProbeMatchMessage();
                else if (header.Action.Equals(Constants.ResolveAction))
                    message = new ResolveMessage();
                else if (header.Action.Equals(Constants.ResolveMatchAction))
                    message = new ResolveMatchMessage();

                // Replaces the header the subclass constructor made, including its new id, with
                // the one that was received.
                message.header = header;
                // Continues from where Header.Deserialize stopped, which is the start of the Body
                // element.
                message.body.Deserialize(reader);                
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.TraceError("Deserialization exception: " + e.ToString());
                throw new InvalidOperationException("Deserialization error", e);
            }
            
            return message;
        }
    }
}
