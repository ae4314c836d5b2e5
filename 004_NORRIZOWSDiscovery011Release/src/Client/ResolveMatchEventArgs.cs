using System;

namespace NORRIZO.WSDiscovery.Client
{
	/// <summary>
	/// Carries a resolve match received by a <see cref="ResolveClient"/>.
	/// </summary>
	public class ResolveMatchEventArgs : EventArgs
	{
		private ServiceInfo resolveMatch;

		/// <summary>
		/// Internal, so only code in this assembly can create these arguments.
		/// </summary>
		internal ResolveMatchEventArgs(ServiceInfo resolveMatch)
		{
			this.resolveMatch = resolveMatch;
		}

		/// <summary>
		/// The service the endpoint reference resolved to.
		/// </summary>
		public ServiceInfo ResolveMatch
		{
			get { return resolveMatch; }
		}
	}
}
