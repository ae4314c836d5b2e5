/*
 * Wraps the URI that identifies a message. Equals and GetHashCode both come from that URI, so ids
 * can be compared and used as hash keys. The id is written and read as plain element text.
 */
using System;
using System.Xml;

namespace NORRIZO.WSDiscovery
{
    /// <summary>
    /// The id of a message (wsa:MessageID, wsa:RelatesTo). Two ids are equal when their URIs are.
    /// </summary>
    public class MessageId
    {
        private Uri value;

        public MessageId() { }

        public MessageId(Uri value)
        {
            this.value = value;
        }

        public override bool Equals(object obj)
        {
            MessageId other = obj as MessageId;
            return other != null && Object.Equals(this.value, other.value);
        }

        public override int GetHashCode()
        {
            // A null URI hashes to 0, which agrees with Equals, since two ids with null URIs are
            // equal.
            return this.value == null ? 0 : this.value.GetHashCode();
        }

        internal void Serialize(XmlWriter writer)
        {
            writer.WriteString(this.value.ToString());
        }

        internal void Deserialize(XmlReader reader)
        {
            this.value = new Uri(reader.ReadString().Trim());
        }
    }
}
