using System;
using System.Net;
using NORRIZO.WSAddressing;

namespace NORRIZO.WSDiscovery
{
    /// <summary>
    /// Holds the address of the discovery proxy the clients send their probes and resolves to, when one is known.
    /// </summary>
    internal static class ClientRepository
    {
        private static object proxyLock = new object();
        private static Address proxyAddress;
        private static IPEndPoint proxyEndPoint;

        /// <summary>
        /// True when a discovery proxy address is known.
        /// </summary>
        internal static bool IsProxyAddressValid
        {
            get
            {
                lock (proxyLock)
                {
                    // The proxy counts as known only when both the address and the endpoint are
                    // set.
                    return proxyAddress != null && proxyEndPoint != null;
                }
            }
        }

        /// <summary>
        /// Gets the discovery proxy's address and the endpoint to send to.
        /// </summary>
        internal static void GetProxyAddress(ref Address address, ref IPEndPoint endPoint)
        {
            lock (proxyLock)
            {
                // Both values are read under one lock, so the caller gets a matching address and
                // endpoint pair.
                address = proxyAddress;
                endPoint = proxyEndPoint;
            }
        }

        /// <summary>
        /// Forgets the discovery proxy, after sending to it failed.
        /// </summary>
        internal static void ProxyAddressReset()
        {
            lock (proxyLock)
            {
                // Clearing both makes IsProxyAddressValid false, so the clients fall back to
                // multicast.
                proxyAddress = null;
                proxyEndPoint = null;
            }
        }
    }
}
