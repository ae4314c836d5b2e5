using System;
using System.Net;

namespace NORRIZO.WSDiscovery.Client
{
	/// <summary>
	/// Class that knows how to process ProbeMatches.
	/// </summary>
	internal class ProbeMatchProcessor : MessageProcessor
	{
		/// <summary>
		/// Called once per match, after the match's transport addresses have been resolved against
		/// the sender's endpoint.
		/// </summary>
		internal delegate void ProbeMatchDelegate(ServiceInfo probeMatch);

		private object _relatesToLock = new object();
		private MessageId _relatesTo;
		private ProbeMatchDelegate _probeMatchDelegate;

		/// <summary>
		/// Constructor that creates a ProbeMatch processor.
		/// </summary>
		internal ProbeMatchProcessor()
		{ }

		/// <summary>
		/// Processes an ProbeMatch message.
		/// </summary>
		/// <param name="message">The ProbeMatch message to process.</param>
		public override void ProcessMessage(IPEndPoint remoteEndPoint, WSDiscoveryMessage message)
		{
			ProbeMatchMessage probeMatchMessage = message as ProbeMatchMessage;
			// Each match has its xaddrs resolved against the sender's endpoint before the handler
			// sees it.
			foreach (ServiceInfo probeMatch in probeMatchMessage.Body.Matches)
			{
				probeMatch.SolveMultihomedXaddr(remoteEndPoint);
				// With no handler set, matches are still resolved but then dropped.
				if (_probeMatchDelegate != null)
					_probeMatchDelegate(probeMatch);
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
		/// Filters all ProbeMatches that does not match the set message id.
		/// </summary>
		/// <param name="message"></param>
		/// <returns></returns>
		public override bool Filter(WSDiscoveryMessage message)
		{
			ProbeMatchMessage probeMatchMessage = message as ProbeMatchMessage;

			// Uses the same lock as the RelatesTo setter, so an id set on another thread is seen
			// by the next check.
			lock (_relatesToLock)
			{
				// Only ProbeMatches that answer the current probe pass. Other message types are
				// rejected.
				if (probeMatchMessage != null && probeMatchMessage.Header.RelatesTo.Equals(_relatesTo))
					return true;
			}
			return false;
		}

		/// <summary>
		/// Only to be used to filter out ProbeMatches with corresponding message id's.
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

		internal ProbeMatchDelegate ProbeMatchHandler
		{
			set
			{
				_probeMatchDelegate = value;
			}
		}
	}
}
