using System;
using System.Net;

namespace NORRIZO.WSDiscovery
{
	/// <summary>
	/// Global defintions for all you need
	/// </summary>
	public static class Constants
	{
		#region fields

		/// <summary>
		/// A TTL of 1 keeps multicast datagrams on the local subnet.
		/// </summary>
		private static int multicastTtl = 1;
		/// <summary>
		/// Used as the default wsa:To of every header. The element namespace is discoveryNS below.
		/// </summary>
		private static Uri discoveryUri = new Uri("urn:schemas-xmlsoap-org:ws:2005:04:discovery");
		private static Uri anonymousUri = new Uri("http://schemas.xmlsoap.org/ws/2004/08/addressing/role/anonymous");
		/// <summary>
		/// The WS-Discovery IPv4 multicast group and port.
		/// </summary>
		private static IPEndPoint multicastAddressIPV4 = new IPEndPoint(IPAddress.Parse("239.255.255.250"), 3702);
		private static IPEndPoint multicastAddressIPV6;

		private static Uri helloAction = new Uri("http://schemas.xmlsoap.org/ws/2005/04/discovery/Hello");
		private static Uri byeAction = new Uri("http://schemas.xmlsoap.org/ws/2005/04/discovery/Bye");
		private static Uri probeAction = new Uri("http://schemas.xmlsoap.org/ws/2005/04/discovery/Probe");
		private static Uri probeMatchAction = new Uri("http://schemas.xmlsoap.org/ws/2005/04/discovery/ProbeMatches");
		private static Uri resolveAction = new Uri("http://schemas.xmlsoap.org/ws/2005/04/discovery/Resolve");
		private static Uri resolveMatchAction = new Uri("http://schemas.xmlsoap.org/ws/2005/04/discovery/ResolveMatches");

		private static Uri defaultScopeMatch = new Uri("http://schemas.xmlsoap.org/ws/2005/04/discovery/rfc2396");
		private static Uri uuidScopeMatch = new Uri("http://schemas.xmlsoap.org/ws/2005/04/discovery/uuid");
		private static Uri ldapScopeMatch = new Uri("http://schemas.xmlsoap.org/ws/2005/04/discovery/ldap");
		private static Uri strcmp0ScopeMatch = new Uri("http://schemas.xmlsoap.org/ws/2005/04/discovery/strcmp0");

		/// <summary>
		/// The SOAP 1.2 envelope namespace, used for the Header and Body elements.
		/// </summary>
		private static Uri envelopeNS = new Uri("http://www.w3.org/2003/05/soap-envelope");
		private static Uri discoveryNS = new Uri("http://schemas.xmlsoap.org/ws/2005/04/discovery");


		private static string envelopePrefix = "s";
		private static string discoveryPrefix = "d";

		/// <summary>
		/// One hour.
		/// </summary>
		private static TimeSpan maxAgeDuplicateMessages = new TimeSpan(1, 0, 0);
		private static TimeSpan maxAgeSendMessages = new TimeSpan(1, 0, 0);

		/// <summary>
		/// Upper bound for AppTimeoutInMSec; each read draws a new random value below this.
		/// </summary>
		private static int appTimerInMSec = 500;
		/// <summary>
		/// Number of Hello messages sent after a service starts.
		/// </summary>
		private static int numberOfAnnouncements = 3;
		private static bool useIPV6 = false;

		private static string targetService = "TargetService";
		private static Random random;
		#endregion

		/// <summary>
		/// Constructor
		/// </summary>
		static Constants()
		{
			// Field initializers run before this body, so useIPV6 is already false here. No setter
			// exists, so the IPv6 endpoint stays null and MulticastAddress returns the IPv4 one.
			if (useIPV6)
				multicastAddressIPV6 = new IPEndPoint(IPAddress.Parse("0:0:0:0:0:0:0:1"), 3702);
			// The poll interval is 500 ms.
			socketPollIntervalInMs = 500;
			random = new Random();
		}

		/// <summary>
		/// Specifies the TTL, when using muticast.
		/// </summary>
		public static int MulticastTtl
		{
			get
			{
				return multicastTtl;
			}
			// Any value is stored without a range check.
			set
			{
				multicastTtl = value;
			}
		}

		/// <summary>
		/// Schems.xmlsoap.org ws 2005/04/discovery namespace URI
		/// </summary>
		public static Uri DiscoveryUri
		{
			get { return discoveryUri; }
		}

		/// <summary>
		/// Anonymous URI
		/// <see href="http://schemas.xmlsoap.org/ws/2004/08/addressing/role/anonymous"/>
		/// </summary>
		public static Uri AnonymousUri
		{
			get { return anonymousUri; }
		}

