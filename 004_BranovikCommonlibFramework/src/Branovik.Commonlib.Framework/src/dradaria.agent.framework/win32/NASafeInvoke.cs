using System.Runtime.InteropServices;
using System.Text;

namespace dradaria.agent.framework
{
    /// <summary>
    /// The product's native helper (NASafeInvoke.dll) that runs the Windows network calls under a structured
    /// exception guard and reports the exception code it caught. Where the helper is not installed the calls
    /// throw DllNotFoundException, and the callers fall back to their own P/Invoke paths.
    /// </summary>
    public static class NASafeInvoke
    {
        private const int BufferLength = 256;

        [DllImport("NASafeInvoke.dll", CharSet = CharSet.Unicode, EntryPoint = "NETTransPortNew")]
        private static extern bool NativeNETTransPort(string ip, StringBuilder domain, StringBuilder name, StringBuilder macAddress,
            int bufferLength, ref uint exceptionCode);

        [DllImport("NASafeInvoke.dll", CharSet = CharSet.Unicode, EntryPoint = "GetRealMacNEW")]
        private static extern bool NativeGetRealMac(string ip, StringBuilder macAddress, int bufferLength, ref uint exceptionCode);

        /// <summary>The NetBIOS domain, name and MAC addresses (pipe separated) of the server at ip.</summary>
        public static bool NETTransPortNew(string ip, ref string domain, ref string name, ref string macAddress, ref uint exception, IAgentLog logger)
        {
            StringBuilder d = new StringBuilder(BufferLength), n = new StringBuilder(BufferLength), m = new StringBuilder(BufferLength);
            bool ok = NativeNETTransPort(ip, d, n, m, BufferLength, ref exception);
            if (logger != null && logger.IsDebugEnabled) logger.DebugFormat("NASafeInvoke.NETTransPortNew({0}) = {1}, exception {2:x}", ip, ok, exception);
            if (ok)
            {
                domain = d.ToString();
                name = n.ToString();
                macAddress = m.ToString();
            }
            return ok;
        }

        /// <summary>The MAC address of ip by ARP.</summary>
        public static bool GetRealMacNEW(string ip, ref string mac, ref uint exceptioncode, IAgentLog logger)
        {
            StringBuilder m = new StringBuilder(BufferLength);
            bool ok = NativeGetRealMac(ip, m, BufferLength, ref exceptioncode);
            if (logger != null && logger.IsDebugEnabled) logger.DebugFormat("NASafeInvoke.GetRealMacNEW({0}) = {1}, exception {2:x}", ip, ok, exceptioncode);
            if (ok)
            {
                mac = m.ToString();
            }
            return ok;
        }
    }
}
