/*
 * Checks whether a host answers ICMP echo and then looks up its MAC address. AssetScan calls
 * DoPing first and asks NAWinHelper.GetIpNetTableHelper for a MAC only when the ping succeeds,
 * packaging any MAC with the IP text under the ARPTABLE key. DoPing sends echo requests using the
 * per-send timeout read from DiscoveryConfig in the constructor, retrying up to four more times
 * before reporting failure.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Net.NetworkInformation;

using dradaria.agent.framework;

namespace dradaria.agent.probe
{
    public class NAPingProbe
    {
        #region Member variables

        private static readonly AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(NAPingProbe)), null, null);
        private int m_ttl = 6;
        /// <summary>
        /// The 4000 ms default is replaced in the constructor by
        /// DiscoveryConfig.Instance.PingTimeOut; it limits each single Send call, not DoPing as a
        /// whole.
        /// </summary>
        private int m_timeout = 4000;
        public enum PING_QUERIES { ARPTABLE };
        public enum PING_ATTRIBUTES { IPADDRESS, MACADDRESS };

        #endregion

        #region Class constructors

        public NAPingProbe()
        {
            m_timeout = DiscoveryConfig.Instance.PingTimeOut;

            if (Logger.IsDebugEnabled) Logger.DebugFormat("NAPingProbe ctor, with timeout {0}", m_timeout);
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Returns false only when DoPing fails, leaving pingResults empty; otherwise it returns
        /// true and pingResults always holds an ARPTABLE key, mapped either to a one-entry list or
        /// to null.
        /// </summary>
        public bool AssetScan(IPAddress ipaddr, out Dictionary<PING_QUERIES, List<Dictionary<PING_ATTRIBUTES, string>>> pingResults)
        {
            String lMacAddress = null;

            if (Logger.IsDebugEnabled) Logger.DebugFormat("Ping Scan for {0}", ipaddr.ToString());

            pingResults = new Dictionary<PING_QUERIES, List<Dictionary<PING_ATTRIBUTES, string>>>();

            // first ping it then get the MAC from arp table
            NAWinHelper nwinhelp = new NAWinHelper();

            // If we can't ping the IP Address, we can't get the MAC Address - time to exit.
            if (DoPing(ipaddr) == false)
            {
                if (Logger.IsDebugEnabled) Logger.DebugFormat("AssetScan: for ipaddress({0}) failed", ipaddr.ToString());
                return false;
            }

            // A null return means no MAC was found; any other string is lowercased and stored
            // together with the dotted IP text.
            lMacAddress = nwinhelp.GetIpNetTableHelper(ipaddr);

            // found a mac address
            if (null != lMacAddress)
            {
                // lowercase
                lMacAddress = lMacAddress.ToLower();

                // Initiate list of dictionaries will now store multiple dictionary 
                List<Dictionary<PING_ATTRIBUTES, string>> arpTable = new List<Dictionary<PING_ATTRIBUTES, string>>();
                
                // Initiate dictionary
                Dictionary<PING_ATTRIBUTES, string> tmpTable = new Dictionary<PING_ATTRIBUTES, string>();
                tmpTable.Add(PING_ATTRIBUTES.MACADDRESS, lMacAddress);
                tmpTable.Add(PING_ATTRIBUTES.IPADDRESS, ipaddr.ToString());
                
                // Add tmpTable to arpTable list
                arpTable.Add(tmpTable);

                // Add arpTable list to pingResults
                pingResults.Add(PING_QUERIES.ARPTABLE, arpTable);

                if (Logger.IsDebugEnabled) Logger.DebugFormat("AssetScan: ipaddress({0}) MAC({1})", ipaddr.ToString(), lMacAddress);

                return true;
            }

            // no mac address found
            pingResults.Add(PING_QUERIES.ARPTABLE, null);

            if (Logger.IsDebugEnabled) Logger.DebugFormat("AssetScan: ipaddress({0}) no MAC found)", ipaddr.ToString());
            return true;
        } // End discover

        /// <summary>
        /// Sends one echo request and, on failure, up to four retries with a one-second pause
        /// before each; with the default 4000 ms timeout the worst case is 5 × 4000 + 4 × 1000 = 24
        /// seconds. Any exception from Send is logged and yields false.
        /// </summary>
        public bool DoPing(IPAddress ipaddr)
        {
            if (Logger.IsDebugEnabled) Logger.DebugFormat("DoPing: pinging {0}",ipaddr.ToString());

            Boolean lPingSuccessful = false;
            // ASCII encoding gives a 25-byte payload, one byte per character, reused for every
            // request.
            string data = "N-Central on dotNet rocks";
            byte[] buffer = Encoding.ASCII.GetBytes(data);

            PingOptions options = new PingOptions();
            // With DontFragment set, an echo larger than a link's MTU fails instead of being
            // split.
            options.DontFragment = true;

            const int NUM_TIMES_TO_PING = 4;
            
            using (Ping pingProbe = new Ping())
            {
                try
                {
                    PingReply reply = pingProbe.Send(ipaddr, m_timeout, buffer, options);

                    // The first attempt sits outside the loop, so NUM_TIMES_TO_PING counts
                    // retries, not total sends.
                    if (reply.Status != IPStatus.Success)
                    {
                        // try again to make sure nothing was just dropped - Really should
                        // like to test more repeatedly on excessive packet loss or outages
                        // such as TTL Expiration
                        for (int i = 0; i < NUM_TIMES_TO_PING; i++)
                        {
                            if (Logger.IsDebugEnabled) Logger.DebugFormat("DoPing: Address: {0} Ping failed - Retrying ({1})", reply.Address.ToString(), i);
                            // wait a second -- not like this is an interactive command
                            Thread.Sleep(TimeSpan.FromSeconds(1));

                            reply = pingProbe.Send(ipaddr, m_timeout, buffer, options);
                            if (reply.Status == IPStatus.Success)
                                break;
                        }
                    }

                    if (reply.Status == IPStatus.Success)
                    {
                        // Options can be null on a reply, so the TTL is logged as n/a in that
                        // case.
                        if (Logger.IsDebugEnabled) Logger.DebugFormat("DoPing: Address: {0} RoundTrip time: {1} Time to live: {2} Buffer size: {3}", reply.Address.ToString(), reply.RoundtripTime, (reply.Options != null) ? (object)reply.Options.Ttl : "n/a", reply.Buffer.Length);

                        // decode the reply buffer
                        Decoder decoder = Encoding.Unicode.GetDecoder();
                        int charCount = decoder.GetCharCount(reply.Buffer, 0, reply.Buffer.Length);
                        char[] chars = new char[charCount];
                        decoder.GetChars(reply.Buffer, 0, reply.Buffer.Length, chars, 0);

                        lPingSuccessful = true;
                    }
                    else
                    {
                        if (Logger.IsDebugEnabled) Logger.DebugFormat("DoPing: ping of {0} failed because {1}", ipaddr.ToString(), reply.Status);

                        lPingSuccessful = false;
                    }
                }
                catch (Exception e)
                {
                    if (Logger.IsErrorEnabled) Logger.ErrorFormat("DoPing: caught exception: {0}", e.Message);
                }
            }

            return lPingSuccessful;
        }
        #endregion
    }
}
