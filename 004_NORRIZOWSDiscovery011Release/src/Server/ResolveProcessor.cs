using System;
using NORRIZO.WSAddressing;
using System.Net;

namespace NORRIZO.WSDiscovery.Server
{
	/// <summary>
	/// An processor that knows how to process Resolve messages.
	/// </summary>
	internal class ResolveProcessor : MessageProcessor
	{
		private MessageTransceiver messageTransceiver;
		private ApplicationSequenceGenerator applicationSequenceGenerator;
		private MetadataDictionary metaData;
		private ServiceScopeCollection scopes;
		private ServiceTypeCollection types;
		private EndpointReference endpointReference;
		private XaddrCollection xaddrs;


		#region Constructors

		/// <summary>
		/// Constructor that creates a ResolveProcessor.
		/// </summary>
		/// <param name="messageTransceiver">An MessageTransceiver</param>
		/// <param name="applicationSequenceGenerator">An object that knows how to generate ApplicationSequences.</param>
		/// <param name="metaData">An object that knows how to provide MetaData.</param>
		/// <param name="scopes">An object that knows how to provide the scopes.</param>
		/// <param name="types">An object that knows how to provide the types.</param>
		/// <param name="endpointReference">An object that knows how to provide EndpointReferences.</param>
		internal ResolveProcessor(MessageTransceiver messageTransceiver, ApplicationSequenceGenerator applicationSequenceGenerator, MetadataDictionary metaData, ServiceScopeCollection scopes, ServiceTypeCollection types, EndpointReference endpointReference, XaddrCollection xaddrs)
		{
			this.messageTransceiver = messageTransceiver;
			this.applicationSequenceGenerator = applicationSequenceGenerator;
			this.metaData = metaData;
			this.scopes = scopes;
			this.types = types;
			this.endpointReference = endpointReference;
			this.xaddrs = xaddrs;
		}
		#endregion Constructors

		#region Methods
		/// <summary>
		/// Builds one ResolveMatch describing this service and sends it, holding the metadata lock
		/// until the send returns.
		/// </summary>
		private void SendResolveMatch(ResolveMessage resolveMessage, IPEndPoint remoteEndPoint)
		{
			try
			{
				// Metadata stays locked while the reply is built and sent, so it cannot change
				// mid-message. The finally block releases it even when SendTo throws.
				metaData.Lock();

				ResolveMatchMessage resolveMatchMessage = new ResolveMatchMessage();
				// Carrying the Resolve's id lets the requester pair this reply with its own
				// request.
				resolveMatchMessage.Header.RelatesTo = resolveMessage.Header.Id;
				// Every reply takes a fresh application sequence.
				resolveMatchMessage.Header.ApplicationSequence = applicationSequenceGenerator.GetNewApplicationSequence();

				ServiceInfo serviceInfo = new ServiceInfo();
				serviceInfo.EndpointReference = endpointReference;
				serviceInfo.Metadata = metaData;
				serviceInfo.Xaddrs = xaddrs;
				serviceInfo.ServiceScopes = scopes;
				serviceInfo.ServiceTypes = types;
				resolveMatchMessage.Body.Matches.Add(serviceInfo);

				// A ReplyTo address becomes the destination. Without one, To is the anonymous URI
				// and the reply goes straight back to the sending endpoint. A ReplyTo equal to the
				// anonymous URI takes that same path.
				if (resolveMessage.Header.ReplyTo != null)
					resolveMatchMessage.Header.To = new To(resolveMessage.Header.ReplyTo.Address.Value);
				else
					resolveMatchMessage.Header.To = new To(Constants.AnonymousUri);

				// throws exception if SendTo fails
				if (resolveMatchMessage.Header.To.Value.Equals(Constants.AnonymousUri))
					messageTransceiver.SendTo(remoteEndPoint, resolveMatchMessage);
				else
					messageTransceiver.SendTo(resolveMatchMessage.Header.To.Value, resolveMatchMessage);
			}
			finally
			{
				metaData.Unlock();
			}
		}
		#endregion Methods

		/// <summary>
		/// Processes an ResolveMessage.
		/// </summary>
		/// <param name="message"></param>
		public override void ProcessMessage(IPEndPoint remoteEndPoint, WSDiscoveryMessage message)
		{
			ResolveMessage resolveMessage = message as ResolveMessage;
			if (resolveMessage != null)
			{
				// Replies only when the requested address equals this service's own. Other
				// Resolves get no answer.
				if (resolveMessage.Body.EndpointReference.Address.Value.Equals(endpointReference.Address.Value))
					SendResolveMatch(resolveMessage, remoteEndPoint);
			}
		}


		/// <summary>
		/// Filters ResolveMessages.
		/// </summary>
		/// <param name="message"></param>
		/// <returns>True if message is a ResolveMessage, else false.</returns>
		public override bool Filter(WSDiscoveryMessage message)
		{
			// Filters by type only; the address is checked in ProcessMessage.
			return message is ResolveMessage;
		}

		/// <summary>
		/// The implementation of the UseFilter property from the MessageProcessor class.
		/// </summary>
		public override bool UseFilter
		{
			get { return true; }
		}
	}
}
