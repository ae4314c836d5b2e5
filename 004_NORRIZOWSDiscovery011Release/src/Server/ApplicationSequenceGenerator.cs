using System;

namespace NORRIZO.WSDiscovery.Server
{
	internal class ApplicationSequenceGenerator
	{
		private UInt32 instanceId;
		private UInt32 messageNumber;
		private Uri sequenceId;

		internal ApplicationSequenceGenerator(UInt32 instanceId, UInt32 initialMessageNumber)
		{
			this.instanceId    = instanceId;
			this.messageNumber = initialMessageNumber;
		}

		internal ApplicationSequenceGenerator(UInt32 instanceId, Uri sequenceId, UInt32 initialMessageNumber) :
			this(instanceId, initialMessageNumber)
		{
			this.sequenceId = sequenceId;
		}

		internal ApplicationSequenceGenerator() :
			this((UInt32)(DateTime.Now.Ticks/10000000), 0)
		{
		}

		internal ApplicationSequence GetNewApplicationSequence()
		{
			ApplicationSequence applicationSequence;
			lock(this)
			{
				applicationSequence = new ApplicationSequence(instanceId, messageNumber++);
			}
			applicationSequence.SequenceId = sequenceId;
			return applicationSequence;
		}
	}
}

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
		internal void Serialize(System.Xml.XmlWriter writer)
		{
			writer.WriteAttributeString("InstanceId", System.Xml.XmlConvert.ToString(instanceId));
			if (sequenceId != null)
				writer.WriteAttributeString("SequenceId", sequenceId.ToString());
			writer.WriteAttributeString("MessageNumber", System.Xml.XmlConvert.ToString(messageNumber));
		}

		/// <summary>
		/// Reads the attributes of the AppSequence element the reader stands on, and leaves it there.
		/// </summary>
		internal void Deserialize(System.Xml.XmlReader reader)
		{
			instanceId = System.Xml.XmlConvert.ToUInt32(reader.GetAttribute("InstanceId"));
			messageNumber = System.Xml.XmlConvert.ToUInt32(reader.GetAttribute("MessageNumber"));
			string sequence = reader.GetAttribute("SequenceId");
			if (sequence != null)
				sequenceId = new Uri(sequence);
		}
	}
}
