/*
 * Sends WS-Discovery probes and collects the matches that come back. Callers fill the scope and
 * type filters, then call SendProbe. On the first call, SendProbe creates the transceiver and
 * registers the match processor with it. It then sends one probe, either to a proxy endpoint or by
 * multicast. Each match goes through the ProbeMatchHandler callback, which stores it in
 * probeMatches and raises ProbeMatchReceivedEvent. Every read or write of probeMatches takes
 * probeMatchesLock.
 */
using System;
using System.Collections.Generic;
using System.Net;
using NORRIZO.WSAddressing;

namespace NORRIZO.WSDiscovery.Client
{
    /// <summary>
    /// WS-Discovery client to find devices. Internal uses a <see cref="NORRIZO.WSDiscovery.MessageTransceiver"/> to send the probes.
    /// </summary>
    public sealed class ProbeClient : IDisposable
    {
        /// <summary>
        /// Raised once for each match that reaches ProbeMatchHandler, after the match has been
        /// stored.
        /// </summary>
        public event EventHandler<ProbeMatchEventArgs> ProbeMatchReceivedEvent;

        private bool disposed = false;
        /// <summary>
        /// Stays null until Initialize succeeds; Dispose touches it only when initialized is true.
        /// </summary>
        private MessageTransceiver messageTransceiver;
        private ServiceScopeCollection serviceScopeCollection;
        private ServiceTypeCollection serviceTypeCollection;
        /// <summary>
        /// Created in the constructor, so the same processor instance, with its callback already
        /// set, is the one added to the transceiver later.
        /// </summary>
        private ProbeMatchProcessor probeMatchProcessor;
        private object probeMatchesLock = new object();
        /// <summary>
        /// Guarded by probeMatchesLock. Matches accumulate across probes until ClearProbeMatches is
        /// called.
        /// </summary>
        private List<ServiceInfo> probeMatches;
        private bool initialized = false;

        public ProbeClient()
        {
            this.serviceScopeCollection = new ServiceScopeCollection();
            this.serviceTypeCollection = new ServiceTypeCollection();
            this.probeMatches = new List<ServiceInfo>();
            
            this.probeMatchProcessor = new ProbeMatchProcessor();
            // Links the processor back to this client so each match it delivers lands in
            // probeMatches and the event.
            this.probeMatchProcessor.ProbeMatchHandler = 
                new ProbeMatchProcessor.ProbeMatchDelegate(ProbeMatchHandler);
        }
        
        #region Service Scope handling
        /// <summary>
        /// Clears all service scopes.
        /// </summary>
        public void ClearServiceScope()
        {
            // Later probes then go out with no scope filter.
            this.serviceScopeCollection.Clear();            
        }

        /// <summary>
        /// Adds a single service scope.
        /// </summary>
        /// <param name="serviceScope">Service scope to add.</param>
        public void AddServiceScope(ServiceScope serviceScope)
        {
            // A null scope is ignored silently instead of being stored in the collection.
            if (serviceScope == null)
                return;

            this.serviceScopeCollection.Add(serviceScope);
        }

        /// <summary>
        /// Adds an array of service scopes.
        /// </summary>
        /// <param name="serviceScopes">Array of service scopes to add.</param>
        public void AddServiceScope(ServiceScopeCollection serviceScopes)
        {
            // Null or empty collections are ignored. Otherwise each item is added one by one to
            // the existing set, not in place of it.
            if (serviceScopes == null || serviceScopes.Count == 0)
                return;

            foreach (ServiceScope serviceScope in serviceScopes)
                this.serviceScopeCollection.Add(serviceScope);
        }
        #endregion

        #region Service Type handling
        /// <summary>
        /// Clears all service types.
        /// </summary>
        public void ClearServiceType()
        {
            this.serviceTypeCollection.Clear();
        }

        /// <summary>
        /// Adds a single service type.
        /// </summary>
        /// <param name="serviceType">Service type to add.</param>
        public void AddServiceType(ServiceType serviceType)
        {
            // A null type is ignored silently, like a null scope.
            if (serviceType == null)
                return;

            this.serviceTypeCollection.Add(serviceType);
        }

        /// <summary>
        /// Adds an array of service types.
        /// </summary>
        /// <param name="serviceTypes">Array of service types to add.</param>
        public void AddServiceType(ServiceTypeCollection serviceTypes)
        {
            // Same rules as the scope overload: null or empty input does nothing, and items are
            // appended.
            if (serviceTypes == null || serviceTypes.Count == 0)
                return;

            foreach (ServiceType serviceType in serviceTypes)
                this.serviceTypeCollection.Add(serviceType);
        }
        #endregion

