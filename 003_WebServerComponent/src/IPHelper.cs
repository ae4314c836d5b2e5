using System;
using System.Net;
using System.Collections;
using System.Runtime.InteropServices;

namespace NORRIZO.WebServer 
{
	public abstract class IPHelper
	{
		[StructLayout(LayoutKind.Sequential)]
		internal class _MIB_IPADDRTABLE
		{
			internal uint dwNumEntries;
		}

		[StructLayout(LayoutKind.Sequential)]
		internal class _MIB_IPADDRROW
		{
			internal uint dwAddr;
			internal uint dwIndex;
			internal uint dwMask;
			internal uint dwBCastAddr;
			internal uint dwReasmSize;
			internal ushort unused1;
			internal ushort wType;
		}

		#region Windows API constants and functions
		// external interface information
		[DllImport("iphlpapi")]
		internal extern static uint GetIpAddrTable(IntPtr table, ref uint size, bool order);

		// operating results
		private const uint ERROR_INSUFFICIENT_BUFFER = 122;
		private const uint NO_ERROR = 0;

		// ip address family
		private const ushort AF_INET = 2;	// IPv4
		private const ushort AF_INET6 = 23; // IPv6

		// maximum number of IPv4 addresses that can be stored
		// on this machine 
		private const int MAX_IP_ADDRESSES = 20;
		#endregion

		public static IPAddress[] GetLocalIPAddresses()
		{
			IPAddress[] ips = null;

			// Get the IP address table
			uint size = (uint) Marshal.SizeOf(typeof (_MIB_IPADDRTABLE));
			IntPtr pIpAddrTable = Marshal.AllocCoTaskMem((int) size);

			// The first call passes a buffer sized for the header only. On
			// ERROR_INSUFFICIENT_BUFFER, size is updated to the needed length, so the buffer is
			// reallocated and the call retried once.
			uint status = GetIpAddrTable(pIpAddrTable, ref size, false);
			if (status == ERROR_INSUFFICIENT_BUFFER)
			{
				Marshal.FreeCoTaskMem(pIpAddrTable);
				pIpAddrTable = Marshal.AllocCoTaskMem((int) size);

				status = GetIpAddrTable(pIpAddrTable, ref size, false);
			}

			if (status == NO_ERROR)
			{
				// Retrieve the ipaddrtable structure
				_MIB_IPADDRTABLE ipAddrTable = new _MIB_IPADDRTABLE();
				_MIB_IPADDRROW ipAddrRow = new _MIB_IPADDRROW();
				int rowSize = Marshal.SizeOf(typeof(_MIB_IPADDRROW));
				Marshal.PtrToStructure(pIpAddrTable, ipAddrTable);

				// Iterate through the ipAddrTable entries
				// Create an address object from each entry
				IntPtr p = new IntPtr(pIpAddrTable.ToInt64() + 4);
				// Rows start right after the 4-byte dwNumEntries count. Each step advances rowSize
				// bytes: five uints plus two ushorts is 24.
				ArrayList addrs = new ArrayList();
				for (int i = 0; i < ipAddrTable.dwNumEntries; i++)
				{
					Marshal.PtrToStructure(p, ipAddrRow);
					IPAddress ip = new IPAddress(ipAddrRow.dwAddr);
					byte[] bytes = ip.GetAddressBytes();

					// Don't add loopback or 0.0.0.0 addresses
					if (bytes[0] != 127 && (bytes[0] != 0 || bytes[1] != 0 || bytes[2] != 0 || bytes[3] != 0))
						addrs.Add(ip);

					p = new IntPtr(p.ToInt64() + rowSize);
				}
				ips = (IPAddress[]) addrs.ToArray(typeof(IPAddress));
			}

			// Freed on both the success and failure paths.
			Marshal.FreeCoTaskMem(pIpAddrTable);

			return ips;
		}
	}
}
