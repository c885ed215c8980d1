using System;
using System.Net;
using System.Runtime.InteropServices;
using log4net;

namespace dradaria.agent.framework
{
    /// <summary>
    /// The Windows network APIs the asset probes use: the ARP table and SendARP (iphlpapi.dll) for MAC addresses,
    /// NetServerTransportEnum (netapi32.dll) for the NetBIOS transports of a remote server.
    /// Where these libraries are missing the calls throw DllNotFoundException / EntryPointNotFoundException.
    /// </summary>
    public class NAWinHelper
    {
        private static readonly AgentLog Logger = new AgentLog(LogManager.GetLogger(typeof(NAWinHelper)));

        private const int ERROR_INSUFFICIENT_BUFFER = 122;
        private const int MAXLEN_PHYSADDR = 8;

        public enum NET_API_Status : uint
        {
            NERR_Success = 0,
            ERROR_ACCESS_DENIED = 5,
            ERROR_MORE_DATA = 234,
            ERROR_INVALID_LEVEL = 124,
            NERR_InvalidComputer = 2351
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SERVER_TRANSPORT_INFO_1
        {
            public int svti1_numberofvcs;
            public string svti1_transportname;
            public IntPtr svti1_transportaddress;
            public int svti1_transportaddresslength;
            public string svti1_networkaddress;
            public string svti1_domain;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct MIB_IPNETROW
        {
            public int dwIndex;
            public int dwPhysAddrLen;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAXLEN_PHYSADDR)]
            public byte[] bPhysAddr;
            public int dwAddr;
            public int dwType;
        }

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        public static extern NET_API_Status NetServerTransportEnum(string serverName, int level, out IntPtr bufPtr, int prefMaxLen,
            ref int entriesRead, ref int totalEntries, ref int resumeHandle);

        [DllImport("netapi32.dll")]
        public static extern int NetApiBufferFree(IntPtr buffer);

        [DllImport("iphlpapi.dll")]
        private static extern int GetIpNetTable(IntPtr pIpNetTable, ref int pdwSize, bool bOrder);

        [DllImport("iphlpapi.dll")]
        private static extern int SendARP(int destIP, int srcIP, byte[] macAddr, ref int physAddrLen);

        /// <summary>The MAC address (aa:bb:cc:dd:ee:ff) that the local ARP table holds for ipaddr, or null
        /// when it holds none or the table cannot be read.</summary>
        public string GetIpNetTableHelper(IPAddress ipaddr)
        {
            try
            {
                int size = 0;
                int result = GetIpNetTable(IntPtr.Zero, ref size, false);
                if (result != ERROR_INSUFFICIENT_BUFFER && result != 0)
                {
                    return null;
                }
                IntPtr buffer = Marshal.AllocHGlobal(size);
                try
                {
                    if (GetIpNetTable(buffer, ref size, false) != 0)
                    {
                        return null;
                    }
                    int entries = Marshal.ReadInt32(buffer);
                    int wanted = BitConverter.ToInt32(ipaddr.GetAddressBytes(), 0);
                    IntPtr row = new IntPtr(buffer.ToInt64() + 4);
                    int rowSize = Marshal.SizeOf(typeof(MIB_IPNETROW));
                    for (int i = 0; i < entries; i++, row = new IntPtr(row.ToInt64() + rowSize))
                    {
                        MIB_IPNETROW entry = (MIB_IPNETROW)Marshal.PtrToStructure(row, typeof(MIB_IPNETROW));
                        if (entry.dwAddr == wanted && entry.dwPhysAddrLen == 6)
                        {
                            return FormatMac(entry.bPhysAddr, 6);
                        }
                    }
                    return null;
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
            catch (Exception e)
            {
                if (Logger.IsDebugEnabled) Logger.DebugFormat("GetIpNetTableHelper: ARP table not readable for {0}: {1}", ipaddr, e.Message);
                return null;
            }
        }

        /// <summary>Asks ipAddress for its MAC address by ARP (SendARP); true when it answered.</summary>
        public static bool GetRealMAC(IPAddress ipAddress, ref string strMac)
        {
            byte[] mac = new byte[6];
            int length = mac.Length;
            int dest = BitConverter.ToInt32(ipAddress.GetAddressBytes(), 0);
            if (SendARP(dest, 0, mac, ref length) != 0 || length != 6)
            {
                return false;
            }
            strMac = FormatMac(mac, length);
            return true;
        }

        private static string FormatMac(byte[] mac, int length)
        {
            string[] parts = new string[length];
            for (int i = 0; i < length; i++)
            {
                parts[i] = mac[i].ToString("X2");
            }
            return string.Join(":", parts);
        }
    }
}
