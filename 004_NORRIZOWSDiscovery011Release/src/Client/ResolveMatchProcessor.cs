using System;
using System.Net;

namespace NORRIZO.WSDiscovery.Client
{
	/// <summary>
	/// Class that knows how to process ResolveMatches.
	/// </summary>
	internal class ResolveMatchProcessor : MessageProcessor
	{
		internal delegate void ResolveMatchDelegate(ServiceInfo resolveMatch);

		private object _relatesToLock = new object();
		private MessageId _relatesTo;
		private ResolveMatchDelegate _resolveMatchDelegate;

		/// <summary>
		/// Constructor that creates a ResolveMatch processor.
		/// </summary>
		internal ResolveMatchProcessor()
		{ }

		/// <summary>
		/// Processes an ResolveMatch message.
		/// </summary>
		/// <param name="message">The ResolveMatch message to process.</param>
		public override void ProcessMessage(IPEndPoint remoteEndPoint, WSDiscoveryMessage message)
		{
			// This relies on Filter having accepted the message. Any other message type gives null
			// here.
			ResolveMatchMessage resolveMatchMessage = message as ResolveMatchMessage;
			foreach (ServiceInfo resolveMatch in resolveMatchMessage.Body.Matches)
			{
				// Each match is adjusted using the sender's endpoint before the handler sees it.
				resolveMatch.SolveMultihomedXaddr(remoteEndPoint);
				if (_resolveMatchDelegate != null)
					_resolveMatchDelegate(resolveMatch);
			}
		}

		/// <summary>
		/// The implementation of the UseFilter property from the MessageProcessor class.
		/// </summary>
		public override bool UseFilter
		{
			get { return true; }
		}

		/// <summary>
		/// Filters all ResolveMatches that does not match the set message id.
		/// </summary>
		/// <param name="message"></param>
		/// <returns></returns>
		public override bool Filter(WSDiscoveryMessage message)
		{
			ResolveMatchMessage resolveMatchMessage = message as ResolveMatchMessage;

			// The lock pairs with the RelatesTo setter, which SendResolve calls while replies may
			// be filtered.
			lock (_relatesToLock)
			{
				// Until RelatesTo is set, _relatesTo is null and Equals(null) is false, so no
				// reply passes.
				if (resolveMatchMessage != null && resolveMatchMessage.Header.RelatesTo.Equals(_relatesTo))
					return true;
			}
			return false;
		}

		/// <summary>
		/// Only to be used to filter out ResolveMatches with corresponding message id's.
		/// </summary>
		internal MessageId RelatesTo
		{
			set
			{
				lock (_relatesToLock)
				{
					_relatesTo = value;
				}
			}
		}

		internal ResolveMatchDelegate ResolveMatchHandler
		{
			set
			{
				// With no handler set, processed matches are dropped.
				_resolveMatchDelegate = value;
			}
		}
	}
}
