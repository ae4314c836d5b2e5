/*
 * Provides two string helpers and a reader for the machine's local IPv4 addresses. The address
 * reader calls GetIpAddrTable from the Windows IP helper library into unmanaged memory. It walks
 * the returned rows and keeps every address except loopback and 0.0.0.0.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections;

namespace NORRIZO.WSDiscovery.Utilities
{
#region Utilities
	internal abstract class Utilities
	{
		/// <summary>
		/// An empty source gives null, not an empty array. "a,b" split on ',' gives {"a","b"}, and
		/// "ab" gives {"ab"}.
		/// </summary>
		internal static string[] RealSplit(string source, char splitCharacter)
		{
			if (source.Length>0)
			{
				if (source.IndexOf(splitCharacter)!=-1)
				{
					return source.Split(new char[]{ splitCharacter});
				}
				return new string[]{ source};
			}
			return null;
		}

		internal static void SplitQname(string qName, out string name, out string prefix)
		{
			// Splits at the first colon only: "a:b:c" gives prefix "a" and name "b:c". With no
			// colon, the prefix is empty.
			int indexOfColon = qName.IndexOf(':');
			if (indexOfColon==-1)
			{
				prefix = String.Empty;
				name = qName;
			}
			else 
			{
				prefix = qName.Substring(0, indexOfColon);
				name = qName.Substring(indexOfColon+1);
			}
		}
	}
#endregion

#region IPHelper
	internal abstract class IPHelper
	{
		private const Int32 ERROR_INSUFFICIENT_BUFFER = 122; 
		private const Int32 NO_ERROR                  = 0; 
		private const UInt16 AF_INET                  = 2; 
		private const UInt16 AF_INET6                 = 0x17;
		private const Int32 MAX_IP_ADDRESSES          = 20; 

		/// <summary>
		/// Lays out one native address row in memory order: five 32-bit fields followed by two
		/// 16-bit fields, 24 bytes in all.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal class _MIB_IPADDRROW
		{ 
			internal UInt32 dwAddr; 
			internal UInt32 dwIndex; 
			internal UInt32 dwMask; 
			internal UInt32 dwBCastAddr; 
			internal UInt32 dwReasmSize; 
			internal UInt16 unused1; 
			internal UInt16 wType; 
		}

		/// <summary>
		/// Describes only the leading entry count; the rows follow directly after it in the same
		/// buffer.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal class _MIB_IPADDRTABLE
		{ 
			internal  UInt32 dwNumEntries; 
		}

		[DllImport("iphlpapi",EntryPoint = "GetIpAddrTable")]
		internal static extern UInt32 GetIpAddrTable([In] IntPtr table, [In, Out] ref UInt32 size, [In, MarshalAs(UnmanagedType.Bool)] bool order);

		internal static System.Net.IPAddress[] GetLocalIPAddresses()
		{
			System.Net.IPAddress[] localIPAddresses = null;
			// The first buffer holds only the count field, so the first call normally reports the
			// size it needs.
			UInt32 bytesNeeded = (UInt32) Marshal.SizeOf(typeof(_MIB_IPADDRTABLE));
			
			IntPtr buffer = Marshal.AllocCoTaskMem((int) bytesNeeded);
			UInt32 result = GetIpAddrTable(buffer, ref bytesNeeded, false);
			// Frees the small buffer and retries once with the size the call wrote back into
			// bytesNeeded.
			if (result == ERROR_INSUFFICIENT_BUFFER) 
			{
				Marshal.FreeCoTaskMem(buffer);
				buffer = Marshal.AllocCoTaskMem((int)bytesNeeded);
				result = GetIpAddrTable(buffer, ref bytesNeeded, false);
			}
			    
			// On any other result the method returns null.
			if (result == NO_ERROR) 
			{
				_MIB_IPADDRTABLE ipAddrTable = new _MIB_IPADDRTABLE();
				_MIB_IPADDRROW ipAddrRow     = new _MIB_IPADDRROW();
				int rowSize                  = Marshal.SizeOf(typeof(_MIB_IPADDRROW));

				Marshal.PtrToStructure(buffer, ipAddrTable);
				// Rows start 4 bytes in, just past the UInt32 entry count.
				IntPtr rowPtr = new IntPtr(buffer.ToInt64() + 4);
				ArrayList addressList = new ArrayList();
				
				for (int i = 0; i < ipAddrTable.dwNumEntries; i++)
				{
					// The same row object is refilled on each pass, and only the address taken
					// from it is kept.
					Marshal.PtrToStructure(rowPtr, ipAddrRow);
					// The native value is passed to the IPAddress(long) constructor unchanged.
					System.Net.IPAddress ip = new System.Net.IPAddress(ipAddrRow.dwAddr);
				
					// filter out 0.0.0.0 and 127.0. (loopback)
					byte[] ipBytes = ip.GetAddressBytes();
					if (! (ipBytes[0] == 127 || (ipBytes[0] == 0 && ipBytes[1] == 0 && ipBytes[2] == 0 && ipBytes[3] == 0) ) )
						addressList.Add(ip);
					
					// Steps to the next row by the managed size of the row layout.
					rowPtr = new IntPtr(rowPtr.ToInt64() + rowSize);
				}

				localIPAddresses = (System.Net.IPAddress[]) addressList.ToArray(typeof(System.Net.IPAddress));
			}
			// The buffer is released on both the success path and the failure path before
			// returning.
			Marshal.FreeCoTaskMem(buffer);

			return localIPAddresses;
		}
	}
#endregion
}