        #region Probe match handling
        /// <summary>
        /// Clears the saved probe matches.
        /// </summary>
        public void ClearProbeMatches()
        {
            lock(probeMatchesLock)
            {
                this.probeMatches.Clear();
            }
        }

        /// <summary>
        /// Returns received probe matches.
        /// </summary>
        public System.Collections.ObjectModel.ReadOnlyCollection<ServiceInfo> ProbeMatches
        {
            get
            { 
                lock(probeMatchesLock)
                {
                    // Returns a snapshot copy taken under the lock. Callers can enumerate it
                    // freely, but matches that arrive later do not show up in it.
                    return new System.Collections.ObjectModel.ReadOnlyCollection<ServiceInfo>(new List<ServiceInfo>(this.probeMatches));
                }
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Sends the WS-Discovery probe. Responses are reported through the 
        /// <see cref="ProbeMatchReceivedEvent"/> and collected in <see cref="ProbeMatches"/>.
        /// </summary>
        public bool SendProbe()
        {
            // Initialization is lazy. If it failed earlier it is tried again here, and false means
            // no probe was sent.
            if (!Initialize())
                return false;

            ProbeMessage probeMessage = new ProbeMessage();
            
            // The probe carries whatever filters are set at the moment of sending.
            probeMessage.Body.ServiceScopes = serviceScopeCollection;                
            probeMessage.Body.ServiceTypes = serviceTypeCollection;
            
            // Hands this probe's message id to the match processor as its RelatesTo value before
            // anything is sent.
            probeMatchProcessor.RelatesTo = probeMessage.Header.Id;
            
            // When a proxy address is known, the probe is sent to the proxy by unicast, with its
            // To header rewritten to the proxy's address.
            if (ClientRepository.IsProxyAddressValid)
            {
                Address proxyAddress = new Address();
                IPEndPoint proxyEndPoint = new IPEndPoint(IPAddress.Any, 0);
                // Fills the placeholder address and endpoint, passed by ref, with the stored proxy
                // values.
                ClientRepository.GetProxyAddress(ref proxyAddress, ref proxyEndPoint);
                To originalTo = probeMessage.Header.To;
                probeMessage.Header.To = new To(proxyAddress.Value);
                                
                // Try to send to remote proxy address. If it fails, reset the remote directory
                // service address and send a multicast again...
                if (!messageTransceiver.SendTo(proxyEndPoint, probeMessage))
                {
                    // Restores the default To and forgets the proxy, so the fallback multicast and
                    // later probes go to the multicast group.
                    probeMessage.Header.To = originalTo;
                    ClientRepository.ProxyAddressReset();                    
                    messageTransceiver.SendMulticast(probeMessage);
                }
            }
            else
            {
                messageTransceiver.SendMulticast(probeMessage);
            }
                
            // True means a send was attempted. It does not mean any device answered.
            return true;            
        }

        private bool Initialize()
        {
            // Returns at once after the first successful setup, so the transceiver is built only
            // once.
            if (initialized)
                return true;

            try
            {
                messageTransceiver = new MessageTransceiver();
                // Initialize is called before the processor is added, and initialized is set only
                // when both steps succeed.
                messageTransceiver.Initialize();
                messageTransceiver.AddMessageProcessor(this.probeMatchProcessor);

                initialized = true;
                return true;
            }
            catch
            {
                // Any exception is swallowed and reported only as false. initialized stays false,
                // so the next SendProbe retries.
                return false;
            }
        }
        #endregion
        
        /// <summary>
        /// Runs for each match the processor passes on. The store happens under the lock, and the
        /// event is raised only after the lock is released, so subscriber code never runs while
        /// holding it.
        /// </summary>
        private void ProbeMatchHandler(ServiceInfo probeMatch)
        {
            lock (this.probeMatchesLock)
            {
                probeMatches.Add(probeMatch); 
            }

            // Copying the delegate to a local first means an unsubscribe between the null check
            // and the call cannot leave a null to invoke.
            EventHandler<ProbeMatchEventArgs> handler = ProbeMatchReceivedEvent;
            if (handler != null)
                handler(this, new ProbeMatchEventArgs(probeMatch));
        }

        private void Dispose(bool disposing)
        {
            if (!disposed)
            {
                // The transceiver is disposed only on an explicit Dispose. On the finalizer path
                // (disposing false) it is not touched.
                if (disposing && initialized)
                {
                    messageTransceiver.Dispose();
                }                
            }
            disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            // Explicit disposal has already done the cleanup, so the finalizer is suppressed.
            GC.SuppressFinalize(this);
        }

        ~ProbeClient()
        {
            Dispose(false);
        }
    }
}
