using System;

namespace NORRIZO.WSDiscovery.Client
{
	/// <summary>
	/// Carries a probe match received by a <see cref="ProbeClient"/>.
	/// </summary>
	public class ProbeMatchEventArgs : EventArgs
	{
		private ServiceInfo probeMatch;

		internal ProbeMatchEventArgs(ServiceInfo probeMatch)
		{
			this.probeMatch = probeMatch;
		}

		/// <summary>
		/// The service that matched the probe.
		/// </summary>
		public ServiceInfo ProbeMatch
		{
			get { return probeMatch; }
		}
	}
}
