/*
 * Finds a local IPv4 address as dotted text, preferring the address of the interface that carries
 * the default route. GetLocalIP reads the routing table and the address table into unmanaged
 * buffers. It picks the default route with the lowest first metric, then returns the address whose
 * interface index matches that route. Both buffers are freed before any fallback. If no match is
 * found, the first IPv4 address listed for the host name is used instead.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace dradaria.agent.common
{
		internal class LocalIP
		{
			[StructLayout(LayoutKind.Sequential)]
			public struct MIB_IPADDRROW
			{
				public int dwAddr;
				public int dwIndex;
				public int dwMask;
				public int dwBCastAddr;
				public int dwReasmSize;
				public ushort unused1;
				public ushort unused2;
			}
			
			
			
			
			[StructLayout(LayoutKind.Sequential)]
			public struct MIB_IPFORWARDROW
			{
				public uint dwForwardDest;
				public uint dwForwardMask;
				public uint dwForwardPolicy;
				public uint dwForwardNextHop;
				public uint dwForwardIfIndex;
				public uint dwForwardType;
				public uint dwForwardProto;
				public uint dwForwardAge;
				public uint dwForwardNextHopAS;
				public uint dwForwardMetric1;
				public uint dwForwardMetric2;
				public uint dwForwardMetric3;
				public uint dwForwardMetric4;
				public uint dwForwardMetric5;
			}
			[DllImport("Iphlpapi.dll")]
			public static extern uint GetIpForwardTable(IntPtr pIpForwardTable, ref int pdwSize, bool bOrder);
			[DllImport("iphlpapi.dll")]
			[return: MarshalAs(UnmanagedType.U4)]
			public static extern uint GetIpAddrTable(IntPtr pIpAddrTable, ref int pdwSize, bool bOrder);
			
			
			
			public static bool GetLocalIP(out string address)
			{
				address = null;

				IntPtr pRoute = IntPtr.Zero;
				IntPtr pIPAddr = IntPtr.Zero;
				int ipRouteSize = 0;
				uint result = 0;
				bool found = false;

				try
				{

					// A call with a null buffer is used to learn the needed size in ipRouteSize;
					// only on code 122 is memory allocated and the table fetched again.
					result = GetIpForwardTable(IntPtr.Zero, ref ipRouteSize, false);
					if (result == 122)
					{
						
						pRoute = Marshal.AllocHGlobal(ipRouteSize);

						result = GetIpForwardTable(pRoute, ref ipRouteSize, false);
					}
					if (result == 0)
					{
						
						
						

						// The size must be zeroed so the address table query reports its own
						// required size rather than reusing the route table's.
						ipRouteSize = 0;
						result = GetIpAddrTable(IntPtr.Zero, ref ipRouteSize, false);
						if (result == 122)
						{
							
							pIPAddr = Marshal.AllocHGlobal(ipRouteSize);

							result = GetIpAddrTable(pIPAddr, ref ipRouteSize, false);
						}
						if (result == 0)
						{
							
							
							bool found1 = false;
							uint interfaceIndex = 0;
							uint interfaceMetric = 0;
							Type typeIPForwardRow = typeof(MIB_IPFORWARDROW);

							// The buffer begins with a 4-byte row count followed by the rows
							// packed back to back, so rows are read from offset 4 in steps of the
							// struct size.
							int numRoutes = Marshal.ReadInt32(pRoute);
							IntPtr pCurRoute = IntPtr.Add(pRoute, 4); 
							while (numRoutes-- > 0)
							{
								MIB_IPFORWARDROW ipRow = (MIB_IPFORWARDROW)Marshal.PtrToStructure(
																				pCurRoute, typeIPForwardRow);
								// A destination and mask of zero mark a default route; among
								// several, the lowest dwForwardMetric1 wins and ties keep the
								// first one seen.
								if (ipRow.dwForwardDest == 0 && ipRow.dwForwardMask == 0)
								{
									if (!found1)
									{
										
										
										interfaceMetric = ipRow.dwForwardMetric1;
										interfaceIndex = ipRow.dwForwardIfIndex;
										found1 = true;
									}
									else if (ipRow.dwForwardMetric1 < interfaceMetric)
									{
										interfaceMetric = ipRow.dwForwardMetric1;
										interfaceIndex = ipRow.dwForwardIfIndex;
									}
								}
								pCurRoute = IntPtr.Add(pCurRoute, Marshal.SizeOf(typeIPForwardRow));
							}
						   if (found1)
						   {
							   
							   Type typeIPAddrRow = typeof(MIB_IPADDRROW);

							   int numAddrs = Marshal.ReadInt32(pIPAddr);
							   IntPtr pCurAddr = IntPtr.Add(pIPAddr, 4); 
							   while (numAddrs-- > 0)
							   {
								   MIB_IPADDRROW ipRow = (MIB_IPADDRROW)Marshal.PtrToStructure(
																					   pCurAddr, typeIPAddrRow);
								   // Only the first address row on the chosen interface is taken.
								   if (ipRow.dwIndex == interfaceIndex)
								   {
									   
									   // dwAddr is in network order; after conversion, 0x0A000001
									   // for example formats as 10.0.0.1.
									   address = IPToString(IPAddress.NetworkToHostOrder(ipRow.dwAddr));
								   
								   
								   
									   found = true;
									   break;
								   }
								   pCurAddr = IntPtr.Add(pCurAddr, Marshal.SizeOf(typeIPAddrRow));
							   }
						   }


						}
					}


				}
				finally
				{
					// Freed even if a call throws; each pointer stays zero when its allocation
					// never happened.
					if (pRoute != IntPtr.Zero)
						Marshal.FreeHGlobal(pRoute);
					if (pIPAddr != IntPtr.Zero)
						Marshal.FreeHGlobal(pIPAddr);
				}
				if (found == false)
				{
					//if the code above doesn't get the IP, use a more general API call
					try
					{
						IPHostEntry ipHostInfo = Dns.GetHostEntry(Dns.GetHostName());
						IPAddress[] addrList = ipHostInfo.AddressList;

						foreach (IPAddress ip in addrList)
						{
							if (ip.AddressFamily == AddressFamily.InterNetwork)
							{
								address = ip.ToString();
								found = true;
								break;
							}
						}
					}
					catch { }
				}
				// address stays null when false is returned.
				return found;
			}
			private static string IPToString(int ipaddr)
			{
				return String.Format("{0}.{1}.{2}.{3}",
									(ipaddr >> 24) & 0xFF, (ipaddr >> 16) & 0xFF,
									(ipaddr >> 8) & 0xFF, (ipaddr >> 0) & 0xFF);
			}
		}

}