		/// <summary>
		/// IP address and port, which is used for multicast communication by discovery protocol.<br/>
		/// IPV4 = 239.255.255.250:3702 <br/>
		/// IPV6 = 0:0:0:0:0:0:0:1
		/// </summary>
		public static IPEndPoint MulticastAddress
		{
			get
			{
				if (useIPV6)
					return multicastAddressIPV6;
				else
					return multicastAddressIPV4;
			}
		}

		/// <summary>
		/// When set true IPV6 instead of IPV4 is used for datagram socket communications. The default is false.
		/// </summary>
		public static bool UseIPV6
		{
			get { return useIPV6; }
		}

		#region constant fields

		private static int socketPollIntervalInMs;
		internal static int SocketPollIntervalInMs
		{
			get { return Constants.socketPollIntervalInMs; }
		}

		internal static Uri HelloAction
		{
			get { return Constants.helloAction; }
		}

		internal static Uri ByeAction
		{
			get { return Constants.byeAction; }
		}

		internal static Uri ProbeAction
		{
			get { return Constants.probeAction; }
		}

		internal static Uri ProbeMatchAction
		{
			get { return Constants.probeMatchAction; }
		}

		internal static Uri ResolveAction
		{
			get { return Constants.resolveAction; }
		}

		internal static Uri ResolveMatchAction
		{
			get { return Constants.resolveMatchAction; }
		}

		internal static Uri EnvelopeNamespace
		{
			get { return Constants.envelopeNS; }
		}

		internal static string EnvelopePrefix
		{
			get { return Constants.envelopePrefix; }
		}

		internal static string DiscoveryPrefix
		{
			get { return Constants.discoveryPrefix; }
		}

		/// <summary>
		/// The discovery namepace
		/// </summary>
		public static Uri DiscoveryNamespace
		{
			get { return Constants.discoveryNS; }
		}

		/// <summary>
		/// Returns a matching according the functional requirement 
		/// of <see cref="NORRIZO.WSDiscovery.ServiceTypeMatchBehaviour.DefaultMatch"/>
		/// </summary>
		public static Uri DefaultScopeMatch
		{
			get { return Constants.defaultScopeMatch; }
		}

		/// <summary>
		///  Returns a matching according to the functional requirements
		/// of <see cref="NORRIZO.WSDiscovery.ServiceScopeMatchBehaviour.UuidMatch"/>
		/// </summary>
		public static Uri UuidScopeMatch
		{
			get { return Constants.uuidScopeMatch; }
		}

		/// <summary>
		///  Returns a matching according to the functional requirements
		/// of <see cref="NORRIZO.WSDiscovery.ServiceScopeMatchBehaviour.LdapMatch"/>
		/// </summary>
		public static Uri LdapScopeMatch
		{
			get { return Constants.ldapScopeMatch; }
		}

		/// <summary>
		///  Returns a matching according to the functional requirements
		/// of <see cref="NORRIZO.WSDiscovery.ServiceScopeMatchBehaviour.Strcmp0Match"/>
		/// </summary>
		public static Uri Strcmp0ScopeMatch
		{
			get { return Constants.strcmp0ScopeMatch; }
		}

		internal static TimeSpan MaxAgeDuplicateMessages
		{
			get { return Constants.maxAgeDuplicateMessages; }
		}

		internal static TimeSpan MaxAgeSendMessages
		{
			get { return Constants.maxAgeSendMessages; }
		}

		internal static int AppTimeoutInMSec
		{
			// Random.Next excludes its bound, so each read returns a new value from 0 to 499 ms.
			get { return random.Next(Constants.appTimerInMSec); }
		}

		/// <summary>
		/// The EndpointReference address suffix used by services. This is needed for
		/// preventing a DiscoveryProxy and a service with the same name from generating the same id.
		/// </summary>
		public static string TargetService
		{
			get { return targetService; }
		}

		/// <summary>
		/// Defines the amount of Hello messages send after a service has been started.
		/// </summary>
		public static int NumberOfAnnouncements
		{
			get { return numberOfAnnouncements; }
			set { numberOfAnnouncements = value; }
		}

		#endregion

		/// <summary>
		/// Either <see cref="IPAddress.Any"/> or <see cref="IPAddress.IPv6Any"/> depending <see cref="UseIPV6"/>
		/// </summary>
		public static IPAddress AnyIPAddress
		{
			get
			{
				// Keeps bind addresses in the same address family as MulticastAddress.
				return useIPV6 ? IPAddress.IPv6Any : IPAddress.Any;
			}
		}
	}

}
