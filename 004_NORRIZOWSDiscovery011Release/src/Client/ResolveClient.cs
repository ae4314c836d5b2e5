using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net;
using System.Runtime.CompilerServices;
using NORRIZO.WSAddressing;

namespace NORRIZO.WSDiscovery.Client
{
	/// <summary>
	/// This class is used to send out WS-Discovery Resolve messages over adhoc UDP multicast.
	/// </summary>
	public sealed class ResolveClient : IDisposable
	{
		/// <summary>
		/// Occurs when a Resolve match response is received in response to resolve messages.
		/// </summary>
		public event EventHandler<ResolveMatchEventArgs> ResolveMatchReceivedEvent;
		private bool _disposed;
		private object _resolveMatchesLock = new object();
		private MessageTransceiver _messageTransceiver;
		/// <summary>
		/// Stays null until the setter is called, and it is sent as is.
		/// </summary>
		private EndpointReference _endpointReference;
		private ResolveMatchProcessor _resolveMatchProcessor;
		private List<ServiceInfo> _resolveMatches;
		private bool _initialized;

		/// <summary>
		/// Constructor that creates a resolve client.
		/// </summary>
		public ResolveClient()
		{
			_resolveMatches = new List<ServiceInfo>();
			_resolveMatchProcessor = new ResolveMatchProcessor();
			// The handler is wired in the constructor so it is already in place when Initialize
			// registers the processor.
			_resolveMatchProcessor.ResolveMatchHandler = new ResolveMatchProcessor.ResolveMatchDelegate(ResolveMatchHandler);
		}

		/// <summary>
		/// A set-only Endpoint Reference to resolve
		/// </summary>
		public EndpointReference EndpointReference
		{
			set
			{
				_endpointReference = value;
			}
		}

		/// <summary>
		/// Clears the contents of the buffers that store received ResolveMatches.
		/// </summary>
		public void ClearResolveMatches()
		{
			lock (_resolveMatchesLock)
			{
				_resolveMatches.Clear();
			}
		}

		/// <summary>
		/// A read-only collection of ServiceInfos that has been received by sending ResolveMessages.
		/// </summary>
		public ReadOnlyCollection<ServiceInfo> ResolveMatches
		{
			get
			{
				lock (_resolveMatchesLock)
				{
					return new ReadOnlyCollection<ServiceInfo>(new List<ServiceInfo>(_resolveMatches));
				}
			}
		}


		/// <summary>
		/// Sends a WS-Discovery Resolve message. 
		/// <para>If proxy is set, a UDP single cast message will be sent to the proxy unless it fails. In that case a multicast is used.</para>
		/// <para>If no proxy is set, a multicast is used.</para>
		/// </summary>
		/// <returns>true if resolve message is sent</returns>
		public bool SendResolve()
		{
			ResolveMessage resolveMessage;
			Address proxyAddress;
			IPEndPoint proxyEndPoint;
			To originalTo;

			if (!Initialize())
				return false;

			resolveMessage = new ResolveMessage();
			resolveMessage.Body.EndpointReference = _endpointReference;
			// The id is handed to the processor before sending. The filter then passes only
			// replies that carry this RelatesTo, and each new resolve replaces it.
			_resolveMatchProcessor.RelatesTo = resolveMessage.Header.Id;

			if (ClientRepository.IsProxyAddressValid)
			{
				proxyAddress = new Address();
				// Placeholders only; GetProxyAddress overwrites both.
				proxyEndPoint = new IPEndPoint(IPAddress.Any, 0);

				ClientRepository.GetProxyAddress(ref proxyAddress, ref proxyEndPoint);

				// The original To is kept so the multicast fallback is addressed to discovery and
				// not to the proxy.
				originalTo = resolveMessage.Header.To;
				resolveMessage.Header.To = new To(proxyAddress.Value);
				if (!_messageTransceiver.SendTo(proxyEndPoint, resolveMessage))
				{
					resolveMessage.Header.To = originalTo;
					// After a failed unicast the proxy is dropped for every client, and this and
					// later sends use multicast.
					ClientRepository.ProxyAddressReset();
					_messageTransceiver.SendMulticast(resolveMessage);
				}
			}
			else
			{
				_messageTransceiver.SendMulticast(resolveMessage);
			}
			// True means a send was attempted. The multicast result is not checked.
			return true;
		}

		/// <summary>
		/// Method that sets up the UDP client.
		/// </summary>
		private bool Initialize()
		{
			if (_initialized)
				return true;

			try
			{
				// If anything here throws, _initialized stays false and the next SendResolve
				// retries setup.
				_messageTransceiver = new MessageTransceiver();
				_messageTransceiver.Initialize();
				_messageTransceiver.AddMessageProcessor(_resolveMatchProcessor);
				_initialized = true;
				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Callback that gets hooked up on the delegate in the ResolveProcessor class, occurs on Resolve Match responses.
		/// </summary>
		/// <param name="resolveMatch"></param>
		private void ResolveMatchHandler(ServiceInfo resolveMatch)
		{
			lock (_resolveMatchesLock)
			{
				_resolveMatches.Add(resolveMatch);
			}
			EventHandler<ResolveMatchEventArgs> handler = ResolveMatchReceivedEvent;
			if (handler != null)
				handler(this, new ResolveMatchEventArgs(resolveMatch));
		}


		private void Dispose(bool disposing)
		{
			if (!_disposed)
			{
				// Only a successfully initialized client owns a transceiver. The finalizer path
				// skips managed cleanup.
				if (disposing && _initialized)
				{
					_messageTransceiver.Dispose();
				}
			}
			_disposed = true;
		}

		/// <summary>
		/// Disposes all resources held by this resolve client.
		/// <para>This includes stopping the message transceiver. Closing all sockets and waiting for all thread to return.</para>
		/// <para>Can block for upto 2 seconds waiting for threads to finish.</para>
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		~ResolveClient()
		{
			Dispose(false);
		}

	}
}
