using System;
using NORRIZO.WSAddressing;
using System.Net;

namespace NORRIZO.WSDiscovery.Server
{
	/// <summary>
	/// An processor that answers the Probe messages a service matches.
	/// </summary>
	internal class ProbeProcessor : MessageProcessor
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
		/// Constructor that creates a ProbeProcessor, from what the service is.
		/// </summary>
		internal ProbeProcessor(MessageTransceiver messageTransceiver, ApplicationSequenceGenerator applicationSequenceGenerator, MetadataDictionary metaData, ServiceScopeCollection scopes, ServiceTypeCollection types, EndpointReference endpointReference, XaddrCollection xaddrs)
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
		/// A probe matches when every type it names is one of the service's types,
		/// and every scope it names is matched by one of the service's scopes.
		/// </summary>
		private bool Matches(ProbeMessageBody probe)
		{
			if (probe.ServiceTypes != null)
				foreach (ServiceType type in probe.ServiceTypes)
					if (!types.Contains(type))
						return false;

			if (probe.ServiceScopes != null)
				foreach (ServiceScope probeScope in probe.ServiceScopes)
					if (!MatchesScope(probeScope, probe.ServiceScopes.MatchBy))
						return false;

			return true;
		}

		private bool MatchesScope(ServiceScope probeScope, Uri matchBy)
		{
			foreach (ServiceScope scope in scopes)
			{
				if (matchBy == null || matchBy.Equals(Constants.DefaultScopeMatch))
				{
					if (scope.Equals(probeScope))
						return true;
				}
				else if (matchBy.Equals(Constants.UuidScopeMatch))
				{
					if (scope.uuidEquals(probeScope))
						return true;
				}
				else if (matchBy.Equals(Constants.Strcmp0ScopeMatch))
				{
					if (scope.strcmp0Equals(probeScope))
						return true;
				}
				else if (matchBy.Equals(Constants.LdapScopeMatch))
				{
					if (scope.ldapEquals(probeScope))
						return true;
				}
			}
			return false;
		}

		private void SendProbeMatch(ProbeMessage probeMessage, IPEndPoint remoteEndPoint)
		{
			try
			{
				metaData.Lock();

				ProbeMatchMessage probeMatchMessage = new ProbeMatchMessage();
				probeMatchMessage.Header.RelatesTo = probeMessage.Header.Id;
				probeMatchMessage.Header.ApplicationSequence = applicationSequenceGenerator.GetNewApplicationSequence();
				probeMatchMessage.Header.To = new To(Constants.AnonymousUri);

				ServiceInfo serviceInfo = new ServiceInfo();
				serviceInfo.EndpointReference = endpointReference;
				serviceInfo.Metadata = metaData;
				serviceInfo.Xaddrs = xaddrs;
				serviceInfo.ServiceScopes = scopes;
				serviceInfo.ServiceTypes = types;
				probeMatchMessage.Body.Matches.Add(serviceInfo);

				messageTransceiver.SendTo(remoteEndPoint, probeMatchMessage);
			}
			finally
			{
				metaData.Unlock();
			}
		}
		#endregion Methods

		/// <summary>
		/// Answers a ProbeMessage the service matches.
		/// </summary>
		public override void ProcessMessage(IPEndPoint remoteEndPoint, WSDiscoveryMessage message)
		{
			ProbeMessage probeMessage = message as ProbeMessage;
			if (probeMessage != null && Matches(probeMessage.Body))
				SendProbeMatch(probeMessage, remoteEndPoint);
		}

		/// <summary>
		/// Filters ProbeMessages.
		/// </summary>
		/// <returns>True if message is a ProbeMessage, else false.</returns>
		public override bool Filter(WSDiscoveryMessage message)
		{
			return message is ProbeMessage;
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
