using System;
using System.Xml;

namespace NORRIZO.WSDiscovery
{
	/// <summary>
	/// The application sequence of a message (d:AppSequence): lets a receiver order the messages of a sender.
	/// </summary>
	public class ApplicationSequence
	{
		private UInt32 instanceId;
		private Uri sequenceId;
		private UInt32 messageNumber;

		internal ApplicationSequence()
		{
		}

		internal ApplicationSequence(UInt32 instanceId, UInt32 messageNumber)
		{
			this.instanceId    = instanceId;
			this.messageNumber = messageNumber;
		}

		public UInt32 InstanceId
		{
			get { return instanceId; }
		}

		public Uri SequenceId
		{
			get { return sequenceId; }
			set { sequenceId = value; }
		}

		public UInt32 MessageNumber
		{
			get { return messageNumber; }
		}

		/// <summary>
		/// Writes the attributes of the AppSequence element the caller has started.
		/// </summary>
		internal void Serialize(XmlWriter writer)
		{
			// XmlConvert writes the numbers independent of culture, as XML expects.
			writer.WriteAttributeString("InstanceId", XmlConvert.ToString(instanceId));
			if (sequenceId != null)
				writer.WriteAttributeString("SequenceId", sequenceId.ToString());
			writer.WriteAttributeString("MessageNumber", XmlConvert.ToString(messageNumber));
		}

		/// <summary>
		/// Reads the attributes of the AppSequence element the reader stands on, and leaves it there.
		/// </summary>
		internal void Deserialize(XmlReader reader)
		{
			// InstanceId and MessageNumber are required: XmlConvert throws if either is missing,
			// not a number or outside the UInt32 range.
			instanceId = XmlConvert.ToUInt32(reader.GetAttribute("InstanceId"));
			messageNumber = XmlConvert.ToUInt32(reader.GetAttribute("MessageNumber"));
			string sequence = reader.GetAttribute("SequenceId");
			// Without this attribute, a SequenceId set earlier is kept.
			if (sequence != null)
				sequenceId = new Uri(sequence);
		}
	}
}
