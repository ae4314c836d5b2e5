using System;

namespace NORRIZO.WSAddressing
{
	/// <summary>
	/// Global definitions of WS-Addressing (2004/08)
	/// </summary>
	public static class Constants
	{
		private static Uri addressingNS = new Uri("http://schemas.xmlsoap.org/ws/2004/08/addressing");
		private static string addressingPrefix = "wsa";

		/// <summary>
		/// The WS-Addressing namespace
		/// </summary>
		public static Uri AddressingNamespace
		{
			get { return addressingNS; }
		}

		/// <summary>
		/// The prefix used for the WS-Addressing namespace
		/// </summary>
		public static string AddressingNamespacePrefix
		{
			get { return addressingPrefix; }
		}
	}
}
