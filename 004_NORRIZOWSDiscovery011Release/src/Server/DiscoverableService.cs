using System;
using NORRIZO.WSAddressing;

namespace NORRIZO.WSDiscovery.Server
{
	/// <summary>
	/// Base class of a web service that can be discovered. Its class is tagged with
	/// <see cref="TypeAttribute"/> and <see cref="ScopeAttribute"/> (each may repeat) and
	/// optionally a <see cref="LocationAttribute"/>, the address announced instead of the web server's.
	/// </summary>
	/// <remarks>
	/// When the web server hands the service its address, the service says Hello, answers the
	/// Probes it matches and the Resolves for its endpoint reference; it says Bye when disposed.
	/// </remarks>
	public abstract class DiscoverableService : NORRIZO.ISetLocation, IDisposable
	{
		private object serviceLock = new object();
		private MessageTransceiver messageTransceiver;
		private ApplicationSequenceGenerator applicationSequenceGenerator = new ApplicationSequenceGenerator();
		private MetadataDictionary metadataDictionary = new MetadataDictionary();
		private ServiceScopeCollection scopes = new ServiceScopeCollection();
		private ServiceTypeCollection types = new ServiceTypeCollection();
		private EndpointReference endpointReference = new EndpointReference();
		private XaddrCollection xaddrs = new XaddrCollection();
		private Uri location;
		private bool disposed = false;

		/// <summary>
		/// Reads the service's types, scopes and location from the attributes of its class.
		/// </summary>
		protected DiscoverableService()
		{
			endpointReference.Address.Value = new Uri("urn:uuid:" + Guid.NewGuid());

			foreach (TypeAttribute typeAttribute in GetType().GetCustomAttributes(typeof(TypeAttribute), true))
				types.Add(typeAttribute.Type);

			foreach (ScopeAttribute scopeAttribute in GetType().GetCustomAttributes(typeof(ScopeAttribute), true))
				scopes.Add(scopeAttribute.Scope);

			foreach (LocationAttribute locationAttribute in GetType().GetCustomAttributes(typeof(LocationAttribute), true))
				location = locationAttribute.Uri;

			metadataDictionary.MetadataChanged += new MetadataDictionary.MetadataChangedEventHandler(MetadataChanged);
		}

		/// <summary>
		/// The service's metadata; <see cref="MetadataDictionary.Update"/> announces a new metadata version.
		/// </summary>
		public MetadataDictionary MetadataDictionary
		{
			get { return metadataDictionary; }
		}

		#region ISetLocation Members

		/// <summary>
		/// Called by the web server with the service's address: from then on the service can be discovered.
		/// </summary>
		/// <param name="location">The address the web server serves the service at</param>
		public void SetLocation(Uri location)
		{
			lock (serviceLock)
			{
				xaddrs.Clear();
				xaddrs.Add(this.location != null ? this.location : location);

				if (messageTransceiver == null)
				{
					MessageTransceiver transceiver = new MessageTransceiver();
					transceiver.Initialize();
					transceiver.AddMessageProcessor(new ProbeProcessor(transceiver, applicationSequenceGenerator, metadataDictionary, scopes, types, endpointReference, xaddrs));
					transceiver.AddMessageProcessor(new ResolveProcessor(transceiver, applicationSequenceGenerator, metadataDictionary, scopes, types, endpointReference, xaddrs));
					messageTransceiver = transceiver;
				}

				SendHello();
			}
		}
		#endregion

		private void MetadataChanged(object sender, MetadataChangedEventArgs e)
		{
			lock (serviceLock)
			{
				if (messageTransceiver != null && !disposed)
					SendHello();
			}
		}

		/// <summary>
		/// Multicasts the Hello <see cref="Constants.NumberOfAnnouncements"/> times.
		/// </summary>
		private void SendHello()
		{
			try
			{
				metadataDictionary.Lock();

				HelloMessage helloMessage = new HelloMessage();
				helloMessage.Header.ApplicationSequence = applicationSequenceGenerator.GetNewApplicationSequence();
				helloMessage.Body.EndpointReference = endpointReference;
				helloMessage.Body.ServiceTypes = types;
				helloMessage.Body.ServiceScopes = scopes;
				helloMessage.Body.Xaddrs = xaddrs;
				helloMessage.Body.Metadata = metadataDictionary;

				for (int i = 0; i < Constants.NumberOfAnnouncements; i++)
					messageTransceiver.SendMulticast(helloMessage);
			}
			finally
			{
				metadataDictionary.Unlock();
			}
		}

		#region IDisposable Members

		/// <summary>
		/// Says Bye and stops answering; the web server calls it when it removes the service.
		/// </summary>
		public void Dispose()
		{
			lock (serviceLock)
			{
				if (disposed)
					return;
				disposed = true;

				if (messageTransceiver != null)
				{
					ByeMessage byeMessage = new ByeMessage();
					byeMessage.Header.ApplicationSequence = applicationSequenceGenerator.GetNewApplicationSequence();
					byeMessage.Body.EndpointReference = endpointReference;
					messageTransceiver.SendMulticast(byeMessage);
					messageTransceiver.Dispose();
				}

				metadataDictionary.Dispose();
			}
		}
		#endregion
	}
}
